// Stands in for ZalnoRia.Core.WPF's window utilities.
namespace ZalnoRia.Core.WPF.Utils;

public static class WindowExtensions
{
    private static readonly DependencyProperty ShowInTaskbarWhenMinimizedProperty = DependencyProperty.RegisterAttached(
        "ShowInTaskbarWhenMinimized", typeof(bool), typeof(WindowExtensions), new PropertyMetadata(true));

    /// <summary>
    /// With false, minimizing the window hides it (it lives on in the tray); restoring it shows it in
    /// the taskbar again.
    /// </summary>
    public static void SetShowInTaskbarWhenMinimized(this Window window, bool show)
    {
        if (window.ReadLocalValue(ShowInTaskbarWhenMinimizedProperty) == DependencyProperty.UnsetValue)
            window.StateChanged += OnStateChanged;
        window.SetValue(ShowInTaskbarWhenMinimizedProperty, show);
    }

    private static void OnStateChanged(object? sender, EventArgs e)
    {
        if (sender is not Window window)
            return;
        var minimizedToTray = window.WindowState == WindowState.Minimized
            && !(bool)window.GetValue(ShowInTaskbarWhenMinimizedProperty);
        window.ShowInTaskbar = !minimizedToTray;
        if (minimizedToTray)
            window.Hide();
    }
}
