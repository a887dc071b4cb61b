/*
 * Adapts one of the session's delegates into a pipe handler. Its Operation is the enum value's
 * name, the same name the nameof-based handlers produce, and the delegate's result is wrapped in a
 * response.
 */
using System.IO.Pipes;
using System.Text.Json;
using QI.PrivilegedOperations;

namespace QuickInstaller.PrivilegedOperationHost;

/// <summary>An operation on the host's own session (release and the handoff steps).</summary>
internal sealed class PrivilegedSessionOperationHandler(
    PrivilegedOperationKind operation,
    Func<JsonElement, PipeStream, CancellationToken, Task<PrivilegedExecutionResult>> handle) : IPrivilegedOperationHandler
{
    public string Operation { get; } = operation.ToString();

    public async Task<PrivilegedOperationResponse> HandleAsync(JsonElement payload, PipeStream pipe, CancellationToken cancellationToken) =>
        new(await handle(payload, pipe, cancellationToken).ConfigureAwait(false));
}
