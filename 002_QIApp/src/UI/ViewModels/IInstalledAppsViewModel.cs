namespace QI.App.UI.ViewModels;

/// <summary>An app with an update available, as the automatic update run sees it.</summary>
public sealed record AutomaticUpdateCandidate(string AppId, string Name, string? InstalledVersion, string AvailableVersion);

/// <summary>What the automatic update run asks of the installed apps list.</summary>
public interface IInstalledAppsViewModel
{
    /// <summary>Refreshes the list against the catalogue and returns the apps that have an update.</summary>
    Task<IReadOnlyList<AutomaticUpdateCandidate>> FindUpdatesAsync(CancellationToken cancellationToken);

    /// <summary>Downloads the candidate's installer; returns its local path and the arguments it runs with.</summary>
    Task<(string InstallerPath, string Arguments)> DownloadInstallerAsync(AutomaticUpdateCandidate candidate, CancellationToken cancellationToken);
}
