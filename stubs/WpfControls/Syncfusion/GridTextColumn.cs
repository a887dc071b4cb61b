// Stand-in for Syncfusion.UI.Xaml.Grid.GridTextColumn: a read-only text column over MappingName
// (here a template column whose cell is generated).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Syncfusion.UI.Xaml.Grid;

/// <summary>Shows the value at MappingName as trimmed text.</summary>
public class GridTextColumn : GridTemplateColumn
{
    protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
    {
        var text = new TextBlock
        {
            Margin = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        text.SetBinding(TextBlock.TextProperty, new Binding(MappingName) { Mode = BindingMode.OneWay });
        return text;
    }
}
