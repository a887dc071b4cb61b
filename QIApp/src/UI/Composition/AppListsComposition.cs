using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QI.App.UI.Services;
using QI.App.UI.ViewModels;
using QI.App.Web;
using QI.PrivilegedOperations;

namespace QI.App.UI.Composition;

/// <summary>The registrations of the browse, installed and portable app lists.</summary>
public static class AppListsComposition
{
    /// <summary>
    /// Adds the three lists and their catalogue client. Needs the settings store, the settings view
    /// model, the web service client, loggers and the privileged host client.
    /// </summary>
    public static IServiceCollection AddAppLists(this IServiceCollection services)
    {
        services.AddSingleton<CatalogueClient>();
        services.AddSingleton<IBrowseAppsViewModel, BrowseAppsViewModel>();
        services.AddSingleton<IInstalledAppsViewModel, InstalledAppsViewModel>();
        services.AddSingleton<IPortableAppsViewModel>(provider => new PortableAppsViewModel(
            provider.GetRequiredService<CatalogueClient>(),
            provider.GetRequiredService<IPrivilegedHostHandoffClient>(),
            provider.GetRequiredService<SettingsStorageService>(),
            () => provider.GetRequiredService<SettingsViewModel>().Settings.PortableScanPaths,
            provider.GetRequiredService<ILogger<PortableAppsViewModel>>()));
        return services;
    }
}
