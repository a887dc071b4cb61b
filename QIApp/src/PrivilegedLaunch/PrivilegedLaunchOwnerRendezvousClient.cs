using System.IO.Pipes;
using QI.PrivilegedOperations;

namespace QI.App;

/// <summary>The normal replacement's end of the rendezvous with the elevated launch that started it.</summary>
internal sealed class PrivilegedLaunchOwnerRendezvousClient(string pipeName) : IAsyncDisposable
{
    private readonly NamedPipeClientStream _pipe = new(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

    /// <summary>Names the final owner and returns how the elevated launch's transfer of the host went.</summary>
    public async Task<PrivilegedHostTransferResult> ReportOwnerAsync(PrivilegedLaunchOwnerReport report, CancellationToken cancellationToken)
    {
        await _pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
        await PrivilegedPipes.WriteAsync(_pipe, report, cancellationToken).ConfigureAwait(false);
        return await PrivilegedPipes.ReadAsync<PrivilegedHostTransferResult>(_pipe, cancellationToken).ConfigureAwait(false)
            ?? new(false, "The elevated launch closed the owner rendezvous.");
    }

    /// <summary>Tells the elevated launch whether the final owner took the host.</summary>
    public Task ReportCompletionAsync(PrivilegedHostTransferResult completion, CancellationToken cancellationToken) =>
        PrivilegedPipes.WriteAsync(_pipe, completion, cancellationToken);

    public ValueTask DisposeAsync() => _pipe.DisposeAsync();
}
