/*
 * Draws a grid cell made of a details expander, a checkbox and an application icon, and turns
 * clicks and UI Automation toggles into changes of the row's IsChecked value. OnRender works out
 * the hit rectangles for the expander and checkbox on every pass. The mouse handlers and the
 * IsCheckBoxAt and IsDetailsExpanderAt queries test points against those stored rectangles, so
 * they reflect the last render. Hover flags are kept per cell and cause a redraw only when they
 * change, and the expander's state is read from the nearest AppsDataGrid found up the visual tree.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using QI.App.Models;
using QI.App.UI.Controls;
using QI.App.UI.Theming;
using QI.App.UI.ViewModels;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace QI.App.Controls;

public sealed class AppsGridCheckIconCell : DrawnAppsGridCell
{
    /// <summary>
    /// Hit rectangles in cell coordinates, rebuilt by each OnRender; Rect.Empty contains no point,
    /// so rows without a checkbox never register hover or clicks.
    /// </summary>
    private Rect _checkHitBounds;
    private Rect _detailsExpanderHitBounds;
    private bool _isCheckHovered;
    private bool _isDetailsExpanderHovered;

    /// <summary>
    /// Exposes the cell to UI Automation as a checkbox whose toggle state mirrors the row's
    /// IsChecked value; null or non-checkable data is reported as Off.
    /// </summary>
    private sealed class CheckIconCellAutomationPeer : FrameworkElementAutomationPeer, IToggleProvider
    {
        private readonly AppsGridCheckIconCell _owner;

        public CheckIconCellAutomationPeer(AppsGridCheckIconCell owner) : base(owner)
        {
            _owner = owner;
        }

        public ToggleState ToggleState
        {
            get
            {
                return (_owner.DataContext as IAppIconChecked)?.IsChecked == true ? ToggleState.On : ToggleState.Off;
            }
        }

        public void Toggle()
        {
            // Automation clients may call from other threads, so the call is run synchronously on
            // the dispatcher and the method returns there.
            if (!_owner.Dispatcher.CheckAccess())
            {
                _owner.Dispatcher.Invoke(_owner.Toggle);
                return;
            }

            // The state is read before and after the toggle so the change event can carry both
            // values.
            var oldState = ToggleState;
            _owner.Toggle();
            // A row that ignores the toggle (browse-earlier, or selection locked) raises no event.
            if (oldState != ToggleState)
                RaisePropertyChangedEvent(TogglePatternIdentifiers.ToggleStateProperty, oldState, ToggleState);
        }

        public override object? GetPattern(PatternInterface patternInterface)
        {
            // Returning this peer for the Toggle pattern is what lets automation clients call
            // Toggle and read ToggleState.
            return patternInterface == PatternInterface.Toggle
                ? this
                : base.GetPattern(patternInterface);
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.CheckBox;

        protected override string GetClassNameCore() => "AppsGridCheckIconCell";
    }

    public AppsGridCheckIconCell()
    {
        AutomationProperties.SetName(this, "Select application");
    }

    /// <summary>
    /// Caps the desired size at 84 by 36, enough for the 24-wide expander, the 24-wide check area
    /// and an icon starting at x 53 (a 26-pixel icon ends at 79).
    /// </summary>
    protected override Size MeasureOverride(Size constraint)
    {
        return new Size(
            Math.Min(84, constraint.Width),
            Math.Min(36, constraint.Height));
    }

    protected override void OnRender(DrawingContext ctx)
    {
        base.OnRender(ctx);
        // Rows without check state, and browse-earlier rows, draw only the background and clear
        // both hit rectangles.
        if (!(DataContext is IAppIconChecked data) || DataContext is BrowseEarlierResultsRow)
        {
            _checkHitBounds = Rect.Empty;
            _detailsExpanderHitBounds = Rect.Empty;
            return;
        }

        // Worked example for ActualHeight 36: the 14-pixel box top is 11, the expander spans x 0
        // to 24 and y 6 to 30, and the check area spans x 24 to 48 and y 6 to 30, so the box at x
        // 29 sits 5 pixels inside it on every side. Math.Max keeps the shapes from starting above
        // a cell shorter than they are.
        var top = Math.Max(
            0,
            (ActualHeight - 14) / 2);
        _detailsExpanderHitBounds = new Rect(
            0,
            Math.Max(0, (ActualHeight - 24) / 2),
            24,
            24);
        _checkHitBounds = new Rect(
            24,
            top - 5,
            24,
            24);
        var boxBounds = new Rect(
            29,
            top,
            14,
            14);
        DrawDetailsExpander(ctx);
        // When the grid hover resource is missing, the hover fill falls back to the primary light
        // brush at 24 percent opacity.
        if (_isCheckHovered)
            ctx.DrawGeometry(
                TryFindResource("QI.Brush.Grid.Hover") as Brush
                    ?? CreateOpacityBrush(
                        TryFindResource("MaterialDesign.Brush.Primary.Light") as Brush ?? Brushes.DodgerBlue,
                        0.24),
                null,
                new RectangleGeometry(_checkHitBounds, 3, 3));
        if (data.IsChecked)
        {
            var checkBrush = TryFindResource("MaterialDesign.Brush.Primary.Light") as Brush ?? Brushes.DodgerBlue;
            var checkGeometry = new StreamGeometry();
            using (var check = checkGeometry.Open())
            {
                check.BeginFigure(new Point(boxBounds.Left + 2.5, top + 7), false, false);
                check.LineTo(new Point(boxBounds.Left + 6, top + 10.5), true, false);
                check.LineTo(new Point(boxBounds.Left + 12, top + 3.5), true, false);
            }

            checkGeometry.Freeze();
            // The tick is widened into an outline with a 2-pixel pen and subtracted from the
            // filled rounded box, so the checkmark shows as a cut-out through which the background
            // is visible.
            var strokedCheck = checkGeometry.GetWidenedPathGeometry(new Pen(Brushes.Black, 2.0));
            var geometry = Geometry.Combine(
                new RectangleGeometry(boxBounds, 2.0, 2.0),
                strokedCheck,
                GeometryCombineMode.Exclude,
                null);
            geometry.Freeze();
            ctx.DrawGeometry(checkBrush, null, geometry);
        }
        else
        {
            // Insetting by 1 keeps the 2-pixel border pen, which is centred on the edge, inside
            // the 14-pixel box.
            var borderBounds = new Rect(
                boxBounds.X + 1,
                boxBounds.Y + 1,
                boxBounds.Width - 2,
                boxBounds.Height - 2);
            ctx.DrawRoundedRectangle(
                Brushes.Transparent,
                UncheckedBorderPen,
                borderBounds,
                1.0,
                1.0);
        }
        if (data.AppIconVisible == Visibility.Visible && data.AppIcon != null)
        {
            // Uses the density resource, or 22 compact and 26 otherwise when it is absent, and
            // centres the icon vertically at x 53, past the check area.
            var iconSize = Density.GetIsCompact(this)
                ? TryFindResource("QI.Icon.AppLogo.Compact") as double?
                    ?? 22
                : TryFindResource("QI.Icon.AppLogo") as double?
                    ?? 26;
            var left = 53;
            ctx.DrawImage(data.AppIcon, new Rect(
                left,
                Math.Max(0, (ActualHeight - iconSize) / 2),
                iconSize,
                iconSize));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hover is recomputed on every move from the rectangles of the last render.
        var point = e.GetPosition(this);
        SetDetailsExpanderHovered(_detailsExpanderHitBounds.Contains(point));
        SetCheckHovered(_checkHitBounds.Contains(point));
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        SetDetailsExpanderHovered(false);
        SetCheckHovered(false);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        var point = e.GetPosition(this);
        // The expander is tested first: at x 24 both rectangles share an edge and Rect.Contains
        // includes edges, so a click there toggles details rather than the check.
        if (_detailsExpanderHitBounds.Contains(point))
        {
            ToggleDetails();
            e.Handled = true;
            return;
        }

        // Clicks outside both areas are left unhandled.
        if (!_checkHitBounds.Contains(point))
            return;

        Toggle();
        e.Handled = true;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new CheckIconCellAutomationPeer(this);
    }

    /// <summary>
    /// Shared by mouse clicks and the automation peer; browse-earlier rows and rows whose host
    /// locks selection stay unchanged, and a data context without check state is ignored.
    /// </summary>
    internal void Toggle()
    {
        if (DataContext is BrowseEarlierResultsRow)
            return;
        if (DataContext is IAppRowViewModel { Host.IsRowSelectionLocked: true })
            return;

        if (DataContext is IAppIconChecked data)
        {
            data.IsChecked = !data.IsChecked;
            InvalidateVisual();
        }
    }

    internal bool IsCheckBoxAt(Point point) => _checkHitBounds.Contains(point);

    internal bool IsDetailsExpanderAt(Point point) => _detailsExpanderHitBounds.Contains(point);

    internal void SetCheckHovered(bool isHovered)
    {
        // Internal so other code in the assembly can drive it; the early return avoids a redraw on
        // every mouse move when nothing changed.
        if (_isCheckHovered == isHovered)
            return;

        _isCheckHovered = isHovered;
        InvalidateVisual();
    }

    internal void SetDetailsExpanderHovered(bool isHovered)
    {
        if (_isDetailsExpanderHovered == isHovered)
            return;

        _isDetailsExpanderHovered = isHovered;
        InvalidateVisual();
    }

    /// <summary>
    /// Draws a minus sign, and adds the vertical bar that makes a plus when the grid reports the
    /// row's details collapsed or no grid is found; the hover circle of radius 12 fills the
    /// 24-pixel hit square.
    /// </summary>
    private void DrawDetailsExpander(DrawingContext drawingContext)
    {
        var glyph = Foreground ?? Brushes.Black;
        if (_isDetailsExpanderHovered)
        {
            drawingContext.DrawEllipse(
                TryFindResource("QI.Brush.Grid.Hover") as Brush ?? CreateOpacityBrush(glyph, 0.16),
                null,
                new Point(
                    _detailsExpanderHitBounds.X + 12,
                    _detailsExpanderHitBounds.Y + 12),
                12,
                12);
        }

        var center = _detailsExpanderHitBounds.Y + 12;
        var pen = new Pen(glyph, 1);
        drawingContext.DrawLine(pen, new Point(7, center), new Point(17, center));
        if (!TryGetAppsGrid(out var grid) || !grid.IsDetailsExpanded(DataContext))
            drawingContext.DrawLine(
                pen,
                new Point(12, center - 5),
                new Point(12, center + 5));
    }

    private void ToggleDetails()
    {
        // Details state is owned by the grid, so without an AppsDataGrid ancestor the click does
        // nothing.
        if (!TryGetAppsGrid(out var grid))
            return;

        grid.ToggleDetails(DataContext);
        InvalidateVisual();
    }

    /// <summary>
    /// Walks from the cell up to the visual root; ??= keeps the first match, which is the nearest
    /// AppsDataGrid.
    /// </summary>
    private bool TryGetAppsGrid([NotNullWhen(true)] out AppsDataGrid? grid)
    {
        grid = null;
        var current = this as DependencyObject;
        while (current != null)
        {
            grid ??= current as AppsDataGrid;
            current = VisualTreeHelper.GetParent(current);
        }

        return grid != null;
    }

    /// <summary>
    /// Clones the current value so a shared resource brush is not modified, then freezes the copy.
    /// </summary>
    private static Brush CreateOpacityBrush(Brush source, double opacity)
    {
        var brush = source.CloneCurrentValue();
        brush.Opacity = opacity;
        brush.Freeze();
        return brush;
    }

    private static Pen CreateFrozenPen(Color color, double thickness)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, thickness);
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// One frozen pen shared by every cell for the unchecked box border.
    /// </summary>
    private static readonly Pen UncheckedBorderPen = CreateFrozenPen(
        Color.FromRgb(117, 117, 117),
        2.0);
}
