/*
 * Holds the elevated launch's end of the owner pipe once the normal replacement has reported.
 * AcceptAsync waits for the replacement to connect and send its report, then keeps the pipe.
 * CompleteAsync then sends the transfer result and reads the replacement's completion on that same
 * pipe, in the order the replacement's ReportOwnerAsync and ReportCompletionAsync use. The
 * instance owns the pipe and closes it on dispose.
 */
using System.Diagnostics;
using System.IO.Pipes;
using QI.PrivilegedOperations;

namespace QI.App;

/// <summary>The elevated launch's end of the rendezvous, once the normal replacement has named the final owner.</summary>
internal sealed class PrivilegedLaunchOwnerRendezvous(PipeStream pipe, int replacementProcessId, PrivilegedLaunchOwnerReport report)
    : IPrivilegedLaunchOwnerResolution
{
    public int ReplacementProcessId => replacementProcessId;

    public int FinalOwnerProcessId => report.FinalOwnerProcessId;

    public bool RequiresTransfer => report.RequiresTransfer;

    /// <summary>
    /// Waits, until the handoff expires, for the replacement to connect and report; only the
    /// replacement itself is heard. Its exit without a report means no owner.
    /// </summary>
    public static async Task<PrivilegedLaunchOwnerRendezvous> AcceptAsync(
        NamedPipeServerStream pipe,
        Process replacement,
        PrivilegedHostHandoffDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        using var handshake = PrivilegedLaunchBootstrap.CreateHandshakeDeadline(descriptor, cancellationToken);
        var reporting = ReadReportAsync(pipe, replacement.Id, handshake.Token);
        // The wait ends on either a report or the replacement's exit, and the handshake deadline
        // cancels both.
        await Task.WhenAny(reporting, replacement.WaitForExitAsync(handshake.Token)).ConfigureAwait(false);
        // A read that returned null because another process connected falls through to the failure
        // below, the same as an exit.
        if (reporting.IsCompletedSuccessfully && reporting.Result is { } ownerReport)
            return new(pipe, replacement.Id, ownerReport);
        // Observes any fault of the abandoned read so that it is not left unobserved.
        _ = reporting.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        cancellationToken.ThrowIfCancellationRequested();
        // A cancelled handshake token is reported as Expired. An exit, a failed read or a
        // different client gives OwnerUnavailable.
        throw new PrivilegedLaunchHandoffException(
            handshake.IsCancellationRequested ? PrivilegedLaunchHandoffFailure.Expired : PrivilegedLaunchHandoffFailure.OwnerUnavailable,
            replacement.Id,
            $"The normal replacement {replacement.Id} named no client to take the privileged host.");
    }

    public async Task<PrivilegedHostTransferResult> CompleteAsync(PrivilegedHostTransferResult transfer, CancellationToken cancellationToken)
    {
        await PrivilegedPipes.WriteAsync(pipe, transfer, cancellationToken).ConfigureAwait(false);
        // A closed pipe reads as null and becomes a failed result that names the replacement.
        return await PrivilegedPipes.ReadAsync<PrivilegedHostTransferResult>(pipe, cancellationToken).ConfigureAwait(false)
            ?? new(false, $"The normal replacement {replacementProcessId} closed the owner rendezvous.");
    }

    public ValueTask DisposeAsync() => pipe.DisposeAsync();

    private static async Task<PrivilegedLaunchOwnerReport?> ReadReportAsync(NamedPipeServerStream pipe, int replacementProcessId, CancellationToken cancellationToken)
    {
        await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Only a connection from the replacement's own process id is read.
        return PrivilegedPipes.GetClientProcessId(pipe) == replacementProcessId
            ? await PrivilegedPipes.ReadAsync<PrivilegedLaunchOwnerReport>(pipe, cancellationToken).ConfigureAwait(false)
            : null;
    }
}
