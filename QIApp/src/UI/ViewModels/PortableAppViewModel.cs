using QI.App.Logic.AppCataloguing;
using QI.App.Models;

namespace QI.App.UI.ViewModels;

/// <summary>A row of the portable apps list: a program found under a scan path.</summary>
public sealed class PortableAppViewModel(DetectedApp app, AppSettingsModel appSettings, PortableAppsViewModel host)
    : AppModelBase(app, appSettings, host)
{
    public string InstallExecutable => App.Executable ?? string.Empty;

    public string DisplayPublisher => AppPublisher;
}
