namespace QI.App.UI.Services;

/// <summary>
/// Decides at start-up whether this process keeps the single-instance lease, or hands its request
/// to the owner and exits; when the owner cannot be reached safely the process exits without
/// acting (fails closed).
/// </summary>
/// <param name="ownerResponseTimeout">How long a reached owner has to answer.</param>
/// <param name="exitConfirmationTimeout">How long an owner that is leaving, or being ended, has to exit.</param>
/// <param name="preStartupAcknowledgementTimeout">How long an owner still starting has to open its pipe.</param>
public sealed class SingleInstanceStartupCoordinator(
    ISingleInstanceIpc ipc,
    IClientProcessTakeover takeover,
    TimeSpan ownerResponseTimeout,
    TimeSpan exitConfirmationTimeout,
    TimeSpan preStartupAcknowledgementTimeout)
{
    private static readonly TimeSpan LeasePollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>The owner's answer to the message sent, or null when this process kept the lease at once.</summary>
    public SingleInstanceSendResult? LastSendResult { get; private set; }

    public async Task<SingleInstanceStartupOutcome> DecideAsync(string message, CancellationToken cancellationToken)
    {
        if (ipc.OwnsLease)
            return SingleInstanceStartupOutcome.StartupOwnershipRetained;

        LastSendResult = await ipc.SendAsync(message, preStartupAcknowledgementTimeout, ownerResponseTimeout, cancellationToken)
            .ConfigureAwait(false);
        switch (LastSendResult.Status)
        {
            case SingleInstanceSendStatus.Completed:
                return SingleInstanceStartupOutcome.ExitAcknowledged;
            case SingleInstanceSendStatus.NoServer or SingleInstanceSendStatus.Busy:
                // An owner that serves nothing or takes nothing may be exiting; once its lease is
                // free this process keeps it.
                var deadline = DateTime.UtcNow + exitConfirmationTimeout;
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(LeasePollInterval, cancellationToken).ConfigureAwait(false);
                    if (ipc.OwnsLease)
                        return SingleInstanceStartupOutcome.StartupOwnershipRetained;
                }
                break;
        }
        return SingleInstanceStartupOutcome.ExitFailedClosed;
    }

    /// <summary>
    /// Ends the owner that was reached and verified but did not answer in time, then takes its
    /// lease; false when there is no such owner, it could not be ended, or the lease stays taken.
    /// </summary>
    public bool TryReplaceUnresponsiveOwner()
    {
        if (LastSendResult is not { Status: SingleInstanceSendStatus.Timeout, ServerProcessId: { } ownerProcessId }
            || !takeover.IsVerifiedPeer(ownerProcessId)
            || !takeover.TryEndOwner(ownerProcessId, exitConfirmationTimeout))
            return false;
        return ipc.OwnsLease;
    }
}
