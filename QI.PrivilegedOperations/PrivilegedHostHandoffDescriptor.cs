namespace QI.PrivilegedOperations;

/// <summary>Why a host is handed to another client process.</summary>
public enum PrivilegedHostHandoffPurpose
{
    /// <summary>A client restarting itself passes its host to the new process.</summary>
    ClientRestart,
    /// <summary>An elevated launch passes the host it started to the client that stays.</summary>
    FinalOwnerHandoff,
}

/// <summary>
/// A host prepared for handoff: the host process and its pipe, which an adopter reaches, the
/// secret with which it proves itself, and when the offer expires.
/// </summary>
public sealed record PrivilegedHostHandoffDescriptor(
    int HostProcessId,
    string PipeName,
    string Secret,
    PrivilegedHostHandoffPurpose Purpose,
    DateTimeOffset ExpiresAtUtc);
