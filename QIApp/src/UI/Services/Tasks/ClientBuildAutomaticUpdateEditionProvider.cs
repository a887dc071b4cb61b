namespace QI.App.UI.Services;

/// <summary>Which client a scheduled run serves: the installed client or a portable copy.</summary>
public enum ScheduledEdition
{
    Client,
    Portable,
}

/// <summary>
/// Tells the edition of a client build from where it runs: an installed client has its privileged
/// host folder ("PrivilegedHost") beside it, a portable copy has not.
/// </summary>
public sealed class ClientBuildAutomaticUpdateEditionProvider
{
    public ScheduledEdition GetEdition(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        var directory = Path.GetDirectoryName(Path.GetFullPath(executablePath)) ?? string.Empty;
        return Directory.Exists(Path.Combine(directory, "PrivilegedHost")) ? ScheduledEdition.Client : ScheduledEdition.Portable;
    }
}
