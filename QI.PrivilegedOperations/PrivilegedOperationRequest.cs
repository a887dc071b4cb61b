using System.Text.Json;

namespace QI.PrivilegedOperations;

/// <summary>
/// One request to the host: the operation (a <see cref="PrivilegedOperationKind"/> name), its
/// payload, and how long the host stays after answering it.
/// </summary>
public sealed record PrivilegedOperationRequest(string Operation, JsonElement Payload, PrivilegedHostLifetime Lifetime)
{
    /// <summary>A request for the operation, with the payload serialized as JSON.</summary>
    public static PrivilegedOperationRequest Create<TPayload>(PrivilegedOperationKind operation, TPayload payload, PrivilegedHostLifetime lifetime) =>
        new(operation.ToString(), JsonSerializer.SerializeToElement(payload), lifetime);
}

/// <summary>The host's answer to one request, written back on the pipe.</summary>
public sealed record PrivilegedOperationResponse(PrivilegedExecutionResult Result);
