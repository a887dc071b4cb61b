// Stands in for MaterialDesignThemes' DialogHost: shows DialogContent above the window's content (in
// the window's adorner layer, over the host, behind a scrim) while IsOpen, and moves keyboard focus
// into it when it opens and back to the element that held it when it closes; raises DialogOpened
// and DialogClosed when IsOpen changes.
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public class DialogHost : ContentControl
{
    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(DialogHost),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

    public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
        nameof(DialogContent), typeof(object), typeof(DialogHost));

    private DialogAdorner? _dialog;
    private IInputElement? _focusBeforeOpen;

    static DialogHost()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));

    public DialogHost() => Loaded += (_, _) => ShowDialog(IsOpen);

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
        host.ShowDialog((bool)e.NewValue);
        if ((bool)e.NewValue)
            host.DialogOpened?.Invoke(host, EventArgs.Empty);
        else
            host.DialogClosed?.Invoke(host, EventArgs.Empty);
    }

    private void ShowDialog(bool open)
    {
        // Before the host is in a window there is no layer yet; Loaded shows the dialog then.
        if (AdornerLayer.GetAdornerLayer(this) is not { } layer)
            return;
        _dialog ??= new DialogAdorner(this);
        var shown = VisualTreeHelper.GetParent(_dialog) is not null;
        if (!open && shown)
        {
            layer.Remove(_dialog);
            if (_focusBeforeOpen is not null)
                Keyboard.Focus(_focusBeforeOpen);
        }
        if (!open || shown)
            return;
        _focusBeforeOpen = Keyboard.FocusedElement;
        layer.Add(_dialog);
        // Once it is laid out, focus goes to the dialog's first control, so keys reach the dialog.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => _dialog.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
    }

    /// <summary>The scrim over the host, with DialogContent centred on the window's background.</summary>
    private sealed class DialogAdorner : Adorner
    {
        private readonly Grid _scrim;

        public DialogAdorner(DialogHost host) : base(host)
        {
            var content = new ContentPresenter();
            content.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(DialogContent)) { Source = host });
            var surface = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(16),
                Child = content,
            };
            surface.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1),
            });
            _scrim = new Grid { Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)), Children = { surface } };
            AddVisualChild(_scrim);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _scrim;

        protected override Size ArrangeOverride(Size finalSize)
        {
            _scrim.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
