using QI.PrivilegedOperations;

namespace QI.App.UI.ViewModels;

/// <summary>What the automatic update run asks of the portable apps list.</summary>
public interface IPortableAppsViewModel
{
    /// <summary>Rescans the portable apps against the catalogue and returns the apps that have an update.</summary>
    Task<IReadOnlyList<AutomaticUpdateCandidate>> FindUpdatesAsync(CancellationToken cancellationToken);

    /// <summary>Installs the candidate's update as the list's own update does, through <paramref name="host"/>.</summary>
    Task<PrivilegedExecutionResult> InstallUpdateAsync(AutomaticUpdateCandidate candidate, IPrivilegedHostHandoffClient host, CancellationToken cancellationToken);

    /// <summary>Records the installed updates as the list's own update does, then reads the list anew.</summary>
    Task RecordUpdatesAsync(IReadOnlyList<AutomaticUpdateCandidate> updated);
}
