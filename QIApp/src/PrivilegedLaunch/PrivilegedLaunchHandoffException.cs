namespace QI.App;

internal enum PrivilegedLaunchHandoffFailure
{
    /// <summary>The handoff expired before the host was accepted.</summary>
    Expired,
    /// <summary>No normal-integrity client could be started or named to take the host.</summary>
    OwnerUnavailable,
}

/// <summary>A handoff of the host that failed with one of the other processes involved.</summary>
internal sealed class PrivilegedLaunchHandoffException(
    PrivilegedLaunchHandoffFailure failure,
    int processId,
    string message,
    Exception? exception = null) : Exception(message, exception)
{
    public PrivilegedLaunchHandoffFailure Failure { get; } = failure;

    public int ProcessId { get; } = processId;
}
