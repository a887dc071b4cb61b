namespace QI.PrivilegedOperations;

/// <summary>Where an elevated launch stands with the privileged host.</summary>
public enum PrivilegedHostAvailabilityStatus
{
    /// <summary>A trusted host is installed and none is running: one can be started.</summary>
    Available,
    /// <summary>A host is already running for another client.</summary>
    AlreadyRunning,
    /// <summary>Another process is starting a host right now.</summary>
    Starting,
    /// <summary>No trusted host is installed.</summary>
    Unavailable,
}

/// <summary>The host's availability and the operations an elevated launch can still rely on.</summary>
public sealed record PrivilegedHostAvailability(PrivilegedHostAvailabilityStatus Status, IReadOnlyCollection<PrivilegedOperationKind> Operations)
{
    public bool IsAvailable => Status == PrivilegedHostAvailabilityStatus.Available;

    public bool SupportsOperation(PrivilegedOperationKind operation) => Operations.Contains(operation);
}
