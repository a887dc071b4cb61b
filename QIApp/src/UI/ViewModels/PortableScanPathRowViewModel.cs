using CommunityToolkit.Mvvm.ComponentModel;

namespace QI.App.UI.ViewModels;

/// <summary>One folder of the portable scan path list, as its editor row shows it.</summary>
public sealed partial class PortableScanPathRowViewModel(string path) : ObservableObject
{
    [ObservableProperty] private string _path = path;
}
