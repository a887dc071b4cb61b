using CommunityToolkit.Mvvm.ComponentModel;

namespace QI.App.Models;

/// <summary>What the client keeps for one app of the installed or portable list.</summary>
public sealed partial class AppSettingsModel : ObservableObject
{
    /// <summary>When the client last updated the app.</summary>
    [ObservableProperty]
    private DateTime? _lastUpdated;
}
