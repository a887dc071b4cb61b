/*
 * Keeps the state that all pipe connections of one host share: the count of admitted clients, at
 * most one pending handoff, and the token that ends the host. A handoff takes up to three calls.
 * PrepareHandoff from the current client creates a descriptor with a secret, an optional
 * TransferHandoff names the process that must take it, and AdoptHandoff from a new connection
 * presents the secret. A background continuation clears the pending flag once the handoff is
 * adopted, expires or loses its source process, and then ends the host if nothing keeps it alive.
 * Every mutable field is read and written under _gate.
 */
using System.Buffers.Text;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QI.PrivilegedOperations;

namespace QuickInstaller.PrivilegedOperationHost;

/// <summary>
/// What the host's connections share: the admitted clients still connected, the handoff offered
/// to another client process, and the end of the host. The host ends when it is released, or
/// when no client is connected and no handoff is pending.
/// </summary>
internal sealed class PrivilegedHostSession(string pipeName, Func<PipeStream, int> getPeerProcessId, Action<Exception> reportFailure)
{
    /// <summary>
    /// The time a prepared descriptor stays adoptable. The background wait and Adopt's own expiry
    /// check both use the ExpiresAtUtc derived from it.
    /// </summary>
    internal static readonly TimeSpan HandoffValidity = TimeSpan.FromMinutes(2);

    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _ended = new();
    /// <summary>
    /// Admitted connections still being served; while this is above zero the host stays alive.
    /// </summary>
    private int _clients;
    /// <summary>
    /// True from PrepareHandoff until its continuation finishes. It keeps a host with no clients
    /// alive and makes a second PrepareHandoff fail.
    /// </summary>
    private bool _handoffPending;
    /// <summary>
    /// The current descriptor, replaced together with the transfer target and the adoption source.
    /// A continuation compares it with its own descriptor before it clears the pending flag.
    /// </summary>
    private PrivilegedHostHandoffDescriptor? _handoff;
    /// <summary>
    /// The process id named by TransferHandoff. Null lets any process that knows the secret adopt,
    /// and once it is set a second transfer is refused.
    /// </summary>
    private int? _transferTarget;
    /// <summary>
    /// Completed with the adopting process by Adopt, or canceled when the handoff ends without one;
    /// it is never reset to null.
    /// </summary>
    private TaskCompletionSource<Process>? _adoption;

    public CancellationToken Ended => _ended.Token;

    /// <summary>The operations the host serves.</summary>
    public IReadOnlyList<IPrivilegedOperationHandler> CreateHandlers() =>
    [
        new ProcessLaunchOperationHandler(),
        new ConfigureOwnedTasksOperationHandler(),
        new PrivilegedSessionOperationHandler(PrivilegedOperationKind.Release, (_, _, _) => Task.FromResult(Release())),
        new PrivilegedSessionOperationHandler(
            PrivilegedOperationKind.PrepareHandoff,
            (payload, pipe, _) => Task.FromResult(PrepareHandoff(payload.Deserialize<PrivilegedHostHandoffPurpose>(), pipe))),
        new PrivilegedSessionOperationHandler(PrivilegedOperationKind.TransferHandoff, (payload, _, cancellationToken) => TransferAsync(payload.GetInt32(), cancellationToken)),
        new PrivilegedSessionOperationHandler(PrivilegedOperationKind.AdoptHandoff, (payload, pipe, _) => Task.FromResult(Adopt(payload.GetString(), pipe))),
    ];

    /// <summary>
    /// Cancelling Ended stops the accept loop, aborts pending reads and is passed on to handlers. A
    /// second call has no further effect.
    /// </summary>
    public void End() => _ended.Cancel();

    public void ClientConnected()
    {
        lock (_gate)
            _clients++;
    }

    public void ClientDisconnected()
    {
        lock (_gate)
            _clients--;
        // A disconnect ends the host only when no other client is connected and no handoff is
        // pending.
        EndIfUnused();
    }

    public void EndIfUnused()
    {
        lock (_gate)
        {
            // Either a connected client or a pending handoff keeps the host alive; with neither,
            // the host ends.
            if (_clients > 0 || _handoffPending)
                return;
        }
        End();
    }

    private PrivilegedExecutionResult Release()
    {
        End();
        return new(PrivilegedExecutionOutcome.Completed);
    }

