using QI.PrivilegedOperations;

namespace QI.App;

/// <summary>
/// What an elevated launch, or the normal replacement it starts, needs from the system: the
/// token's elevation, the host, the running client and the replacement process.
/// </summary>
internal interface IPrivilegedLaunchRuntime : IAsyncDisposable
{
    bool IsElevated { get; }

    PrivilegedHostAvailability HostAvailability { get; }

    /// <summary>The host connection that <see cref="AdoptAsync"/> took over, if any.</summary>
    PrivilegedOperationClient? AdoptedClient { get; }

    /// <summary>Takes over the handed-off host; false when the host refused.</summary>
    Task<bool> AdoptAsync(PrivilegedHostHandoffDescriptor descriptor, PrivilegedLaunchIntent intent, CancellationToken cancellationToken);

    /// <summary>Starts this client again at normal integrity with the arguments, without a host.</summary>
    void StartNormalReplacement(string arguments);

    Task<PrivilegedExistingOwnerReservation> TryReserveExistingOwnerAsync(PrivilegedLaunchOwnerRequest request, CancellationToken cancellationToken);

    Task<PrivilegedHostTransferResult> CompleteExistingOwnerAsync(PrivilegedExistingOwnerReservation reservation, PrivilegedHostHandoffDescriptor? descriptor, CancellationToken cancellationToken);

    Task AbortExistingOwnerAsync(PrivilegedExistingOwnerReservation reservation, CancellationToken cancellationToken);

    /// <summary>Starts a host and has it prepare a handoff.</summary>
    Task<PrivilegedHostHandoffDescriptor> PrepareHandoffAsync(PrivilegedHostLifetime lifetime, PrivilegedHostHandoffPurpose purpose, CancellationToken cancellationToken);

    /// <summary>Has the host hand itself to the process and waits until that process adopted it.</summary>
    Task<PrivilegedHostTransferResult> TransferToAsync(PrivilegedHostHandoffDescriptor descriptor, int processId, CancellationToken cancellationToken);

    /// <summary>Starts the normal replacement with the handoff and waits until it names the final owner.</summary>
    Task<IPrivilegedLaunchOwnerResolution> StartNormalReplacementForHandoffAsync(PrivilegedHostHandoffDescriptor descriptor, IReadOnlyList<string> arguments, CancellationToken cancellationToken);

    Task<ProcessExitResult> WaitForReplacementExitAsync(int processId, CancellationToken cancellationToken);

    void TerminateReplacement(int processId);
}
