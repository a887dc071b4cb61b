// Stand-in for Syncfusion.UI.Xaml.Grid.GridTemplateColumn: a column named by the row property it shows,
// whose cells come from its CellTemplate.
using System.Windows.Controls;

namespace Syncfusion.UI.Xaml.Grid;

/// <summary>A grid column named by the property path it shows; sorting follows that path.</summary>
public class GridTemplateColumn : DataGridTemplateColumn
{
    /// <summary>The property path of the row the column shows.</summary>
    public string MappingName
    {
        get => SortMemberPath;
        set => SortMemberPath = value;
    }

    /// <summary>The header's text.</summary>
    public string? HeaderText
    {
        get => Header as string;
        set => Header = value;
    }
}
