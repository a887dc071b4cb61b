// Stands in for MaterialDesignThemes' DrawerHost: shows LeftDrawerContent at the left edge, over
// its content, while IsLeftDrawerOpen.
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public class DrawerHost : ContentControl
{
    public static readonly DependencyProperty IsLeftDrawerOpenProperty = DependencyProperty.Register(
        nameof(IsLeftDrawerOpen), typeof(bool), typeof(DrawerHost),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsLeftDrawerOpenChanged));

    /// <summary>Whether the drawer is drawn; it follows IsLeftDrawerOpen, closing only once the input that closed it is handled.</summary>
    public static readonly DependencyProperty IsLeftDrawerShownProperty = DependencyProperty.Register(
        nameof(IsLeftDrawerShown), typeof(bool), typeof(DrawerHost));

    public static readonly DependencyProperty LeftDrawerContentProperty = DependencyProperty.Register(
        nameof(LeftDrawerContent), typeof(object), typeof(DrawerHost));

    static DrawerHost()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawerHost), new FrameworkPropertyMetadata(typeof(DrawerHost)));

    public bool IsLeftDrawerOpen
    {
        get => (bool)GetValue(IsLeftDrawerOpenProperty);
        set => SetValue(IsLeftDrawerOpenProperty, value);
    }

    public bool IsLeftDrawerShown => (bool)GetValue(IsLeftDrawerShownProperty);

    public object? LeftDrawerContent
    {
        get => GetValue(LeftDrawerContentProperty);
        set => SetValue(LeftDrawerContentProperty, value);
    }

    private static void OnIsLeftDrawerOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (DrawerHost)d;
        // A click inside the drawer that closes it must still reach its button, so hiding waits.
        if ((bool)e.NewValue)
            host.SetValue(IsLeftDrawerShownProperty, true);
        else
            host.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => host.SetValue(IsLeftDrawerShownProperty, host.IsLeftDrawerOpen));
    }
}
