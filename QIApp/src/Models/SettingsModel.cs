/*
 * Loads the user's settings from the settings store into observable properties, each with its own
 * default when the store holds none. Save writes them back under the same keys. The constructor
 * assigns the backing fields directly, so loading raises no change notifications. The color mode
 * is stored as a nullable bool under "IsDarkMode", and ThemeSelection combines the theme and the
 * mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using QI.App.UI.Services;
using QI.App.UI.Theming;

namespace QI.App.Models;

/// <summary>The user's settings as the settings workspace edits them; <see cref="Save"/> writes them to the store.</summary>
public sealed partial class SettingsModel : ObservableObject
{
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _noSplash;
    [ObservableProperty] private bool _keepAdministratorAccessUntilQuickInstallerCloses;
    [ObservableProperty] private bool _notifyAfterAutomaticUpdates;
    [ObservableProperty] private string _themeId;
    [ObservableProperty] private ThemeColorMode _colorMode;
    [ObservableProperty] private string _uiLanguage;
    [ObservableProperty] private bool? _diagnosticSharing;
    [ObservableProperty] private bool? _usageAnalytics;
    [ObservableProperty] private IReadOnlyList<string> _portableScanPaths;

    public SettingsModel(SettingsStorageService storage)
    {
        // AppViewSettings reads the same store, but Save below does not write it.
        AppViewSettings = new AppViewSettings(storage);
        _minimizeToTray = storage.GetUserSetting(nameof(MinimizeToTray), true);
        _noSplash = storage.GetUserSetting(nameof(NoSplash), false);
        _keepAdministratorAccessUntilQuickInstallerCloses = storage.GetUserSetting(nameof(KeepAdministratorAccessUntilQuickInstallerCloses), false);
        _notifyAfterAutomaticUpdates = storage.GetUserSetting(nameof(NotifyAfterAutomaticUpdates), true);
        _themeId = storage.GetUserSetting(nameof(ThemeId), ThemeSelection.Default.ThemeId);
        // The stored value is a nullable bool: true maps to Dark, false to Light, and a missing or
        // null value to System, which Save writes back as null.
        _colorMode = storage.GetUserSetting<bool?>("IsDarkMode", null) switch
        {
            true => ThemeColorMode.Dark,
            false => ThemeColorMode.Light,
            null => ThemeColorMode.System,
        };
        // Falls back to the name of the current UI culture, for example "en-US", when no language
        // was stored.
        _uiLanguage = storage.GetUserSetting(nameof(UiLanguage), System.Globalization.CultureInfo.CurrentUICulture.Name);
        // Null stays null here, since no default choice is made for either setting, and Save
        // writes null back unchanged.
        _diagnosticSharing = storage.GetUserSetting<bool?>(nameof(DiagnosticSharing), null);
        _usageAnalytics = storage.GetUserSetting<bool?>(nameof(UsageAnalytics), null);
        // A stored null or a missing list falls back to the shared default: a single PortableApps
        // folder under the user profile.
        _portableScanPaths = storage.GetUserSetting<string[]?>(nameof(PortableScanPaths), null) ?? DefaultPortableScanPaths;
    }

    /// <summary>Where portable apps are looked for until the user sets other folders.</summary>
    public static IReadOnlyList<string> DefaultPortableScanPaths { get; } =
        [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PortableApps")];

    public AppViewSettings AppViewSettings { get; }

    /// <summary>
    /// A new value is built on each read, so it always reflects the current ThemeId and ColorMode.
    /// </summary>
    public ThemeSelection ThemeSelection => new(ThemeId, ColorMode);

    public void Save(SettingsStorageService storage)
    {
        storage.SetUserSetting(nameof(MinimizeToTray), MinimizeToTray);
        storage.SetUserSetting(nameof(NoSplash), NoSplash);
        storage.SetUserSetting(nameof(KeepAdministratorAccessUntilQuickInstallerCloses), KeepAdministratorAccessUntilQuickInstallerCloses);
        storage.SetUserSetting(nameof(NotifyAfterAutomaticUpdates), NotifyAfterAutomaticUpdates);
        storage.SetUserSetting(nameof(ThemeId), ThemeId);
        storage.SetUserSetting<bool?>("IsDarkMode", ColorMode switch
        {
            ThemeColorMode.Dark => true,
            ThemeColorMode.Light => false,
            _ => null,
        });
        storage.SetUserSetting(nameof(UiLanguage), UiLanguage);
        storage.SetUserSetting(nameof(DiagnosticSharing), DiagnosticSharing);
        storage.SetUserSetting(nameof(UsageAnalytics), UsageAnalytics);
        // The list is written as an array copy, the same form the constructor reads back.
        storage.SetUserSetting(nameof(PortableScanPaths), PortableScanPaths.ToArray());
    }
}