    /// <summary>
    /// Offers this host to another client process until the descriptor expires or the process
    /// that asked for the handoff exits, whichever comes first.
    /// </summary>
    private PrivilegedExecutionResult PrepareHandoff(PrivilegedHostHandoffPurpose purpose, PipeStream source)
    {
        // The id of the asking client is read before the lock because the continuation watches
        // that process: the handoff dies with the client that prepared it.
        var sourceProcessId = getPeerProcessId(source);
        // RunContinuationsAsynchronously keeps TransferAsync's continuation from running
        // synchronously inside Adopt's call to TrySetResult.
        var adoption = new TaskCompletionSource<Process>(TaskCreationOptions.RunContinuationsAsynchronously);
        PrivilegedHostHandoffDescriptor descriptor;
        lock (_gate)
        {
            if (_handoffPending)
                return new(PrivilegedExecutionOutcome.Rejected, Error: "A handoff of this host is already pending.");
            descriptor = new(
                Environment.ProcessId,
                pipeName,
                Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)),
                purpose,
                DateTimeOffset.UtcNow + HandoffValidity);
            (_handoffPending, _handoff, _transferTarget, _adoption) = (true, descriptor, null, adoption);
        }
        // Not awaited, because the handoff outlives this request; only its continuation clears the
        // pending flag.
        _ = ContinueHandoffAsync(descriptor, adoption, sourceProcessId);
        return new(PrivilegedExecutionOutcome.Completed, Handoff: descriptor);
    }

    private async Task ContinueHandoffAsync(PrivilegedHostHandoffDescriptor descriptor, TaskCompletionSource<Process> adoption, int sourceProcessId)
    {
        using var cancellation = new CancellationTokenSource();
        // Cancelling this source cancels the adoption, which wakes a waiting TransferAsync with an
        // OperationCanceledException.
        using var registration = cancellation.Token.Register(() => adoption.TrySetCanceled());
        try
        {
            // Throws ArgumentException when the source process has already exited; the catch below
            // handles that case.
            using var source = Process.GetProcessById(sourceProcessId);
            // Races the adoption against the source's exit and the descriptor's expiry. It is
            // given the cancellation that ends the adoption, a callback that kills an adopter
            // process, and a callback that only reports an exception.
            await PrivilegedHandoffContinuationCleanup.WaitForOutcomeAsync(
                    adoption.Task,
                    source.WaitForExitAsync(),
                    Task.Delay(descriptor.ExpiresAtUtc - DateTimeOffset.UtcNow),
                    cancellation,
                    adopter => adopter.Kill(),
                    exception =>
                    {
                        // Failures are only reported; they never end the host by themselves.
                        reportFailure(exception);
                        return ValueTask.CompletedTask;
                    })
                .ConfigureAwait(false);
        }
        catch (ArgumentException exception)
        {
            // The source had already exited: nobody may adopt any more.
            cancellation.Cancel();
            reportFailure(exception);
        }
        // Clears the pending flag only for the handoff this continuation was started for.
        lock (_gate)
        {
            if (_handoff == descriptor)
                _handoffPending = false;
        }
        // With the handoff over, a host whose clients have all disconnected ends here.
        EndIfUnused();
    }

    /// <summary>Binds the pending handoff to one process and waits until it has adopted the host.</summary>
    private async Task<PrivilegedExecutionResult> TransferAsync(int targetProcessId, CancellationToken cancellationToken)
    {
        Task<Process> adoption;
        lock (_gate)
        {
            // Refused when no handoff was ever prepared or a target is already bound; the first
            // TransferHandoff wins.
            if (_adoption is null || _transferTarget is not null)
                return new(PrivilegedExecutionOutcome.Rejected, Error: "No handoff of this host awaits a transfer.");
            // From here on, Adopt refuses every process except this one.
            _transferTarget = targetProcessId;
            adoption = _adoption.Task;
        }
        try
        {
            // Waits for the adopter or for the host to end. A canceled adoption and a canceled
            // host token both land in the catch.
            var adopter = await adoption.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Once a target is bound, Adopt refuses other processes, so a different id means
            // another process adopted before this target was bound.
            return adopter.Id == targetProcessId
                ? new(PrivilegedExecutionOutcome.Completed)
                : new(PrivilegedExecutionOutcome.Failed, Error: $"The host was adopted by process {adopter.Id}.");
        }
        catch (OperationCanceledException)
        {
            return new(PrivilegedExecutionOutcome.Failed, Error: $"The handoff ended before process {targetProcessId} adopted the host.");
        }
    }

    /// <summary>The connected client takes the host when it knows the secret and is the transfer target, if one was named.</summary>
    private PrivilegedExecutionResult Adopt(string? secret, PipeStream adopter)
    {
        // The peer id is read before the lock; if a transfer target is bound, it must equal this
        // id.
        var adopterProcessId = getPeerProcessId(adopter);
        TaskCompletionSource<Process> adoption;
        lock (_gate)
        {
            // Every failed check gives the same rejection, so the caller cannot tell which one
            // failed. FixedTimeEquals on the UTF-8 bytes keeps the time taken independent of where
            // the secrets differ.
            if (!_handoffPending || _handoff is null || _adoption is null || secret is null
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(_handoff.Secret))
                || _transferTarget is { } target && target != adopterProcessId
                || _handoff.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                return new(PrivilegedExecutionOutcome.Rejected, Error: "No handoff of this host is pending for this client.");
            adoption = _adoption;
        }
        // TrySetResult fails once the source was already completed or canceled, so at most one
        // adopter ever succeeds.
        return adoption.TrySetResult(Process.GetProcessById(adopterProcessId))
            ? new(PrivilegedExecutionOutcome.Completed)
            : new(PrivilegedExecutionOutcome.Rejected, Error: "The handoff of this host has ended.");
    }
}
