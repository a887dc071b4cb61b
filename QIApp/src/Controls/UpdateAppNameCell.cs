/*
 * Draws the name cell for an installed application that has an update. Without extra details it
 * shows one name line. With extra details it adds a second line with the publisher, as a hyperlink
 * when a valid openable URL exists, and right-aligned platform text. OnRender stores the link
 * rectangle that the mouse handlers hit-test. A nested automation peer exposes expand and
 * collapse, which open or close the enclosing AppsDataGrid's record context menu placed on this
 * cell. The tooltip is read by reflection from a ShortDescriptionToolTip property on whatever the
 * data context is.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalnoRia.Core;
using QI.App.Models;
using QI.App.UI.Controls;

namespace QI.App.Controls;

/// <summary>Name and version cell for installed applications needing update.</summary>
public sealed partial class UpdateAppNameCell : DrawnAppsGridCell
{
    private Rect _publisherLinkBounds;
    private bool _isPublisherHovered;

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new UpdateNameCellAutomationPeer(this);

    private sealed partial class UpdateNameCellAutomationPeer : FrameworkElementAutomationPeer, IExpandCollapseProvider
    {
        /// <summary>The cell the peer speaks for.</summary>
        private UpdateAppNameCell _cell;

        public UpdateNameCellAutomationPeer(UpdateAppNameCell cell) : base(cell) => _cell = cell;

        /// <summary>
        /// The getter walks up the visual tree from the cell to the first AppsDataGrid and returns
        /// null when the cell is not inside one.
        /// </summary>
        private QI.App.UI.Controls.AppsDataGrid? Grid
        {
            get
            {
                for (var parent = (DependencyObject)_cell!; parent != null; parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
                    if (parent is QI.App.UI.Controls.AppsDataGrid grid) return grid;
                return null;
            }
        }
        public ExpandCollapseState ExpandCollapseState
        {
            get
            {
                var menu = Grid?.RecordContextMenu;
                // Expanded is reported only while the grid's menu is open and placed on this cell;
                // a menu open on another cell counts as collapsed.
                return menu != null && menu.IsOpen && ReferenceEquals(menu.PlacementTarget, _cell) ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
            }
        }

        /// <summary>
        /// Invoke runs the work synchronously on the cell's dispatcher thread, which owns the grid
        /// and the menu.
        /// </summary>
        public void Expand() => _cell.Dispatcher.Invoke(() =>
        {
            if (Grid is { } grid && grid.RecordContextMenu is { } menu && _cell.DataContext is { } row)
            {
                // The row is selected first. The menu's DataContext is then an object whose
                // SelectedItem is this row, and the placement is set before IsOpen so the menu
                // opens at this cell.
                grid.SelectedItem = row;
                menu.DataContext = new { SelectedItem = row };
                menu.PlacementTarget = _cell;
                menu.IsOpen = true;
            }
        });

        public void Collapse() => _cell.Dispatcher.Invoke(() =>
        {
            var menu = Grid?.RecordContextMenu;
            // The menu is closed only if this cell placed it, leaving a menu opened from another
            // cell alone.
            if (menu != null && ReferenceEquals(menu.PlacementTarget, _cell)) menu.IsOpen = false;
        });
        /// <summary>
        /// The peer itself serves the ExpandCollapse pattern; every other pattern goes to the base
        /// peer.
        /// </summary>
        public override object? GetPattern(PatternInterface pattern) => pattern == PatternInterface.ExpandCollapse ? this : base.GetPattern(pattern);
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        protected override bool IsContentElementCore() => true;
        protected override bool IsControlElementCore() => true;
    }

    /// <summary>
    /// The cell asks for at most 260 by 40.
    /// </summary>
    protected override Size MeasureOverride(Size constraint) =>
        new(Math.Min(260, constraint.Width), Math.Min(40, constraint.Height));

    protected override void OnDataItemChanged()
    {
        base.OnDataItemChanged();
        SetRenderedAutomationName((base.DataContext as IUpdateSWInstallerViewModel)?.AppDisplayName ?? string.Empty);
        base.ToolTip = GetShortDescription();
        base.Cursor = Cursors.Arrow;
        SetPublisherHovered(false);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        _publisherLinkBounds = Rect.Empty;
        if (base.DataContext is not IUpdateSWInstallerViewModel viewModel) return;

        double width = Math.Max(0, ActualWidth - 10);
        if (!viewModel.IsExtraDetailsVisible)
        {
            DrawText(drawingContext, viewModel.AppDisplayName, new Rect(5, 0, width, ActualHeight));
            return;
        }

        double top = StackedLineTop;
        double height = StackedLineHeight;
        DrawText(drawingContext, viewModel.AppDisplayName, new Rect(5, top, width, height));

        // Platform text comes only from an AppModelBase data context and is otherwise empty.
        var platformText = (base.DataContext as AppModelBase)?.PlatformText ?? string.Empty;
        var platformFormat = FormatText(platformText, Math.Max(10, FontSize - 1));
        // Platform width is capped at 40 percent of the usable width, with 3 pixels of padding.
        // For a width of 200 and 50-pixel text this gives 53, and the publisher gets 200 - 53 - 6
        // = 141.
        var platformWidth = Math.Min(width * 0.4, platformFormat.WidthIncludingTrailingWhitespace + 3);
        DrawText(
            drawingContext,
            platformText,
            new Rect(ActualWidth - 5 - platformWidth, top + height, platformWidth, height),
            Math.Max(10, FontSize - 1),
            alignment: TextAlignment.Right);

        var publisherWidth = Math.Max(0, width - platformWidth - 6);
        bool hasPublisherLink = HasPublisherLink;
        var publisherBounds = new Rect(5, top + height, publisherWidth, height);
        Rect drawnPublisherBounds = hasPublisherLink
            ? DrawCellHyperlinkText(drawingContext, viewModel.AppPublisher, publisherBounds, _isPublisherHovered, Math.Max(10, FontSize - 1))
            : DrawText(drawingContext, viewModel.AppPublisher, publisherBounds, Math.Max(10, FontSize - 1));
        _publisherLinkBounds = hasPublisherLink ? drawnPublisherBounds : Rect.Empty;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool isPublisherLink = _publisherLinkBounds.Contains(e.GetPosition(this));
        SetPublisherHovered(isPublisherLink);
        Cursor = isPublisherLink ? Cursors.Hand : Cursors.Arrow;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        SetPublisherHovered(false);
        Cursor = Cursors.Arrow;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // Any click inside the link rectangle is marked handled, even if the link can no longer be
        // opened.
        if (_publisherLinkBounds.Contains(e.GetPosition(this)))
        {
            OpenPublisher();
            e.Handled = true;
        }
    }

    internal bool IsPublisherLinkAt(Point point) => _publisherLinkBounds.Contains(point);
    internal void SetPublisherHovered(bool isHovered) => SetCellHyperlinkHovered(ref _isPublisherHovered, isHovered);
    private bool HasPublisherLink => TryGetPublisherLink(out _, out _);

    private void OpenPublisher()
    {
        if (TryGetPublisherLink(out var viewModel, out var url))
            viewModel.OpenInternetCommand.Execute(url);
    }

    private bool TryGetPublisherLink([NotNullWhen(true)] out IUpdateSWInstallerViewModel? viewModel, [NotNullWhen(true)] out string? url)
    {
        viewModel = base.DataContext as IUpdateSWInstallerViewModel;
        // url is null when either the view model or its SoftwareInstaller is missing.
        url = viewModel?.SoftwareInstaller?.DescriptionUrl;
        return url.IsValidUrl(true) && viewModel!.OpenInternetCommand.CanExecute(url);
    }

    /// <summary>
    /// The property is looked up by name on the runtime type. The result is null when there is no
    /// data context, no such property, or a value that is not a string.
    /// </summary>
    private string? GetShortDescription() =>
        base.DataContext?.GetType().GetProperty("ShortDescriptionToolTip")?.GetValue(base.DataContext) as string;
}
