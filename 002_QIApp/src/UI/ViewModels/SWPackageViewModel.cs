using System.Globalization;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using QI.App.Models;
using QI.App.Web;
using ZalnoRia.Core.WPF.Localization;

namespace QI.App.UI.ViewModels;

/// <summary>A platform an app's installer is offered for.</summary>
public sealed record PlatformChoice(string Text, string Value);

/// <summary>A row of the browse list: an app of the catalogue and the installer chosen for it.</summary>
public partial class SWPackageViewModel : ObservableObject, ISWInstallerViewModel, IAppIconChecked, IAppRowViewModel
{
    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isExtraDetailsVisible;

    public SWPackageViewModel(CatalogueEntry entry, BrowseAppsViewModel host, string? category)
        : this(host)
    {
        SelectedInstall = new SWInstallerModel(entry);
        AppDisplayName = entry.Name;
        Publisher = entry.Publisher ?? string.Empty;
        Category = category;
        SelectedPlatformType = SelectedInstall.Platform ?? string.Empty;
        AvailablePlatforms = SelectedInstall.Platform is null ? [] : [new PlatformChoice(SelectedPlatformTypeText, SelectedPlatformType)];
        IsExtraDetailsVisible = host.IsExtraDetailsVisible;
    }

    /// <summary>A row that stands for no app.</summary>
    protected SWPackageViewModel(AppsViewModelBase host)
    {
        Host = host;
    }

    public AppsViewModelBase Host { get; }

    public string AppDisplayName { get; } = string.Empty;

    public string Publisher { get; } = string.Empty;

    public string? Category { get; }

    public string? LicenseType => SelectedInstall?.Entry.LicenseType;

    public string? DescriptionUrl => SelectedInstall?.DescriptionUrl;

    public string ShortDescriptionToolTip => $"{AppDisplayName} {SelectedInstall?.AppDisplayVersion}\n{Publisher}".Trim();

    /// <summary>The installer that installing the row runs.</summary>
    public SWInstallerModel? SelectedInstall { get; }

    SWInstallerModel? ISWInstallerItem.SoftwareInstaller => SelectedInstall;

    public SWStatusModel SWStatus { get; } = new();

    public ICommand OpenInternetCommand => Host.OpenInternetCommand;

    /// <summary>The catalogue has no icons for its apps.</summary>
    public ImageSource? AppIcon => null;

    public Visibility AppIconVisible => Visibility.Collapsed;

    /// <summary>The languages the installers are offered in; the catalogue names none, so each installer is for any.</summary>
    public IReadOnlyList<CultureInfo> AvailableLanguageCultures { get; } = [];

    public int SelectedLCID { get; set; }

    public string SelectedLanguageName => SelectedLCID == 0 ? string.Empty : CultureInfo.GetCultureInfo(SelectedLCID).EnglishName;

    public IReadOnlyList<PlatformChoice> AvailablePlatforms { get; } = [];

    public string SelectedPlatformType { get; set; } = string.Empty;

    public string SelectedPlatformTypeText => SelectedPlatformType switch
    {
        "x64" => Loc.Get("Apps.Platform.x64"),
        "x86" => Loc.Get("Apps.Platform.x86"),
        _ => SelectedPlatformType,
    };
}
