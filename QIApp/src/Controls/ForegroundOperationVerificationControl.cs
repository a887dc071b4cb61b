/*
 * A Border that starts collapsed and invisible to hit testing, carrying only an Owner string that
 * defaults to empty.
 */
namespace QI.App.Controls;

public sealed class ForegroundOperationVerificationControl : Border
{
    public static readonly DependencyProperty OwnerProperty = DependencyProperty.Register(
        nameof(Owner),
        typeof(string),
        typeof(ForegroundOperationVerificationControl),
        new PropertyMetadata(string.Empty));

    public ForegroundOperationVerificationControl()
    {
        Visibility = Visibility.Collapsed;
        IsHitTestVisible = false;
    }

    public string Owner
    {
        get => (string)GetValue(OwnerProperty);
        set => SetValue(OwnerProperty, value);
    }
}
