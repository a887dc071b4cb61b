// Stands in for MahApps.Metro's MetroWindow: a window that shows its left and right window
// commands in a bar above its content.
namespace MahApps.Metro.Controls;

public class MetroWindow : Window
{
    public static readonly DependencyProperty LeftWindowCommandsProperty = DependencyProperty.Register(
        nameof(LeftWindowCommands), typeof(WindowCommands), typeof(MetroWindow));

    public static readonly DependencyProperty RightWindowCommandsProperty = DependencyProperty.Register(
        nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow));

    static MetroWindow()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));

    public WindowCommands? LeftWindowCommands
    {
        get => (WindowCommands?)GetValue(LeftWindowCommandsProperty);
        set => SetValue(LeftWindowCommandsProperty, value);
    }

    public WindowCommands? RightWindowCommands
    {
        get => (WindowCommands?)GetValue(RightWindowCommandsProperty);
        set => SetValue(RightWindowCommandsProperty, value);
    }
}
