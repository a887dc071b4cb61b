// Stands in for ZalnoRia.Core.WPF's SplashWindow: a borderless window naming the product while it starts.
using System.Reflection;
using System.Windows.Controls;

namespace ZalnoRia.Core.WPF.Controls;

public sealed class SplashWindow : Window
{
    private SplashWindow(bool topmost)
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = topmost;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new TextBlock
        {
            Text = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product,
            FontSize = 28,
            Margin = new Thickness(48, 32, 48, 32),
        };
    }

    /// <summary>Creates and shows the splash screen.</summary>
    public static SplashWindow Show(bool topmost)
    {
        var splash = new SplashWindow(topmost);
        splash.Show();
        return splash;
    }

    public void CloseSplashScreen() => Close();

    /// <summary>Puts the splash screen in front of other windows.</summary>
    public void BringForward()
    {
        if (!IsVisible)
            return;
        Activate();
        Topmost = true;
        Topmost = false;
    }
}
