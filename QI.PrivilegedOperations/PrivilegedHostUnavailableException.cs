namespace QI.PrivilegedOperations;

/// <summary>An elevated launch found no host it could use and no way to go on without one.</summary>
public sealed class PrivilegedHostUnavailableException(PrivilegedHostAvailability availability)
    : InvalidOperationException($"The privileged host is unavailable ({availability.Status}).");
