namespace QI.App;

/// <summary>
/// How an elevated launch ended: whether this process exits (and with which code), and whether it
/// goes on with administrator access, from a host it already owns.
/// </summary>
internal sealed record PrivilegedLaunchBootstrapOutcome(bool ShouldExit, bool HasElevatedAccess, bool AlreadyOwned = false, int ExitCode = 0)
{
    public bool ExitSourceProcess => ShouldExit;

    public int SourceExitCode => ExitCode;
}
