// Stands in for ZalnoRia.Core.WPF's SplashWindow: a borderless window naming the product while it starts.
// The window runs on a thread of its own with its own dispatcher, so it is no window of the application
// and closing it never ends the app; its members are called from the UI thread.
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ZalnoRia.Core.WPF.Controls;

public sealed class SplashWindow
{
    private readonly Window _window;

    private SplashWindow(Window window) => _window = window;

    /// <summary>Creates and shows the splash screen; a failure to show it is thrown to the caller.</summary>
    public static SplashWindow Show(bool topmost)
    {
        Window? window = null;
        ExceptionDispatchInfo? failure = null;
        using var shown = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                window = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Topmost = topmost,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new TextBlock
                    {
                        Text = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product,
                        FontSize = 28,
                        Margin = new Thickness(48, 32, 48, 32),
                    },
                };
                // The thread's dispatcher, and so the thread, ends once the window has closed.
                window.Closed += (_, _) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                window.Show();
            }
            catch (Exception exception)
            {
                failure = ExceptionDispatchInfo.Capture(exception);
            }
            finally
            {
                shown.Set();
            }
            if (failure is null)
                Dispatcher.Run();
        })
        { IsBackground = true, Name = "Splash" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        shown.Wait();
        failure?.Throw();
        return new SplashWindow(window!);
    }

    public void CloseSplashScreen() => _window.Dispatcher.BeginInvoke(_window.Close);

    /// <summary>Puts the splash screen in front of other windows.</summary>
    public void BringForward() => _window.Dispatcher.BeginInvoke(() =>
    {
        if (!_window.IsVisible)
            return;
        _window.Activate();
        _window.Topmost = true;
        _window.Topmost = false;
    });
}
