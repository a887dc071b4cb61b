using QI.App.UI.Services;

namespace QI.App.UI.Analytics;

/// <summary>
/// Consent as stored in the settings ("UsageAnalytics"), read from the file on each call so a
/// choice made by Setup or in the settings page counts at once. No choice is no consent.
/// </summary>
public sealed class SettingsAnalyticsConsentSource(SettingsStorageService settings) : IAnalyticsConsentSource
{
    public const string ConsentSetting = "UsageAnalytics";

    public bool HasFreshAffirmativeConsent => settings.GetUserSetting<bool?>(ConsentSetting, null) == true;
}
