using System.Windows.Input;

namespace QI.App.UI.ViewModels;

/// <summary>What the browse view and its cells ask of the catalogue list.</summary>
public interface IBrowseAppsViewModel
{
    bool IsImportPopupOpen { get; set; }

    /// <summary>Loads the batch before the first one still loaded.</summary>
    ICommand LoadEarlierResultsCommand { get; }
}
