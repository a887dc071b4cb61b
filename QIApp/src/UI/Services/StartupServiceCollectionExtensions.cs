/*
 * Registers the start-up singletons with TryAdd, so any registration the host made earlier wins.
 * Logging uses the shared LoggerFactory with the generic logger adapter. The analytics and
 * diagnostics interfaces are forwarded to one UsageAnalyticsService and one DiagnosticReportQueue.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using QI.App.UI.Analytics;
using QI.App.UI.Diagnostics;
using QI.App.UI.Logging;
using QI.App.Web;

namespace QI.App.UI.Services;

/// <summary>The start-up services App resolves: logging, settings, web service, EULA, analytics and diagnostics.</summary>
public static class StartupServiceCollectionExtensions
{
    /// <summary>The EULA admission also needs an <see cref="IClientEulaPresenter"/>, which App registers.</summary>
    public static IServiceCollection AddStartupServices(this IServiceCollection services)
    {
        services.TryAddSingleton(LogHelper.LoggerFactory);
        services.TryAddSingleton(typeof(ILogger<>), typeof(Logger<>));
        services.TryAddSingleton<SettingsStorageService>();
        services.TryAddSingleton<QIWebServiceClient>();
        services.TryAddSingleton<IEulaAcceptanceService, EulaAcceptanceService>();
        services.TryAddSingleton<IAnalyticsConsentSource, SettingsAnalyticsConsentSource>();
        services.TryAddSingleton<AnalyticsIdentifierManager>();
        services.TryAddSingleton<UsageAnalyticsService>();
        // Each factory forwards to the concrete registration so every interface resolves to the
        // same instance. Registering the interfaces directly would give separate instances with
        // separate state, such as a second diagnostic queue that is never started.
        services.TryAddSingleton<IAnalyticsDeletionService>(provider => provider.GetRequiredService<UsageAnalyticsService>());
        services.TryAddSingleton<IActiveInstallationAnalytics>(provider => provider.GetRequiredService<UsageAnalyticsService>());
        services.TryAddSingleton<DiagnosticReportQueue>();
        services.TryAddSingleton<IFailureReporter>(provider => provider.GetRequiredService<DiagnosticReportQueue>());
        services.TryAddSingleton<IDiagnosticLifecycleService>(provider => provider.GetRequiredService<DiagnosticReportQueue>());
        return services;
    }
}
