// Stands in for MaterialDesignThemes' DialogHost: shows DialogContent over its content, behind a
// scrim, while IsOpen; raises DialogOpened and DialogClosed when IsOpen changes.
namespace MaterialDesignThemes.Wpf;

public class DialogHost : ContentControl
{
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(DialogHost),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

    public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
        nameof(DialogContent), typeof(object), typeof(DialogHost));

    static DialogHost()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));

    public event EventHandler? DialogOpened;

    public event EventHandler? DialogClosed;

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public object? DialogContent
    {
        get => GetValue(DialogContentProperty);
        set => SetValue(DialogContentProperty, value);
    }

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (DialogHost)d;
        if ((bool)e.NewValue)
            host.DialogOpened?.Invoke(host, EventArgs.Empty);
        else
            host.DialogClosed?.Invoke(host, EventArgs.Empty);
    }
}
