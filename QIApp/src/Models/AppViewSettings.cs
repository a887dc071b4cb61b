using CommunityToolkit.Mvvm.ComponentModel;
using QI.App.UI.Services;

namespace QI.App.Models;

/// <summary>How the main window starts; written to the settings store as soon as it changes.</summary>
public sealed class AppViewSettings(SettingsStorageService storage) : ObservableObject
{
    private const string AppStartNextMinimizedKey = "AppStartNextMinimized";

    /// <summary>A one-time request that the next start opens minimized.</summary>
    public bool AppStartNextMinimized
    {
        get => storage.GetUserSetting(AppStartNextMinimizedKey, false);
        set
        {
            if (value == AppStartNextMinimized)
                return;
            storage.SetUserSetting(AppStartNextMinimizedKey, value);
            OnPropertyChanged();
        }
    }
}
