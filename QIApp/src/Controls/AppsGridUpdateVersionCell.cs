/*
 * Draws an apps-grid cell that shows either a submit button or version details for an update item.
 * When the view model's submit button is visible, each render lays out a bordered button with a
 * label and an external-link arrow, recording its rectangle and enabled state. The mouse handlers
 * use those recorded values for hover and cursor, and a click runs the submit command. Otherwise
 * the cell draws the display version alone, or stacked version and download-size lines when extra
 * details are visible. Automation name and tooltip follow the same choice.
 */
using System.Windows.Input;
using System.Windows.Media;
using QI.App.Models;
using QI.Models.Shared.V1;

namespace QI.App.Controls;

public sealed class AppsGridUpdateVersionCell : DrawnAppsGridCell
{
    /// <summary>
    /// Button rectangle and enabled state from the last render. Both reset each render, so a row
    /// without the button has no hit area.
    /// </summary>
    private Rect _submitButtonBounds;
    private bool _isSubmitEnabled;
    private bool _isSubmitHovered;

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new DrawnTextCellAutomationPeer(this);

    protected override Size MeasureOverride(Size constraint) => new(Math.Min(160d, constraint.Width), Math.Min(40d, constraint.Height));

    protected override void OnDataItemChanged()
    {
        _isSubmitHovered = false;
        base.OnDataItemChanged();
        UpdateAutomationName();
        var model = DataContext as IUpdateSWInstallerViewModel;
        // Tooltip precedence: the optional button tooltip when the button shows, else a
        // web-installer hint, else none.
        ToolTip = model?.SubmitAppButtonVisible == Visibility.Visible
            ? GetOptionalProperty<string>(model, "SubmitAppButtonToolTip")
            : model?.SoftwareInstaller?.IsWebInstaller == true ? ResourceText("LApps.WebInstallerTip", "Web installer") : null;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        UpdateAutomationName();
        _submitButtonBounds = Rect.Empty;
        _isSubmitEnabled = false;
        if (DataContext is not IUpdateSWInstallerViewModel viewModel)
            return;

        if (viewModel.SubmitAppButtonVisible == Visibility.Visible)
        {
            _isSubmitEnabled = viewModel.SubmitAppCommand.CanExecute(null);
            var labelText = FormatText(viewModel.SubmitAppButtonText);
            // Label width is rounded up, then 31 px is added for inset, gap, arrow and trailing
            // gap, capped at ActualWidth − 4. Example: a 60.2 px label gives 61 + 31 = 92 px, but
            // in an 80 px cell the button is 76 px.
            var width = Math.Min(Math.Max(0, ActualWidth - 4), Math.Ceiling(labelText.WidthIncludingTrailingWhitespace) + 8d + 5d + 11d + 7d);
            var isCompact = UI.Theming.Density.GetIsCompact(this);
            // Compact density drops the 4 px top and bottom margins and the 2 px left inset, so
            // the button fills the cell height.
            var top = isCompact ? 0d : 4d;
            var inset = isCompact ? 0d : 2d;
            _submitButtonBounds = new Rect(inset, top, width, Math.Max(0, ActualHeight - top * 2d));
            var hoverBrush = TryFindResource("QI.Brush.Action.QuietHover") as Brush ?? Brushes.Transparent;
            var background = _isSubmitEnabled && _isSubmitHovered ? hoverBrush : Brushes.Transparent;
            var defaultBorder = TryFindResource("QI.Brush.Border.Control") as Brush ?? Brushes.Gray;
            var hoverBorder = TryFindResource("QI.Brush.Border.Strong") as Brush ?? defaultBorder;
            var border = _isSubmitHovered ? hoverBorder : defaultBorder;
            var content = TryFindResource("QI.Brush.Grid.Foreground") as Brush ?? Foreground;
            var disabledText = TryFindResource("QI.Brush.Text.Disabled") as Brush ?? Brushes.Gray;
            // A disabled button uses the disabled brush for both border and text, and its
            // background stays transparent even when hovered.
            var pushButtonBorder = _isSubmitEnabled ? border : disabledText;
            var pushButtonText = _isSubmitEnabled ? content : disabledText;
            drawingContext.DrawRoundedRectangle(background, new Pen(pushButtonBorder, 1), _submitButtonBounds, 4, 4);
            if (_isSubmitEnabled)
            {
                var actionBorder = TryFindResource("QI.Brush.Toolbar.ButtonBorder") as Brush ?? border;
                drawingContext.DrawLine(new Pen(actionBorder, 2), new Point(_submitButtonBounds.Left + 2, _submitButtonBounds.Bottom - 1), new Point(_submitButtonBounds.Right - 2, _submitButtonBounds.Bottom - 1));
            }
            const double labelInset = 8d, arrowSize = 11d, arrowGap = 5d, linkGap = 7d;
            // Reserves the same 31 px as the width calculation, so the label ends before the
            // arrow. The arrow sits 7 px from the right edge, centred vertically.
            var labelWidth = Math.Max(0, _submitButtonBounds.Width - labelInset - arrowGap - arrowSize - linkGap);
            DrawText(drawingContext, viewModel.SubmitAppButtonText, new Rect(_submitButtonBounds.Left + labelInset, _submitButtonBounds.Top, labelWidth, _submitButtonBounds.Height), foreground: pushButtonText);
            var arrowBounds = new Rect(_submitButtonBounds.Right - linkGap - arrowSize, _submitButtonBounds.Top + (_submitButtonBounds.Height - arrowSize) / 2, arrowSize, arrowSize);
            DrawExternalLinkArrow(drawingContext, arrowBounds, pushButtonText);
            // The cursor is also set here so it matches the enabled state recorded by this render.
            Cursor = _isSubmitEnabled && _isSubmitHovered ? Cursors.Hand : Cursors.Arrow;
            return;
        }

        Cursor = Cursors.Arrow;
        if (viewModel.SoftwareVisible != Visibility.Visible || viewModel.SoftwareInstaller is null)
            return;

        var installer = viewModel.SoftwareInstaller;
        var version = installer.AppDisplayVersion;
        if (!viewModel.IsExtraDetailsVisible)
        {
            DrawText(drawingContext, version, new Rect(6, 0, Math.Max(0, ActualWidth - 12), ActualHeight));
            return;
        }

        // Extra details draw two stacked lines. The first is the version, with " *" for web
        // installers and a Beta badge. The second is the download size, in a font one point
        // smaller than the cell's but at least 10.
        var versionTop = StackedLineTop;
        var versionHeight = StackedLineHeight;
        var versionPrefix = ResourceText("LApps.VersionLabel", "Version:");
        var extra = (installer.IsWebInstaller ? " *" : string.Empty) +
                     (installer.IsBeta ? $" {ResourceText("LBrowseApps.BetaBadge", "Beta")}" : string.Empty);
        DrawText(drawingContext, $"{versionPrefix} {version}{extra}", new Rect(6, versionTop, Math.Max(0, ActualWidth - 12), versionHeight));
        // Substitutes {0} literally instead of using string.Format, so any other braces in the
        // localized text are left as they are.
        DrawText(drawingContext, ResourceText("LApps.SizeFormat", "Size: {0}").Replace("{0}", installer.DownloadFileSize, StringComparison.Ordinal) ?? "", new Rect(6, versionTop + versionHeight, Math.Max(0, ActualWidth - 12), versionHeight), Math.Max(10, FontSize - 1));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hover counts only over an enabled button. The visual is invalidated only when the hover
        // state flips, not on every move.
        var isHovered = _isSubmitEnabled && _submitButtonBounds.Contains(e.GetPosition(this));
        if (_isSubmitHovered != isHovered)
        {
            _isSubmitHovered = isHovered;
            InvalidateVisual();
        }
        Cursor = isHovered ? Cursors.Hand : Cursors.Arrow;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_isSubmitHovered)
        {
            _isSubmitHovered = false;
            InvalidateVisual();
        }
        Cursor = Cursors.Arrow;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (_submitButtonBounds.Contains(e.GetPosition(this)) && Submit())
            e.Handled = true;
    }

    /// <summary>
    /// Re-checks visibility and CanExecute at click time instead of relying on the state from the
    /// last render.
    /// </summary>
    private bool Submit()
    {
        if (DataContext is IUpdateSWInstallerViewModel viewModel &&
            viewModel.SubmitAppButtonVisible == Visibility.Visible && viewModel.SubmitAppCommand.CanExecute(null))
        {
            viewModel.SubmitAppCommand.Execute(null);
            return true;
        }
        return false;
    }

    private void UpdateAutomationName()
    {
        var text = DataContext is IUpdateSWInstallerViewModel viewModel
            ? viewModel.SubmitAppButtonVisible == Visibility.Visible
                ? viewModel.SubmitAppButtonText
                : viewModel.SoftwareInstaller?.AppDisplayVersion ?? string.Empty
            : string.Empty;
        SetRenderedAutomationName(text);
    }

    internal bool IsSubmitButtonAt(Point point) => _isSubmitEnabled && _submitButtonBounds.Contains(point);

    /// <summary>
    /// Looks up a public property by name on the runtime type. Returns default when the property is
    /// absent or its value is not a T.
    /// </summary>
    private static T? GetOptionalProperty<T>(object instance, string name)
    {
        var value = instance.GetType().GetProperty(name)?.GetValue(instance);
        return value is T typed ? typed : default;
    }

    private static void DrawExternalLinkArrow(DrawingContext drawingContext, Rect bounds, Brush stroke)
    {
        // Maps a 24-unit design grid onto the bounds; for example, with 11 px bounds Sx(6) is Left
        // + 2.75.
        double Sx(double value) => bounds.Left + value / 24d * bounds.Width;
        double Sy(double value) => bounds.Top + value / 24d * bounds.Height;
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // One stroke runs diagonally from bottom-left to top-right, and a second draws the
            // top-right corner, together forming the arrowhead.
            context.BeginFigure(new Point(Sx(6), Sy(18)), isFilled: false, isClosed: false);
            context.LineTo(new Point(Sx(18), Sy(6)), true, false);
            context.BeginFigure(new Point(Sx(9), Sy(6)), isFilled: false, isClosed: false);
            context.PolyLineTo([new Point(Sx(18), Sy(6)), new Point(Sx(18), Sy(15))], true, false);
        }
        geometry.Freeze();
        // The stroke is 2.5 grid units wide, about 1.15 px for 11 px bounds, with round caps and
        // joins.
        var pen = new Pen(stroke, bounds.Width / 24 * 2.5)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        drawingContext.DrawGeometry(null, pen, geometry);
    }
}
