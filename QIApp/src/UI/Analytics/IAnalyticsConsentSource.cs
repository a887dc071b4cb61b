namespace QI.App.UI.Analytics;

/// <summary>The user's consent to usage analytics.</summary>
public interface IAnalyticsConsentSource
{
    /// <summary>True when the user agrees to usage analytics now; read anew on each call.</summary>
    bool HasFreshAffirmativeConsent { get; }
}
