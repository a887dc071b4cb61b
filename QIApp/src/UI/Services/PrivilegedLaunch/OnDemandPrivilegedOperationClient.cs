using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>
/// The client's one holder of its privileged connection: a host handed to it, or else one started
/// elevated on the first request that needs it and kept until it is released or has ended.
/// </summary>
public sealed class OnDemandPrivilegedOperationClient(Func<CancellationToken, Task<IPrivilegedOperationClient>> startHost) : IPrivilegedOperationClient
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IPrivilegedOperationClient? _host;

    /// <summary>The connection held now; null while none is.</summary>
    public IPrivilegedOperationClient? Host => Volatile.Read(ref _host);

    /// <summary>Holds a connection to a host handed to this client, in place of any held before.</summary>
    public void Adopt(IPrivilegedOperationClient host) =>
        Interlocked.Exchange(ref _host, host)?.DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async Task<PrivilegedOperationResponse> SendAsync(PrivilegedOperationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var release = request.Operation == nameof(PrivilegedOperationKind.Release);
            // Releasing a host that was never started has nothing to give back.
            if (release && _host is null)
                return new PrivilegedOperationResponse(new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Completed));
            var host = _host ??= await startHost(cancellationToken).ConfigureAwait(false);
            var ended = true;
            try
            {
                var response = await host.SendAsync(request, cancellationToken).ConfigureAwait(false);
                ended = release || request.Lifetime == PrivilegedHostLifetime.RetainForCurrentOperation;
                return response;
            }
            finally
            {
                // A host that ends with this answer, has ended, or was given up on while it works
                // (its answer would be the next request's) is let go: the next request starts a host.
                if (ended)
                    await DisposeHostAsync(host).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync() => Host is { } host ? DisposeHostAsync(host) : ValueTask.CompletedTask;

    /// <summary>Lets go of <paramref name="host"/> while it is still the connection held.</summary>
    public ValueTask DisposeHostAsync(IPrivilegedOperationClient host) =>
        Interlocked.CompareExchange(ref _host, null, host) == host ? host.DisposeAsync() : ValueTask.CompletedTask;
}
