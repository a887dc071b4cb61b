// Stand-in for Syncfusion.UI.Xaml.Grid.GridRecordContextMenuInfo: the DataContext of a row's context menu.
namespace Syncfusion.UI.Xaml.Grid;

/// <summary>The record a row context menu was opened on.</summary>
public sealed class GridRecordContextMenuInfo
{
    public object? Record { get; init; }
}
