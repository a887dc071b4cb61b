/*
 * Builds a browse-list row from a catalogue entry: the constructor picks a default installer, then
 * collects the distinct platforms and languages that the entry's installers offer. Changing the
 * selected platform or language runs ChooseInstall, which asks SWInstallerModel.Choose for the
 * matching installer and replaces SelectedInstall. Rows made through the protected constructor
 * have no entry, so their choice lists stay empty and ChooseInstall leaves SelectedInstall alone.
 */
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
    /// <summary>
    /// Null for rows built by the protected constructor; ChooseInstall checks it before choosing.
    /// </summary>
    private readonly CatalogueEntry? _entry;

    [ObservableProperty]
    private bool _isChecked;

    /// <summary>The installer that installing the row runs: the one for the chosen platform and language.</summary>
    [ObservableProperty]
    private SWInstallerModel? _selectedInstall;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedLanguageName))]
    private int _selectedLCID;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPlatformTypeText))]
    private string _selectedPlatformType = string.Empty;

    [ObservableProperty]
    private bool _isExtraDetailsVisible;

    public SWPackageViewModel(CatalogueEntry entry, BrowseAppsViewModel host, string? category)
        : this(host)
    {
        // Must be set before SelectedPlatformType and SelectedLCID below, whose change handlers
        // call ChooseInstall and would otherwise see no entry.
        _entry = entry;
        SelectedInstall = SWInstallerModel.Choose(entry, false, null, null);
        AppDisplayName = entry.Name;
        Publisher = entry.Publisher ?? string.Empty;
        Category = category;
        // The choices are those the entry's installers offer.
        var installers = SWInstallerModel.Offered(entry, false).ToList();
        // OfType drops installers without a platform, and Distinct compares the values
        // case-sensitively.
        AvailablePlatforms = [.. installers.Select(installer => installer.Platform).OfType<string>().Distinct().Select(platform => new PlatformChoice(PlatformText(platform), platform))];
        AvailableLanguageCultures = [.. installers.Select(installer => installer.Language).OfType<string>().Distinct().Select(CultureInfo.GetCultureInfo)];
        // These start from the default installer's own platform and language; a value equal to the
        // current one raises no change and runs no ChooseInstall.
        SelectedPlatformType = SelectedInstall?.Platform ?? string.Empty;
        // LCID 0 stands for no language, for example when the installer names none; "de-DE" would
        // give 1031.
        SelectedLCID = SelectedInstall?.Language is { } language ? CultureInfo.GetCultureInfo(language).LCID : 0;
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

    /// <summary>
    /// Trim only removes whitespace at the ends, such as the trailing line break when Publisher is
    /// empty.
    /// </summary>
    public string ShortDescriptionToolTip => $"{AppDisplayName} {SelectedInstall?.AppDisplayVersion}\n{Publisher}".Trim();

    SWInstallerModel? ISWInstallerItem.SoftwareInstaller => SelectedInstall;

    public SWStatusModel SWStatus { get; } = new();

    public ICommand OpenInternetCommand => Host.OpenInternetCommand;

    /// <summary>The catalogue has no icons for its apps.</summary>
    public ImageSource? AppIcon => null;

    public Visibility AppIconVisible => Visibility.Collapsed;

    /// <summary>The languages the installers are offered in.</summary>
    public IReadOnlyList<CultureInfo> AvailableLanguageCultures { get; } = [];

    /// <summary>
    /// Maps 0 to an empty name instead of looking up a culture for it.
    /// </summary>
    public string SelectedLanguageName => SelectedLCID == 0 ? string.Empty : CultureInfo.GetCultureInfo(SelectedLCID).EnglishName;

    public IReadOnlyList<PlatformChoice> AvailablePlatforms { get; } = [];

    public string SelectedPlatformTypeText => PlatformText(SelectedPlatformType);

    partial void OnSelectedLCIDChanged(int value) => ChooseInstall();

    partial void OnSelectedPlatformTypeChanged(string value) => ChooseInstall();

    /// <summary>Takes the installer for the chosen platform and language.</summary>
    private void ChooseInstall()
    {
        if (_entry is not null)
            SelectedInstall = SWInstallerModel.Choose(_entry, false, SelectedPlatformType, SelectedLCID == 0 ? null : CultureInfo.GetCultureInfo(SelectedLCID).Name);
    }

    /// <summary>
    /// Values other than x64 and x86 are shown as they stand.
    /// </summary>
    private static string PlatformText(string platform) => platform switch
    {
        "x64" => Loc.Get("Apps.Platform.x64"),
        "x86" => Loc.Get("Apps.Platform.x86"),
        _ => platform,
    };
}
