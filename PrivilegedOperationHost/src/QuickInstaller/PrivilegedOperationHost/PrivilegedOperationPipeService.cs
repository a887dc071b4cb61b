/*
 * Runs the host's accept loop. Each pass creates a new server pipe instance, waits for a client,
 * checks it with admitClient and then serves it concurrently, so several admitted clients can be
 * connected at once. Each connection handles its requests strictly one after another, and it
 * registers with the session when admitted and when it disconnects; this is how the session
 * decides when the host ends. Everything stops once the session's Ended token is cancelled.
 */
using System.IO.Pipes;
using System.Text.Json;
using QI.PrivilegedOperations;

namespace QuickInstaller.PrivilegedOperationHost;

/// <summary>
/// The host's pipe: admits a client only when <c>admitClient</c> accepts the process on the other
/// end, then reads its requests one at a time, hands each to the handler of its operation and
/// writes the response, until the session ends.
/// </summary>
internal sealed class PrivilegedOperationPipeService(
    Func<NamedPipeServerStream> createPipe,
    Func<NamedPipeServerStream, bool> admitClient,
    IEnumerable<IPrivilegedOperationHandler> handlers,
    PrivilegedHostSession session)
{
    /// <summary>
    /// Operations are looked up by exact, case-sensitive name. Two handlers with the same Operation
    /// make ToDictionary throw during construction.
    /// </summary>
    private readonly Dictionary<string, IPrivilegedOperationHandler> _handlers = handlers.ToDictionary(handler => handler.Operation, StringComparer.Ordinal);

    /// <summary>Serves until the session ends; a host that no client reaches within <paramref name="firstClientTimeout"/> ends.</summary>
    public async Task RunAsync(TimeSpan firstClientTimeout)
    {
        // The continuation runs only when the delay completes without cancellation; if no client
        // is connected and no handoff is pending by then, the host ends.
        _ = Task.Delay(firstClientTimeout, session.Ended)
            .ContinueWith(_ => session.EndIfUnused(), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        var connections = new List<Task>();
        while (!session.Ended.IsCancellationRequested)
        {
            var pipe = createPipe();
            try
            {
                await pipe.WaitForConnectionAsync(session.Ended).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException)
            {
                // A canceled wait means the host has ended and the loop condition exits; an
                // IOException just retries with a fresh pipe.
                await pipe.DisposeAsync().ConfigureAwait(false);
                continue;
            }
            // A refused client is dropped without being counted, so it neither keeps the host
            // alive nor ends it.
            if (!admitClient(pipe))
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                continue;
            }
            session.ClientConnected();
            // Not awaited, so the loop can accept the next client while this one is served.
            connections.Add(ServeAsync(pipe));
        }
        // Waits for every connection to finish and release its count before RunAsync returns.
        await Task.WhenAll(connections).ConfigureAwait(false);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        try
        {
            await using (pipe.ConfigureAwait(false))
            {
                // The loop ends when ReadAsync returns null; Ended cancels a pending read.
                while (await PrivilegedPipes.ReadAsync<PrivilegedOperationRequest>(pipe, session.Ended).ConfigureAwait(false) is { } request)
                {
                    var response = await DispatchAsync(request, pipe).ConfigureAwait(false);
                    // Written with CancellationToken.None so that a response already computed
                    // still reaches the client, even if the host ended meanwhile.
                    await PrivilegedPipes.WriteAsync(pipe, response, CancellationToken.None).ConfigureAwait(false);
                    // A request marked RetainForCurrentOperation ends the host right after its
                    // response has been sent.
                    if (request.Lifetime == PrivilegedHostLifetime.RetainForCurrentOperation)
                        session.End();
                }
            }
        }
        catch (Exception exception) when (exception is IOException or OperationCanceledException or JsonException or InvalidDataException)
        {
        }
        finally
        {
            // Runs for every admitted connection, including those that failed, so the client count
            // always drops again.
            session.ClientDisconnected();
        }
    }

    private async Task<PrivilegedOperationResponse> DispatchAsync(PrivilegedOperationRequest request, NamedPipeServerStream pipe)
    {
        // A null operation name is looked up as an empty string and gets the unknown-operation
        // response.
        if (!_handlers.TryGetValue(request.Operation ?? string.Empty, out var handler))
            return new(new(PrivilegedExecutionOutcome.Failed, Error: $"The privileged host does not serve the operation '{request.Operation}'."));
        try
        {
            return await handler.HandleAsync(request.Payload, pipe, session.Ended).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Handler exceptions become a Failed response, so one bad request does not close the
            // connection. Cancellation instead propagates and ends the connection in ServeAsync.
            return new(new(PrivilegedExecutionOutcome.Failed, Error: exception.Message));
        }
    }
}
