using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using QI.App.Models;
using QI.App.UI.Services;
using QI.App.Web;
using QI.PrivilegedOperations;
using ZalnoRia.Core;

namespace QI.App.UI.ViewModels;

/// <summary>
/// What the browse, installed and portable app lists share: the catalogue, installing an app's
/// installer, the row lock while that runs, and links.
/// </summary>
public abstract partial class AppsViewModelBase(CatalogueClient catalogue, IPrivilegedHostHandoffClient privilegedHost, ILogger logger) : ObservableObject
{
    /// <summary>True while installs run: the rows' check boxes and choices stay as they are.</summary>
    [ObservableProperty]
    private bool _isRowSelectionLocked;

    /// <summary>True once an install of the running batch left a restart of Windows pending.</summary>
    private bool _isRestartPending;

    public ILogger Logger { get; } = logger;

    public IRelayCommand<string> OpenInternetCommand { get; } = new RelayCommand<string>(
        url => Process.Start(new ProcessStartInfo(url!) { UseShellExecute = true })?.Dispose(),
        url => url.IsValidUrl(true));

    protected CatalogueClient Catalogue { get; } = catalogue;

    /// <summary>The dispatcher of the thread the list was made on, which its rows belong to.</summary>
    protected Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;

    /// <summary>Where an app's installer is downloaded to.</summary>
    protected static string DownloadFolder(CatalogueEntry entry)
        => Path.Combine(AppVariables.AppUserLocalStorageFolder, "Downloads", entry.Id.ToString(CultureInfo.InvariantCulture));

    protected static bool IsServiceFailure(Exception exception)
        => exception is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException;

    /// <summary>
    /// Runs <paramref name="work"/> with the rows locked, then offers once to restart Windows when an install
    /// of it asked for that.
    /// </summary>
    protected async Task RunLockedAsync(Func<Task> work)
    {
        // A user-started operation holds scheduled runs and the host's release back until it ends.
        using var operation = Ioc.Default.GetService<ForegroundActivityService>()?.BeginOperation();
        IsRowSelectionLocked = true;
        try
        {
            await work();
        }
        finally
        {
            IsRowSelectionLocked = false;
            if (_isRestartPending)
            {
                _isRestartPending = false;
                Ioc.Default.GetService<MainViewModel>()?.OfferWindowsRestart();
            }
        }
    }

    /// <summary>Installs through the list's own host; true when installed. A restart it leaves pending is offered after the batch.</summary>
    protected async Task<bool> InstallAsync(SWStatusModel status, SWInstallerModel installer, string? appFolder)
    {
        var result = await InstallAsync(status, installer, appFolder, privilegedHost, CancellationToken.None);
        _isRestartPending |= SWInstallerModel.IsRestartPending(result);
        return SWInstallerModel.IsInstalled(result);
    }

    /// <summary>
    /// Downloads the installer and installs it (<see cref="SWInstallerModel.InstallAsync"/>), a portable
    /// package into <paramref name="appFolder"/>, showing each step in <paramref name="status"/>.
    /// </summary>
    protected async Task<PrivilegedExecutionResult> InstallAsync(
        SWStatusModel status, SWInstallerModel installer, string? appFolder, IPrivilegedHostHandoffClient host, CancellationToken cancellationToken)
    {
        var entry = installer.Entry;
        string path;
        status.SetProgress(SWPackageStatus.Downloading, null);
        try
        {
            path = await Catalogue.DownloadInstallerAsync(entry, installer.Installer, DownloadFolder(entry),
                new Progress<double>(percentage => status.SetProgress(SWPackageStatus.Downloading, percentage)), cancellationToken);
            installer.DownloadSize = new FileInfo(path).Length;
        }
        catch (Exception exception) when (IsServiceFailure(exception) || exception is IOException or UnauthorizedAccessException)
        {
            Logger.LogWarning(exception, "The installer of {AppId} could not be downloaded.", entry.Id);
            status.Set(SWPackageStatus.DownloadError);
            return new(PrivilegedExecutionOutcome.Failed, null, exception.Message);
        }

        status.SetProgress(SWPackageStatus.Installing, null);
        PrivilegedExecutionResult result;
        try
        {
            result = await installer.InstallAsync(path, appFolder, host, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The elevated host could not be started or reached, or the package could not be unpacked.
            result = new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Failed, null, exception.Message);
        }
        var installed = SWInstallerModel.IsInstalled(result);
        if (!installed)
        {
            Logger.LogWarning("The installer of {AppId} {Version} failed: {Outcome}, exit code {ExitCode}, {Error}.",
                entry.Id, entry.Version, result.Outcome, result.ExitCode, result.Error);
        }
        status.Set(installed ? SWPackageStatus.UpToDate : SWPackageStatus.InstalledUpdateError);
        return result;
    }
}
