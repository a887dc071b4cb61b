using CommunityToolkit.Mvvm.ComponentModel;

namespace QI.App.UI.ViewModels;

/// <summary>The first row of the browse list while earlier results are not loaded; its button loads them.</summary>
public sealed partial class BrowseEarlierResultsRow(BrowseAppsViewModel host) : SWPackageViewModel(host)
{
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _hasFailed;
}
