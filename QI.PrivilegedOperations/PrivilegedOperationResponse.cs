namespace QI.PrivilegedOperations;

/// <summary>The host's answer to one request, written back on the pipe.</summary>
public sealed record PrivilegedOperationResponse(PrivilegedExecutionResult Result);
