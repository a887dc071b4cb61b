using QI.App.UI.Services;
using QI.PrivilegedOperations;

namespace QI.App;

/// <summary>
/// Decides, in the normal replacement, which client takes the host: the replacement itself when
/// it holds the single-instance lease, otherwise the running client, which must reserve the
/// launch and be a verified peer. The elevated launch learns the choice through the rendezvous.
/// </summary>
internal sealed class PrivilegedLaunchFinalOwnerSelector(
    ISingleInstanceIpc singleInstance,
    IClientProcessTakeover takeover,
    PrivilegedLaunchOwnerRendezvousClient reporter,
    Func<PrivilegedHostHandoffDescriptor, PrivilegedLaunchIntent, CancellationToken, Task<bool>> adopt,
    int processId,
    PrivilegedLaunchOwnerRequest request)
{
    public async Task<SingleInstanceStartupOutcome> ResolveAsync(PrivilegedHostHandoffDescriptor descriptor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (singleInstance.OwnsLease)
        {
            var transfer = await reporter.ReportOwnerAsync(new(processId, RequiresTransfer: false), cancellationToken).ConfigureAwait(false);
            var adopted = transfer.IsTransferred && await adopt(descriptor, request.Intent, cancellationToken).ConfigureAwait(false);
            await reporter.ReportCompletionAsync(
                    adopted ? transfer : new(false, transfer.Error ?? $"Replacement {processId} could not adopt the privileged host."),
                    cancellationToken)
                .ConfigureAwait(false);
            return adopted ? SingleInstanceStartupOutcome.StartupOwnershipRetained : SingleInstanceStartupOutcome.ExitFailedClosed;
        }

        var owner = new PrivilegedExistingOwnerHandoff(singleInstance);
        var reservation = await owner.TryReserveAsync(request, cancellationToken).ConfigureAwait(false);
        if (reservation.Status != PrivilegedExistingOwnerReservationStatus.Reserved
            || !takeover.IsVerifiedPeer(reservation.OwnerProcessId!.Value))
        {
            await owner.AbortAsync(reservation, CancellationToken.None).ConfigureAwait(false);
            throw new PrivilegedLaunchHandoffException(
                PrivilegedLaunchHandoffFailure.OwnerUnavailable,
                processId,
                reservation.Error ?? $"No running client took the privileged launch ({reservation.Status}).");
        }

        // The report and the commit run together: the elevated launch transfers the host only
        // once the owner adopts it, which the owner does when the commit reaches it.
        var reported = reporter.ReportOwnerAsync(new(reservation.OwnerProcessId.Value, reservation.RequiresTransfer), cancellationToken);
        var committed = await owner.CompleteAsync(reservation, reservation.RequiresTransfer ? descriptor : null, cancellationToken).ConfigureAwait(false);
        if (!committed.IsTransferred)
            await owner.AbortAsync(reservation, CancellationToken.None).ConfigureAwait(false);
        var transferred = await reported.ConfigureAwait(false);
        await reporter.ReportCompletionAsync(committed.IsTransferred ? transferred : committed, cancellationToken).ConfigureAwait(false);
        return committed.IsTransferred && transferred.IsTransferred
            ? SingleInstanceStartupOutcome.ExitAcknowledged
            : SingleInstanceStartupOutcome.ExitFailedClosed;
    }
}
