/*
 * Base for grid cells that paint themselves instead of using templates: it paints the background,
 * offers text layout and hyperlink helpers, and keeps the cell subscribed to PropertyChanged on
 * its current data item so subclasses redraw when the item changes. Subscription follows
 * DataContext changes and Loaded, and ends on Unloaded. Each attach first detaches the previous
 * item, so an item is never subscribed twice. Notifications raised on other threads are marshalled
 * to the dispatcher before OnDataItemChanged runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using QI.App.Models;
using QI.App.UI.Controls;
using QI.App.UI.Theming;
using QI.App.UI.ViewModels;
using System.Windows.Media;

namespace QI.App.Controls;

public abstract class DrawnAppsGridCell : System.Windows.Controls.Control
{
    private INotifyPropertyChanged? _dataItem;

    protected DrawnAppsGridCell()
    {
        // A non-null transparent background, painted over the full RenderSize in OnRender, makes
        // the whole cell hit-testable; the cell stays out of focus and tab order.
        Background = Brushes.Transparent;
        Focusable = false;
        IsTabStop = false;
        SnapsToDevicePixels = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        RenderOptions.SetEdgeMode(this, EdgeMode.Unspecified);
        DataContextChanged += OnCellDataContextChanged;
        Loaded += (_, _) => AttachDataItem(DataContext);
        Unloaded += (_, _) => DetachDataItem();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(Background ?? Brushes.Transparent, null, new Rect(RenderSize));
        base.OnRender(drawingContext);
    }

    /// <summary>
    /// Two stacked text lines: with ActualHeight 36 and the normal inset of 4, each line is (36 -
    /// 8) / 2 = 14 high, starting at y 4; compact density drops the inset to 0, giving 18.
    /// </summary>
    protected double StackedLineInset => Density.GetIsCompact(this)
        ? 0
        : 4;

    protected double StackedLineTop => StackedLineInset;

    protected double StackedLineHeight
    {
        get => Math.Max(0, (ActualHeight - StackedLineInset * 2) / 2);
    }

    protected FormattedText FormatText(
        string text,
        double? fontSize = null,
        FontWeight? fontWeight = null,
        Brush? foreground = null)
    {
        // Null text becomes empty, overlong text is trimmed with an ellipsis once a width limit is
        // set, and PixelsPerDip comes from the cell's DPI.
        return new FormattedText(
            text ?? string.Empty,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection,
            new Typeface(FontFamily, FontStyle, fontWeight ?? FontWeight, FontStretch),
            fontSize ?? FontSize,
            foreground ?? Foreground,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            Trimming = TextTrimming.CharacterEllipsis,
        };
    }

    /// <summary>
    /// Returns the rectangle the text actually occupies, so callers can hit-test it, or Rect.Empty
    /// for empty text or bounds with no area.
    /// </summary>
    protected Rect DrawText(
        DrawingContext drawingContext,
        string text,
        Rect bounds,
        double? fontSize = null,
        FontWeight? fontWeight = null,
        Brush? foreground = null,
        TextAlignment alignment = TextAlignment.Left,
        TextDecorationCollection? textDecorations = null)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0 || string.IsNullOrEmpty(text))
            return Rect.Empty;

        var formatted = FormatText(text, fontSize, fontWeight, foreground);
        // Read before MaxTextWidth is set, so it measures the untrimmed text.
        var contentWidth = formatted.WidthIncludingTrailingWhitespace;
        formatted.MaxTextWidth = Math.Max(1, bounds.Width);
        formatted.MaxTextHeight = Math.Max(1, bounds.Height);
        formatted.TextAlignment = alignment;
        if (textDecorations != null)
            formatted.SetTextDecorations(textDecorations);

        // Centres the text vertically within the bounds, never above their top.
        var top = bounds.Top + Math.Max(0, (bounds.Height - formatted.Height) / 2);
        drawingContext.DrawText(formatted, new Point(bounds.Left, top));

        // Placement follows the alignment: for bounds from 0 to 100 and 60-wide text, right
        // alignment gives left 40 and centre gives 20; text wider than the bounds is reported at
        // the bounds' width.
        var renderedWidth = Math.Min(bounds.Width, contentWidth);
        var left = alignment switch
        {
            TextAlignment.Right => bounds.Right - renderedWidth,
            TextAlignment.Center => bounds.Left + (bounds.Width - renderedWidth) / 2,
            _ => bounds.Left,
        };
        return new Rect(left, top, renderedWidth, Math.Min(bounds.Height, formatted.Height));
    }

    protected Rect DrawCellHyperlinkText(
        DrawingContext drawingContext,
        string text,
        Rect bounds,
        bool isHovered,
        double? fontSize = null)
    {
        // Hovered links use the action brush, falling back to Foreground when that resource is
        // missing.
        var linkForeground = isHovered
            ? TryFindResource("QI.Brush.Action.Primary") as Brush ?? Foreground
            : Foreground;
        return DrawText(
            drawingContext,
            text,
            bounds,
            fontSize,
            foreground: linkForeground,
            textDecorations: TextDecorations.Underline);
    }

    /// <summary>
    /// Takes the subclass's own hover field by reference and redraws only when its value changes.
    /// </summary>
    protected void SetCellHyperlinkHovered(ref bool hoverState, bool isHovered)
    {
        if (hoverState == isHovered)
            return;

        hoverState = isHovered;
        InvalidateVisual();
    }

    protected static string ResourceText(string key, string fallback)
    {
        // Falls back when there is no running application or no such key.
        return Application.Current?.TryFindResource(key)?.ToString() ?? fallback;
    }

    protected void SetRenderedAutomationName(string name)
    {
        AutomationProperties.SetName(this, name);
    }

    protected virtual void OnDataItemChanged()
    {
        InvalidateVisual();
    }

    /// <summary>
    /// Runs on every detach, even when no item is attached.
    /// </summary>
    protected virtual void OnDataItemDetaching()
    {
    }

    private void OnCellDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        AttachDataItem(e.NewValue);
    }

    private void AttachDataItem(object? dataItem)
    {
        DetachDataItem();
        _dataItem = dataItem as INotifyPropertyChanged;
        if (_dataItem != null)
            _dataItem.PropertyChanged += OnDataItemPropertyChanged;
        OnDataItemChanged();
    }

    private void DetachDataItem()
    {
        OnDataItemDetaching();
        if (_dataItem == null)
            return;

        _dataItem.PropertyChanged -= OnDataItemPropertyChanged;
        _dataItem = null;
    }

    private void OnDataItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Work queued from other threads runs at DataBind priority; the sender is compared with
        // the item attached at that moment, so a notification from an item detached in the
        // meantime is dropped.
        if (Dispatcher.CheckAccess())
        {
            if (ReferenceEquals(sender, _dataItem))
                OnDataItemChanged();
        }
        else
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, () =>
            {
                if (ReferenceEquals(sender, _dataItem))
                    OnDataItemChanged();
            });
        }
    }
}

/// <summary>
/// Reports a drawn cell to UI Automation as a text element in both the content and control views.
/// </summary>
internal sealed class DrawnTextCellAutomationPeer : FrameworkElementAutomationPeer
{
    public DrawnTextCellAutomationPeer(DrawnAppsGridCell owner)
        : base(owner)
    {
    }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;

    protected override bool IsContentElementCore() => true;

    protected override bool IsControlElementCore() => true;
}
