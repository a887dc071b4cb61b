namespace QI.App.Views;

/// <summary>Brings a window in front of the user: shown, restored and activated.</summary>
internal static class WindowForeground
{
    public static void BringForward(Window window)
    {
        if (!window.IsVisible)
            window.Show();
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        // Toggling Topmost lifts the window above others even when Windows refuses the activation.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }
}
