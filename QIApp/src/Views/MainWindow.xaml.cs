/*
 * Code-behind for the main window. It owns a tray icon and an idle controller for the diagnostic
 * consent offer, and hooks the view model once a MainViewModel appears as DataContext. Activation,
 * first render, state changes, leaving busy and closing settings each stop the idle countdown, try
 * to present release notes and queued blocking conditions, then restart the countdown. Keyboard
 * and mouse input restart the countdown, while deactivation and open dialogs stop it. The settings
 * workspace overlay is animated in and out here, with a close-completion task and focus restored
 * to whatever opened it. Closing first commits pending settings changes and then closes again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Images;
using ZalnoRia.Core.WPF.Utils;
using TrayIcon;
using QI.App.Models;
using QI.App.Presentation;
using QI.App.UI;
using QI.App.UI.ViewModels;
using QI.App.UI.Logging;
using QI.Models.Shared;
using Microsoft.Extensions.Logging;
using Action = System.Action;

namespace QI.App.Views;

public sealed partial class MainWindow : MetroWindow, IDisposable
{
    /// <summary>
    /// Idle delay handed to the consent controller; every preview key, mouse button, move and wheel
    /// event calls Restart on that controller.
    /// </summary>
    private static readonly TimeSpan DiagnosticConsentOfferIdleDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Weak so that focus can go back to the element that opened settings without keeping that
    /// element alive after it leaves the tree.
    /// </summary>
    private WeakReference<IInputElement>? _settingsInvoker;
    /// <summary>
    /// True from the start of a hide until CompleteSettingsWorkspaceClose; it blocks a second hide
    /// and makes scrim clicks do nothing during the fade.
    /// </summary>
    private bool _settingsWorkspaceIsClosing;
    /// <summary>
    /// Completed by CompleteSettingsWorkspaceClose; WaitForSettingsWorkspaceCloseAsync hands out
    /// its task so callers can await the end of the close.
    /// </summary>
    private TaskCompletionSource? _settingsWorkspaceCloseCompletion;

    #region Constructors

    public MainWindow()
    {
        // _viewModel is still null here because no DataContext has been read yet, so the logger
        // falls back to the App logger or a new one; the NotifyIcon resource is looked up lazily
        // through the delegate.
        _trayIcon = new TrayIconOwner(
            () => TryFindResource("NotifyIcon"),
            _viewModel?.Logger ?? (ILogger?)(Application.Current as App)?.Logger ?? LogHelper.LoggerFactory.CreateLogger<MainWindow>()
        );

        // The window never shows the offer itself: the controller gets the delay, a dispatcher
        // timer, an eligibility check, the presenter and a failure reporter.
        _diagnosticConsentIdleController = new DiagnosticConsentIdleController(
            DiagnosticConsentOfferIdleDelay,
            new DispatcherOneShotIdleTimer(Dispatcher),
            IsDiagnosticConsentOfferEligible,
            PresentDiagnosticConsentOfferAsync,
            ReportDiagnosticConsentOfferFailure
        );

        try
        {
            // Failures from InitializeComponent go to the catch below, which gives the App first
            // chance to handle rendering failures.
            InitializeComponent();

            MainDialogHost.DialogOpened += MainDialogHost_OnDialogOpened;
            MainDialogHost.DialogClosed += MainDialogHost_OnDialogClosed;

            Topmost = true; // hack to get window to show infront when minimized.
            // First applied with no view model, so minimizeToTray defaults to true; applied again
            // after Loaded once the tray icon is initialized, because its availability feeds the
            // result.
            ApplyTaskbarWhenMinimized();
            Loaded += (_, _) =>
                      {
                          _trayIcon.Initialize();
                          ApplyTaskbarWhenMinimized();
                      };
        }
        catch (Exception ex)
        {
            // When the App reports the rendering failure as handled, the constructor returns
            // without logging or showing a message box.
            if ((Application.Current as App)?.TryHandleRenderingRuntimeFailure(ex) == true)
            {
                return;
            }

            var logger = _viewModel?.Logger ?? LogHelper.LoggerFactory.CreateLogger<MainWindow>();
            logger.LogCritical(ex, "Error initializing MainWindow before showing the startup error dialog.");
            // A missing-component presentation takes the place of the generic error message box.
            if (!App.TryPresentMissingComponent(ex))
            {
                ex.ShowErrorMessageBox();
            }
        }
    }

    #endregion

    #region Window Event Handlers

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);

        // Handles a DataContext set before initialization; otherwise the call below subscribes to
        // DataContextChanged and waits.
        InitializeForDataContext();
    }

    private void MainWindow_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        InitializeForDataContext();
    }

    /// <summary>
    /// Runs to completion at most once, because it returns as soon as _viewModel is set. Until a
    /// MainViewModel arrives it re-subscribes DataContextChanged, and removing before adding keeps
    /// exactly one subscription however often it runs. After that it hooks the view model, its
    /// settings and size changes, which ReleaseUnmanagedResources later unhooks.
    /// </summary>
    private void InitializeForDataContext()
    {
        if (_viewModel != null)
        {
            return;
        }

        _viewModel = DataContext as MainViewModel;
        if (_viewModel == null)
        {
            DataContextChanged -= MainWindow_OnDataContextChanged;
            DataContextChanged += MainWindow_OnDataContextChanged;
            return;
        }

        DataContextChanged -= MainWindow_OnDataContextChanged;

        // Populate List of Menu Items for Keyboard Navigation.
        _viewModel.MenuItems = MenuList.Items.SourceCollection.OfType<MenuItemModel>().ToList();

        _viewModel.PropertyChanged += MainViewModel_OnPropertyChanged;

        _viewModel.Settings.PropertyChanged += Settings_OnPropertyChanged;
        // Reapplied now that the real MinimizeToTray value replaces the default of true.
        ApplyTaskbarWhenMinimized();

        SizeChanged += MainWindow_OnSizeChanged;

        try
        {
            // A failure setting Title or Icon is logged and shown, but the view model stays
            // hooked.
            var product = "QuickInstaller";
            Title = ClientBuildIdentity.FormatMainWindowTitle(product, AppVariables.AppDisplayVersion);
            Icon = ImageHelper.GetResourceImage("QuickInstaller", "Resources/App.png");
            _viewModel.Logger.LogDebug("Main Window initialized.");
        }
        catch (Exception ex)
        {
            (_viewModel?.Logger ?? LogHelper.LoggerFactory.CreateLogger<MainWindow>()).LogCritical(
                ex,
                "Error initializing MainWindow data context before showing the startup error dialog."
            );
            ex.ShowErrorMessageBox();
        }
    }

    protected override async void OnActivated(EventArgs e)
    {
        base.OnActivated(e);

        // Topmost is true only from the constructor, so this runs on the first activation:
        // clearing it stops the window from staying above others, and Activate keeps focus on it.
        if (Topmost)
        {
            Topmost = false;
            Activate(); // Takes Focus to the window within our app.
        }

        // Activation, first render and window state change each retry, because presentation needs
        // the window loaded, visible, active and not minimized.
        await PresentPendingBlockingConditionsIfEligibleAsync();
    }

    protected override async void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        await PresentPendingBlockingConditionsIfEligibleAsync();
    }

    protected override async void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);

        await PresentPendingBlockingConditionsIfEligibleAsync();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        // Lets the close go ahead if something already cancelled it, if settings were already
        // committed for exit, or if there are no pending workspace changes.
        if (e.Cancel || _settingsCommittedForExit || _viewModel is not { HasPendingSettingsWorkspaceChanges: true } viewModel)
        {
            return;
        }

        // This close is cancelled because the await cannot hold it open. The flag is set before
        // awaiting so the later Close() passes the check above, and a failed commit is logged but
        // still closes the window.
        e.Cancel = true;
        _settingsCommittedForExit = true;
        try
        {
            await viewModel.CommitSettingsWorkspaceOnExitAsync();
        }
        catch (Exception ex)
        {
            viewModel.Logger.LogError(ex, "Applying pending Settings task changes while exiting failed.");
        }
        finally
        {
            // Skips Close when the window has already closed while the commit was running.
            if (!_isClosed)
            {
                Close();
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _isClosed = true;
        _viewModel?.PersistReleaseNotesBaselineOnGracefulExit();
        base.OnClosed(e);
    }

    protected override void OnDeactivated(EventArgs e)
    {
        // The offer countdown is paused while the window is inactive; input or the presentation
        // path restarts it.
        StopDiagnosticConsentOfferIdleTimer();
        base.OnDeactivated(e);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        RestartDiagnosticConsentOfferIdleTimer();
        // While a client update is being applied, all key input to the window is swallowed, though
        // the idle countdown is still restarted first.
        if (_viewModel?.IsApplyingClientUpdate == true)
        {
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        RestartDiagnosticConsentOfferIdleTimer();
        base.OnPreviewMouseDown(e);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        RestartDiagnosticConsentOfferIdleTimer();
        base.OnPreviewMouseMove(e);
    }

    protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
    {
        RestartDiagnosticConsentOfferIdleTimer();
        base.OnPreviewMouseWheel(e);
    }

    #endregion

    #region Blocking Condition Presentation

    /// <summary>
    /// The countdown is stopped so the consent offer cannot appear mid-presentation. Release notes
    /// go first and receive the idle predicate as a delegate for the view model to evaluate, while
    /// blocking conditions receive a one-time eligibility value. Errors are logged and the
    /// countdown restarts either way; with no view model nothing is touched.
    /// </summary>
    private async Task PresentPendingBlockingConditionsIfEligibleAsync()
    {
        if (_viewModel == null)
        {
            return;
        }

        StopDiagnosticConsentOfferIdleTimer();
        try
        {
            await _viewModel.PresentReleaseNotesIfEligibleAsync(IsReleaseNotesPresentationEligible);
            await _viewModel.PresentPendingBlockingConditionsAsync(IsWindowPresentationEligible());
        }
        catch (Exception ex)
        {
            _viewModel.Logger.LogError(ex, "Error presenting a queued blocking condition after window readiness, activation, or restore.");
        }

        RestartDiagnosticConsentOfferIdleTimer();
    }

    private bool IsWindowPresentationEligible()
    {
        // All five must hold; a restored window that lacks focus, for example, fails on IsActive
        // and waits for the next activation.
        return IsLoaded
            && MainDialogHost.IsLoaded
            && IsVisible
            && IsActive
            && WindowState != WindowState.Minimized;
    }

    private bool IsDiagnosticConsentOfferEligible()
    {
        return IsIdleWindowPresentationEligible();
    }

    private bool IsReleaseNotesPresentationEligible()
    {
        return IsIdleWindowPresentationEligible();
    }

    private bool IsIdleWindowPresentationEligible()
    {
        // Adds not busy, settings closed and no open dialog to the window check; both the
        // release-notes and the consent-offer predicates use this.
        return _viewModel is { IsBusy: false }
            && !_viewModel.IsSettingsWorkspaceOpen
            && !MainDialogHost.IsOpen
            && IsWindowPresentationEligible();
    }

    private void RestartDiagnosticConsentOfferIdleTimer()
    {
        _diagnosticConsentIdleController.Restart();
    }

    private void StopDiagnosticConsentOfferIdleTimer()
    {
        _diagnosticConsentIdleController.Stop();
    }

    private void DisposeDiagnosticConsentOfferIdleTimer()
    {
        _diagnosticConsentIdleController.Dispose();

        // MainDialogHost stays null when InitializeComponent did not complete, so the handlers are
        // only detached when it exists.
        if (MainDialogHost != null)
        {
            MainDialogHost.DialogOpened -= MainDialogHost_OnDialogOpened;
            MainDialogHost.DialogClosed -= MainDialogHost_OnDialogClosed;
        }
    }

    private ValueTask<bool> PresentDiagnosticConsentOfferAsync()
    {
        // With no view model this reports false, meaning no offer was shown; the predicate is
        // passed so the view model can check eligibility again.
        return _viewModel?.PresentDiagnosticConsentOfferIfEligibleAsync(IsDiagnosticConsentOfferEligible)
            ?? ValueTask.FromResult(false);
    }

    private void ReportDiagnosticConsentOfferFailure(Exception ex)
    {
        if (_viewModel == null)
        {
            return;
        }

        _viewModel.Logger.LogError(ex, "Error presenting the diagnostic and analytics consent reminder after the startup idle delay.");
    }

    private void MainDialogHost_OnDialogOpened(object sender, object eventArgs)
    {
        // An open dialog pauses the consent countdown, and closing it restarts the countdown
        // below.
        StopDiagnosticConsentOfferIdleTimer();
    }

    private void MainDialogHost_OnDialogClosed(object sender, object eventArgs)
    {
        RestartDiagnosticConsentOfferIdleTimer();
    }

    #endregion

    #region Window Closed

    /// <summary>
    /// Timer and tray icon are disposed before Shutdown; a failure in any step is logged and shown
    /// in an error dialog.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        try
        {
            // Prevents getting the error dialog - A Notify Icon with TrayPopup comes with this error, so we dispose before closing, and works.
            DisposeDiagnosticConsentOfferIdleTimer();
            DisposeTrayIcon();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            (_viewModel?.Logger ?? LogHelper.LoggerFactory.CreateLogger<MainWindow>()).LogCritical(
                ex,
                "Error closing MainWindow before showing the error dialog."
            );
            ex.ShowErrorMessageBox();
        }
    }

    private void DisposeTrayIcon()
    {
        _trayIcon.Dispose();
    }

    private void Settings_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only a MinimizeToTray change affects taskbar visibility.
        if (e.PropertyName != "MinimizeToTray")
        {
            return;
        }

        ApplyTaskbarWhenMinimized();
    }

    /// <summary>
    /// Ensures WPF does not hide the window from the taskbar when the setting the user made is to keep it minimized to tray.
    /// </summary>
    private void ApplyTaskbarWhenMinimized()
    {
        // Until a view model exists, minimizing to tray is assumed; TrayIconOwner combines the
        // setting with tray availability into the final flag.
        var minimizeToTray = _viewModel?.Settings.MinimizeToTray ?? true;
        this.SetShowInTaskbarWhenMinimized(TrayIconOwner.ShowInTaskbarWhenMinimized(minimizeToTray, _trayIcon.IsAvailable));
    }

    /// <summary>
    /// Shared by Dispose and the finalizer: it detaches the view model and settings handlers only
    /// when a view model was hooked, then unhooks size changes and disposes the tray icon.
    /// </summary>
    private void ReleaseUnmanagedResources()
    {
        DisposeDiagnosticConsentOfferIdleTimer();
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= MainViewModel_OnPropertyChanged;
            _viewModel.Settings.PropertyChanged -= Settings_OnPropertyChanged;
        }

        SizeChanged -= MainWindow_OnSizeChanged;
        DisposeTrayIcon();
    }

    public void Dispose()
    {
        ReleaseUnmanagedResources();
        GC.SuppressFinalize(this);
    }

    ~MainWindow()
    {
        ReleaseUnmanagedResources();
    }

    #endregion

    #region Dialog Window Event Handlers
    /// <summary>
    /// Element being dragged inside the dialog host: set on left button down to the sender's first
    /// visual child, cleared on mouse up.
    /// </summary>
    private UIElement? _uiElementHolder;
    private bool _settingsCommittedForExit;
    private bool _isClosed;
    /// <summary>
    /// Last pointer position relative to the dragged element, used to compute the movement between
    /// mouse events.
    /// </summary>
    private double _positionX;
    private double _positionY;
    private readonly DiagnosticConsentIdleController _diagnosticConsentIdleController;
    private readonly TrayIconOwner _trayIcon;
    private MainViewModel? _viewModel;

    /// <summary>
    /// Adapts a DispatcherTimer to IOneShotIdleTimer; at ApplicationIdle priority, Tick is only
    /// processed once the dispatcher has no higher-priority work, and each Tick is forwarded as
    /// Elapsed.
    /// </summary>
    private sealed class DispatcherOneShotIdleTimer : IOneShotIdleTimer
    {
        private readonly DispatcherTimer _timer;

        public DispatcherOneShotIdleTimer(Dispatcher dispatcher)
        {
            _timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, dispatcher);
            _timer.Tick += TimerOnTick;
        }

        public event EventHandler? Elapsed;

        public void Start(TimeSpan delay)
        {
            _timer.Interval = delay;
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        public void Dispose()
        {
            Stop();
            // Unsubscribing means a disposed timer can no longer raise Elapsed.
            _timer.Tick -= TimerOnTick;
        }

        private void TimerOnTick(object? sender, EventArgs e)
        {
            Elapsed?.Invoke(this, EventArgs.Empty);
        }
    }
    private void DialogHost_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // With no held element yet, no start position is recorded.
        if (_uiElementHolder is null)
        {
            return;
        }

        _positionX = Mouse.GetPosition(_uiElementHolder).X;
        _positionY = Mouse.GetPosition(_uiElementHolder).Y;
    }

    /// <summary>
    /// Each move adds the pointer delta to the current translation. With an offset of 20, a last X
    /// of 100 and a current X of 105, X becomes 105 + 20 - 100 = 25, and 105 becomes the new last
    /// position.
    /// </summary>
    private void DialogHost_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _uiElementHolder is null)
        {
            return;
        }

        try
        {
            var currentX = Mouse.GetPosition(_uiElementHolder).X;
            var currentY = Mouse.GetPosition(_uiElementHolder).Y;

            var transform = _uiElementHolder.RenderTransform;

            var previousOffsetX = transform.Value.OffsetX;
            var previousOffsetY = transform.Value.OffsetY;

            transform.SetValue(TranslateTransform.XProperty, currentX + previousOffsetX - _positionX);
            transform.SetValue(TranslateTransform.YProperty, currentY + previousOffsetY - _positionY);

            _positionX = currentX;
            _positionY = currentY;
        }
        catch (Exception ex)
        {
            // The exception is written to the trace and then rethrown.
            System.Diagnostics.Trace.WriteLine(ex);
            throw;
        }
    }

    private void DialogHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_uiElementHolder != null)
        {
            return;
        }

        // The first visual child of the sender becomes the drag target and stays so until mouse
        // up.
        _uiElementHolder = (UIElement)VisualTreeHelper.GetChild((DependencyObject)sender, 0);
    }

    private void DialogHost_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _uiElementHolder = null;
    }
    #endregion

    #region Menu Navigation System

    private void MenuItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // If the mouse is captured by a ScrollBar or anything inside one, the release ends a
        // scroll drag and the menu stays open; otherwise the toggle is unchecked.
        var obj = Mouse.Captured as DependencyObject;
        while (obj != null)
        {
            if (obj is ScrollBar)
            {
                return;
            }

            obj = VisualTreeHelper.GetParent(obj);
        }

        MenuToggleButton.IsChecked = false;
    }

    private void Account_Button_Click(object sender, RoutedEventArgs e)
    {
        // Left click opens the button's context menu placed at the button.
        var btn = (Button)sender;
        btn.ContextMenu.PlacementTarget = btn;
        btn.ContextMenu.IsOpen = true;
    }

    #endregion

    #region Settings workspace focus and lifecycle

    /// <summary>
    /// Records who opened settings before the view model flips IsSettingsWorkspaceOpen: the focused
    /// element if any, else the sender.
    /// </summary>
    private void SettingsInvoker_OnPreviewInput(object sender, RoutedEventArgs e)
    {
        var focusedElement = Keyboard.FocusedElement;

        if (focusedElement is not null)
        {
            _settingsInvoker = new WeakReference<IInputElement>(focusedElement);
            return;
        }

        if (sender is IInputElement element)
        {
            _settingsInvoker = new WeakReference<IInputElement>(element);
        }
    }

    private async void MainViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSettingsWorkspaceOpen and IsBusy matter; changes raised off the UI thread are
        // re-dispatched to it with the same arguments.
        if (_viewModel is null || e.PropertyName is not (nameof(MainViewModel.IsSettingsWorkspaceOpen) or nameof(MainViewModel.IsBusy)))
        {
            return;
        }

        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => MainViewModel_OnPropertyChanged(sender, e));
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.IsBusy))
        {
            // Going busy pauses the countdown; leaving busy retries presentation, which restarts
            // it.
            if (_viewModel.IsBusy)
            {
                StopDiagnosticConsentOfferIdleTimer();
            }
            else
            {
                await PresentPendingBlockingConditionsIfEligibleAsync();
            }

            return;
        }

        if (_viewModel.IsSettingsWorkspaceOpen)
        {
            StopDiagnosticConsentOfferIdleTimer();

            // Keeps an invoker already recorded by preview input and only falls back to the
            // current focus when none exists.
            _settingsInvoker ??= Keyboard.FocusedElement is { } invoker
                ? new WeakReference<IInputElement>(invoker)
                : null;
            ShowSettingsWorkspace();
        }
        else
        {
            HideSettingsWorkspace();
            await PresentPendingBlockingConditionsIfEligibleAsync();
        }
    }

    private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Layout is only recomputed on resize while the overlay is visible.
        if (SettingsWorkspaceLayer.Visibility == Visibility.Visible)
        {
            ApplySettingsWorkspaceLayout();
        }
    }

    /// <summary>
    /// Width comes from the layer, or from the window before the layer has been measured. Below the
    /// full-client breakpoint the sheet takes the whole width with no min or max; with a breakpoint
    /// of 900 and a width of 700 the sheet is 700 wide. Otherwise it is fixed at the max width.
    /// Below the rail breakpoint the view switches to its constrained layout.
    /// </summary>
    private void ApplySettingsWorkspaceLayout()
    {
        var width = SettingsWorkspaceLayer.ActualWidth > 0 ? SettingsWorkspaceLayer.ActualWidth : ActualWidth;
        if (width <= 0)
        {
            return;
        }

        var fullClientBreakpoint = (double)FindResource("QI.Settings.FullClientBreakpoint");
        var categoryRailBreakpoint = (double)FindResource("QI.Settings.CategoryRailBreakpoint");
        var sheetMinWidth = (double)FindResource("QI.Settings.Sheet.MinWidth");
        var sheetMaxWidth = (double)FindResource("QI.Settings.Sheet.MaxWidth");
        var constrainedSheet = width < fullClientBreakpoint;

        SettingsWorkbenchSheet.Width = constrainedSheet ? width : sheetMaxWidth;
        SettingsWorkbenchSheet.MinWidth = constrainedSheet ? 0 : sheetMinWidth;
        SettingsWorkbenchSheet.MaxWidth = constrainedSheet ? double.PositiveInfinity : sheetMaxWidth;
        SettingsWorkbenchView.SetConstrainedLayout(width < categoryRailBreakpoint);
    }

    private void ShowSettingsWorkspace()
    {
        _settingsWorkspaceIsClosing = false;
        // A fresh source for each open; continuations run asynchronously so awaiters do not run
        // inline inside the animation Completed callback.
        _settingsWorkspaceCloseCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        SettingsWorkspaceLayer.Visibility = Visibility.Visible;
        SettingsWorkspaceLayer.IsHitTestVisible = true;
        ApplySettingsWorkspaceLayout();
        // A second pass at Loaded priority runs after layout has measured the layer, when
        // ActualWidth is real.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ApplySettingsWorkspaceLayout));

        // Clearing running animations, such as an interrupted close fade, lets the values or
        // animations below take over.
        SettingsScrim.BeginAnimation(OpacityProperty, null);
        SettingsWorkbenchSheet.BeginAnimation(OpacityProperty, null);
        SettingsWorkbenchTransform.BeginAnimation(TranslateTransform.XProperty, null);

        // When client-area animation is turned off in the system, the final state is set at once.
        if (!SystemParameters.ClientAreaAnimation)
        {
            SettingsScrim.Opacity = 1;
            SettingsWorkbenchSheet.Opacity = 1;
            SettingsWorkbenchTransform.X = 0;
            SettingsWorkbenchView.FocusCurrentRoute();
            return;
        }

        var duration = new Duration(TimeSpan.FromMilliseconds(180));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        SettingsScrim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        SettingsWorkbenchSheet.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        // The sheet slides from the enter distance to 0 while scrim and sheet fade in over 180 ms.
        SettingsWorkbenchTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation((double)FindResource("QI.Settings.Motion.EnterDistance"), 0, duration) { EasingFunction = ease });
        SettingsWorkbenchView.FocusCurrentRoute();
    }

    private void HideSettingsWorkspace()
    {
        // Ignored when already hidden or already closing.
        if (SettingsWorkspaceLayer.Visibility != Visibility.Visible || _settingsWorkspaceIsClosing)
        {
            return;
        }

        _settingsWorkspaceIsClosing = true;
        if (!SystemParameters.ClientAreaAnimation)
        {
            CompleteSettingsWorkspaceClose();
            return;
        }

        var duration = new Duration(TimeSpan.FromMilliseconds(130));
        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        SettingsScrim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, duration) { EasingFunction = ease });
        SettingsWorkbenchTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(12, duration) { EasingFunction = ease });
        var sheetOpacity = new DoubleAnimation(0, duration) { EasingFunction = ease };
        // The close finishes when the sheet fade completes; all three animations share the 130 ms
        // duration.
        sheetOpacity.Completed += (_, _) => CompleteSettingsWorkspaceClose();
        SettingsWorkbenchSheet.BeginAnimation(OpacityProperty, sheetOpacity);
    }

    /// <summary>
    /// Resets to the start values the show path animates from, releases awaiters of the close task,
    /// then restores focus.
    /// </summary>
    private void CompleteSettingsWorkspaceClose()
    {
        SettingsWorkspaceLayer.Visibility = Visibility.Collapsed;
        SettingsWorkspaceLayer.IsHitTestVisible = false;
        SettingsScrim.Opacity = 0;
        SettingsWorkbenchSheet.Opacity = 0;
        SettingsWorkbenchTransform.X = (double)FindResource("QI.Settings.Motion.EnterDistance");
        _settingsWorkspaceIsClosing = false;
        _settingsWorkspaceCloseCompletion?.TrySetResult();
        RestoreSettingsInvokerFocus();
    }

    internal Task WaitForSettingsWorkspaceCloseAsync()
    {
        // While visible this returns the pending close task, creating one if needed; when
        // collapsed the close is already done.
        return SettingsWorkspaceLayer.Visibility == Visibility.Visible
            ? (_settingsWorkspaceCloseCompletion ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).Task
            : Task.CompletedTask;
    }

    /// <summary>
    /// Focus goes to the recorded invoker if it is still alive, visible, enabled and accepts focus;
    /// otherwise to the first focusable element in Pages; otherwise to the settings title bar
    /// button. The invoker is cleared in every case.
    /// </summary>
    private void RestoreSettingsInvokerFocus()
    {
        if (_settingsInvoker?.TryGetTarget(out var invoker) == true
            && invoker is UIElement element
            && element.IsVisible
            && element.IsEnabled
            && Keyboard.Focus(element) is not null)
        {
            _settingsInvoker = null;
            return;
        }

        if (Pages.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)))
        {
            _settingsInvoker = null;
            return;
        }

        _ = Keyboard.Focus(SettingsTitleBarButton);
        _settingsInvoker = null;
    }

    private async void SettingsScrim_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A scrim click closes settings through the view model, but not while a close is already
        // under way.
        if (_viewModel is not null && !_settingsWorkspaceIsClosing)
        {
            await _viewModel.CloseSettingsWorkspaceAsync();
        }
    }

    private async void SettingsWorkspace_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Keys other than Escape pass through unless SettingsWorkspaceShortcuts blocks them.
        if (e.Key != Key.Escape)
        {
            if (SettingsWorkspaceShortcuts.IsBlocked(e))
            {
                e.Handled = true;
            }
            return;
        }

        // Escape is left unhandled while a dialog or a ComboBox drop-down is open, so it closes
        // that first.
        if (MainDialogHost.IsOpen || HasOpenComboBox(SettingsWorkbenchView))
        {
            return;
        }

        e.Handled = true;
        await _viewModel.CloseSettingsWorkspaceAsync();
    }

    /// <summary>
    /// Depth-first walk of the visual tree that returns true at the first ComboBox whose drop-down
    /// is open.
    /// </summary>
    private static bool HasOpenComboBox(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is ComboBox { IsDropDownOpen: true }
                || HasOpenComboBox(child))
            {
                return true;
            }
        }

        return false;
    }
    #endregion
}
