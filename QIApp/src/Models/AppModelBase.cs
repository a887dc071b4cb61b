/*
 * A row view model for one app found on this machine, pairing its immutable DetectedApp with the
 * catalogue installer matched to it. SetCatalogueEntry is the single entry point for catalogue
 * results: it sets SoftwareInstaller and IsUnknownToCatalogue, whose generated notifications
 * refresh HasUpdate, the visibilities and the enabled state of the update and submit commands,
 * then sets the status. The update and submit commands hand this row to the host view model, which
 * does the actual work. The icon is read lazily from the executable through shell32 the first time
 * the view asks for it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QI.App.Logic.AppCataloguing;
using QI.App.UI.ViewModels;
using QI.App.Web;
using ZalnoRia.Core.WPF.Localization;

namespace QI.App.Models;

/// <summary>
/// A row of the installed or portable apps list: the app found on this machine and, once matched, the
/// catalogue's installer for it.
/// </summary>
public abstract partial class AppModelBase : ObservableObject, IUpdateSWInstallerViewModel, IAppIconChecked, IAppRowViewModel
{
    private ImageSource? _appIcon;
    /// <summary>
    /// Kept apart from _appIcon so that a null icon, from a missing executable or a failed
    /// extraction, is not extracted again on every read.
    /// </summary>
    private bool _isIconLoaded;

    /// <summary>The catalogue's installer for the app, null while it is not matched.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SoftwareVisible), nameof(UpdateVersion), nameof(HasUpdate))]
    [NotifyCanExecuteChangedFor(nameof(UpdateCommand))]
    private SWInstallerModel? _softwareInstaller;

    /// <summary>True when the catalogue was reached and has no entry for the app.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubmitAppButtonVisible))]
    private bool _isUnknownToCatalogue;

    /// <summary>
    /// Once true, the submit command is disabled and the button switches to its submitted text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubmitAppButtonText))]
    [NotifyCanExecuteChangedFor(nameof(SubmitAppCommand))]
    private bool _isSubmitted;

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isExtraDetailsVisible;

    protected AppModelBase(DetectedApp app, AppSettingsModel appSettings, UpdatableAppsViewModel host)
    {
        App = app;
        AppSettings = appSettings;
        Host = host;
        // The host receives a one-row list. HasUpdate depends only on SoftwareInstaller, so the
        // NotifyCanExecuteChangedFor on that field is enough to refresh this command.
        UpdateCommand = new AsyncRelayCommand(() => host.UpdateAsync([this]), () => HasUpdate);
        SubmitAppCommand = new AsyncRelayCommand(() => host.SubmitAsync(this), () => !IsSubmitted);
        // Directory.Exists is checked each time the command is queried. It returns false when
        // Location is null, so the command stays disabled for apps without a known folder.
        OpenLocationCommand = new RelayCommand(OpenLocation, () => Directory.Exists(Location));
    }

    public DetectedApp App { get; }

    public UpdatableAppsViewModel Host { get; }

    AppsViewModelBase IAppRowViewModel.Host => Host;

    public AppSettingsModel AppSettings { get; }

    public SWStatusModel SWStatus { get; } = new();

    public string AppDisplayName => App.Name;

    public string AppPublisher => App.Publisher ?? string.Empty;

    public string DisplayVersionFull => App.Version ?? string.Empty;

    public string Platform => App.Platform ?? string.Empty;

    /// <summary>The platform as the name cell shows it ("64-bit", "32-bit", "ARM64").</summary>
    public string PlatformText => App.Platform switch
    {
        "x64" => Loc.Get("Apps.Platform.x64"),
        "x86" => Loc.Get("Apps.Platform.x86"),
        _ => Platform,
    };

    public DateTime? InstallDateTime => App.InstallDate;

    /// <summary>
    /// For example, 1536 bytes divides once by 1024 to 1.5 and shows as "1.5 KB".
    /// </summary>
    public string AppSize => App.Size is { } bytes ? SWInstallerModel.FormatSize(bytes) : string.Empty;

    public string LanguageName
    {
        get
        {
            try
            {
                // An id that maps to no culture throws CultureNotFoundException, and the catch
                // below turns it into an empty name.
                return App.LanguageId is { } id ? CultureInfo.GetCultureInfo(id).EnglishName : string.Empty;
            }
            catch (CultureNotFoundException)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>The catalogue's version of the app.</summary>
    public string UpdateVersion => SoftwareInstaller?.AppDisplayVersion ?? string.Empty;

    /// <summary>
    /// True only when an installer is matched and CatalogueMatcher.IsNewer holds for the catalogue
    /// version against the found version, which may be null.
    /// </summary>
    public bool HasUpdate => SoftwareInstaller is { } installer && CatalogueMatcher.IsNewer(installer.AppDisplayVersion, App.Version);

    public Visibility SoftwareVisible => SoftwareInstaller is null ? Visibility.Collapsed : Visibility.Visible;

    public Visibility SubmitAppButtonVisible => IsUnknownToCatalogue ? Visibility.Visible : Visibility.Collapsed;

    public string SubmitAppButtonText => Loc.Get(IsSubmitted ? "Apps.Submitted" : "Apps.SubmitApp");

    public string SubmitAppButtonToolTip => Loc.Get("Apps.SubmitAppTip");

    public ICommand OpenInternetCommand => Host.OpenInternetCommand;

    public IAsyncRelayCommand UpdateCommand { get; }

    public IAsyncRelayCommand SubmitAppCommand { get; }

    ICommand IUpdateSWInstallerViewModel.SubmitAppCommand => SubmitAppCommand;

    public IRelayCommand OpenLocationCommand { get; }

    /// <summary>The icon of the app's executable, read the first time it is drawn.</summary>
    public ImageSource? AppIcon
    {
        get
        {
            if (!_isIconLoaded)
            {
                // The flag is set before loading, so a failed load still counts as done.
                _isIconLoaded = true;
                _appIcon = LoadIcon(App.Executable);
            }
            return _appIcon;
        }
    }

    public Visibility AppIconVisible => App.Executable is null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>The folder the app lives in.</summary>
    protected string? Location => App.InstallLocation ?? Path.GetDirectoryName(App.Executable);

    /// <summary>
    /// Takes the catalogue's entry for the app, or none, and shows whether it has an update: a portable app
    /// takes the entry's portable package, an installed one its installer, for the app's platform when offered.
    /// </summary>
    public void SetCatalogueEntry(CatalogueEntry? entry)
    {
        // Portable rows ask for portable packages and installed rows for installers. Only the
        // platform orders the choice because the language is null. An entry with nothing of the
        // needed kind leaves SoftwareInstaller null while IsUnknownToCatalogue is false, so
        // neither the software column nor the submit button shows.
        SoftwareInstaller = entry is null ? null : SWInstallerModel.Choose(entry, this is PortableAppViewModel, App.Platform, null);
        IsUnknownToCatalogue = entry is null;
        // This runs after SoftwareInstaller is assigned, so HasUpdate already reads the new
        // installer.
        SWStatus.Set(SoftwareInstaller is null ? SWPackageStatus.None : HasUpdate ? SWPackageStatus.UpdateToDownload : SWPackageStatus.UpToDate);
    }

    private void OpenLocation()
        => Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Location}\"") { UseShellExecute = true })?.Dispose();

    private static ImageSource? LoadIcon(string? executable)
    {
        if (executable is null)
            return null;
        // ExtractIconEx fills a caller-supplied array, so one slot holds the single large icon
        // requested.
        var icons = new IntPtr[1];
        try
        {
            // Asks for the first large icon only. A count below 1 or an empty handle means the
            // file has no icon.
            if (ExtractIconEx(executable, 0, icons, null, 1) < 1 || icons[0] == IntPtr.Zero)
                return null;
            var image = Imaging.CreateBitmapSourceFromHIcon(icons[0], Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only and usable from any thread.
            image.Freeze();
            return image;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            return null;
        }
        finally
        {
            // The icon handle is released on every path, including when the bitmap conversion
            // throws.
            if (icons[0] != IntPtr.Zero)
                DestroyIcon(icons[0]);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, IntPtr[]? largeIcons, IntPtr[]? smallIcons, uint count);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);
}
