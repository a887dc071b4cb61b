using QI.App.UI.Services;

namespace QI.App.UI.Analytics;

/// <summary>
/// The anonymous identifier usage analytics are sent under, and the identifiers whose data the
/// web service is still to delete. Both are kept in the settings.
/// </summary>
public sealed class AnalyticsIdentifierManager(SettingsStorageService settings)
{
    internal const string CurrentSetting = "AnalyticsInstallationId";
    internal const string PendingDeletionsSetting = "AnalyticsPendingDeletions";

    /// <summary>The identifiers queued for deletion, oldest first.</summary>
    public IReadOnlyList<string> PendingDeletions => settings.GetUserSetting<List<string>?>(PendingDeletionsSetting, null) ?? [];

    /// <summary>The current identifier; a new random one when there is none.</summary>
    public string GetOrCreateCurrent()
    {
        if (settings.GetUserSetting<string?>(CurrentSetting, null) is { Length: > 0 } current)
            return current;
        var created = Guid.NewGuid().ToString("N");
        settings.SetUserSetting(CurrentSetting, created);
        return created;
    }

    /// <summary>
    /// Queues the current identifier for deletion and forgets it, so analytics agreed to later
    /// start under a new identifier that cannot be linked to the old one.
    /// </summary>
    public Task QueueCurrentForDeletionAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (settings.GetUserSetting<string?>(CurrentSetting, null) is { Length: > 0 } current)
        {
            settings.SetUserSetting(PendingDeletionsSetting, PendingDeletions.Append(current).Distinct().ToList());
            settings.SetUserSetting<string?>(CurrentSetting, null);
        }
        return Task.CompletedTask;
    }

    /// <summary>Drops an identifier the web service has deleted the data of.</summary>
    public void CompleteDeletion(string identifier)
        => settings.SetUserSetting(PendingDeletionsSetting, PendingDeletions.Where(pending => pending != identifier).ToList());
}
