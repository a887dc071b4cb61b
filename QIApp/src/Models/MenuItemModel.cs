using CommunityToolkit.Mvvm.ComponentModel;
using ZalnoRia.Core.WPF.Localization;

namespace QI.App.Models;

/// <summary>An entry of the navigation menu: its localized title and the page it opens.</summary>
public sealed class MenuItemModel : ObservableObject
{
    public MenuItemModel()
        => Loc.LanguageChanged += (_, _) => OnPropertyChanged(nameof(Title));

    /// <summary>The language key of the title.</summary>
    public string TitleKey { get; set; } = string.Empty;

    /// <summary>The page's name, as MainViewModel.CurrentPage names it.</summary>
    public string Page { get; set; } = string.Empty;

    public string Title => Loc.Get(TitleKey);
}
