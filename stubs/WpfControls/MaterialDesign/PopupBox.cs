// Stands in for MaterialDesignThemes' PopupBox: a toggle showing ToggleContent that opens
// PopupContent in a popup below it.
namespace MaterialDesignThemes.Wpf;

public class PopupBox : ContentControl
{
    public static readonly DependencyProperty ToggleContentProperty = DependencyProperty.Register(
        nameof(ToggleContent), typeof(object), typeof(PopupBox));

    public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(
        nameof(PopupContent), typeof(object), typeof(PopupBox));

    /// <summary>
    /// Here IsPopupOpen only stores a value; in MaterialDesignThemes, changing it opens or closes
    /// the popup and raises Opened or Closed.
    /// </summary>
    public static readonly DependencyProperty IsPopupOpenProperty = DependencyProperty.Register(
        nameof(IsPopupOpen), typeof(bool), typeof(PopupBox),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    static PopupBox()
        => DefaultStyleKeyProperty.OverrideMetadata(typeof(PopupBox), new FrameworkPropertyMetadata(typeof(PopupBox)));

    public object? ToggleContent
    {
        get => GetValue(ToggleContentProperty);
        set => SetValue(ToggleContentProperty, value);
    }

    public object? PopupContent
    {
        get => GetValue(PopupContentProperty);
        set => SetValue(PopupContentProperty, value);
    }

    public bool IsPopupOpen
    {
        get => (bool)GetValue(IsPopupOpenProperty);
        set => SetValue(IsPopupOpenProperty, value);
    }
}
