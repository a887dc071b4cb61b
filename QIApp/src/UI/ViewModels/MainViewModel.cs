using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QI.App.Models;
using QI.App.UI.Logging;
using QI.App.UI.Services;
using QI.App.UI.Settings;
using QI.App.Views;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;

namespace QI.App.UI.ViewModels;

/// <summary>
/// The main window's state: the current page, the navigation menu, the dialog shown over the
/// window, the settings workspace, and what start-up and scheduled runs queue for the user.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IAutomaticUpdateRunResultSink
{
    private const string ReleaseNotesBaselineKey = "ReleaseNotesBaseline";

    private readonly SettingsViewModel _settingsVM;
    private readonly SettingsStorageService _storage;
    private readonly PrivilegedLaunchOwnerService? _privilegedLaunchOwner;
    private readonly string? _releaseNotesBaseline;
    private readonly Queue<(string TitleKey, object Content)> _blockingConditions = new();
    private TaskCompletionSource<object?>? _dialogCompletion;
    private bool _interactiveStartupHeld;
    private bool _releaseNotesPresented;
    private bool _presentingBlockingConditions;
    private List<MenuItemModel> _menuItems = [];

    [ObservableProperty] private MenuItemModel? _selectedMenuItem;
    [ObservableProperty] private object? _currentViewModel;
    [ObservableProperty] private string? _currentPage;
    [ObservableProperty] private bool _isMenuOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isApplyingClientUpdate;
    [ObservableProperty] private bool _isSettingsWorkspaceOpen;
    [ObservableProperty] private SettingsRoute _settingsWorkspaceRoute = SettingsRoute.Default;
    [ObservableProperty] private bool _isDialogOpen;
    [ObservableProperty] private string? _dialogTitle;
    [ObservableProperty] private object? _dialogContent;

    public MainViewModel(
        SettingsViewModel settingsVM,
        SettingsStorageService storage,
        ScheduledClientStartup scheduledStartup,
        ILogger<MainViewModel> logger,
        ISingleInstanceIpc? ipc = null,
        PrivilegedLaunchOwnerService? privilegedLaunchOwner = null,
        ForegroundActivityService? foregroundActivity = null)
    {
        _settingsVM = settingsVM;
        _storage = storage;
        _privilegedLaunchOwner = privilegedLaunchOwner;
        // The window holds its offers and queued conditions back while a user-started operation runs.
        if (foregroundActivity is not null)
            foregroundActivity.BusyChanged += busy => IsBusy = busy;
        Logger = logger;
        // A scheduled start holds release notes and the consent offer back until the user opens the window.
        _interactiveStartupHeld = scheduledStartup.IsScheduledClientStartup;
        _releaseNotesBaseline = storage.GetUserSetting<string?>(ReleaseNotesBaselineKey, null);
        if (ipc is not null)
            ipc.MessageReceived += AcceptInstanceMessage;
    }

    public ILogger Logger { get; }

    public SettingsModel Settings => _settingsVM.Settings;

    /// <summary>The navigation menu's entries; the first one opens until the user picks another.</summary>
    public List<MenuItemModel> MenuItems
    {
        get => _menuItems;
        set
        {
            _menuItems = value;
            SelectedMenuItem ??= value.FirstOrDefault();
        }
    }

    public IBrowseAppsViewModel BrowseAppsVM => Ioc.Default.GetRequiredService<IBrowseAppsViewModel>();

    public IInstalledAppsViewModel InstalledAppsVM => Ioc.Default.GetRequiredService<IInstalledAppsViewModel>();

    public IPortableAppsViewModel PortableAppsVM => Ioc.Default.GetRequiredService<IPortableAppsViewModel>();

    public bool HasPendingSettingsWorkspaceChanges => _settingsVM.HasPendingTaskChanges || _settingsVM.SettingsChanged;

    partial void OnSelectedMenuItemChanged(MenuItemModel? value)
    {
        CurrentViewModel = value?.Page switch
        {
            "BrowseApps" => BrowseAppsVM,
            "InstalledApps" => InstalledAppsVM,
            "PortableApps" => PortableAppsVM,
            _ => CurrentViewModel,
        };
    }

    partial void OnCurrentViewModelChanged(object? value)
    {
        CurrentPage = value switch
        {
            IBrowseAppsViewModel => "BrowseApps",
            IInstalledAppsViewModel => "InstalledApps",
            IPortableAppsViewModel => "PortableApps",
            _ => null,
        };
        SelectedMenuItem = MenuItems.FirstOrDefault(item => item.Page == CurrentPage) ?? SelectedMenuItem;
    }

    /// <summary>
    /// Handles a message another client instance sent; false leaves it to the other handlers.
    /// An elevated launch's proposals go to the privileged launch owner; the rest arrive off the
    /// UI thread, which brings the window forward before the sender is answered, so a hung UI leaves
    /// the sender unanswered until it times out and offers to end this client.
    /// </summary>
    public bool AcceptInstanceMessage(string message)
    {
        if (_privilegedLaunchOwner?.Accept(message) == true)
            return true;
        var words = message.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Trim('"').TrimStart('/', '-'))
            .ToArray();
        Action? handle = words switch
        {
            ["ACTIVATE"] or ["LOGIN_RETRY"] => ActivateMainWindow,
            _ when words.Contains("CHECKAPPUPDATES", StringComparer.OrdinalIgnoreCase) => () =>
            {
                ActivateMainWindow();
                CurrentViewModel = InstalledAppsVM;
            },
            _ => null,
        };
        if (handle is null || Application.Current is not { } app)
            return false;
        Logger.LogInformation("Accepted the single-instance request {Request}.", words[0]);
        app.Dispatcher.Invoke(handle);
        // The message box is only queued, so its staying open is not taken for a hang.
        if (words is ["LOGIN_RETRY"])
            app.Dispatcher.BeginInvoke(() => MessageBoxExtensions.ShowErrorBox(
                Loc.Get("QIAppWeb.LoginCallbackUnavailableMessage"),
                Loc.Get("QIAppWeb.LoginCallbackErrorTitle")));
        return true;
    }

    /// <summary>
    /// Carries out an elevated launch this client accepted as owner: its scheduled run goes through
    /// App's admission like a scheduled message, any other launch brings the window forward.
    /// </summary>
    internal static bool AcceptPrivilegedLaunch(PrivilegedLaunchOwnerRequest request)
    {
        if (Application.Current is not App app)
            return false;
        if (request.Schedule is { } schedule)
            return app.TryAcceptScheduledMessage(schedule.ToMessage());
        app.Dispatcher.BeginInvoke(ActivateMainWindow);
        return true;
    }

    private static void ActivateMainWindow()
    {
        if (Application.Current?.MainWindow is { } window)
            WindowForeground.BringForward(window);
    }

    /// <summary>The user opened the window of a scheduled start: interactive start-up goes on.</summary>
    public void ResumeScheduledClientStartup() => _interactiveStartupHeld = false;

    #region Dialogs

    /// <summary>Shows <paramref name="content"/> over the window; completes with what closed it.</summary>
    public Task<object?> ShowDialogAsync(string titleKey, object content)
    {
        _dialogCompletion?.TrySetResult(null);
        var completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _dialogCompletion = completion;
        DialogTitle = Loc.Get(titleKey);
        DialogContent = content;
        IsDialogOpen = true;
        return completion.Task;
    }

    [RelayCommand]
    private void CloseDialog(object? result)
    {
        var completion = _dialogCompletion;
        _dialogCompletion = null;
        IsDialogOpen = false;
        DialogContent = null;
        completion?.TrySetResult(result);
    }

    partial void OnIsDialogOpenChanged(bool value)
    {
        if (!value)
            CloseDialog(null);
    }

    [RelayCommand]
    private Task ShowFeedback() => ShowDialogAsync("Feedback.Title", new FeedbackView());

    [RelayCommand]
    private Task ShowReleaseNotes() => ShowDialogAsync("ReleaseNotes.Title", new ReleaseNotesView());

    /// <summary>Queues a condition the user must see, such as a pending Windows restart; shown when the window is eligible.</summary>
    public void QueueBlockingCondition(string titleKey, object content) => _blockingConditions.Enqueue((titleKey, content));

    /// <summary>Shows the queued conditions one after another, when the window can show them.</summary>
    public async Task PresentPendingBlockingConditionsAsync(bool isEligible)
    {
        if (!isEligible || _presentingBlockingConditions || IsDialogOpen)
            return;
        _presentingBlockingConditions = true;
        try
        {
            while (_blockingConditions.TryDequeue(out var condition))
                await ShowDialogAsync(condition.TitleKey, condition.Content);
        }
        finally
        {
            _presentingBlockingConditions = false;
        }
    }

    /// <summary>
    /// Shows the release notes once after the client was updated: when the version differs from the
    /// one the notes were last kept for. A first start has no baseline and shows none.
    /// </summary>
    public async Task PresentReleaseNotesIfEligibleAsync(Func<bool> isEligible)
    {
        if (_releaseNotesPresented
            || _interactiveStartupHeld
            || _releaseNotesBaseline is null
            || _releaseNotesBaseline == AppVariables.AppDisplayVersion
            || !isEligible())
        {
            return;
        }

        _releaseNotesPresented = true;
        await ShowReleaseNotes();
    }

    /// <summary>Keeps this version as the baseline once its notes were shown, or on the first start.</summary>
    public void PersistReleaseNotesBaselineOnGracefulExit()
    {
        if (_releaseNotesBaseline is null || _releaseNotesPresented)
            _storage.SetUserSetting(ReleaseNotesBaselineKey, AppVariables.AppDisplayVersion);
    }

    /// <summary>
    /// Offers diagnostic sharing and usage analytics while the user has decided neither; true once
    /// no offer is needed any more.
    /// </summary>
    public async ValueTask<bool> PresentDiagnosticConsentOfferIfEligibleAsync(Func<bool> isEligible)
    {
        if (Settings.DiagnosticSharing is not null)
            return true;
        if (_interactiveStartupHeld || !isEligible())
            return false;

        var answer = await ShowDialogAsync("DiagnosticConsent.Title", new DiagnosticConsentView());
        if (answer is not string text || !bool.TryParse(text, out var share))
            return false;
        Settings.DiagnosticSharing = share;
        Settings.UsageAnalytics = share;
        await _settingsVM.CommitPendingSettingsAsync();
        return true;
    }

    /// <summary>Shows what an automatic update run did when it needs the user or the setting asks for it.</summary>
    public void ShowAutomaticUpdateRun(AutomaticUpdateRunRecord run, bool notify)
    {
        var restartPending = run.Items.Any(item => item.Outcome == AutomaticUpdateOutcome.UpdatedRestartPending);
        var needsUser = run.Exit is ScheduledRunExit.NeedsAttention or ScheduledRunExit.Failed || restartPending
            || run.Items.Any(item => item.Outcome == AutomaticUpdateOutcome.Found);
        if (!needsUser && !notify)
            return;
        var lines = run.Items.Select(item => Loc.Get($"AutomaticUpdates.{item.Outcome}", item.App.Name, item.App.AvailableVersion)).ToList();
        if (lines.Count == 0)
            lines.Add(Loc.Get(run.Exit == ScheduledRunExit.Failed ? "AutomaticUpdates.RunFailed" : "AutomaticUpdates.NoUpdates"));
        Application.Current?.Dispatcher.BeginInvoke(() => QueueBlockingCondition("AutomaticUpdates.Title", string.Join(Environment.NewLine, lines)));
        if (restartPending)
            Application.Current?.Dispatcher.BeginInvoke(OfferWindowsRestart);
    }

    /// <summary>Queues the offer to restart Windows that an install left pending; one offer for a batch of installs.</summary>
    public void OfferWindowsRestart() => QueueBlockingCondition("RestartWindows.Title", new RestartWindows { DataContext = this });

    [RelayCommand]
    private void RestartWindows()
        => Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0") { UseShellExecute = false, CreateNoWindow = true });

    #endregion

    #region Settings workspace

    public void OpenSettingsWorkspace(SettingsRoute route)
    {
        SettingsWorkspaceRoute = route;
        IsSettingsWorkspaceOpen = true;
    }

    [RelayCommand]
    private void OpenSettings(string? category)
        => OpenSettingsWorkspace(Enum.TryParse<SettingsCategory>(category, out var parsed)
            ? new SettingsRoute(parsed)
            : SettingsWorkspaceRoute);

    /// <summary>Commits the settings, closes the workspace, then applies its task changes.</summary>
    [RelayCommand]
    public async Task CloseSettingsWorkspaceAsync()
    {
        if (!IsSettingsWorkspaceOpen)
            return;
        await _settingsVM.CommitPendingSettingsAsync();
        IsSettingsWorkspaceOpen = false;
        await _settingsVM.CommitPendingTaskChangesAsync();
    }

    /// <summary>Applies what the settings workspace left pending; the session may not end meanwhile.</summary>
    public async Task CommitSettingsWorkspaceOnExitAsync()
    {
        ViewModelLocator.PreventExit = true;
        try
        {
            await _settingsVM.CommitPendingSettingsAsync();
            await _settingsVM.CommitPendingTaskChangesAsync();
        }
        finally
        {
            ViewModelLocator.PreventExit = false;
        }
    }

    #endregion

    [RelayCommand]
    private void ToggleMenu() => IsMenuOpen = !IsMenuOpen;

    [RelayCommand]
    private void OpenLogFolder()
        => Process.Start(new ProcessStartInfo(Directory.CreateDirectory(LogHelper.LogFolder).FullName) { UseShellExecute = true });

    [RelayCommand]
    private void Exit() => Application.Current?.MainWindow?.Close();
}
