using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using QI.App.UI.Analytics;
using QI.App.UI.Diagnostics;
using QI.App.UI.Services;
using QI.App.Web;
using QIWebService;
using Xunit;

namespace QuickInstaller.Tests.Startup;

/// <summary>Runs against the web service stand-in, hosted in this process on a free loopback port.</summary>
public sealed class AnalyticsConsentTests
{
    [Fact(Timeout = 60000)]
    public async Task Consent_gates_what_usage_analytics_and_diagnostics_send()
    {
        var folder = Directory.CreateTempSubdirectory("qi-analytics").FullName;
        await using var service = QIWebServiceHost.Create(["--urls=http://127.0.0.1:0", "--DataDirectory=" + folder]);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(50));
        await service.StartAsync(stop.Token);
        var settings = new SettingsStorageService(Path.Combine(folder, "settings.json"));
        settings.SetUserSetting(QIWebServiceClient.AddressSetting,
            service.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single() + "/");
        var web = new QIWebServiceClient(settings);
        var consent = new SettingsAnalyticsConsentSource(settings);
        var identifiers = new AnalyticsIdentifierManager(settings);
        var analytics = new UsageAnalyticsService(consent, identifiers, web);
        var diagnostics = new DiagnosticReportQueue(settings, web, NullLogger<DiagnosticReportQueue>.Instance);
        var failure = FailureContext.QuickInstaller(FailureOccurrence.For(new InvalidOperationException("boom")),
            new InvalidOperationException("boom"), false, FailureExpectation.Unexpected, CancellationOrigin.None, default);

        // App's start-up analytics step, as RunUsageAnalyticsAsync runs it.
        async Task RunUsageAnalytics()
        {
            if (!consent.HasFreshAffirmativeConsent)
                await identifiers.QueueCurrentForDeletionAsync(default);
            await analytics.ProcessPendingAsync(default);
            await analytics.RecordActivityAsync(default);
        }

        await RunUsageAnalytics();
        Assert.False(diagnostics.TryQueue(failure));
        settings.SetUserSetting(SettingsAnalyticsConsentSource.ConsentSetting, true);
        settings.SetUserSetting(DiagnosticReportQueue.ConsentSetting, true);
        await RunUsageAnalytics();
        var identifier = identifiers.GetOrCreateCurrent();
        Assert.True(diagnostics.TryQueue(failure));
        settings.SetUserSetting(SettingsAnalyticsConsentSource.ConsentSetting, false);
        await RunUsageAnalytics();
        await diagnostics.StartAsync(stop.Token);

        var received = Path.Combine(folder, QIWebServiceHost.ReceivedFileName);
        List<JsonElement> Received() => File.Exists(received)
            ? File.ReadAllLines(received).Select(line => JsonDocument.Parse(line).RootElement).ToList()
            : [];
        while (!Received().Any(entry => entry.GetProperty("kind").GetString() == "diagnostic"))
            await Task.Delay(50, stop.Token);
        await service.StopAsync(stop.Token);

        Assert.Equal(
            [("analytics-event", identifier), ("analytics-deletion", identifier), ("diagnostic", failure.Occurrence.Id.ToString())],
            Received().Select(entry => (entry.GetProperty("kind").GetString(), entry.GetProperty("body")
                .GetProperty(entry.GetProperty("kind").GetString() == "diagnostic" ? "occurrenceId" : "installationId").GetString())));
        Assert.Empty(identifiers.PendingDeletions);
        Assert.NotEqual(identifier, identifiers.GetOrCreateCurrent());
        Directory.Delete(folder, true);
    }
}
