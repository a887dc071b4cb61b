// Stand-in for Syncfusion.UI.Xaml.Grid.VisualContainer: the grid's scrolling body.
using Syncfusion.UI.Xaml.ScrollAxis;

namespace Syncfusion.UI.Xaml.Grid;

/// <summary>The scrolling body of an <see cref="SfDataGrid"/>.</summary>
public sealed class VisualContainer
{
    internal VisualContainer(ScrollAxisBase scrollRows)
    {
        ScrollRows = scrollRows;
    }

    /// <summary>The vertical axis: one line per record.</summary>
    public ScrollAxisBase ScrollRows { get; }
}
