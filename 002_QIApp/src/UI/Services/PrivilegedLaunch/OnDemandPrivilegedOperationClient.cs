using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>
/// The privileged operations of a client that adopted no host: the elevated host is started on the
/// first request that needs it and kept until it is released.
/// </summary>
public sealed class OnDemandPrivilegedOperationClient(Func<CancellationToken, Task<IPrivilegedOperationClient>> startHost) : IPrivilegedOperationClient
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IPrivilegedOperationClient? _host;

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
            _host ??= await startHost(cancellationToken).ConfigureAwait(false);
            var response = await _host.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (release || request.Lifetime == PrivilegedHostLifetime.RetainForCurrentOperation)
                await DisposeHostAsync().ConfigureAwait(false);
            return response;
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync() => DisposeHostAsync();

    private async ValueTask DisposeHostAsync()
    {
        var host = Interlocked.Exchange(ref _host, null);
        if (host is not null)
            await host.DisposeAsync().ConfigureAwait(false);
    }
}
