using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.ExceptionServices;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using QI.App.Logic.AppCataloguing;
using QI.App.Models;
using QI.App.UI.Services;
using QI.App.Web;
using QI.PrivilegedOperations;

namespace QI.App.UI.ViewModels;

/// <summary>
/// A list of the apps found on this machine, matched to the catalogue: their updates, the update of
/// the checked apps, and the submission of apps the catalogue does not know.
/// </summary>
public abstract class UpdatableAppsViewModel : AppsViewModelBase
{
    private const string LastUpdatedSettingKey = "AppsLastUpdated";
    private readonly ObservableCollection<AppModelBase> _apps = [];
    private readonly SettingsStorageService _settings;
    private Task? _refresh;
    private ExceptionDispatchInfo? _catalogueFailure;

    protected UpdatableAppsViewModel(CatalogueClient catalogue, IPrivilegedHostHandoffClient privilegedHost, SettingsStorageService settings, ILogger logger)
        : base(catalogue, privilegedHost, logger)
    {
        _settings = settings;
        RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(CancellationToken.None));
        UpdateCheckedCommand = new AsyncRelayCommand(() => UpdateAsync(_apps.Where(app => app.IsChecked).ToList()));
    }

    /// <summary>The apps; the list is first read when a view asks for it.</summary>
    public ObservableCollection<AppModelBase> Apps
    {
        get
        {
            _refresh ??= RefreshListAsync(CancellationToken.None);
            return _apps;
        }
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand UpdateCheckedCommand { get; }

    /// <summary>Reads the apps anew and matches them to the catalogue; joins a reading under way.</summary>
    public Task RefreshAsync(CancellationToken cancellationToken)
        => _refresh is { IsCompleted: false } ? _refresh : _refresh = RefreshListAsync(cancellationToken);

    /// <summary>
    /// Refreshes the list against the catalogue and returns the apps that have an update; a catalogue
    /// that could not be reached fails the search (the rows show it as they do for the screen).
    /// </summary>
    public async Task<IReadOnlyList<AutomaticUpdateCandidate>> FindUpdatesAsync(CancellationToken cancellationToken)
    {
        await await Dispatcher.InvokeAsync(() => RefreshAsync(cancellationToken));
        _catalogueFailure?.Throw();
        return await Dispatcher.InvokeAsync(() => _apps
            .Where(app => app.HasUpdate)
            .Select(app => new AutomaticUpdateCandidate(app.SoftwareInstaller!.Entry.Id.ToString(CultureInfo.InvariantCulture), app.AppDisplayName, app.App.Version, app.UpdateVersion))
            .ToList());
    }

    /// <summary>Installs the candidate's update as the list's own update does, through <paramref name="host"/>.</summary>
    public async Task<PrivilegedExecutionResult> InstallUpdateAsync(AutomaticUpdateCandidate candidate, IPrivilegedHostHandoffClient host, CancellationToken cancellationToken)
    {
        var app = await Dispatcher.InvokeAsync(() => _apps.FirstOrDefault(app => IsCandidate(app, candidate)))
            ?? throw new InvalidOperationException($"The list no longer has an update of {candidate.Name}.");
        return await await Dispatcher.InvokeAsync(() => InstallAsync(app.SWStatus, app.SoftwareInstaller!, app.App.InstallLocation, host, cancellationToken));
    }

    /// <summary>Records the updates an automatic update run installed, as <see cref="UpdateAsync"/> does, then reads the list anew.</summary>
    public async Task RecordUpdatesAsync(IReadOnlyList<AutomaticUpdateCandidate> updated) => await await Dispatcher.InvokeAsync(() =>
    {
        foreach (var app in _apps.Where(app => updated.Any(candidate => IsCandidate(app, candidate))).ToList())
            RecordUpdate(app);
        return RefreshAsync(CancellationToken.None);
    });

    /// <summary>Installs the update of each of the apps that has one, in turn, then reads the list anew.</summary>
    public Task UpdateAsync(IReadOnlyList<AppModelBase> apps) => RunLockedAsync(async () =>
    {
        var updated = false;
        foreach (var app in apps.Where(app => app.HasUpdate))
        {
            if (await InstallAsync(app.SWStatus, app.SoftwareInstaller!, app.App.InstallLocation))
            {
                RecordUpdate(app);
                updated = true;
            }
        }
        if (updated)
            await RefreshAsync(CancellationToken.None);
    });

    /// <summary>Sends the app to the catalogue's submissions.</summary>
    public async Task SubmitAsync(AppModelBase app)
    {
        try
        {
            await Catalogue.SubmitAppAsync(new AppSubmission(app.AppDisplayName, app.App.Publisher, app.App.Version), CancellationToken.None);
            app.IsSubmitted = true;
        }
        catch (Exception exception) when (IsServiceFailure(exception))
        {
            Logger.LogWarning(exception, "{App} could not be submitted to the catalogue.", app.AppDisplayName);
            app.SWStatus.Set(SWPackageStatus.ServerError);
        }
    }

    /// <summary>The apps of this list found on this machine.</summary>
    protected abstract IReadOnlyList<DetectedApp> DetectApps();

    protected abstract AppModelBase CreateRow(DetectedApp app, AppSettingsModel appSettings);

    private static bool IsCandidate(AppModelBase app, AutomaticUpdateCandidate candidate)
        => app.HasUpdate && app.App.Version == candidate.InstalledVersion
            && app.SoftwareInstaller!.Entry.Id.ToString(CultureInfo.InvariantCulture) == candidate.AppId;

    private void RecordUpdate(AppModelBase app)
    {
        app.AppSettings.LastUpdated = DateTime.Now;
        var lastUpdated = _settings.GetUserSetting(LastUpdatedSettingKey, new Dictionary<string, DateTime>());
        lastUpdated[app.App.Key] = DateTime.Now;
        _settings.SetUserSetting(LastUpdatedSettingKey, lastUpdated);
    }

    private async Task RefreshListAsync(CancellationToken cancellationToken)
    {
        _catalogueFailure = null;
        var lastUpdated = _settings.GetUserSetting(LastUpdatedSettingKey, new Dictionary<string, DateTime>());
        var found = await Task.Run(DetectApps, cancellationToken);
        _apps.Clear();
        foreach (var app in found.OrderBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase))
            _apps.Add(CreateRow(app, new AppSettingsModel { LastUpdated = lastUpdated.TryGetValue(app.Key, out var date) ? date : null }));

        try
        {
            var entries = await Catalogue.GetAllAsync(cancellationToken);
            foreach (var row in _apps)
                row.SetCatalogueEntry(CatalogueMatcher.Match(row.App, entries));
        }
        catch (Exception exception) when (IsServiceFailure(exception) && !cancellationToken.IsCancellationRequested)
        {
            Logger.LogWarning(exception, "The catalogue could not be reached to match the apps.");
            _catalogueFailure = ExceptionDispatchInfo.Capture(exception);
            foreach (var row in _apps)
                row.SWStatus.Set(SWPackageStatus.ServerError);
        }
    }
}
