// Stand-in for Syncfusion.UI.Xaml.Grid.SfDataGrid, built on WPF's DataGrid: read-only rows, columns given in
// XAML, a RecordContextMenu opened on a row's right click, and the visual container GridHelper returns.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Syncfusion.UI.Xaml.ScrollAxis;

namespace Syncfusion.UI.Xaml.Grid;

/// <summary>A read-only grid of records with a per-record context menu.</summary>
public class SfDataGrid : DataGrid
{
    public static readonly DependencyProperty RecordContextMenuProperty = DependencyProperty.Register(
        nameof(RecordContextMenu), typeof(ContextMenu), typeof(SfDataGrid));

    private VisualContainer? _visualContainer;

    public SfDataGrid()
    {
        AutoGenerateColumns = false;
        CanUserAddRows = false;
        CanUserDeleteRows = false;
        IsReadOnly = true;
        HeadersVisibility = DataGridHeadersVisibility.Column;
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
    }

    /// <summary>The menu opened on a record's right click; its DataContext is a <see cref="GridRecordContextMenuInfo"/>.</summary>
    public ContextMenu? RecordContextMenu
    {
        get => (ContextMenu?)GetValue(RecordContextMenuProperty);
        set => SetValue(RecordContextMenuProperty, value);
    }

    /// <summary>The scrolling rows, available once the template holds its scroll viewer.</summary>
    internal VisualContainer? VisualContainer =>
        _visualContainer ??= FindScrollViewer(this) is { } viewer ? new VisualContainer(new ScrollAxisBase(this, viewer)) : null;

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        if (e.Handled || RecordContextMenu is not { } menu)
            return;

        var row = FindRow(e.OriginalSource as DependencyObject);
        if (row?.Item is null || row.Item == CollectionView.NewItemPlaceholder)
            return;

        SelectedItem = row.Item;
        menu.DataContext = new GridRecordContextMenuInfo { Record = row.Item };
        menu.PlacementTarget = row;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private static DataGridRow? FindRow(DependencyObject? current)
    {
        while (current is not null and not DataGridRow)
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        return current as DataGridRow;
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if ((child as ScrollViewer ?? FindScrollViewer(child)) is { } viewer)
                return viewer;
        }
        return null;
    }
}
