using QI.PrivilegedOperations;

namespace QI.App;

/// <summary>
/// The normal replacement's answer to an elevated launch: which client takes the host, and the
/// line to the replacement that confirms the end of the handoff.
/// </summary>
internal interface IPrivilegedLaunchOwnerResolution : IAsyncDisposable
{
    int ReplacementProcessId { get; }

    /// <summary>The replacement itself, or the running client it reserved.</summary>
    int FinalOwnerProcessId { get; }

    /// <summary>True when the host must be transferred to the final owner; the replacement adopts without one.</summary>
    bool RequiresTransfer { get; }

    /// <summary>Tells the replacement how the transfer went and returns whether the final owner took the host.</summary>
    Task<PrivilegedHostTransferResult> CompleteAsync(PrivilegedHostTransferResult transfer, CancellationToken cancellationToken);
}
