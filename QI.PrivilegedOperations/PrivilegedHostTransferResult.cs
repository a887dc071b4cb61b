namespace QI.PrivilegedOperations;

/// <summary>Whether a host (or the commitment to take it) reached the client it was meant for.</summary>
public sealed record PrivilegedHostTransferResult(bool IsTransferred, string? Error = null);
