using QI.Models.Shared.V1.ClientUpdates;

namespace QI.App.UI.Services;

/// <summary>
/// Keeps the accepted revision in the settings ("AcceptedEulaRevision", which Setup's
/// --accept-eula also writes) and asks the user, through the presenter, for a revision not accepted yet.
/// </summary>
public sealed class EulaAcceptanceService(SettingsStorageService settings, IClientEulaPresenter presenter) : IEulaAcceptanceService
{
    public const string AcceptedRevisionSetting = "AcceptedEulaRevision";

    private string? AcceptedRevision => settings.GetUserSetting<string?>(AcceptedRevisionSetting, null);

    public bool IsAccepted(ClientEulaDisclosure terms)
        => string.Equals(AcceptedRevision, terms.Revision, StringComparison.Ordinal);

    public async Task<StartupEulaOutcome> AdmitStartupAsync(ClientEulaDisclosure terms, bool interactive, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(terms);
        if (IsAccepted(terms))
            return StartupEulaOutcome.Admitted;
        if (!interactive)
            return StartupEulaOutcome.DeferredUntilInteractive;
        if (!await presenter.PresentAsync(terms, AcceptedRevision is not null, ct))
            return StartupEulaOutcome.Declined;
        settings.SetUserSetting(AcceptedRevisionSetting, terms.Revision);
        return StartupEulaOutcome.Admitted;
    }
}
