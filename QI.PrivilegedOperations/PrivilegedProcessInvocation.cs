namespace QI.PrivilegedOperations;

/// <summary>A process the host runs elevated (the payload of ProcessLaunch).</summary>
public sealed record PrivilegedProcessInvocation(string ExecutablePath, string Arguments, string? WorkingDirectory = null);
