// Stand-in for Syncfusion.UI.Xaml.Grid.Helpers.GridHelper.
using Syncfusion.UI.Xaml.Grid;

namespace Syncfusion.UI.Xaml.Grid.Helpers;

public static class GridHelper
{
    /// <summary>The grid's scrolling body, or null before its template has been applied.</summary>
    public static VisualContainer? GetVisualContainer(SfDataGrid grid) => grid.VisualContainer;
}
