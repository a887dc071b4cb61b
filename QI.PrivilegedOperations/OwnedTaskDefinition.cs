namespace QI.PrivilegedOperations;

public enum OwnedTaskKind
{
    AutoStart,
    DailyUpdates,
}

public enum OwnedTaskRunLevel
{
    Limited,
    Highest,
}

/// <summary>The task's one enabled trigger; None when it has no such single trigger.</summary>
public enum OwnedTaskTriggerKind
{
    None,
    Logon,
    Daily,
}

/// <summary>
/// One owned task as it should be written or as it was read: where it lives, what it starts,
/// for whom, and when. A daily trigger has an interval and a start minute; a logon trigger none.
/// </summary>
public sealed record OwnedTaskDefinition(
    OwnedTaskKind Kind,
    string FolderPath,
    string TaskName,
    string Description,
    string Author,
    string ExecutablePath,
    string WorkingDirectory,
    string Arguments,
    bool Enabled,
    OwnedTaskRunLevel RunLevel,
    string UserId,
    OwnedTaskTriggerKind TriggerKind,
    short? DaysInterval,
    int? StartMinuteOfDay,
    bool RunOnlyIfIdle);
