namespace QI.App.UI.ViewModels;

/// <summary>What the automatic update run asks of the portable apps list.</summary>
public interface IPortableAppsViewModel
{
    /// <summary>Rescans the portable apps against the catalogue and returns the apps that have an update.</summary>
    Task<IReadOnlyList<AutomaticUpdateCandidate>> FindUpdatesAsync(CancellationToken cancellationToken);

    /// <summary>Downloads the candidate's installer; returns its local path and the arguments it runs with.</summary>
    Task<(string InstallerPath, string Arguments)> DownloadInstallerAsync(AutomaticUpdateCandidate candidate, CancellationToken cancellationToken);
}
