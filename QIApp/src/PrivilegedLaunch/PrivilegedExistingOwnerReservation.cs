namespace QI.App;

internal enum PrivilegedExistingOwnerReservationStatus
{
    /// <summary>The running client reserved the launch and waits for its commit or abort.</summary>
    Reserved,
    /// <summary>No client runs.</summary>
    NotPresent,
    /// <summary>The running client refused the launch.</summary>
    Rejected,
    /// <summary>Whether a client took the launch is unknown.</summary>
    Uncertain,
}

/// <summary>What the running client answered to a launch proposed to it.</summary>
internal sealed class PrivilegedExistingOwnerReservation(
    PrivilegedExistingOwnerReservationStatus status,
    PrivilegedLaunchOwnerRequest request,
    int? ownerProcessId = null,
    bool requiresTransfer = false,
    string? error = null)
{
    public PrivilegedExistingOwnerReservationStatus Status { get; } = status;

    public PrivilegedLaunchOwnerRequest Request { get; } = request;

    public int? OwnerProcessId { get; } = ownerProcessId;

    /// <summary>True when the client reserved the launch only together with the host.</summary>
    public bool RequiresTransfer { get; } = requiresTransfer;

    public string? Error { get; } = error;
}
