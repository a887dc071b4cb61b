using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.Logging;
using QI.App.Models;
using QI.App.UI.Services;
using QI.App.UI.Theming;
using QI.PrivilegedOperations;
using ZalnoRia.Core.WPF.Localization;

namespace QI.App.UI.ViewModels;

/// <summary>
/// The settings workspace: the user's settings, committed to the store as they change, and the
/// daily-update task's schedule, applied to Task Scheduler when the workspace closes.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private const string ScheduledTimeFormat = "HH:mm";
    private static readonly string[] ScheduleProperties =
    [
        nameof(ScheduledUpdatesEnabled), nameof(UpdateInstalledApps), nameof(UpdatePortableApps),
        nameof(ScheduledOnlyWhenIdle), nameof(ScheduledTime),
    ];

    private readonly SettingsStorageService _storage;
    private readonly IThemeManager _themeManager;
    private readonly JsonLanguageProvider _languages;
    private bool _loadingSchedule;
    private bool _isAutomaticUpdateViewVisited;
    private bool _automaticUpdateTaskRequiresRepair;
    private int _taskChangeCount;
    private Task<PrivilegedExecutionResult>? _taskChangesApply;

    [ObservableProperty] private bool _scheduledUpdatesEnabled;
    [ObservableProperty] private bool _updateInstalledApps;
    [ObservableProperty] private bool _updatePortableApps;
    [ObservableProperty] private bool _scheduledOnlyWhenIdle;
    [ObservableProperty] private string _scheduledTime = "12:00";

    public SettingsViewModel(SettingsStorageService storage, IThemeManager themeManager, ILoggerFactory loggerFactory)
    {
        _storage = storage;
        _themeManager = themeManager;
        LoggerFactory = loggerFactory;
        Logger = loggerFactory.CreateLogger<SettingsViewModel>();
        Settings = new SettingsModel(storage);
        Settings.PropertyChanged += (_, _) => SettingsChanged = true;
        PortableScanPaths = new PortableScanPathListViewModel(
            () => Settings.PortableScanPaths,
            paths => Settings.PortableScanPaths = paths,
            SettingsModel.DefaultPortableScanPaths);
        // The user's own language files override the shipped ones.
        _languages = new JsonLanguageProvider
        {
            LanguageFolder = Path.Combine(AppContext.BaseDirectory, "Languages"),
            UserLanguageFolder = Path.Combine(AppVariables.AppUserLocalStorageFolder, "Languages"),
        };
        UiLanguages = _languages.AvailableCultures;
        _languages.CurrentCulture = Settings.UiLanguage;
    }

    public SettingsModel Settings { get; }

    public ILoggerFactory LoggerFactory { get; }

    public ILogger Logger { get; }

    /// <summary>True while a change of <see cref="Settings"/> is not yet saved.</summary>
    public bool SettingsChanged { get; private set; }

    /// <summary>True while a change of the schedule is not yet applied to Task Scheduler.</summary>
    public bool HasPendingTaskChanges { get; private set; }

    public IReadOnlyList<string> UiLanguages { get; }

    public PortableScanPathListViewModel PortableScanPaths { get; }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_loadingSchedule && ScheduleProperties.Contains(e.PropertyName))
        {
            HasPendingTaskChanges = true;
            _taskChangeCount++;
        }
    }

    /// <summary>Saves the changed settings and applies the theme and language they name.</summary>
    public Task CommitPendingSettingsAsync()
    {
        if (!SettingsChanged)
            return Task.CompletedTask;
        SettingsChanged = false;
        Settings.Save(_storage);
        if (Settings.ThemeSelection != _themeManager.Current)
            _themeManager.Apply(Settings.ThemeSelection);
        if (Settings.UiLanguage != _languages.CurrentCulture)
            _languages.CurrentCulture = Settings.UiLanguage;
        return Task.CompletedTask;
    }

    /// <summary>Applies the changed schedule to the daily-update task, elevated when Task Scheduler needs it.</summary>
    public async Task CommitPendingTaskChangesAsync()
    {
        // A commit during an apply, such as the exit's, waits for it, then applies what changed meanwhile.
        while (_taskChangesApply is { } applying)
            await applying;
        if (!HasPendingTaskChanges)
            return;
        var changeCount = _taskChangeCount;
        if (!TimeOnly.TryParseExact(ScheduledTime, ScheduledTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            HasPendingTaskChanges = false;
            Logger.LogWarning("The scheduled-update time {Time} is not a time of day; the schedule was not changed.", ScheduledTime);
            return;
        }

        var deltas = new InstallerSettingDeltas(
            null, null, null, ScheduledUpdatesEnabled, UpdateInstalledApps, UpdatePortableApps, time, ScheduledOnlyWhenIdle, false);
        var privilegedOperations = Ioc.Default.GetService(typeof(IPrivilegedOperationClient)) as IPrivilegedOperationClient;
        _taskChangesApply = Task.Run(() => App.ReconcileOwnedTasks(deltas, privilegedOperations));
        try
        {
            var result = await _taskChangesApply;
            if (result.Outcome != PrivilegedExecutionOutcome.Completed)
                Logger.LogWarning("Applying the scheduled-update settings ended {Outcome}.", result.Outcome);
        }
        finally
        {
            // Pending until applied, so closing the window meanwhile waits; a change made meanwhile stays pending.
            _taskChangesApply = null;
            if (changeCount == _taskChangeCount)
                HasPendingTaskChanges = false;
        }
    }

    /// <summary>The automatic-update view is shown: it reads the daily-update task, unless the user's changes are pending.</summary>
    public void BeginAutomaticUpdateViewVisit()
    {
        _isAutomaticUpdateViewVisited = true;
        if (!HasPendingTaskChanges)
            LoadSchedule();
    }

    /// <summary>Once the view is drawn, a daily-update task that needs repair is repaired and read again.</summary>
    public async Task AutomaticUpdateViewRenderedAsync()
    {
        if (!_isAutomaticUpdateViewVisited || !_automaticUpdateTaskRequiresRepair || HasPendingTaskChanges)
            return;
        var privilegedOperations = Ioc.Default.GetService(typeof(IPrivilegedOperationClient)) as IPrivilegedOperationClient;
        var preserve = new InstallerSettingDeltas(null, null, null, null, null, null, null, null, false);
        var result = await Task.Run(() => App.ReconcileOwnedTasks(preserve, privilegedOperations));
        Logger.LogInformation("Repairing the scheduled-update task ended {Outcome}.", result.Outcome);
        if (_isAutomaticUpdateViewVisited && !HasPendingTaskChanges)
            LoadSchedule();
    }

    public void EndAutomaticUpdateViewVisit() => _isAutomaticUpdateViewVisited = false;

    private void LoadSchedule()
    {
        var (options, requiresRepair) = App.ReadAutomaticUpdateTask();
        _automaticUpdateTaskRequiresRepair = requiresRepair;
        _loadingSchedule = true;
        try
        {
            ScheduledUpdatesEnabled = options.Enabled;
            UpdateInstalledApps = options.UpdateInstalledApps;
            UpdatePortableApps = options.UpdatePortableApps;
            ScheduledOnlyWhenIdle = options.OnlyWhenIdle;
            ScheduledTime = options.StartBoundary.ToString(ScheduledTimeFormat, CultureInfo.InvariantCulture);
        }
        finally
        {
            _loadingSchedule = false;
        }
    }
}
