/*
 * Draws an apps-grid cell showing the publisher name. The name is drawn as a hyperlink when the
 * item has a valid description URL and its open-internet command can execute, and as plain text
 * otherwise. Each render records the drawn link rectangle. The mouse handlers hit-test against
 * that stored rectangle to drive hover styling, the hand cursor, and the click that runs the
 * command with the URL.
 */
using System.Windows.Input;
using System.Windows.Media;
using QI.App.Models;
using ZalnoRia.Core;

namespace QI.App.Controls;

public sealed class AppsGridPublisherCell : DrawnAppsGridCell
{
    /// <summary>
    /// Link hit area from the last render. It is Rect.Empty when no link is drawn, so Contains is
    /// false for every point.
    /// </summary>
    private Rect _publisherLinkBounds;
    private bool _isPublisherHovered;

    protected override Size MeasureOverride(Size constraint) => new(Math.Min(180d, constraint.Width), Math.Min(40d, constraint.Height));

    protected override void OnDataItemChanged()
    {
        base.OnDataItemChanged();
        // Hover and cursor are reset because the hover flag and stored link bounds still belong to
        // the previous item until the next render.
        ToolTip = GetDescriptionUrl();
        Cursor = Cursors.Arrow;
        SetPublisherHovered(false);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Cleared before the early return so a non-installer item leaves no clickable area behind.
        _publisherLinkBounds = Rect.Empty;
        if (DataContext is not ISWInstallerViewModel)
            return;

        var hasLink = HasPublisherLink;
        // Inset 5 px on each side; a cell narrower than 10 px gets zero width.
        var bounds = new Rect(5, 0, Math.Max(0, ActualWidth - 10), ActualHeight);
        var labelBounds = hasLink
            ? DrawCellHyperlinkText(drawingContext, GetPublisher(), bounds, _isPublisherHovered)
            : DrawText(drawingContext, GetPublisher(), bounds);
        _publisherLinkBounds = hasLink ? labelBounds : Rect.Empty;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var isHovered = _publisherLinkBounds.Contains(e.GetPosition(this));
        SetPublisherHovered(isHovered);
        Cursor = isHovered ? Cursors.Hand : Cursors.Arrow;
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
        // The click is marked handled only when the command actually ran, so other clicks keep
        // bubbling.
        if (_publisherLinkBounds.Contains(e.GetPosition(this)) && OpenPublisher())
            e.Handled = true;
    }

    internal bool IsPublisherLinkAt(Point point) => _publisherLinkBounds.Contains(point);

    internal void SetPublisherHovered(bool isHovered) => SetCellHyperlinkHovered(ref _isPublisherHovered, isHovered);

    private bool HasPublisherLink => TryGetPublisherLink(out _, out _);

    private bool OpenPublisher()
    {
        if (!TryGetPublisherLink(out var viewModel, out var url))
            return false;

        viewModel.OpenInternetCommand.Execute(url);
        return true;
    }

    private bool TryGetPublisherLink(
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ISWInstallerViewModel? viewModel,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? url)
    {
        viewModel = DataContext as ISWInstallerViewModel;
        url = GetDescriptionUrl();
        return url.IsValidUrl(true) && viewModel.OpenInternetCommand.CanExecute(url);
    }

    /// <summary>
    /// A package view model is checked first. An installer view model falls back to its installer's
    /// URL, which may be null.
    /// </summary>
    private string? GetDescriptionUrl() =>
        DataContext is UI.ViewModels.SWPackageViewModel package
            ? package.DescriptionUrl
            : DataContext is ISWInstallerViewModel installer
                ? installer.SoftwareInstaller?.DescriptionUrl
                : null;

    private string? GetPublisher() =>
        DataContext is UI.ViewModels.SWPackageViewModel package
            ? package.Publisher
            : DataContext is IUpdateSWInstallerViewModel installer
                ? installer.AppPublisher
                : null;
}
