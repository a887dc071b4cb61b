/*
 * Works like the installed-apps view model, except that detection scans the folders scanPaths
 * returns, and each app becomes a PortableAppViewModel row.
 */
using Microsoft.Extensions.Logging;
using QI.App.Logic.AppCataloguing;
using QI.App.Models;
using QI.App.UI.Services;
using QI.App.Web;
using QI.PrivilegedOperations;

namespace QI.App.UI.ViewModels;

/// <summary>The portable apps under the folders the settings have the client scan, matched to the catalogue.</summary>
public sealed class PortableAppsViewModel(
    CatalogueClient catalogue,
    IPrivilegedHostHandoffClient privilegedHost,
    SettingsStorageService settings,
    Func<IReadOnlyList<string>> scanPaths,
    ILogger<PortableAppsViewModel> logger)
    : UpdatableAppsViewModel(catalogue, privilegedHost, settings, logger), IPortableAppsViewModel
{
    /// <summary>
    /// scanPaths is called on every detection, so a change to the scanned folders is picked up
    /// without rebuilding this view model.
    /// </summary>
    protected override IReadOnlyList<DetectedApp> DetectApps() => PortableAppScanner.Scan(scanPaths());

    protected override AppModelBase CreateRow(DetectedApp app, AppSettingsModel appSettings) => new PortableAppViewModel(app, appSettings, this);
}
