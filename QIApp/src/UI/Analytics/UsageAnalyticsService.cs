using System.Runtime.InteropServices;
using QI.App.Web;

namespace QI.App.UI.Analytics;

/// <summary>Sends usage analytics and their deletions to QuickInstaller's web service.</summary>
public sealed class UsageAnalyticsService(
    IAnalyticsConsentSource consent,
    AnalyticsIdentifierManager identifiers,
    QIWebServiceClient webService) : IAnalyticsDeletionService, IActiveInstallationAnalytics
{
    internal const string EventsPath = "api/analytics/events";
    internal const string DeletionsPath = "api/analytics/deletions";

    /// <summary>An identifier stays queued until the web service has taken its deletion.</summary>
    public async Task ProcessPendingAsync(CancellationToken cancellationToken)
    {
        foreach (var identifier in identifiers.PendingDeletions)
        {
            await webService.PostAsync(DeletionsPath, new { installationId = identifier }, cancellationToken);
            identifiers.CompleteDeletion(identifier);
        }
    }

    /// <summary>Sends nothing without the user's consent.</summary>
    public async Task RecordActivityAsync(CancellationToken cancellationToken)
    {
        if (!consent.HasFreshAffirmativeConsent)
            return;
        await webService.PostAsync(EventsPath, new
        {
            installationId = identifiers.GetOrCreateCurrent(),
            eventName = "ActiveInstallation",
            clientVersion = QIWebServiceClient.ClientVersion,
            operatingSystem = RuntimeInformation.OSDescription,
            portable = ClientBuildIdentity.IsPortable,
            occurredAt = DateTimeOffset.UtcNow,
        }, cancellationToken);
    }
}
