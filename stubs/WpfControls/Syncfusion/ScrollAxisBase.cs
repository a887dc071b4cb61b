// Stand-in for Syncfusion.UI.Xaml.ScrollAxis.ScrollAxisBase: a grid's scroll axis in lines (records),
// read from the WPF DataGrid's item-based scroll viewer.
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.ScrollAxis;

/// <summary>The lines of a scrolling axis and which of them are in view.</summary>
public class ScrollAxisBase
{
    private readonly ItemsControl _items;
    private readonly ScrollViewer _viewer;

    internal ScrollAxisBase(ItemsControl items, ScrollViewer viewer)
    {
        _items = items;
        _viewer = viewer;
        _viewer.ScrollChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when the lines scroll, the view resizes or lines are added or removed.</summary>
    public event EventHandler? Changed;

    public int LineCount => _items.Items.Count;

    /// <summary>
    /// The index of the last line at least partly in view; offsets count lines, since the grid scrolls
    /// by item.
    /// </summary>
    public int LastBodyVisibleLineIndex =>
        Math.Min(LineCount, (int)Math.Ceiling(_viewer.VerticalOffset + _viewer.ViewportHeight)) - 1;
}
