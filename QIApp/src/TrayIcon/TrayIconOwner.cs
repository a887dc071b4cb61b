using H.NotifyIcon;
using Microsoft.Extensions.Logging;
using QI.App.Views;

namespace TrayIcon;

/// <summary>
/// Owns the tray icon declared as the "NotifyIcon" resource: creates it once the window is loaded,
/// restores the main window on a double click, and removes it on dispose.
/// </summary>
internal sealed class TrayIconOwner(Func<object?> findIcon, ILogger logger) : IDisposable
{
    private TaskbarIcon? _icon;

    /// <summary>True once the icon is in the tray.</summary>
    public bool IsAvailable => _icon is not null;

    /// <summary>A window minimized to the tray leaves the taskbar, but only when the tray icon is there to bring it back.</summary>
    public static bool ShowInTaskbarWhenMinimized(bool minimizeToTray, bool trayAvailable)
        => !(minimizeToTray && trayAvailable);

    public void Initialize()
    {
        if (_icon is not null)
            return;
        try
        {
            if (findIcon() is not TaskbarIcon icon)
            {
                logger.LogWarning("The tray icon resource is missing; minimizing to the tray is unavailable.");
                return;
            }

            icon.ForceCreate(enablesEfficiencyMode: false);
            icon.TrayMouseDoubleClick += OnTrayMouseDoubleClick;
            _icon = icon;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "The tray icon could not be created; minimizing to the tray is unavailable.");
        }
    }

    private static void OnTrayMouseDoubleClick(object sender, RoutedEventArgs e)
    {
        if (Application.Current?.MainWindow is { } window)
            WindowForeground.BringForward(window);
    }

    public void Dispose()
    {
        var icon = _icon;
        _icon = null;
        if (icon is null)
            return;
        icon.TrayMouseDoubleClick -= OnTrayMouseDoubleClick;
        icon.Dispose();
    }
}
