/*
 * Supplies the shared updatable-apps base with its two varying steps: apps are detected by the
 * InstalledAppsRegistry reader, and each detected app becomes an InstalledAppViewModel row holding
 * its settings and this view model.
 */
using Microsoft.Extensions.Logging;
using QI.App.Logic.AppCataloguing;
using QI.App.Models;
using QI.App.UI.Services;
using QI.App.Web;
using QI.PrivilegedOperations;

namespace QI.App.UI.ViewModels;

/// <summary>The apps Windows lists as installed, matched to the catalogue.</summary>
public sealed class InstalledAppsViewModel(
    CatalogueClient catalogue,
    IPrivilegedHostHandoffClient privilegedHost,
    SettingsStorageService settings,
    ILogger<InstalledAppsViewModel> logger)
    : UpdatableAppsViewModel(catalogue, privilegedHost, settings, logger), IInstalledAppsViewModel
{
    protected override IReadOnlyList<DetectedApp> DetectApps() => InstalledAppsRegistry.Read();

    protected override AppModelBase CreateRow(DetectedApp app, AppSettingsModel appSettings) => new InstalledAppViewModel(app, appSettings, this);
}
