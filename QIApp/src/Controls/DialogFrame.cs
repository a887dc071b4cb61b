/*
 * Dialog surface with a header and content that closes through a bindable command: pressing Escape
 * anywhere inside runs CloseCommand with CloseCommandParameter.
 */
using System.Windows.Input;

namespace QI.App.Controls;

/// <summary>
/// Shared header + content surface for dialogs.
/// </summary>
public class DialogFrame : HeaderedContentControl
{
    public static readonly DependencyProperty CloseCommandProperty =
        DependencyProperty.Register(nameof(CloseCommand), typeof(ICommand), typeof(DialogFrame));

    public static readonly DependencyProperty CloseCommandParameterProperty =
        DependencyProperty.Register(nameof(CloseCommandParameter), typeof(object), typeof(DialogFrame));

    public ICommand? CloseCommand
    {
        get => (ICommand?)GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    public object? CloseCommandParameter
    {
        get => GetValue(CloseCommandParameterProperty);
        set => SetValue(CloseCommandParameterProperty, value);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        // Handled in the preview pass, so Escape is seen before inner controls get it. When no
        // command is set or it cannot execute, the key is left unhandled.
        if (e.Key != Key.Escape || CloseCommand?.CanExecute(CloseCommandParameter) != true)
            return;
        CloseCommand.Execute(CloseCommandParameter);
        e.Handled = true;
    }
}
