/*
 * Draws the name cell of an online package row, showing the display name and a right-aligned
 * badge-and-version string, plus a second line with publisher and download size when extra details
 * are visible. For a BrowseEarlierResultsRow it draws no text and instead hosts one Button that
 * runs the host's LoadEarlierResultsCommand. OnRender records the publisher link rectangle. The
 * mouse handlers hit-test against that rectangle, so hover and click depend on the most recent
 * render. OnDataItemChanged rebuilds the button, automation name and tooltip, and resets cursor
 * and hover state for the new row.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using QI.App.UI.ViewModels;
using ZalnoRia.Core;
using QI.App.Models;
using QI.App.UI.Controls;

namespace QI.App.Controls;

/// <summary>Name, compact version, and version count for an available online package.</summary>
public sealed class BrowseAppNameCell : DrawnAppsGridCell
{
    public const string EarlierResultsAutomationId = "apps.browse.earlier-results";
    private Rect _publisherLinkBounds;
    private bool _isPublisherHovered;
    private Button? _earlierResultsButton;

    protected override AutomationPeer OnCreateAutomationPeer() => new DrawnTextCellAutomationPeer(this);

    /// <summary>
    /// The count must match GetVisualChild: one child only while the earlier-results button exists.
    /// </summary>
    protected override int VisualChildrenCount => _earlierResultsButton is null ? 0 : 1;

    protected override Visual GetVisualChild(int index)
    {
        if (index != 0 || _earlierResultsButton is null) throw new ArgumentOutOfRangeException(nameof(index));
        return _earlierResultsButton;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // The button is measured with unbounded height so its DesiredSize is its natural height.
        // The cell's own size ignores the button and is capped at 300 by 40, so a 500 by 60
        // constraint yields 300 by 40.
        _earlierResultsButton?.Measure(new Size(constraint.Width, double.PositiveInfinity));
        return new Size(Math.Min(300, constraint.Width), Math.Min(40, constraint.Height));
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        if (_earlierResultsButton is not null)
        {
            double height = Math.Min(arrangeBounds.Height, _earlierResultsButton.DesiredSize.Height);
            double width = Math.Min(arrangeBounds.Width, _earlierResultsButton.DesiredSize.Width);
            // The button sits 4 pixels from the left and is centred vertically. For a 40-high cell
            // and a 28-high button, y = (40 - 28) / 2 = 6.
            _earlierResultsButton.Arrange(new Rect(4, Math.Max(0, (arrangeBounds.Height - height) / 2), width, height));
        }
        return arrangeBounds;
    }

    protected override void OnDataItemChanged()
    {
        base.OnDataItemChanged();
        UpdateEarlierResultsButton();
        // An earlier-results row gets an empty rendered name, while a package row gets its
        // AppDisplayName. The button carries its own automation name.
        SetRenderedAutomationName(base.DataContext is BrowseEarlierResultsRow ? string.Empty : (base.DataContext as SWPackageViewModel)?.AppDisplayName ?? string.Empty);
        base.ToolTip = (base.DataContext as SWPackageViewModel)?.ShortDescriptionToolTip;
        base.Cursor = Cursors.Arrow;
        SetPublisherHovered(false);
    }

    /// <summary>
    /// The button is created lazily once and reused while rows stay earlier-results rows. It is
    /// removed and layout is invalidated as soon as the data is anything else.
    /// </summary>
    private void UpdateEarlierResultsButton()
    {
        if (base.DataContext is not BrowseEarlierResultsRow row)
        {
            if (_earlierResultsButton is not null)
            {
                RemoveVisualChild(_earlierResultsButton);
                _earlierResultsButton = null;
                InvalidateMeasure();
            }
            return;
        }

        if (_earlierResultsButton is null)
        {
            _earlierResultsButton = new Button { Padding = new Thickness(10, 2, 10, 2), Cursor = Cursors.Hand };
            // The outlined style is applied only when the resource is found; otherwise the default
            // Button style stays.
            if (TryFindResource("MaterialDesignOutlinedButton") is Style style)
                _earlierResultsButton.Style = style;
            AutomationProperties.SetAutomationId(_earlierResultsButton, EarlierResultsAutomationId);
            AddVisualChild(_earlierResultsButton);
        }
        // If the host is not an IBrowseAppsViewModel, the command becomes null and the button does
        // nothing.
        _earlierResultsButton.Command = (row.Host as IBrowseAppsViewModel)?.LoadEarlierResultsCommand;
        // Loading takes priority over failure, so a row that is both shows the loading text.
        string label = row.IsLoading
            ? ResourceText("LBrowseApps.LoadingEarlierResults", "Loading earlier results...")
            : row.HasFailed
                ? ResourceText("LBrowseApps.RetryEarlierResults", "Could not load earlier results. Retry")
                : ResourceText("LBrowseApps.ShowEarlierResults", "Show earlier results");
        _earlierResultsButton.Content = label;
        AutomationProperties.SetName(_earlierResultsButton, label);
        InvalidateMeasure(); InvalidateArrange();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Bounds are cleared before any early return so a stale link rectangle from a previous row
        // cannot be hovered or clicked.
        _publisherLinkBounds = Rect.Empty;
        if (base.DataContext is not SWPackageViewModel viewModel || viewModel is BrowseEarlierResultsRow) return;

        double width = Math.Max(0, ActualWidth - 10);
        // With extra details the name line uses the stacked first-line slot, and the second line
        // starts at top + height. Otherwise the single line fills the cell.
        double top = viewModel.IsExtraDetailsVisible ? StackedLineTop : 0;
        double height = viewModel.IsExtraDetailsVisible ? StackedLineHeight : ActualHeight;
        var install = viewModel.SelectedInstall;
        // Null and blank parts are dropped, so a portable beta install with version "1.2" gives
        // "Portable Beta 1.2". IsMsi is compared to true, so only an explicit true adds the badge.
        var detail = install is null ? string.Empty : string.Join(" ", new[]
        {
            install.IsPortable ? ResourceText("LBrowseApps.TypePortable", "Portable") : null,
            install.IsMsi == true ? ResourceText("LBrowseApps.MsiBadge", "MSI") : null,
            install.IsBeta ? ResourceText("LBrowseApps.BetaBadge", "Beta") : null,
            install.AppDisplayVersion
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var detailFormat = FormatText(detail, Math.Max(10, FontSize - 1));
        // The detail column is capped at half the usable width. At ActualWidth 210, width is 200;
        // a 130-pixel detail string needs 134 and is clamped to 100, leaving the name 200 - 100 -
        // 5 = 95.
        var detailWidth = Math.Min(width * 0.5, detailFormat.WidthIncludingTrailingWhitespace + 4);
        DrawText(drawingContext, viewModel.AppDisplayName, new Rect(5, top, Math.Max(0, width - detailWidth - 5), height));
        DrawText(
            drawingContext, detail,
            new Rect(ActualWidth - 5 - detailWidth, top, detailWidth, height),
            Math.Max(10, FontSize - 1),
            foreground: install?.IsBeta == true
                ? TryFindResource("MaterialDesign.Brush.Primary.Light") as Brush ?? Foreground
                : Foreground,
            alignment: TextAlignment.Right);
        if (!viewModel.IsExtraDetailsVisible) return;

        // Separate download size from publisher on the second line.
        var downloadSize = install?.DownloadSizeText ?? string.Empty;
        var downloadSizeFormat = FormatText(downloadSize, Math.Max(10, FontSize - 1));
        // Download size may take at most 40 percent of the width, and the publisher gets the rest
        // minus a 5-pixel gap.
        var downloadSizeWidth = Math.Min(width * 0.4,
            downloadSizeFormat.WidthIncludingTrailingWhitespace + 4);
        var publisherWidth = Math.Max(0, width - downloadSizeWidth - 5);
        bool hasPublisherLink = HasPublisherLink;
        var publisherBounds = new Rect(5, top + height, publisherWidth,height);
        Rect drawnPublisherBounds = hasPublisherLink
            ? DrawCellHyperlinkText(drawingContext, viewModel.Publisher, publisherBounds, _isPublisherHovered, Math.Max(10, FontSize - 1))
            : DrawText(drawingContext, viewModel.Publisher, publisherBounds, Math.Max(10, FontSize - 1));
        // The clickable area is the rectangle the drawing helper returned, not the whole publisher
        // slot.
        _publisherLinkBounds = hasPublisherLink ? drawnPublisherBounds : Rect.Empty;
        DrawText(
            drawingContext, downloadSize,
            new Rect(ActualWidth - 5 - downloadSizeWidth, top + height, downloadSizeWidth,
                height),
            Math.Max(10, FontSize - 1),
            alignment: TextAlignment.Right);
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
        // The event is marked handled only when the link actually opened, because OpenPublisher
        // re-checks the link at click time.
        if (_publisherLinkBounds.Contains(e.GetPosition(this)) && OpenPublisher()) e.Handled = true;
    }

    internal bool IsPublisherLinkAt(Point point) => _publisherLinkBounds.Contains(point);
    internal void SetPublisherHovered(bool isHovered) => SetCellHyperlinkHovered(ref _isPublisherHovered, isHovered);
    private bool HasPublisherLink => TryGetPublisherLink(out _, out _);

    private bool OpenPublisher()
    {
        if (TryGetPublisherLink(out var viewModel, out var url))
        {
            viewModel.OpenInternetCommand.Execute(url);
            return true;
        }
        return false;
    }

    private bool TryGetPublisherLink([NotNullWhen(true)] out SWPackageViewModel? viewModel, [NotNullWhen(true)] out string? url)
    {
        viewModel = base.DataContext as SWPackageViewModel;
        url = viewModel?.DescriptionUrl;
        // url is null whenever the data context is not an SWPackageViewModel. viewModel! is
        // reached only when IsValidUrl accepts the url, and a link also needs the command to
        // accept it.
        return url.IsValidUrl(true) && viewModel!.OpenInternetCommand.CanExecute(url);
    }
}
