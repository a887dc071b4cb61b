using QI.App.UI.ViewModels;
using Syncfusion.UI.Xaml.Grid;
using ZalnoRia.Core.WPF.Localization;

namespace QI.App.UI.Controls;

/// <summary>The grid of the app lists: localized headers and rows whose details can be expanded.</summary>
public class AppsDataGrid : SfDataGrid
{
    private Dictionary<string, string>? _headerKeys;

    /// <summary>
    /// Gives the columns named by mapping name the text of their localization key, now and on each
    /// language change.
    /// </summary>
    public void LocalizeHeaders(Dictionary<string, string> headerKeys)
    {
        if (_headerKeys is null)
            Loc.LanguageChanged += (_, _) => Dispatcher.Invoke(ApplyHeaders);
        _headerKeys = headerKeys;
        ApplyHeaders();
    }

    /// <summary>True when the row shows its second line of details.</summary>
    public bool IsDetailsExpanded(object? record) => record is IAppRowViewModel { IsExtraDetailsVisible: true };

    /// <summary>Shows or hides the row's second line of details.</summary>
    public void ToggleDetails(object? record)
    {
        if (record is IAppRowViewModel row)
            row.IsExtraDetailsVisible = !row.IsExtraDetailsVisible;
    }

    private void ApplyHeaders()
    {
        foreach (var column in Columns.OfType<GridTemplateColumn>())
        {
            if (_headerKeys!.TryGetValue(column.MappingName, out var key))
                column.HeaderText = Loc.Get(key);
        }
    }
}
