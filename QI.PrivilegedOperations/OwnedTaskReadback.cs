namespace QI.PrivilegedOperations;

public enum OwnedTaskReadbackState
{
    Absent,
    Unavailable,
    Owned,
}

/// <summary>
/// What was read for one owned task: nothing, a task that could not be read (with the reason), or
/// its definition and whether the current user owns it (with a reason when it still needs writing).
/// </summary>
public sealed record OwnedTaskReadback(
    OwnedTaskKind Kind,
    OwnedTaskReadbackState State,
    OwnedTaskDefinition? Definition,
    bool OwnedByCurrentUser,
    string? Reason)
{
    public static OwnedTaskReadback Absent(OwnedTaskKind kind) => new(kind, OwnedTaskReadbackState.Absent, null, false, null);

    public static OwnedTaskReadback Unavailable(OwnedTaskKind kind, string reason) =>
        new(kind, OwnedTaskReadbackState.Unavailable, null, false, reason);

    public static OwnedTaskReadback Owned(OwnedTaskDefinition definition, bool ownedByCurrentUser) =>
        new(definition.Kind, OwnedTaskReadbackState.Owned, definition, ownedByCurrentUser, null);
}

/// <summary>The readback of both owned tasks.</summary>
public sealed record OwnedTaskConfigurationReadback(OwnedTaskReadback AutoStart, OwnedTaskReadback DailyUpdates);
