/*
 * Runs the WPF client from process start to process end: startup argument handoffs,
 * single-instance ownership, EULA admission, the main window, scheduled update runs, failure
 * presentation and exit. OnStartup passes through its gates in a fixed order: update-task
 * configuration handoff, privileged launch handoff, installer setting deltas, uninstall, protocol
 * callback, single-instance decision, splash, service container, EULA, main window, and then
 * scheduled-client wiring. Any gate may end the process with its own exit code. The installer
 * handoff parsers share the argument prefix constants, reject anything outside their allow-lists,
 * and hand valid choices to InstallerTaskRegistrar. The global exception hooks lead into
 * ShowCriticalAppError, and exit runs its cleanup steps under a watchdog before the process ends.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QI.App.Models;
using QI.App.UI;
using QI.App.UI.Diagnostics;
using QI.App.UI.Logging;
using QI.App.UI.Services;
using QI.App.UI.Theming;
using QI.App.UI.ViewModels;
using QI.App.Views;
using QI.App.Web;
using QI.App.Web.Security.Protocol;
using ZalnoRia.Core;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Controls;
using ZalnoRia.Core.WPF.Helpers;
using ZalnoRia.Core.WPF.Localization;
using System.Runtime.InteropServices;
using QI.App.UI.Analytics;
using QI.Models.Shared;
using QI.Models.Shared.V1.ClientUpdates;
using QI.PrivilegedOperations;
using Syncfusion.Licensing;
using TaskService = Microsoft.Win32.TaskScheduler.TaskService;
using TaskRunLevel = Microsoft.Win32.TaskScheduler.TaskRunLevel;
using TaskLogonType = Microsoft.Win32.TaskScheduler.TaskLogonType;
using TaskInstancesPolicy = Microsoft.Win32.TaskScheduler.TaskInstancesPolicy;

namespace QI.App;

public sealed class App : Application, IDisposable
{
	/// <summary>
	/// Privileged operation client taken over from an elevated launch handoff. It is registered
	/// into the container at startup, and Dispose takes it with Interlocked.Exchange so that it is
	/// released once.
	/// </summary>
	private PrivilegedOperationClient? _adoptedPrivilegedClient;
	/// <summary>
	/// Single-instance lease and message channel. A handoff replacement creates it in
	/// HandlePrivilegedLaunchAsync; otherwise OnStartup creates it. Both the startup-phase buffer
	/// and TryAcceptScheduledMessage subscribe to MessageReceived.
	/// </summary>
	private ISingleInstanceIpc? _singleInstanceIpc;
	/// <summary>
	/// Buffers announcements that arrive before the main window exists. StartStartupPhaseServer
	/// sets it, and HandOverStartupMessages clears it and replays what it accepted.
	/// </summary>
	private StartupPhaseInstanceMessages? _startupMessages;
	/// <summary>
	/// Decides whether a scheduled launch stays open after its runs. InitializeScheduledClient
	/// creates it, so it is null until the main window has been shown.
	/// </summary>
	private ScheduledClientLifetime? _scheduledLifetime;
	private IScheduledClientSession? _scheduledSession;
	/// <summary>
	/// Set when the user closes the window while a scheduled run is active. After that, new
	/// scheduled messages are refused and RequestStop is not sent a second time.
	/// </summary>
	private bool _scheduledClosePending;
	/// <summary>
	/// Static so that the static logger, settings and failure-reporter helpers can tell whether the
	/// service container exists yet. While it is null, Ioc.Default is not queried.
	/// </summary>
	private static ViewModelLocator? _vmLocator;
	private ILogger<App>? _logger;
	/// <summary>
	/// Set by whoever creates App. It suppresses the splash and the interactive EULA, starts the
	/// window minimized and inactive, and makes early exits use ScheduledRunExit codes.
	/// </summary>
	internal bool IsScheduledClientStartup { get; init; }
	internal ScheduledClientInvocation? InitialScheduledInvocation { get; init; }

	/// <summary>
	/// Single-instance message handler. A message that is not a scheduled invocation returns false
	/// at once, so other subscribers can take it. A scheduled one is admitted on the UI thread. It
	/// returns true when the run was started or is still pending, and false when it was refused.
	/// </summary>
	internal bool TryAcceptScheduledMessage(string message)
	{
		if (!ScheduledClientInvocation.TryParseMessage(message, out var invocation))
			return false;

		// Invoke blocks the IPC thread until the UI thread has decided, so the returned boolean
		// reflects the real admission.
		return Dispatcher.Invoke(() =>
		{
			// Refused while shutting down, before InitializeScheduledClient has created the
			// session, or after the user asked to close during a run.
			if (IsAppShutdownStarted || _scheduledSession is null || _scheduledClosePending)
				return false;

			var candidate = invocation!;
			if (!CanRunScheduledInvocation(candidate.Selection))
				return false;

			// Runs before RunAsync so that the lifetime already knows a check-only selection keeps
			// the window open, even if the run finishes synchronously.
			_scheduledLifetime?.KeepOpenForCheckOnlyResults(candidate.Selection);
			var completion = _scheduledSession.RunAsync(candidate.RequestId, candidate.Selection);
			// Only a task that is already complete can be inspected here; a pending task counts as
			// accepted. Example: RunAsync returns a completed task whose result is Blocked, so the
			// sender is told false.
			return completion.IsCompletedSuccessfully
				&& completion.Result is (int)ScheduledRunExit.Blocked or (int)ScheduledRunExit.Cancelled
				? false
				: true;
		});
	}

	/// <summary>
	/// Called once the main window exists and the container is built. It wires the session and
	/// window events, then starts the invocation given on the command line, if there is one. If
	/// admission rejects an invocation with automatic-update scopes, the app shuts down with
	/// NotAdmitted before any run.
	/// </summary>
	private void InitializeScheduledClient()
	{
		_scheduledLifetime = new ScheduledClientLifetime(
			IsScheduledClientStartup,
			_vmLocator.SettingsVM.Settings.KeepAdministratorAccessUntilQuickInstallerCloses);
		_scheduledSession = Ioc.Default.GetRequiredService<IScheduledClientSession>();
		_scheduledSession.RunAccepted += OnScheduledRunAccepted;
		_mainWindow.Activated += OnScheduledWindowOpened;
		_mainWindow.StateChanged += OnScheduledWindowOpened;
		_mainWindow.Closing += OnScheduledWindowClosing;
		// Called directly once because the window may already be visible before the handlers were
		// attached.
		OnScheduledWindowOpened(null, EventArgs.Empty);
		if (InitialScheduledInvocation is { } invocation)
		{
			if (!CanRunScheduledInvocation(invocation.Selection))
			{
				Shutdown((int)ScheduledRunExit.NotAdmitted);
				return;
			}

			_scheduledLifetime.KeepOpenForCheckOnlyResults(invocation.Selection);
			// The returned task is not awaited here.
			_scheduledSession.RunAsync(invocation.RequestId, invocation.Selection);
		}
	}

	/// <summary>
	/// RunAccepted may be raised off the UI thread, so observation is moved to the window's
	/// dispatcher, where the window and view model state are read. Without a window it runs on the
	/// calling thread.
	/// </summary>
	private void OnScheduledRunAccepted(Guid requestId, Task<int> completion)
	{
		var dispatcher = _mainWindow?.Dispatcher;
		if (dispatcher is not null && !dispatcher.CheckAccess())
			_ = dispatcher.BeginInvoke(() => ObserveScheduledRunAsync(requestId, completion));
		else
			_ = ObserveScheduledRunAsync(requestId, completion);
	}

	/// <summary>
	/// A selection with no automatic-update scopes (a check only) always passes. Any other
	/// selection must satisfy IScheduledAutomaticUpdateAdmission. The container builds that from
	/// the keep-administrator-access setting and whether a privileged host is currently held.
	/// </summary>
	private bool CanRunScheduledInvocation(ScheduledUpdateSelection selection)
	{
		if (selection.GetAutomaticUpdateScopes() is ScheduledUpdateSelection.None)
			return true;
		var admission = Ioc.Default.GetRequiredService<IScheduledAutomaticUpdateAdmission>();
		if (admission.Allows(selection))
			return true;
		Logger?.LogWarning("Scheduled automatic updates were rejected because the current administrator and retained host are required.");
		return false;
	}

	/// <summary>
	/// Counts as the user opening the client only when the window is visible and not minimized.
	/// Activated and StateChanged also fire for other transitions, so both are filtered here.
	/// </summary>
	private void OnScheduledWindowOpened(object? sender, EventArgs e)
	{
		if (_mainWindow is { IsVisible: true, WindowState: not WindowState.Minimized })
		{
			_scheduledLifetime?.UserOpenedClient();
			_vmLocator?.Main.ResumeScheduledClientStartup();
		}
	}

	/// <summary>
	/// Awaits one run, releases administrator access, and then decides whether the scheduled launch
	/// should end. RequestedExitReady skips all follow-up. NeedsAttention and Failed pin the window
	/// open. The exit condition is checked again after waiting for the IPC acknowledgement, because
	/// user activity or another run may begin during that wait.
	/// </summary>
	private async Task ObserveScheduledRunAsync(Guid requestId, Task<int> completion)
	{
		try
		{
			var exitCode = await completion;
			await ReleaseScheduledAdministratorAccessAsync(requestId);
			if (exitCode is (int)ScheduledRunExit.RequestedExitReady)
				return;
			if (exitCode is (int)ScheduledRunExit.NeedsAttention or (int)ScheduledRunExit.Failed)
				_scheduledLifetime!.KeepOpenForAttention();
			// Blocking conditions are presented interactively only when the window is visible,
			// active and not minimized.
			await _vmLocator!.Main.PresentPendingBlockingConditionsAsync(
				_mainWindow is { IsVisible: true, IsActive: true, WindowState: not WindowState.Minimized });
			var activity = Ioc.Default.GetRequiredService<IForegroundActivityGate>();
			// The argument means busy: the foreground gate is not idle, or another scheduled run
			// is active.
			if (_scheduledLifetime!.ShouldExitAfterCompletion(
				!activity.IsIdle || _scheduledSession!.IsRunning))
			{
				await _singleInstanceIpc!.WaitForAcknowledgementAsync();
				if (_scheduledLifetime!.ShouldExitAfterCompletion(
					!activity.IsIdle || _scheduledSession!.IsRunning))
					Shutdown(exitCode);
			}
		}
		catch (Exception e)
		{
			// Any failure, including a faulted run task, is logged and swallowed; the app stays
			// open.
			Logger?.LogWarning(e, "Scheduled client startup failed.");
		}
	}

	/// <summary>
	/// A release failure is logged with the request id and never propagates, so the exit decision
	/// in ObserveScheduledRunAsync still runs.
	/// </summary>
	private async Task ReleaseScheduledAdministratorAccessAsync(Guid requestId)
	{
		try
		{
			await ScheduledRunAdministratorRelease.ReleaseAfterRunAsync(
				_vmLocator!.SettingsVM.Settings.KeepAdministratorAccessUntilQuickInstallerCloses,
				Ioc.Default.GetRequiredService<IForegroundActivityGate>(),
				Ioc.Default.GetRequiredService<IPrivilegedOperationClient>());
		}
		catch (Exception e)
		{
			Logger?.LogError(e, "Releasing administrator access after scheduled run {RequestId} failed.", requestId);
		}
	}

	/// <summary>
	/// The first close during an active scheduled run asks the session to stop; the close itself is
	/// not cancelled here. A close that another handler has already cancelled is ignored.
	/// </summary>
	private void OnScheduledWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
	{
		if (e.Cancel || _scheduledClosePending || _scheduledSession?.IsRunning != true)
			return;
		_scheduledClosePending = true;
		_scheduledSession.RequestStop();
	}

	/// <summary>
	/// Presenter that pins the window open when a run needs attention. It reads the notify setting
	/// through a lambda on each call rather than once.
	/// </summary>
	private IAutomaticUpdateRunPresenter CreateScheduledRunPresenter()
		=> new AttentionRetainingAutomaticUpdateRunPresenter(
			_vmLocator!.Main,
			() => _scheduledLifetime?.KeepOpenForAttention(),
			() => _vmLocator.SettingsVM.Settings.NotifyAfterAutomaticUpdates);

	/// <summary>
	/// Factory given to ScheduledClientSession. It may be called from a background thread, so it
	/// re-enters itself through Dispatcher.Invoke, and all resolution and presenter creation then
	/// happen on the UI thread.
	/// </summary>
	private IScheduledUpdateRuntime CreateScheduledRuntime()
	{
		if (!Dispatcher.CheckAccess())
			return Dispatcher.Invoke(CreateScheduledRuntime);

		// Resolve live runtime selections lazily so an active attempt cannot keep
		// inventory from a previous authenticated identity.
		return new AutomaticUpdateRun(
			Ioc.Default.GetRequiredService<IInstalledAppsViewModel>(),
			Ioc.Default.GetRequiredService<IPortableAppsViewModel>(),
			Ioc.Default.GetRequiredService<IPrivilegedHostHandoffClient>(),
			Ioc.Default.GetRequiredService<IAutomaticUpdateRunRecordStore>(),
			CreateScheduledRunPresenter(),
			TimeProvider.System,
			Ioc.Default.GetRequiredService<ILogger<AutomaticUpdateRun>>());
	}

	/// <summary>
	/// Resolved lazily and cached. A null result is not cached, so a later access tries again.
	/// OnStartup clears _logger after the container is built so that the next access switches
	/// factories.
	/// </summary>
	public ILogger<App>? Logger => _logger ??= GetAppLogger();

	/// <summary>
	/// Uses the SettingsVM logger factory once the locator exists, and the bootstrap LogHelper
	/// factory before that. Any exception yields null, which is why every caller uses Logger?.
	/// </summary>
	private static ILogger<App>? GetAppLogger()
	{
		try
		{
			return _vmLocator?.SettingsVM is not null
				? _vmLocator?.SettingsVM.LoggerFactory?.CreateLogger<App>()
				: LogHelper.LoggerFactory.CreateLogger<App>();
		}
		catch (System.Exception)
		{
			return null;
		}
	}

	private static SettingsModel? _settings;

	/// <summary>
	/// Cached on the first non-null read. Before the locator exists it returns null and is tried
	/// again on the next access.
	/// </summary>
	public static SettingsModel? Settings => _settings ??= _vmLocator?.SettingsVM?.Settings;

	/// <summary>
	/// Set by OnExit and the early-exit paths. It stops startup, refuses scheduled messages, and
	/// suppresses diagnostics and error dialogs once shutdown has begun.
	/// </summary>
	public static bool IsAppShutdownStarted { get; set; } = false;
	private bool _startMinimized;

	private bool _isInstallUpdates;

	/// <summary>
	/// Resource key under which XAML looks up the ViewModelLocator.
	/// </summary>
	const string LOCATOR = "Locator";
	/// <summary>
	/// These prefixes form the allow-lists of the installer handoffs. One argument outside a
	/// handoff's list makes that handoff reject the whole command line.
	/// </summary>
	internal const string InstallerSettingDeltasArgument = "--apply-installer-setting-deltas";
	private const string ConfigureUpdateTaskArgument = "--configure-update-task";
	private const string SetDiagnosticSharingArgumentPrefix = "--set-diagnostic-sharing=";
	private const string SetUsageAnalyticsArgumentPrefix = "--set-usage-analytics=";
	private const string SetAutoStartArgumentPrefix = "--set-autostart=";
	private const string SetScheduledUpdatesArgumentPrefix = "--set-scheduled-updates=";
	private const string SetInstalledAutomaticUpdatesArgumentPrefix = "--set-installed-automatic-updates=";
	private const string SetPortableAutomaticUpdatesArgumentPrefix = "--set-portable-automatic-updates=";
	private const string SetScheduledIntervalDaysArgumentPrefix = "--set-scheduled-interval-days=";
	private const string SetScheduledTimeArgumentPrefix = "--set-scheduled-time=";
	private const string SetScheduledOnlyWhenIdleArgumentPrefix = "--set-scheduled-only-when-idle=";
	private const string AcceptEulaArgument = "--accept-eula";
	private const string OriginalUserSidArgumentPrefix = "--original-user-sid=";
	private const string OriginalUserLocalAppDataArgumentPrefix = "--original-user-local-appdata=";
	private SplashWindow? _splash;
	/// <summary>
	/// Pipe name passed to the protocol callback handler.
	/// </summary>
	private const string OidcPipeName = "qi-oidc-callback-qi-desktop";
	/// <summary>
	/// Taken from the protocol callback decision. It turns the single-instance message into
	/// LOGIN_RETRY and shows the login-callback error after the window opens.
	/// </summary>
	private bool _requiresLoginRetry;
	private MainWindow? _mainWindow;
	private IThemeManager? _themeManager;

	/// <summary>
	/// Installs the three global exception hooks before anything else can fail. If even that
	/// throws, the error is traced and shown, and the app is shut down.
	/// </summary>
	public App()
	{
		try
		{
			DispatcherUnhandledException += OnDispatcherUnhandledException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
			// UnhandledExceptionEventArgs has no Handled flag, so this hook can only present the
			// failure.
			AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
			{
				if (args.ExceptionObject is Exception exception)
					ShowCriticalAppError(exception);
			};
			Logger?.LogInformation("App init {ApplicationName}", "QuickInstaller");
		}
		catch (Exception e)
		{
			Trace.WriteLine(e.ToString());
			ShowCriticalAppError(e);
			Current?.Shutdown();
		}
	}

	private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
		=> HandleUnobservedTaskFailure(sender, e, Logger, ResolveFailureReporter());

	/// <summary>
	/// A missing rendering library is marked observed and dropped without logging. Any other
	/// failure is classified, logged inside a diagnostic scope, and queued when eligible.
	/// SetObserved in finally keeps the exception from escalating even when the handling itself
	/// throws.
	/// </summary>
	internal static void HandleUnobservedTaskFailure(
		object? sender,
		UnobservedTaskExceptionEventArgs eventArgs,
		ILogger? logger,
		IFailureReporter failureReporter)
	{
		ArgumentNullException.ThrowIfNull(eventArgs);
		ArgumentNullException.ThrowIfNull(failureReporter);
		if (RenderingRuntimeFailureGate.IsMissingRenderingLibrary(eventArgs.Exception))
		{
			eventArgs.SetObserved();
			return;
		}
		try
		{
			var failure = CreateUnobservedTaskFailure(sender, eventArgs.Exception);
			var decision = FailureClassifier.Classify(failure);
			using (logger?.BeginScope(DiagnosticLogScope.Owned(failure)))
			{
				if (logger is not null)
				{
					OccurrenceLogger.TryLogOccurrence(
						logger,
						failure.Occurrence,
						decision.LocalLogLevel,
						QuickInstallerEventIds.StartupFailure,
						eventArgs.Exception,
						"Unobserved background task failure. FailureClassification={FailureClassification}.",
						decision.Classification);
				}
			}
			if (decision.IsDiagnosticEligible)
				failureReporter.TryQueue(failure);
		}
		catch (Exception exception)
		{
			if (logger is not null)
			{
				OccurrenceLogger.TryLogOccurrence(
					logger,
					FailureOccurrence.For(exception),
					LogLevel.Warning,
					QuickInstallerEventIds.StartupFailure,
					exception,
					"Handling an unobserved background task failure failed.");
			}
		}
		finally
		{
			eventArgs.SetObserved();
		}
	}

	internal static FailureContext CreateUnobservedTaskFailure(object? sender, Exception exception)
	{
		ArgumentNullException.ThrowIfNull(exception);
		// A task registered with ProductOwnedTaskRegistry is attributed to the product with its
		// registered operation. TryTake removes the entry, so each task is attributed at most
		// once. Any other task gets Unknown ownership and a generic background operation.
		if (sender is Task task && ProductOwnedTaskRegistry.TryTake(task, out var operation))
		{
			return FailureContext.QuickInstaller(
				FailureOccurrence.For(exception),
				exception,
				false,
				FailureExpectation.Unobserved,
				CancellationOrigin.None,
				default) with { Operation = operation };
		}

		return new FailureContext(
			FailureOccurrence.For(exception),
			exception,
			FailureOwnership.Unknown,
			CancellationOrigin.None,
			false,
			FailureExpectation.Unknown,
			CancellationToken.None) with
		{
			Operation = new FailureOperationContext(
				"Background",
				"UnobservedTask",
				"GlobalTaskScheduler",
				"Failed",
				false,
				FailureOperationOutcomeCode.Unknown)
		};
	}

	/// <summary>
	/// Returns false unless the failure is a missing rendering library. Only user-initiated
	/// launches get the message box; scheduled, minimized, update-check and installer-delta
	/// launches exit without UI.
	/// </summary>
	internal bool TryHandleRenderingRuntimeFailure(Exception exception)
	{
		if (!RenderingRuntimeFailureGate.IsMissingRenderingLibrary(exception))
			return false;
		return RenderingRuntimeFailureGate.Shared.TryHandle(
			exception,
			Logger,
			IsUserInitiatedLaunch(AppStartupInfo.Arguments) ? PresentRenderingRuntimeUnavailable : null,
			ExitForRenderingRuntimeFailure);
	}

	private static void PresentRenderingRuntimeUnavailable()
		=> MessageBoxExtensions.ShowErrorBox(
			DescribeRenderingRuntimeUnavailable(ClientBuildIdentity.IsPortable),
			Loc.Get("Startup.FailureTitle"));

	internal static string DescribeRenderingRuntimeUnavailable(bool portable)
		=> portable
			? Loc.Get("Startup.PortableRenderingComponentUnavailable")
			: Loc.Get("Startup.RenderingRuntimeUnavailable", Environment.Version.Major, RuntimeInformation.ProcessArchitecture);

	/// <summary>
	/// On the UI thread the exit goes through ExitAppOnStartup, which disposes the App first. From
	/// any other thread the process exits directly.
	/// </summary>
	private static void ExitForRenderingRuntimeFailure(int exitCode)
	{
		if (Current?.Dispatcher.CheckAccess() == true)
		{
			ExitAppOnStartup(exitCode);
			return;
		}
		IsAppShutdownStarted = true;
		Environment.Exit(exitCode);
	}

	/// <summary>
	/// Central presenter for unhandled failures, in this order: rendering-library failures exit;
	/// the failure is logged as Critical; a missing .NET runtime file gets its restart offer;
	/// TryClaimPresentation makes sure each occurrence is shown only once. NotImplementedException
	/// ends the process with -1 instead of showing a dialog.
	/// </summary>
	public void ShowCriticalAppError(Exception e)
	{
		if (TryHandleRenderingRuntimeFailure(e))
			return;
		var occurrence = FailureOccurrence.For(e);
		var failure = FailureContext.QuickInstaller(
			occurrence,
			e,
			true,
			FailureExpectation.Unexpected,
			CancellationOrigin.None,
			default);
		if (Logger is { } criticalLogger)
		{
			OccurrenceLogger.TryLogOccurrence(
				criticalLogger,
				occurrence,
				LogLevel.Critical,
				QuickInstallerEventIds.StartupFailure,
				e,
				"CRITICAL: An unhandled exception has occurred in the application.");
		}
		// A missing .NET runtime file gets the one restart offer instead of the failure message.
		if (_vmLocator is not null && Ioc.Default.GetService<IMissingRuntimeFileHandler>() is { } runtimeFiles
			&& runtimeFiles.IsMissingRuntimeFile(e))
		{
			runtimeFiles.OfferRestartOnce(e);
			return;
		}
		// Another handler already presented this occurrence.
		if (!occurrence.TryClaimPresentation())
			return;
		try
		{
			if (e is NotImplementedException)
			{
				Current?.Shutdown(-1);
				Environment.Exit(-1);
				return;
			}
			// Once shutdown has started, no diagnostic is queued and no dialog is shown.
			if (!IsAppShutdownStarted)
			{
				TryQueueDiagnostic(failure);
				if (!TryPresentMissingComponent(e))
					MessageBoxExtensions.ShowErrorMessageBox(CreateStartupFailureMessage(e), false, null);
			}
		}
		catch (Exception presentationException)
		{
			// If presenting fails, the presentation failure and the original failure are both
			// shown through the fallback error-box overload.
			if (Logger is { } presentationLogger)
			{
				OccurrenceLogger.TryLogOccurrence(
					presentationLogger,
					FailureOccurrence.For(presentationException),
					LogLevel.Critical,
					QuickInstallerEventIds.StartupFailure,
					presentationException,
					"Displaying an unhandled application failure failed.");
			}
			MessageBoxExtensions.ShowErrorMessageBox(presentationException, true, null);
			MessageBoxExtensions.ShowErrorMessageBox(e, true, null);
		}
	}

	/// <summary>
	/// Shows a localized message naming the component when MissingNativeComponent recognizes the
	/// exception. False lets the caller show the generic message.
	/// </summary>
	internal static bool TryPresentMissingComponent(Exception e)
	{
		if (!MissingNativeComponent.TryDescribe(e, out var component))
			return false;
		MessageBoxExtensions.ShowErrorBox(
			Loc.Get("Startup.MissingComponent", component),
			Loc.Get("Startup.FailureTitle"));
		return true;
	}

	/// <summary>
	/// Uses the last entry of ExceptionsToStrings as the detail and keeps the original exception as
	/// the inner exception.
	/// </summary>
	private static QIAppException CreateStartupFailureMessage(Exception e)
		=> new QIAppException(
			"CRITICAL: An unhandled exception has occurred in the application:\r\n\r\n"
				+ ExceptionExtensions.ExceptionsToStrings(e).Last(),
			e);

	/// <summary>
	/// Used when the main window never became visible. It shares the once-per-occurrence claim with
	/// ShowCriticalAppError.
	/// </summary>
	private static void ShowStartupFailureBox(FailureOccurrence occurrence, Exception e)
	{
		if (occurrence.TryClaimPresentation() && !TryPresentMissingComponent(e))
			MessageBoxExtensions.ShowErrorMessageBox(CreateStartupFailureMessage(e), false, null);
	}

	private static bool TryQueueDiagnostic(FailureContext failure)
	{
		ArgumentNullException.ThrowIfNull(failure);
		return ResolveFailureReporter().TryQueue(failure);
	}

	/// <summary>
	/// Before the locator exists, or when no reporter is registered, the null reporter is used, so
	/// queueing does nothing.
	/// </summary>
	private static IFailureReporter ResolveFailureReporter()
		=> _vmLocator is not null
			? Ioc.Default.GetService<IFailureReporter>() ?? NullFailureReporter.Instance
			: NullFailureReporter.Instance;

	/// <summary>
	/// Every dispatcher exception is marked handled so that WPF keeps running. A failure before the
	/// main window exists still shuts the app down with -1.
	/// </summary>
	private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
	{
		e.Handled = true;
		if (TryHandleRenderingRuntimeFailure(e.Exception))
			return;
		HandleException(e.Exception);
		if (_mainWindow is null && !IsAppShutdownStarted)
		{
			Logger?.LogCritical("An unhandled exception occurred before the main window existed; QuickInstaller is closing.");
			Shutdown(-1);
		}
	}

	private void FailStartupBeforeMainWindow(Exception exception)
	{
		ShowCriticalAppError(exception);
		Shutdown(-1);
	}

	/// <summary>
	/// Returns true in every branch. NotImplementedException is only logged as Critical, without a
	/// dialog; every other exception except the one below goes to ShowCriticalAppError.
	/// </summary>
	private bool HandleException(Exception exception)
	{
		// This single COM error code is logged at Warning as an ignored clipboard failure and
		// otherwise dropped.
		if (exception is COMException { ErrorCode: -2147221040 })
		{
			if (Logger is { } clipboardLogger)
			{
				OccurrenceLogger.TryLogOccurrence(
					clipboardLogger,
					FailureOccurrence.For(exception),
					LogLevel.Warning,
					QuickInstallerEventIds.StartupFailure,
					exception,
					"Ignored clipboard COM failure. FailureClassification={FailureClassification}.",
					FailureClassification.Environmental);
			}
			return true;
		}
		if (exception is not NotImplementedException)
		{
			ShowCriticalAppError(exception);
		}
		else if (Logger is { } unhandledLogger)
		{
			OccurrenceLogger.TryLogOccurrence(
				unhandledLogger,
				FailureOccurrence.For(exception),
				LogLevel.Critical,
				QuickInstallerEventIds.StartupFailure,
				exception,
				"Unhandled exception.");
		}
		return true;
	}

	/// <summary>
	/// async void. Each gate below ends with Shutdown, ExitAppOnStartup or a return, so
	/// base.OnStartup runs only after the main window was shown. The CancellationTokenSource is
	/// disposed when the method completes, so its token is valid only for the awaits inside.
	/// </summary>
	protected override async void OnStartup(StartupEventArgs e)
	{
		if (IsAppShutdownStarted)
			return;

		using var cts = new CancellationTokenSource();
		try
		{
			// Runs before any logging or settings bootstrap. An elevated task-configuration launch
			// exits right after applying its choices.
			if (TryHandleUpdateTaskConfigurationHandoff(e.Args))
			{
				Shutdown();
				return;
			}
		}
		catch (Exception handoffException)
		{
			Trace.TraceError(handoffException.ToString());
			Logger?.LogError(handoffException, "The update-task configuration handoff failed before UI startup.");
			Shutdown(-1);
			return;
		}

		try
		{
			// A non-null exit code means this process handed off or lost ownership and must end;
			// null means it continues as the UI owner.
			if (await HandlePrivilegedLaunchAsync(e.Args, cts.Token) is { } exitCode)
			{
				Shutdown(exitCode);
				return;
			}
		}
		catch (Exception privilegedException)
		{
			Trace.TraceError(privilegedException.ToString());
			// Only a user-launched source process without handoff or rendezvous arguments shows a
			// dialog. All other roles only log.
			var presented = OwnsPrivilegedLaunchFailurePresentation(e.Args);
			Logger?.LogError(
				privilegedException,
				"The privileged launch handoff failed before UI startup. Process {ProcessId} is the {HandoffRole}; failure presented to the user: {Presented}.",
				Environment.ProcessId,
				PrivilegedLaunchBootstrap.ParseHandoffArguments(e.Args, out _) == PrivilegedHandoffArgumentParseResult.NotPresent
					? "elevated source"
					: "handoff replacement",
				presented);
			if (presented)
				PresentPrivilegedLaunchFailure(privilegedException);
			Shutdown(-1);
			return;
		}

		var initialThemeSelection = ThemeSelection.Default;
		StartupDependencies startup;
		try
		{
			// Removes the privileged handoff arguments so that the checks below see only the
			// launch's own arguments.
			var launchArguments = PrivilegedLaunchBootstrap.GetLaunchArguments(e.Args);
			if (TryHandleInstallerSettingDeltasHandoff(launchArguments, out var installerExitCode))
			{
				Shutdown(installerExitCode);
				return;
			}
			if (HandleUninstallArgs())
			{
				ExitAppOnStartup(0);
				return;
			}
			// Initializes logging and settings storage; from here on the bootstrap logger factory
			// replaces the earlier logger.
			startup = StartupBootstrap.Initialize();
			_logger = startup.LoggerFactory.CreateLogger<App>();
			// The callback decision may show an error, end the process, or ask for a login retry.
			var callbackDecision = ProtocolCallbackStartupCoordinator.Handle(
				await ProtocolCallbackArgsHandler.HandleAsync(e.Args, OidcPipeName, cts.Token),
				_logger);
			if (callbackDecision.Message is not null)
				MessageBoxExtensions.ShowErrorBox(Loc.Get(callbackDecision.Message), Loc.Get(callbackDecision.Title!));
			if (callbackDecision.ShouldExit)
			{
				Shutdown();
				return;
			}
			_requiresLoginRetry = callbackDecision.RequiresLoginRetry;
			// ??= keeps a lease that a handoff replacement already created.
			_singleInstanceIpc ??= new SingleInstanceIpc(
				ClientInstanceIdentity.Current,
				new WindowsClientProcessTakeover().IsVerifiedPeer,
				true);
			// Subscribed before the server starts. TryAcceptScheduledMessage refuses everything
			// until the scheduled session exists.
			_singleInstanceIpc.MessageReceived += TryAcceptScheduledMessage;
		}
		catch (Exception preparationException)
		{
			FailStartupBeforeMainWindow(preparationException);
			return;
		}

		try
		{
			// True means this process has already exited or passed its request to an existing
			// owner.
			if (await HandleAppArgs(_requiresLoginRetry, cts.Token))
				return;
			// Started only after this process keeps the lease, so announcements during the splash
			// and the EULA reach the startup buffer.
			StartStartupPhaseServer();
			try
			{
				var settingsStorage = startup.SettingsStorage;
				var themeId = settingsStorage.GetUserSetting<string>("ThemeId", "quick-installer");
				var isDarkMode = settingsStorage.GetUserSetting<bool?>("IsDarkMode", null);
				// A missing IsDarkMode setting means the system color mode is followed.
				var colorMode = isDarkMode switch
				{
					true => ThemeColorMode.Dark,
					false => ThemeColorMode.Light,
					null => ThemeColorMode.System
				};
				initialThemeSelection = new ThemeSelection(themeId, colorMode);
				// No splash when it is disabled in settings, for scheduled or minimized launches,
				// or for update-check launches.
				if (!(settingsStorage.GetUserSetting<bool>("NoSplash", false)
						|| IsScheduledClientStartup
						|| IsMinimizedLaunch(AppStartupInfo.ArgumentsDictionary.Keys))
					&& !_isInstallUpdates)
				{
					_splash = SplashWindow.Show(false);
				}
			}
			catch (Exception splashException)
			{
				// Splash failures other than a missing rendering library are logged, and startup
				// continues without a splash.
				if (TryHandleRenderingRuntimeFailure(splashException))
					return;
				Trace.WriteLine(splashException.ToString());
				if (Logger is { } splashLogger)
				{
					OccurrenceLogger.TryLogOccurrence(
						splashLogger,
						FailureOccurrence.For(splashException),
						LogLevel.Error,
						QuickInstallerEventIds.StartupFailure,
						splashException,
						"Error showing splash screen.");
				}
			}
		}
		catch (Exception argumentsException)
		{
			Trace.WriteLine(argumentsException.ToString());
			FailStartupBeforeMainWindow(argumentsException);
			return;
		}

		try
		{
			SyncfusionLicenseProvider.RegisterLicense("YOUR-SYNCFUSION-LICENSE-KEY");
			// Copied into a local so that the container lambda captures this value rather than the
			// field.
			var adoptedPrivilegedClient = _adoptedPrivilegedClient;
			// Builds the container and sets Ioc.Default. The App-only registrations include the
			// scheduled session, whose runtime factory is CreateScheduledRuntime.
			_vmLocator = new ViewModelLocator(services =>
			{
				services.AddSingleton(new ScheduledClientStartup(IsScheduledClientStartup));
				services.AddSingleton<IScheduledClientSession>(sp => new ScheduledClientSession(
					CreateScheduledRuntime,
					sp.GetRequiredService<IForegroundActivityGate>(),
					sp.GetRequiredService<ILogger<ScheduledClientSession>>()));
				services.AddSingleton<IClientEulaPresenter, WindowClientEulaPresenter>();
				if (adoptedPrivilegedClient is not null)
					AdministratorOperationComposition.AddAdoptedPrivilegedOperationClient(services, adoptedPrivilegedClient);
			}, _singleInstanceIpc);
			// Published as an application resource so that XAML created afterwards can bind to it.
			Resources[LOCATOR] = _vmLocator;
			await Ioc.Default.GetRequiredService<IDiagnosticLifecycleService>().StartAsync(cts.Token);
			_themeManager = Ioc.Default.GetRequiredService<IThemeManager>();
			_themeManager.Apply(initialThemeSelection);
			// Clearing the cached logger makes the next Logger access resolve from the SettingsVM
			// logger factory.
			_logger = null;
			Logger?.LogDebug("OnStartup");
			WpfHelper.SetToUseCurrentCulture();
			var viewSettings = _vmLocator.SettingsVM.Settings.AppViewSettings;
			// Computed before the flag is reset, so a pending start-next-minimized request still
			// applies to this launch when it is not user initiated.
			_startMinimized = ShouldStartMinimized(
				AppStartupInfo.Arguments,
				IsScheduledClientStartup,
				viewSettings.AppStartNextMinimized);
			// A user-initiated launch consumes the flag right away, before the EULA step can end
			// startup.
			if (IsUserInitiatedLaunch(AppStartupInfo.Arguments))
				viewSettings.AppStartNextMinimized = false;
			// Must come before the main window. When it returns false, Shutdown has already been
			// called.
			if (!await AdmitStartupEulaAsync(cts.Token))
				return;
			_mainWindow = new MainWindow();
			MainWindow = _mainWindow;
			// Scheduled launches show the window without taking focus.
			if (IsScheduledClientStartup)
				_mainWindow.ShowActivated = false;
			if (_isInstallUpdates || _startMinimized)
				_mainWindow.WindowState = WindowState.Minimized;
			_mainWindow.Show();
			Logger?.LogInformation(
				"Main window shown for owner {ProcessId} (minimized: {Minimized}).",
				Environment.ProcessId,
				_mainWindow.WindowState == WindowState.Minimized);
			// Portable builds acknowledge readiness to the launching process after the window is
			// shown.
			if (ClientBuildIdentity.IsPortable && Environment.ProcessPath is { } processPath)
				await PortableEarlyMode.AcknowledgeReadinessAsync(e.Args, processPath, cts.Token);
			// Fire-and-forget; its own catch keeps its failures out of the unobserved-task
			// handler.
			_ = RunUsageAnalyticsAsync();
			// Forces MainViewModel to exist before the scheduled client and the startup-message
			// replay use it.
			_ = _vmLocator.Main;
			InitializeScheduledClient();
			// Must follow InitializeScheduledClient and the creation of MainViewModel, because the
			// replayed messages go to the main view model.
			HandOverStartupMessages();
			if (_requiresLoginRetry)
			{
				MessageBoxExtensions.ShowErrorBox(
					Loc.Get("QIAppWeb.LoginCallbackUnavailableMessage"),
					Loc.Get("QIAppWeb.LoginCallbackErrorTitle"));
			}
			_splash?.CloseSplashScreen();
			// Cleared again after a successful start.
			_vmLocator.SettingsVM.Settings.AppViewSettings.AppStartNextMinimized = false;
			Logger?.LogDebug("OnStartup completed");
		}
		catch (Exception startupException)
		{
			// A Cancelled classification returns without exiting or showing anything. Any other
			// failure is written to the Windows event log, queued as a diagnostic, shown if the
			// main window is not visible, and ends the app with -1.
			if (TryHandleRenderingRuntimeFailure(startupException))
				return;
			var failure = FailureContext.QuickInstaller(
				FailureOccurrence.For(startupException),
				startupException,
				false,
				FailureExpectation.Unexpected,
				CancellationOrigin.None,
				cts.Token);
			var decision = FailureClassifier.Classify(failure);
			if (Logger is { } startupLogger)
			{
				OccurrenceLogger.TryLogOccurrence(
					startupLogger,
					failure.Occurrence,
					decision.LocalLogLevel,
					QuickInstallerEventIds.StartupFailure,
					startupException,
					"Error in OnStartup. FailureClassification={FailureClassification}.",
					decision.Classification);
			}
			if (decision.Classification == FailureClassification.Cancelled)
				return;
			EventLog.WriteEntry("QuickInstaller", startupException.ToString(), EventLogEntryType.Error);
			TryQueueDiagnostic(failure);
			if (_mainWindow is not { IsVisible: true })
				ShowStartupFailureBox(failure.Occurrence, startupException);
			ExitAppOnStartup(-1);
			return;
		}

		base.OnStartup(e);
	}

	/// <summary>
	/// False for scheduled invocations, installer-delta launches, and any argument that equals
	/// MINIMIZED or CHECKAPPUPDATES, ignoring case, after quotes and spaces are trimmed and leading
	/// slashes or dashes removed. Example: "/minimized" becomes minimized, so the launch is not
	/// user initiated; an empty list is user initiated.
	/// </summary>
	internal static bool IsUserInitiatedLaunch(IReadOnlyList<string> launchArguments)
	{
		ArgumentNullException.ThrowIfNull(launchArguments);
		return !ScheduledClientInvocation.IsRequested(launchArguments)
			&& !launchArguments.Contains(InstallerSettingDeltasArgument, StringComparer.Ordinal)
			&& !launchArguments.Select(argument => argument.Trim('"', ' ').TrimStart('/', '-'))
				.Any(key => key.Equals("MINIMIZED", StringComparison.OrdinalIgnoreCase)
					|| key.Equals("CHECKAPPUPDATES", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Indicates whether this process presents a failed privileged launch handoff
	/// to the user.
	/// </summary>
	internal static bool OwnsPrivilegedLaunchFailurePresentation(IReadOnlyList<string> arguments)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		// True only for a user-initiated source process that has no handoff arguments and no
		// rendezvous argument.
		return PrivilegedLaunchBootstrap.ParseHandoffArguments(arguments, out _) == PrivilegedHandoffArgumentParseResult.NotPresent
			&& !arguments.Any(PrivilegedLaunchOwnerRendezvousCodec.IsArgument)
			&& IsUserInitiatedLaunch(PrivilegedLaunchBootstrap.GetLaunchArguments(arguments));
	}

	/// <summary>
	/// OwnerUnavailable gets the message about there being no normal window; any other exception
	/// gets the generic handoff-failure message.
	/// </summary>
	internal static (string Title, string Message) DescribePrivilegedLaunchFailure(Exception exception)
	{
		return (Loc.Get("Startup.FailureTitle"), exception is PrivilegedLaunchHandoffException { Failure: PrivilegedLaunchHandoffFailure.OwnerUnavailable }
			? Loc.Get("Startup.ElevatedLaunchNoNormalWindow")
			: Loc.Get("Startup.ElevatedLaunchHandoffFailed"));
	}

	/// <summary>
	/// This path fails before OnStartup's regular bootstrap, so it runs StartupBootstrap.Initialize
	/// itself. A failure to present is only logged.
	/// </summary>
	private void PresentPrivilegedLaunchFailure(Exception exception)
	{
		try
		{
			StartupBootstrap.Initialize();
			var (title, message) = DescribePrivilegedLaunchFailure(exception);
			MessageBoxExtensions.ShowErrorBox(message, title);
		}
		catch (System.Exception failureException)
		{
			Logger?.LogError(failureException, "Presenting the failed privileged launch handoff to the user failed.");
		}
	}

	/// <summary>
	/// Scheduled launches always start minimized, and so does a MINIMIZED argument. The remembered
	/// AppStartNextMinimized flag counts only for launches that are not user initiated. Here
	/// slashes and dashes are trimmed from both ends of each argument.
	/// </summary>
	internal static bool ShouldStartMinimized(
		IReadOnlyList<string> launchArguments,
		bool isScheduledClientStartup,
		bool appStartNextMinimized)
		=> isScheduledClientStartup
			|| IsMinimizedLaunch(launchArguments.Select(argument => argument
				.Trim('"', ' ')
				.Trim('/', '-')))
			|| (appStartNextMinimized && !IsUserInitiatedLaunch(launchArguments));

	/// <summary>
	/// Opens the startup-phase server and installs the bounded handler that
	/// answers settled announcements while the main window does not yet exist.
	/// </summary>
	private void StartStartupPhaseServer()
	{
		_startupMessages = new StartupPhaseInstanceMessages(
			BringStartupWindowForward);
		// Subscribed before StartServer, so no message can arrive while no startup handler is
		// attached.
		_singleInstanceIpc!.MessageReceived += _startupMessages.TryAccept;
		_singleInstanceIpc.StartServer();
		Logger?.LogInformation(
			"Single-instance IPC server started by owner {ProcessId}; activation is answered during startup.",
			Environment.ProcessId);
	}

	/// <summary>
	/// Surfaces the visible startup presentation -- normally the EULA window -- so
	/// an announcement arriving during startup produces a visible response instead
	/// of silence. Marshalled onto the dispatcher because the startup window is
	/// created and shown there while announcements arrive on a background thread.
	/// </summary>
	private void BringStartupWindowForward()
	{
		Dispatcher.BeginInvoke(() =>
		{
			// A visible EULA window takes precedence; without one, the splash, if any, is brought
			// forward.
			var eulaWindow = Windows.OfType<ClientEulaWindow>().FirstOrDefault(window => window.IsVisible);
			if (eulaWindow is not null)
				WindowForeground.BringForward(eulaWindow);
			else
				_splash?.BringForward();
		});
	}

	/// <summary>
	/// Closes the startup window and hands its pre-ready message stream to the
	/// main window's handler so nothing falls into a gap between the two phases.
	/// </summary>
	private void HandOverStartupMessages()
	{
		// The field is cleared first, so a second call does nothing.
		var startup = _startupMessages;
		if (startup is null)
			return;
		_startupMessages = null;

		// End stops the buffer and returns what it accepted. The handler is then detached, and the
		// messages are replayed in the order End returned them.
		var pending = startup.End();
		_singleInstanceIpc!.MessageReceived -= startup.TryAccept;
		foreach (var message in pending)
			_vmLocator!.Main.AcceptInstanceMessage(message);
		if (pending.Count > 0)
			Logger?.LogInformation(
				"Replayed {Count} single-instance request(s) accepted during startup.",
				pending.Count);
	}

	/// <summary>
	/// Matches whole keys only, ignoring case. Callers pass either the parsed dictionary keys or
	/// trimmed raw arguments.
	/// </summary>
	internal static bool IsMinimizedLaunch(IEnumerable<string> argumentKeys)
		=> argumentKeys.Contains("MINIMIZED", StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The agreement is shown only for interactive launches; a non-interactive launch without
	/// acceptance is deferred. Returns true to continue startup. On defer or decline, Shutdown has
	/// already been called.
	/// </summary>
	private async Task<bool> AdmitStartupEulaAsync(CancellationToken ct)
	{
		var terms = EmbeddedClientEula.Load();
		var interactiveLaunch = !IsScheduledClientStartup
			&& !_isInstallUpdates
			&& !IsMinimizedLaunch(AppStartupInfo.ArgumentsDictionary.Keys);
		var eulaAdmission = Ioc.Default.GetRequiredService<IEulaAcceptanceService>();
		var agreementPresented = interactiveLaunch && !eulaAdmission.IsAccepted(terms);
		if (agreementPresented)
		{
			// The splash is closed before the agreement is shown.
			_splash?.CloseSplashScreen();
			_splash = null;
		}

		var previousShutdownMode = ShutdownMode;
		// While the agreement is the only window, closing it must not end the app automatically.
		// The previous mode is restored even when admission throws.
		ShutdownMode = ShutdownMode.OnExplicitShutdown;
		StartupEulaOutcome outcome;
		try
		{
			outcome = await eulaAdmission.AdmitStartupAsync(terms, interactiveLaunch, ct);
		}
		finally
		{
			ShutdownMode = previousShutdownMode;
		}

		Logger?.LogInformation(
			"Startup EULA admission for revision {Revision}: {Outcome} (agreement presented: {Presented}).",
			terms.Revision,
			outcome,
			agreementPresented);

		switch (outcome)
		{
			case StartupEulaOutcome.Admitted:
				return true;
			case StartupEulaOutcome.DeferredUntilInteractive:
				Logger?.LogInformation(
					"Startup deferred because EULA revision {Revision} is not accepted and the launch is not interactive.",
					terms.Revision);
				// Scheduled launches exit with EulaUnavailable, all others with 0.
				Shutdown(IsScheduledClientStartup
					? (int)ScheduledRunExit.EulaUnavailable
					: 0);
				return false;
			default:
				Logger?.LogInformation(
					"EULA revision {Revision} was declined; closing QuickInstaller.",
					terms.Revision);
				Shutdown();
				return false;
		}
	}

	/// <summary>
	/// Without fresh consent, the current identifiers are queued for deletion before pending
	/// deletions are processed. RecordActivityAsync is called in both cases. Any failure is logged
	/// only at Debug.
	/// </summary>
	private static async Task RunUsageAnalyticsAsync()
	{
		try
		{
			var consent = Ioc.Default.GetRequiredService<IAnalyticsConsentSource>();
			var identifiers = Ioc.Default.GetRequiredService<AnalyticsIdentifierManager>();
			if (!consent.HasFreshAffirmativeConsent)
				await identifiers.QueueCurrentForDeletionAsync(CancellationToken.None);
			await Ioc.Default.GetRequiredService<IAnalyticsDeletionService>().ProcessPendingAsync(CancellationToken.None);
			await Ioc.Default.GetRequiredService<IActiveInstallationAnalytics>().RecordActivityAsync(CancellationToken.None);
		}
		catch
		{
			Ioc.Default.GetService<ILogger<App>>()?.LogDebug("Usage analytics startup work was unavailable.");
		}
	}

	/// <summary>
	/// Returns an exit code when this process should end, and null when it continues as the UI
	/// owner. A non-elevated process with a valid handoff descriptor and a rendezvous argument
	/// resolves final ownership itself; every other case goes through
	/// PrivilegedLaunchBootstrap.ExecuteAsync. The runtime is disposed on every path.
	/// </summary>
	private async Task<int?> HandlePrivilegedLaunchAsync(
		IReadOnlyList<string> arguments,
		CancellationToken cancellationToken)
	{
		var runtime = new WindowsPrivilegedLaunchRuntime(
			AppStartupInfo.ApplicationPath,
			Environment.ProcessPath ?? throw new InvalidOperationException("The QuickInstaller executable path is unavailable."),
			LogHelper.LoggerFactory.CreateLogger<WindowsPrivilegedLaunchRuntime>());
		try
		{
			var hasHandoff = PrivilegedLaunchBootstrap.ParseHandoffArguments(
					arguments,
					out var descriptor)
				== PrivilegedHandoffArgumentParseResult.Valid;
			var rendezvous = arguments.Where(PrivilegedLaunchOwnerRendezvousCodec.IsArgument).ToArray();
			// Replacement path: this process acquires its own lease before the owner selector
			// decides whether it keeps that lease.
			if (!runtime.IsElevated && hasHandoff && rendezvous.Length != 0)
			{
				// A rendezvous argument that is present but cannot be parsed throws, so OnStartup
				// logs the failure and exits with -1.
				if (!PrivilegedLaunchOwnerRendezvousCodec.TryParse(
						arguments,
						out var rendezvousName))
					throw new InvalidOperationException(
						"The privileged owner rendezvous argument is invalid.");
				_singleInstanceIpc = new SingleInstanceIpc(
					ClientInstanceIdentity.Current,
					new WindowsClientProcessTakeover().IsVerifiedPeer,
					true);
				Logger?.LogInformation(
					"Handoff replacement {ProcessId} acquired the single-instance lease: {OwnsLease}.",
					Environment.ProcessId,
					_singleInstanceIpc.OwnsLease);
				await using var reporter = new PrivilegedLaunchOwnerRendezvousClient(
					rendezvousName!);
				// The handshake is bounded both by a deadline taken from the descriptor and by the
				// caller's token.
				using var handshake = PrivilegedLaunchBootstrap.CreateHandshakeDeadline(
					descriptor,
					cancellationToken);
				var selectedOutcome = await new PrivilegedLaunchFinalOwnerSelector(
					_singleInstanceIpc,
					new WindowsClientProcessTakeover(),
					reporter,
					runtime.AdoptAsync,
					Environment.ProcessId,
					PrivilegedLaunchBootstrap.CreateOwnerRequest(arguments)).ResolveAsync(
					descriptor!,
					handshake.Token).ConfigureAwait(false);
				Logger?.LogInformation(
					"Handoff replacement {ProcessId} resolved its final-owner role: {OwnerOutcome}.",
					Environment.ProcessId,
					selectedOutcome);
				// The adopted client is kept even when this process exits, so Dispose still
				// releases it.
				_adoptedPrivilegedClient = runtime.AdoptedClient;
				// Retaining startup ownership continues startup (null); any other outcome exits
				// with 0.
				return selectedOutcome != SingleInstanceStartupOutcome.StartupOwnershipRetained
					? 0
					: null;
			}

			var outcome = await PrivilegedLaunchBootstrap.ExecuteAsync(
				arguments,
				runtime,
				cancellationToken,
				LogHelper.LoggerFactory.CreateLogger("PrivilegedLaunchBootstrap")).ConfigureAwait(false);
			_adoptedPrivilegedClient = runtime.AdoptedClient;
			// The bootstrap decides; a source process that handed off exits with the source exit
			// code it reports.
			return outcome.ExitSourceProcess ? outcome.SourceExitCode : null;
		}
		finally
		{
			await runtime.DisposeAsync();
		}
	}

	/// <summary>
	/// Applies the one-shot setting changes chosen in Setup's already launched client
	/// and leaves the normal startup path untouched.
	/// </summary>
	internal static bool TryHandleInstallerSettingDeltasHandoff(
		IReadOnlyList<string> arguments)
		=> TryHandleInstallerSettingDeltasHandoffWithTasks(arguments, null, out _);

	private bool TryHandleInstallerSettingDeltasHandoff(
		IReadOnlyList<string> arguments,
		out int exitCode)
		=> TryHandleInstallerSettingDeltasHandoffWithTasks(
			arguments,
			_adoptedPrivilegedClient,
			out exitCode);

	/// <summary>
	/// Production entry point. It supplies the current token's SID and local app data path, the
	/// registrar's ConfigureOwnedTasks, and the real elevation state.
	/// </summary>
	internal static bool TryHandleUpdateTaskConfigurationHandoff(
		IReadOnlyList<string> arguments)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		using var identity = WindowsIdentity.GetCurrent();
		using var tasks = new InstallerTaskRegistrar();
		return TryHandleUpdateTaskConfigurationHandoff(
			arguments,
			identity.User?.Value ?? string.Empty,
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			tasks.ConfigureOwnedTasks,
			ElevationHelper.IsRunningAsAdmin);
	}

	/// <summary>
	/// No occurrence of the prefix means Unchanged and succeeds; two or more fail. A single value
	/// must be exactly the prefix plus absent, disabled or enabled. Anything else becomes -1, which
	/// Enum.IsDefined rejects.
	/// </summary>
	private static bool TryParseOwnedTaskChoice(
		IReadOnlyList<string> arguments,
		string prefix,
		out OwnedTaskDesiredState choice)
	{
		choice = OwnedTaskDesiredState.Unchanged;
		var values = arguments.Where(value => value.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
		if (values.Length == 0)
			return true;
		if (values.Length != 1)
			return false;
		var value = values[0];
		choice = value == prefix + "absent"
			? OwnedTaskDesiredState.Absent
			: value == prefix + "disabled"
			? OwnedTaskDesiredState.Disabled
			: value == prefix + "enabled"
			? OwnedTaskDesiredState.Enabled
			: (OwnedTaskDesiredState)(-1);
		return Enum.IsDefined(choice);
	}

	/// <summary>
	/// Applies Setup's already-resolved task choices without accepting arbitrary task
	/// paths from the already elevated process.
	/// </summary>
	internal static bool TryHandleUpdateTaskConfigurationHandoff(
		IReadOnlyList<string> arguments,
		string currentUserSid,
		string currentUserLocalAppData,
		Action<OwnedTaskConfigurationChoices> configureOwnedTasks,
		bool isElevated = true)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		ArgumentNullException.ThrowIfNull(configureOwnedTasks);
		// Requires exactly one --configure-update-task and no argument outside the allowed
		// prefixes. False lets OnStartup carry on with normal startup.
		if (arguments.Count(argument => argument == ConfigureUpdateTaskArgument) != 1
			|| arguments.Any(argument => argument != ConfigureUpdateTaskArgument
				&& !argument.StartsWith(SetAutoStartArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetScheduledUpdatesArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetInstalledAutomaticUpdatesArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetPortableAutomaticUpdatesArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetScheduledIntervalDaysArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetScheduledTimeArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetScheduledOnlyWhenIdleArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(OriginalUserSidArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(OriginalUserLocalAppDataArgumentPrefix, StringComparison.Ordinal)))
			return false;

		// Each prefix may appear at most once. Auto-start and scheduled updates accept absent,
		// disabled or enabled; the other switches accept only enabled or disabled.
		if (!TryParseOwnedTaskChoice(arguments, SetAutoStartArgumentPrefix, out var autoStart)
			|| !TryParseOwnedTaskChoice(arguments, SetScheduledUpdatesArgumentPrefix, out var scheduled)
			|| !TryParseInstallerTaskChoice(arguments, SetInstalledAutomaticUpdatesArgumentPrefix, out var installed)
			|| !TryParseInstallerTaskChoice(arguments, SetPortableAutomaticUpdatesArgumentPrefix, out var portable)
			|| !TryParseInstallerTaskChoice(arguments, SetScheduledOnlyWhenIdleArgumentPrefix, out var onlyWhenIdle)
			|| !TryParseSingleInstallerArgument(arguments, SetScheduledIntervalDaysArgumentPrefix, out var intervalText)
			|| !TryParseSingleInstallerArgument(arguments, SetScheduledTimeArgumentPrefix, out var scheduledTimeText)
			|| !TryParseSingleInstallerArgument(arguments, OriginalUserSidArgumentPrefix, out var originalUserSid)
			|| !TryParseSingleInstallerArgument(arguments, OriginalUserLocalAppDataArgumentPrefix, out var originalUserLocalAppData))
		{
			return false;
		}
		// A mismatched identity throws instead of returning false, so OnStartup treats it as a
		// failed handoff and exits with -1.
		if (!IsAuthorizedInstallerSettingDeltaIdentity(currentUserSid, currentUserLocalAppData, originalUserSid, originalUserLocalAppData))
		{
			throw new UnauthorizedAccessException(
				"The elevated task configuration identity does not match the original user.");
		}
		if (!isElevated)
			throw new UnauthorizedAccessException("Task configuration requires an elevated token.");
		// The default is one day. A given interval must be a positive short written with digits
		// only, because NumberStyles.None rejects signs and spaces. Example: "7" gives 7, while
		// "0" or "-1" returns false.
		short intervalDays = 1;
		if (intervalText is not null
			&& (!short.TryParse(intervalText, NumberStyles.None, CultureInfo.InvariantCulture, out intervalDays)
				|| intervalDays <= 0))
		{
			return false;
		}
		// 720 minutes is 12:00, the default start. A given time must be HH:mm; "06:30" gives 390.
		var startMinuteOfDay = 720;
		if (scheduledTimeText is not null)
		{
			if (!TimeOnly.TryParseExact(scheduledTimeText, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var scheduledTime))
				return false;
			startMinuteOfDay = checked((int)scheduledTime.ToTimeSpan().TotalMinutes);
		}
		var choices = new OwnedTaskConfigurationChoices(
			autoStart,
			scheduled,
			installed.GetValueOrDefault(),
			portable.GetValueOrDefault(),
			intervalDays,
			startMinuteOfDay,
			onlyWhenIdle.GetValueOrDefault());
		if (!choices.HasValidShape())
			return false;
		configureOwnedTasks(choices);
		return true;
	}

	/// <summary>
	/// Applies Setup's already-resolved task choices without accepting arbitrary task
	/// paths from the already elevated process.
	/// </summary>
	internal static bool TryHandleUpdateTaskConfigurationHandoff(
		IReadOnlyList<string> arguments,
		string currentUserSid,
		string currentUserLocalAppData,
		Action<InstallerSettingDeltas> applyScheduledUpdateDeltas,
		bool isElevated = true)
	{
		// Auto-start arguments make this overload return false. It forwards a no-op for
		// setAutoStart, so those arguments would otherwise be dropped.
		if (arguments.Any(argument => argument.StartsWith(SetAutoStartArgumentPrefix, StringComparison.Ordinal)))
			return false;
		return TryHandleUpdateTaskConfigurationHandoff(
			arguments,
			currentUserSid,
			currentUserLocalAppData,
			_ => { },
			applyScheduledUpdateDeltas,
			isElevated);
	}

	/// <summary>
	/// Applies Setup application settings, AutoStart, and scheduled-update task outcomes
	/// without accepting an arbitrary task path from the already elevated process.
	/// </summary>
	internal static bool TryHandleUpdateTaskConfigurationHandoff(
		IReadOnlyList<string> arguments,
		string currentUserSid,
		string currentUserLocalAppData,
		Action<bool> setAutoStart,
		Action<InstallerSettingDeltas> applyScheduledUpdateDeltas,
		bool isElevated = true)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		ArgumentNullException.ThrowIfNull(setAutoStart);
		ArgumentNullException.ThrowIfNull(applyScheduledUpdateDeltas);
		if (arguments.Count(argument => argument == ConfigureUpdateTaskArgument) != 1
			|| arguments.Any(argument => argument != ConfigureUpdateTaskArgument
				&& !argument.StartsWith(SetAutoStartArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetScheduledUpdatesArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetInstalledAutomaticUpdatesArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetPortableAutomaticUpdatesArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetScheduledIntervalDaysArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetScheduledTimeArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(SetScheduledOnlyWhenIdleArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(OriginalUserSidArgumentPrefix, StringComparison.Ordinal)
				&& !argument.StartsWith(OriginalUserLocalAppDataArgumentPrefix, StringComparison.Ordinal)))
		{
			return false;
		}

		// Swaps the marker for the installer-delta marker so that the shared delta parser accepts
		// the same list. All other arguments pass through unchanged.
		var sharedArguments = arguments
			.Select(argument => argument == ConfigureUpdateTaskArgument
				? InstallerSettingDeltasArgument
				: argument)
			.ToArray();
		// Parse results are ignored: a duplicated or blank identity value leaves null, which the
		// authorization check rejects.
		_ = TryParseSingleInstallerArgument(
			sharedArguments,
			OriginalUserSidArgumentPrefix,
			out var originalUserSid);
		_ = TryParseSingleInstallerArgument(
			sharedArguments,
			OriginalUserLocalAppDataArgumentPrefix,
			out var originalUserLocalAppData);
		if (!IsAuthorizedInstallerSettingDeltaIdentity(
			currentUserSid,
			currentUserLocalAppData,
			originalUserSid,
			originalUserLocalAppData))
		{
			throw new UnauthorizedAccessException(
				"The elevated task configuration identity does not match the original user.");
		}
		if (!isElevated)
			throw new UnauthorizedAccessException("Task configuration requires an elevated token.");

		// With suppressApplyFailures false, every apply failure propagates to the caller instead
		// of being traced.
		return TryHandleInstallerSettingDeltas(
			sharedArguments,
			currentUserSid,
			currentUserLocalAppData,
			_ => { },
			setAutoStart,
			applyScheduledUpdateDeltas,
			suppressApplyFailures: false);
	}

	/// <summary>
	/// Production wiring. The registrar reuses an adopted privileged client when there is one, and
	/// both the registrar and the identity are disposed after the call.
	/// </summary>
	private static bool TryHandleInstallerSettingDeltasHandoffWithTasks(
		IReadOnlyList<string> arguments,
		IPrivilegedOperationClient? privilegedOperations,
		out int exitCode)
	{
		using var tasks = new InstallerTaskRegistrar(privilegedOperations);
		using var identity = WindowsIdentity.GetCurrent();
		return TryHandleInstallerSettingDeltasHandoff(
			arguments,
			identity.User?.Value ?? string.Empty,
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			SettingsStorageService.RecordInstallerSettingDeltas,
			tasks.ReconcileInstallerTasks,
			out exitCode);
	}

	/// <summary>
	/// Returns false when the arguments are not a valid installer-delta command line, so normal
	/// startup continues. Once handled, it returns true with exitCode 0 on success, the
	/// cancellation code when reconciliation is cancelled, and -1 for any other failure, including
	/// unhealthy readback.
	/// </summary>
	internal static bool TryHandleInstallerSettingDeltasHandoff(
		IReadOnlyList<string> arguments,
		string currentUserSid,
		string currentUserLocalAppData,
		Action<InstallerSettingDeltas> recordSharingDeltas,
		Func<InstallerSettingDeltas, PrivilegedExecutionResult> reconcileOwnedTasks,
		out int exitCode)
	{
		ArgumentNullException.ThrowIfNull(recordSharingDeltas);
		ArgumentNullException.ThrowIfNull(reconcileOwnedTasks);
		try
		{
			var handled = TryHandleInstallerSettingDeltas(arguments, deltas =>
			{
				_ = TryParseSingleInstallerArgument(arguments, OriginalUserSidArgumentPrefix, out var originalUserSid);
				_ = TryParseSingleInstallerArgument(arguments, OriginalUserLocalAppDataArgumentPrefix, out var originalUserLocalAppData);
				// An identity mismatch skips both recording and reconciliation, and the handoff
				// still returns true with exit code 0.
				if (!IsAuthorizedInstallerSettingDeltaIdentity(
					currentUserSid,
					currentUserLocalAppData,
					originalUserSid,
					originalUserLocalAppData))
				{
					return;
				}
				recordSharingDeltas(deltas);
				var reconciliation = reconcileOwnedTasks(deltas);
				if (reconciliation.Outcome == PrivilegedExecutionOutcome.Cancelled)
					throw new InstallerReconciliationCancelledException();
				// Completion alone is not enough: a configuration result, when present, must read
				// back as Healthy.
				if (reconciliation.Outcome != PrivilegedExecutionOutcome.Completed
					|| reconciliation.OwnedTaskConfigurationResult?.Outcome is not (null or OwnedTaskConfigurationOutcome.Healthy))
				{
					throw new InvalidOperationException("Installer task reconciliation did not complete with healthy readback.");
				}
			});
			exitCode = 0;
			return handled;
		}
		catch (InstallerReconciliationCancelledException)
		{
			// FromWin32(ERROR_INSTALL_USEREXIT). Suppress the enhanced installer
			// dialog's own message by keeping this reconciliation helper silent.
			exitCode = 1602;
			return true;
		}
		catch (Exception exception)
		{
			Trace.TraceError("Installer settings and task reconciliation failed. Error={0}", exception);
			exitCode = -1;
			return true;
		}
	}

	/// <summary>
	/// Carries a cancelled reconciliation out of the lambda to the catch that sets its exit code.
	/// </summary>
	private sealed class InstallerReconciliationCancelledException : Exception;

	/// <summary>
	/// Parses the installer-delta command line. Exactly one marker is required, and each switch may
	/// appear at most once. Interval and time follow the task handoff's rules but stay null when
	/// absent. Identity values must be single and non-blank when present, and --accept-eula may
	/// appear at most once. applyDeltas runs only after every check, including the allow-list, has
	/// passed.
	/// </summary>
	internal static bool TryHandleInstallerSettingDeltas(
		IReadOnlyList<string> arguments,
		Action<InstallerSettingDeltas> applyDeltas)
	{
		ArgumentNullException.ThrowIfNull(arguments);
		ArgumentNullException.ThrowIfNull(applyDeltas);
		if (arguments.Count(argument => argument == InstallerSettingDeltasArgument) != 1)
			return false;
		if (!TryParseInstallerTaskChoice(
				arguments,
				SetDiagnosticSharingArgumentPrefix,
				out var diagnosticSharing)
			|| !TryParseInstallerTaskChoice(
				arguments,
				SetUsageAnalyticsArgumentPrefix,
				out var usageAnalytics)
			|| !TryParseInstallerTaskChoice(
				arguments,
				SetAutoStartArgumentPrefix,
				out var autoStart)
			|| !TryParseInstallerTaskChoice(
				arguments,
				SetScheduledUpdatesArgumentPrefix,
				out var scheduledUpdates)
			|| !TryParseInstallerTaskChoice(
				arguments,
				SetInstalledAutomaticUpdatesArgumentPrefix,
				out var installedAutomaticUpdates)
			|| !TryParseInstallerTaskChoice(
				arguments,
				SetPortableAutomaticUpdatesArgumentPrefix,
				out var portableAutomaticUpdates)
			|| !TryParseInstallerTaskChoice(
				arguments,
				SetScheduledOnlyWhenIdleArgumentPrefix,
				out var onlyWhenIdle)
			|| !TryParseSingleInstallerArgument(
				arguments,
				SetScheduledTimeArgumentPrefix,
				out var scheduledTimeText)
			|| !TryParseSingleInstallerArgument(
				arguments,
				SetScheduledIntervalDaysArgumentPrefix,
				out var intervalText))
		{
			return false;
		}

		short? intervalDays = null;
		if (intervalText is not null)
		{
			if (!short.TryParse(intervalText, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedInterval)
				|| parsedInterval <= 0)
			{
				return false;
			}
			intervalDays = parsedInterval;
		}

		TimeOnly? scheduledTime = null;
		if (scheduledTimeText is not null)
		{
			if (!TimeOnly.TryParseExact(
					scheduledTimeText,
					"HH:mm",
					CultureInfo.InvariantCulture,
					DateTimeStyles.None,
					out var parsedTime))
			{
				return false;
			}
			scheduledTime = parsedTime;
		}

		if (!TryParseSingleInstallerArgument(
				arguments,
				OriginalUserSidArgumentPrefix,
				out _)
			|| !TryParseSingleInstallerArgument(
				arguments,
				OriginalUserLocalAppDataArgumentPrefix,
				out _))
		{
			return false;
		}

		// A second acceptance argument invalidates the list; exactly one sets acceptance on the
		// deltas.
		var acceptanceRequests = arguments.Count(argument => argument == AcceptEulaArgument);
		if (acceptanceRequests > 1)
			return false;
		var deltas = new InstallerSettingDeltas(
			diagnosticSharing,
			usageAnalytics,
			autoStart,
			scheduledUpdates,
			installedAutomaticUpdates,
			portableAutomaticUpdates,
			scheduledTime,
			onlyWhenIdle,
			acceptanceRequests == 1,
			intervalDays);
		// The allow-list check runs after the deltas are built but before anything is applied.
		if (arguments.Any(argument => argument != InstallerSettingDeltasArgument
			&& argument != AcceptEulaArgument
			&& !argument.StartsWith(SetDiagnosticSharingArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(SetUsageAnalyticsArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(SetAutoStartArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(SetScheduledUpdatesArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(SetInstalledAutomaticUpdatesArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(SetPortableAutomaticUpdatesArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(SetScheduledIntervalDaysArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(SetScheduledTimeArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(SetScheduledOnlyWhenIdleArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(OriginalUserSidArgumentPrefix, StringComparison.Ordinal)
			&& !argument.StartsWith(OriginalUserLocalAppDataArgumentPrefix, StringComparison.Ordinal)))
		{
			return false;
		}

		applyDeltas(deltas);
		return true;
	}

	/// <summary>
	/// Applies an Enhanced Setup delta only after proving that its explicit original-user
	/// identity and local-data path match the current interactive Task Scheduler user.
	/// </summary>
	internal static bool TryHandleInstallerSettingDeltas(
		IReadOnlyList<string> arguments,
		string currentUserSid,
		string currentUserLocalAppData,
		Action<InstallerSettingDeltas> recordSharingDeltas,
		Action<bool> setAutoStart,
		Action<InstallerSettingDeltas> applyScheduledUpdateDeltas,
		bool suppressApplyFailures = true)
	{
		// Applies sharing, then auto-start when it is given, then scheduled updates. With
		// suppressApplyFailures true, a failing step is traced and the next step still runs.
		ArgumentNullException.ThrowIfNull(recordSharingDeltas);
		ArgumentNullException.ThrowIfNull(setAutoStart);
		ArgumentNullException.ThrowIfNull(applyScheduledUpdateDeltas);
		return TryHandleInstallerSettingDeltas(
			arguments,
			deltas =>
			{
				_ = TryParseSingleInstallerArgument(arguments, OriginalUserSidArgumentPrefix, out var originalUserSid);
				_ = TryParseSingleInstallerArgument(arguments, OriginalUserLocalAppDataArgumentPrefix, out var originalUserLocalAppData);
				if (!IsAuthorizedInstallerSettingDeltaIdentity(
					currentUserSid,
					currentUserLocalAppData,
					originalUserSid,
					originalUserLocalAppData))
				{
					// A stale or foreign local-data path is fail-closed: leave
					// every scope's settings unchanged for the actual interactive user.
					return;
				}
				TryApplyInstallerDelta(
					"Sharing",
					() => recordSharingDeltas(deltas),
					suppressApplyFailures);
				if (deltas.AutoStart.HasValue)
				{
					TryApplyInstallerTaskChoice(
						"AutoStart",
						deltas.AutoStart.Value,
						setAutoStart,
						suppressApplyFailures);
				}
				TryApplyInstallerDelta(
					"ScheduledUpdates",
					() => applyScheduledUpdateDeltas(deltas),
					suppressApplyFailures);
			});
	}

	/// <summary>
	/// Authorizes the current token only when both SIDs are present and equal and the
	/// delegated local-data path resolves to the path used by that same token.
	/// </summary>
	internal static bool IsAuthorizedInstallerSettingDeltaIdentity(
		string? currentUserSid,
		string? currentUserLocalAppData,
		string? originalUserSid,
		string? originalUserLocalAppData)
	{
		if (string.IsNullOrWhiteSpace(currentUserSid)
			|| string.IsNullOrWhiteSpace(currentUserLocalAppData)
			|| string.IsNullOrWhiteSpace(originalUserSid)
			|| string.IsNullOrWhiteSpace(originalUserLocalAppData))
		{
			return false;
		}
		if (!string.Equals(currentUserSid, originalUserSid, StringComparison.OrdinalIgnoreCase))
			return false;
		try
		{
			return Path.GetFullPath(currentUserLocalAppData)
				.Equals(Path.GetFullPath(originalUserLocalAppData), StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
		{
			return false;
		}
	}

	/// <summary>
	/// Configures the product's Task Scheduler tasks for the handoffs and for settings changes.
	/// Each store and registration it creates is added to _resources and kept until the registrar
	/// is disposed, so callers wrap it in using.
	/// </summary>
	private sealed class InstallerTaskRegistrar : IDisposable
	{
		private readonly IPrivilegedOperationClient? _privilegedOperations;
		private readonly List<IDisposable> _resources = [];

		public InstallerTaskRegistrar(
			IPrivilegedOperationClient? privilegedOperations = null)
		{
			_privilegedOperations = privilegedOperations;
		}

		/// <summary>
		/// Takes the user folder's task names before configuring. Afterwards, any of those names
		/// that is not an existing canonical task is deleted, and each deletion is checked by
		/// reading the task again; a task that survives throws.
		/// </summary>
		public void ConfigureOwnedTasks(OwnedTaskConfigurationChoices choices)
		{
			ArgumentNullException.ThrowIfNull(choices);
			if (!choices.HasValidShape())
				throw new ArgumentException("The owned-task configuration choices are invalid.", nameof(choices));
			var identity = new AutomaticUpdateProductIdentity("QuickInstaller");
			var folderPath = "\\" + identity.TaskRootName + " User";
			using var scheduler = new TaskService();
			using var existingFolder = scheduler.GetFolder(folderPath);
			var existingTaskNames = existingFolder
				?.EnumerateTasks().Select(task => task.Name).ToArray() ?? [];
			ConfigureAutoStart(choices.AutoStart);
			ConfigureDailyUpdates(choices);
			// Only canonical tasks that actually exist after configuration stay in the set.
			var canonicalNames = new[] { identity.AutoStartTaskName, identity.CheckTaskName }
				.Where(taskName =>
				{
					using var task = scheduler.GetTask(folderPath + "\\" + taskName);
					return task is not null;
				})
				.ToHashSet(StringComparer.Ordinal);
			using var folder = scheduler.GetFolder(folderPath);
			// No folder after configuration means there is nothing to clean up.
			if (folder is null)
				return;
			foreach (var obsolete in existingTaskNames.Where(name => !canonicalNames.Contains(name)))
			{
				folder.DeleteTask(obsolete, false);
				using var deletedTask = scheduler.GetTask(folderPath + "\\" + obsolete);
				if (deletedTask is not null)
				{
					throw new InvalidOperationException(
						"The obsolete owned task remained after deletion. " +
						$"Folder={folderPath}; Task={obsolete}; Operation=Delete");
				}
			}
		}

		/// <summary>
		/// Unchanged reconciles the user task against the released predecessor store. Absent
		/// deletes the task and verifies its removal. Enabled or Disabled reconciles and then
		/// checks the Enabled flag on readback; a mismatch throws.
		/// </summary>
		private void ConfigureAutoStart(OwnedTaskDesiredState desiredState)
		{
			if (desiredState == OwnedTaskDesiredState.Unchanged)
			{
				var releasedStore = CreateAutoStartStore(true);
				var preserved = new InstallerAutoStartRegistration(CreateAutoStartStore(false));
				_resources.Add(releasedStore);
				_resources.Add(preserved);
				preserved.ReconcilePreserved(releasedStore);
				return;
			}
			var store = CreateAutoStartStore(false);
			if (desiredState == OwnedTaskDesiredState.Absent)
			{
				_resources.Add(store);
				if (store.Load() is not null)
					store.Delete();
				if (store.Load() is not null)
					throw new InvalidOperationException("The AutoStart task remained after explicit removal.");
				return;
			}
			var registration = new InstallerAutoStartRegistration(store);
			_resources.Add(registration);
			registration.Reconcile(desiredState == OwnedTaskDesiredState.Enabled);
			if (store.Load()?.Enabled != (desiredState == OwnedTaskDesiredState.Enabled))
				throw new InvalidOperationException("The AutoStart task configuration did not match readback.");
		}

		/// <summary>
		/// Unchanged only reconciles an existing task with its own values. Absent removes the task
		/// and verifies that nothing remains. Otherwise the options come from the choices, starting
		/// today plus StartMinuteOfDay, so 720 gives today at 12:00.
		/// </summary>
		private void ConfigureDailyUpdates(OwnedTaskConfigurationChoices choices)
		{
			if (choices.DailyUpdates == OwnedTaskDesiredState.Unchanged)
			{
				ReconcilePreservedDailyUpdates();
				return;
			}
			var runPath = AutomaticUpdateRunPath.FromApplicationDirectory(AppStartupInfo.ApplicationPath);
			var executablePath = AppStartupInfo.ExecutablePath;
			var productIdentity = new AutomaticUpdateProductIdentity("QuickInstaller", executablePath);
			var integrations = new JsonScheduledIntegrationStore(
				Path.Combine(AppVariables.AppUserLocalStorageFolder, "scheduled-update-registration.json"));
			var scheduledEditions = new ClientBuildAutomaticUpdateEditionProvider();
			var registration = AutomaticUpdateTaskRegistrationComposition.CreateProduction(
				integrations,
				productIdentity,
				AppStartupInfo.ApplicationPath,
				executablePath,
				scheduledEditions.GetEdition(executablePath) == ScheduledEdition.Portable);
			_resources.Add(registration);
			if (choices.DailyUpdates == OwnedTaskDesiredState.Absent)
			{
				registration.Remove(runPath);
				var status = registration.Evaluate(runPath);
				if (status.TaskDefinition is not null || status.RequiresRepair)
					throw new InvalidOperationException("The scheduled-update task remained after explicit removal.");
				return;
			}

			var options = new AutomaticUpdateTaskOptions(
				scheduledEditions.GetEdition(executablePath),
				runPath,
				choices.DailyUpdates == OwnedTaskDesiredState.Enabled,
				choices.UpdateInstalledApps,
				choices.UpdatePortableApps,
				choices.IntervalDays,
				DateTime.Today.AddMinutes(choices.StartMinuteOfDay),
				choices.OnlyWhenIdle,
				false);
			if (registration.Reconcile(options).RequiresRepair)
				throw new InvalidOperationException("The scheduled-update task configuration did not match readback.");
		}

		private static IInstallerAutoStartTaskStore CreateAutoStartStore(bool released)
			=> new ApplicationTaskInstallerAutoStartTaskStore(CreateAutoStartTask(released));

		/// <summary>
		/// Builds the auto-start task from the policy's desired definition for the current SID.
		/// released selects the released root folder instead of the user folder. The task runs
		/// limited, with an interactive token, at logon and with no time limit.
		/// </summary>
		private static ApplicationTask CreateAutoStartTask(bool released)
		{
			using var identity = WindowsIdentity.GetCurrent();
			var sid = identity.User?.Value ?? throw new InvalidOperationException("The original interactive user SID is unavailable.");
			var executablePath = AppStartupInfo.ExecutablePath;
			var productIdentity = new AutomaticUpdateProductIdentity("QuickInstaller");
			var desired = OwnedTaskConfigurationPolicy.CreateDesiredDefinitions(
				new OwnedTaskConfigurationContext(
					productIdentity.ProductName,
					productIdentity.TaskRootName,
					sid,
					executablePath,
					false),
				new OwnedTaskConfigurationChoices(
					OwnedTaskDesiredState.Enabled,
					OwnedTaskDesiredState.Unchanged,
					false,
					false,
					1,
					720,
					false)).AutoStart;
			var folderName = released
				? productIdentity.ReleasedTaskRootName
				: productIdentity.TaskRootName + " User";
			// A released task is given /MINIMIZED as its arguments, while its AppTask definition
			// keeps the policy's arguments.
			return new ApplicationTask(released, desired.Author, desired.TaskName, desired.Description, released
				? "/MINIMIZED"
				: desired.Arguments, true, desired.ExecutablePath, desired.WorkingDirectory, folderName)
			{
				AppTask = new AppTaskDefinition
				{
					TaskName = desired.TaskName,
					Author = desired.Author,
					Description = desired.Description,
					Path = desired.ExecutablePath,
					WorkingDirectory = desired.WorkingDirectory,
					Arguments = desired.Arguments,
					Enabled = desired.Enabled,
					RunLevel = TaskRunLevel.LUA,
					PrincipalLogonType = TaskLogonType.InteractiveToken,
					PrincipalUserId = sid,
					UserId = sid,
					RunAtLogon = true,
					MultipleInstances = TaskInstancesPolicy.Parallel,
					ExecutionTimeLimit = TimeSpan.Zero,
					AllowDemandStart = true,
					TriggerEnabled = true
				}
			};
		}

		/// <summary>
		/// Limited-user route for ExecuteInstallerTaskReconciliation. It builds a settings-backed
		/// store over both auto-start tasks and the scheduled registration, then configures with
		/// LimitedUser write authority.
		/// </summary>
		private static OwnedTaskConfigurationResult ConfigureLimitedOwnedTasks(
			OwnedTaskConfigurationChoices choices)
		{
			using var identity = WindowsIdentity.GetCurrent();
			var executablePath = AppStartupInfo.ExecutablePath;
			var productIdentity = new AutomaticUpdateProductIdentity("QuickInstaller", executablePath);
			var runPath = AutomaticUpdateRunPath.FromApplicationDirectory(AppStartupInfo.ApplicationPath);
			var context = new OwnedTaskConfigurationContext(
				productIdentity.ProductName,
				productIdentity.TaskRootName,
				identity.User?.Value ?? throw new InvalidOperationException("The original interactive user SID is unavailable."),
				runPath,
				false);
			using var store = new SettingsOwnedTaskConfigurationStore(
				context,
				CreateAutoStartTask(false),
				CreateAutoStartTask(true),
				AutomaticUpdateTaskRegistrationComposition.CreateProduction(
					new JsonScheduledIntegrationStore(Path.Combine(
						AppVariables.AppUserLocalStorageFolder, "scheduled-update-registration.json")),
					productIdentity,
					AppStartupInfo.ApplicationPath,
					AppStartupInfo.ExecutablePath,
					false),
				ScheduledEdition.Client,
				runPath);
			return new OwnedTaskConfigurationEngine(store).Configure(
				context,
				choices,
				OwnedTaskWriteAuthority.LimitedUser);
		}

		/// <summary>
		/// Reconciles the AutoStart and scheduled-update tasks with the installer's
		/// setting deltas, escalating when the current tasks or choices require it.
		/// </summary>
		public PrivilegedExecutionResult ReconcileInstallerTasks(InstallerSettingDeltas deltas)
		{
			ArgumentNullException.ThrowIfNull(deltas);
			var runPath = AutomaticUpdateRunPath.FromApplicationDirectory(
				AppStartupInfo.ApplicationPath);
			var executablePath = AppStartupInfo.ExecutablePath;
			var productIdentity = new AutomaticUpdateProductIdentity("QuickInstaller", executablePath);
			var integrations = new JsonScheduledIntegrationStore(
				Path.Combine(AppVariables.AppUserLocalStorageFolder, "scheduled-update-registration.json"));
			var dailyRegistration = AutomaticUpdateTaskRegistrationComposition.CreateProduction(
				integrations,
				productIdentity,
				AppStartupInfo.ApplicationPath,
				executablePath,
				false);
			_resources.Add(dailyRegistration);
			// The options merge the deltas with the current task's values, so any setting the
			// deltas leave out keeps its installed value.
			var dailyOptions = CreateInstallerAutomaticUpdateTaskOptions(
				deltas,
				dailyRegistration,
				runPath);
			// Auto-start: null means Unchanged, true Enabled and false Disabled. Daily updates
			// change state only when the deltas carry a scheduled-update change. The start
			// boundary becomes minutes of the day, so 12:00 gives 720.
			var desiredChoices = new OwnedTaskConfigurationChoices(
				deltas.AutoStart is null
					? OwnedTaskDesiredState.Unchanged
					: deltas.AutoStart.Value
					? OwnedTaskDesiredState.Enabled
					: OwnedTaskDesiredState.Disabled,
				deltas.HasScheduledUpdateDelta
					? dailyOptions.Enabled
						? OwnedTaskDesiredState.Enabled
						: OwnedTaskDesiredState.Disabled
					: OwnedTaskDesiredState.Unchanged,
				dailyOptions.UpdateInstalledApps,
				dailyOptions.UpdatePortableApps,
				dailyOptions.IntervalDays,
				checked((int)dailyOptions.StartBoundary.TimeOfDay.TotalMinutes),
				dailyOptions.OnlyWhenIdle);
			// The current state is read before a route is chosen; a released predecessor or an
			// unreadable task forces the elevated route.
			var autoStart = ReadAutoStartForAuthority();
			var daily = ReadDailyUpdatesForAuthority(dailyRegistration, runPath);
			var readback = new OwnedTaskConfigurationReadback(autoStart.Readback, daily.Readback);
			return ExecuteInstallerTaskReconciliation(
				desiredChoices,
				readback,
				ConfigureOwnedTasks,
				ConfigureLimitedOwnedTasks,
				elevatedChoices => (_privilegedOperations is null
					? new ElevatedAutomaticUpdateTaskConfigurator()
					: new ElevatedAutomaticUpdateTaskConfigurator(_privilegedOperations))
					.ConfigureOwnedTasks(elevatedChoices, PrivilegedHostLifetime.RetainForCurrentOperation),
				autoStart.RequiresRepair || daily.RequiresRepair);
		}

		/// <summary>
		/// The released auto-start task is consulted only when the user task is absent, and a
		/// released task that is present marks repair.
		/// </summary>
		private static (OwnedTaskReadback Readback, bool RequiresRepair) ReadAutoStartForAuthority()
		{
			using var user = CreateAutoStartStore(false);
			using var released = CreateAutoStartStore(true);
			return SelectInstallerTaskAuthority(
				ToAuthorityReadback(OwnedTaskKind.AutoStart, user.Load()),
				ToAuthorityReadback(OwnedTaskKind.AutoStart, released.Load()),
				false);
		}

		private static (OwnedTaskReadback Readback, bool RequiresRepair) ReadDailyUpdatesForAuthority(
			IAutomaticUpdateTaskRegistration registration,
			string coordinatorPath)
		{
			// A task that has no definition and requires repair is reported as Unavailable with
			// repair set. Otherwise the evaluation is passed on with an always-absent predecessor.
			var evaluation = registration.Evaluate(coordinatorPath);
			if (evaluation.TaskDefinition is null && evaluation.RequiresRepair)
			{
				return (
					OwnedTaskReadback.Unavailable(
						OwnedTaskKind.DailyUpdates,
						"The scheduled-update task could not be read authoritatively."),
					true);
			}

			return SelectInstallerTaskAuthority(
				ToAuthorityReadback(OwnedTaskKind.DailyUpdates, evaluation.TaskDefinition),
				OwnedTaskReadback.Absent(OwnedTaskKind.DailyUpdates),
				evaluation.RequiresRepair);
		}

		/// <summary>
		/// Maps a scheduler definition to the policy's readback form. Highest stays Highest and any
		/// other run level becomes Limited. The trigger follows the task kind, and the start
		/// becomes minutes of the day (06:30 gives 390). The owner flag is true only when the owner
		/// SID matches the current user's.
		/// </summary>
		private static OwnedTaskReadback ToAuthorityReadback(
			OwnedTaskKind kind,
			AppTaskDefinition? definition)
		{
			if (definition is null)
				return OwnedTaskReadback.Absent(kind);
			using var identity = WindowsIdentity.GetCurrent();
			var desired = new OwnedTaskDefinition(
				kind,
				string.Empty,
				definition.TaskName,
				definition.Description ?? string.Empty,
				definition.Author ?? string.Empty,
				definition.Path ?? AppStartupInfo.ExecutablePath,
				definition.WorkingDirectory ?? AppStartupInfo.ApplicationPath,
				definition.Arguments ?? string.Empty,
				definition.Enabled,
				definition.RunLevel == TaskRunLevel.Highest
					? OwnedTaskRunLevel.Highest
					: OwnedTaskRunLevel.Limited,
				definition.PrincipalUserId ?? definition.UserId ?? string.Empty,
				kind == OwnedTaskKind.AutoStart
					? OwnedTaskTriggerKind.Logon
					: OwnedTaskTriggerKind.Daily,
				definition.DaysInterval,
				definition.StartBoundary is { } startBoundary
					? startBoundary.Hour * 60 + startBoundary.Minute
					: null,
				definition.RunOnlyIfIdle);
			return OwnedTaskReadback.Owned(
				desired,
				string.Equals(definition.OwnerSid, identity.User?.Value, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Handles Unchanged daily updates. An absent task is fine unless it could not be read. An
		/// existing task is reconciled with all-null deltas, which keep its own values, with
		/// PreserveReleasedTaskState set.
		/// </summary>
		private static void ReconcilePreservedDailyUpdates()
		{
			var executablePath = AppStartupInfo.ExecutablePath;
			var runPath = AutomaticUpdateRunPath.FromApplicationDirectory(AppStartupInfo.ApplicationPath);
			using var registration = AutomaticUpdateTaskRegistrationComposition.CreateProduction(
				new JsonScheduledIntegrationStore(
					Path.Combine(AppVariables.AppUserLocalStorageFolder, "scheduled-update-registration.json")),
				new AutomaticUpdateProductIdentity("QuickInstaller", executablePath),
				AppStartupInfo.ApplicationPath,
				executablePath,
				false);
			var status = registration.Evaluate(runPath);
			if (status.TaskDefinition is null)
			{
				if (status.RequiresRepair)
					throw new InvalidOperationException("The existing scheduled task could not be read authoritatively for Setup reconciliation.");
				return;
			}
			var options = CreateInstallerAutomaticUpdateTaskOptions(
				new InstallerSettingDeltas(null, null, null, null, null, null, null, null, false),
				registration,
				runPath) with { PreserveReleasedTaskState = true };
			if (registration.Reconcile(options).RequiresRepair)
				throw new InvalidOperationException("Setup reconciliation did not produce a healthy scheduled task.");
		}

		/// <summary>
		/// Disposes resources in the reverse order of their creation.
		/// </summary>
		public void Dispose()
		{
			for (var index = _resources.Count - 1; index >= 0; index--)
				_resources[index].Dispose();
		}
	}

	/// <summary>
	/// The daily-update task as Task Scheduler holds it, as the options the settings workspace
	/// shows, and whether it needs repair.
	/// </summary>
	internal static (AutomaticUpdateTaskOptions Options, bool RequiresRepair) ReadAutomaticUpdateTask()
	{
		var runPath = AutomaticUpdateRunPath.FromApplicationDirectory(AppStartupInfo.ApplicationPath);
		// The registration exists for this one read and is disposed on return.
		using var registration = AutomaticUpdateTaskRegistrationComposition.CreateProduction(
			new JsonScheduledIntegrationStore(
				Path.Combine(AppVariables.AppUserLocalStorageFolder, "scheduled-update-registration.json")),
			new AutomaticUpdateProductIdentity("QuickInstaller", AppStartupInfo.ExecutablePath),
			AppStartupInfo.ApplicationPath,
			AppStartupInfo.ExecutablePath,
			false);
		var status = registration.Evaluate(runPath);
		// Read as the task is: on only when it exists and is enabled, not Setup's default of on.
		var options = CreateInstallerAutomaticUpdateTaskOptions(
			new InstallerSettingDeltas(null, null, null, status.TaskDefinition?.Enabled == true, null, null, null, null, false),
			registration,
			runPath);
		return (options, status.RequiresRepair);
	}

	/// <summary>
	/// Applies the settings workspace's schedule changes to the owned tasks the way Setup's deltas
	/// are applied, elevated when the tasks require it.
	/// </summary>
	internal static PrivilegedExecutionResult ReconcileOwnedTasks(
		InstallerSettingDeltas deltas,
		IPrivilegedOperationClient? privilegedOperations)
	{
		// Disposing the registrar releases every store created during the reconciliation.
		using var tasks = new InstallerTaskRegistrar(privilegedOperations);
		return tasks.ReconcileInstallerTasks(deltas);
	}

	/// <summary>
	/// Configures the tasks through the limited and elevated configurators when the
	/// current tasks or the choices require an administrator; otherwise configures locally.
	/// </summary>
	internal static PrivilegedExecutionResult ExecuteInstallerTaskReconciliation(
		OwnedTaskConfigurationChoices choices,
		OwnedTaskConfigurationReadback current,
		Action<OwnedTaskConfigurationChoices> configureLocally,
		Func<OwnedTaskConfigurationChoices, OwnedTaskConfigurationResult> configureLimited,
		Func<OwnedTaskConfigurationChoices, PrivilegedExecutionResult> configureElevated,
		bool requiresElevatedReconciliation = false)
	{
		// Forced repair, a current task the client cannot replace, or choices that need an
		// administrator send the work through OwnedTaskReconciliation.Apply, with preserved values
		// materialized into the choices. Otherwise the tasks are configured in-process, exceptions
		// propagate, and Completed with code 0 is returned.
		ArgumentNullException.ThrowIfNull(choices);
		ArgumentNullException.ThrowIfNull(current);
		ArgumentNullException.ThrowIfNull(configureLocally);
		ArgumentNullException.ThrowIfNull(configureLimited);
		ArgumentNullException.ThrowIfNull(configureElevated);
		var mustReadCurrentScheduler =
			!OwnedTaskConfigurationPolicy.IsClientReplaceable(current.AutoStart)
			|| !OwnedTaskConfigurationPolicy.IsClientReplaceable(current.DailyUpdates);
		if (requiresElevatedReconciliation || mustReadCurrentScheduler
			|| OwnedTaskConfigurationPolicy.RequiresAdministrator(choices, current))
		{
			var effectiveChoices = OwnedTaskConfigurationPolicy.MaterializePreserved(choices, current);
			return OwnedTaskReconciliation.Apply(
				true,
				() => configureLimited(effectiveChoices),
				() => configureElevated(effectiveChoices));
		}
		configureLocally(choices);
		return new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Completed, 0, null, null, null);
	}

	/// <summary>
	/// Adopts the released predecessor only when the current task is absent; a present
	/// predecessor always requires repair.
	/// </summary>
	internal static (OwnedTaskReadback Readback, bool RequiresRepair) SelectInstallerTaskAuthority(
		OwnedTaskReadback current,
		OwnedTaskReadback releasedPredecessor,
		bool currentRequiresRepair)
	{
		// Example: a current Absent with an Owned predecessor gives the predecessor and repair
		// true. A current Owned with an Absent predecessor gives the current readback, with repair
		// only if currentRequiresRepair. Mismatched kinds throw.
		ArgumentNullException.ThrowIfNull(current);
		ArgumentNullException.ThrowIfNull(releasedPredecessor);
		if (current.Kind != releasedPredecessor.Kind)
			throw new ArgumentException("Current and released task readback must describe the same task kind.", nameof(releasedPredecessor));
		return (
			current.State == OwnedTaskReadbackState.Absent ? releasedPredecessor : current,
			currentRequiresRepair || releasedPredecessor.State != OwnedTaskReadbackState.Absent);
	}

	/// <summary>
	/// In strict mode exceptions reach the caller; in lenient mode they are traced with the task
	/// kind and swallowed.
	/// </summary>
	private static void TryApplyInstallerTaskChoice(
		string taskKind,
		bool enabled,
		Action<bool> apply,
		bool suppressFailures)
	{
		if (!suppressFailures)
		{
			apply(enabled);
			return;
		}
		try
		{
			apply(enabled);
		}
		catch (Exception exception)
		{
			Trace.TraceError(
				"Installer task choice failed. TaskKind={0}; Error={1}",
				taskKind,
				exception);
		}
	}

	private static void TryApplyInstallerDelta(
		string kind,
		Action apply,
		bool suppressFailures)
	{
		if (!suppressFailures)
		{
			apply();
			return;
		}
		try
		{
			apply();
		}
		catch (Exception exception)
		{
			Trace.TraceError(
				"Installer setting delta failed. Kind={0}; Error={1}",
				kind,
				exception);
		}
	}

	/// <summary>
	/// Two-valued parser. A missing prefix gives null and true; a single enabled or disabled gives
	/// true or false. Duplicates or any other value fail.
	/// </summary>
	private static bool TryParseInstallerTaskChoice(
		IReadOnlyList<string> arguments,
		string prefix,
		out bool? choice)
	{
		choice = null;
		var values = arguments
			.Where(value => value.StartsWith(prefix, StringComparison.Ordinal))
			.ToArray();
		if (values.Length == 0)
			return true;
		if (values.Length != 1)
			return false;
		var value = values[0];
		choice = value == prefix + "enabled" ? true
			: value == prefix + "disabled" ? false
			: null;
		return choice is not null;
	}

	/// <summary>
	/// Returns the text after the prefix. No occurrence gives null and true, and two or more give
	/// false. A single occurrence must be non-blank after the prefix, so "--set-scheduled-time="
	/// alone fails.
	/// </summary>
	private static bool TryParseSingleInstallerArgument(
		IReadOnlyList<string> arguments,
		string prefix,
		out string? value)
	{
		var values = arguments
			.Where(argument => argument.StartsWith(prefix, StringComparison.Ordinal))
			.ToArray();
		if (values.Length > 1)
		{
			value = null;
			return false;
		}
		value = values.Length == 1 ? values[0][prefix.Length..] : null;
		return values.Length == 0 || !string.IsNullOrWhiteSpace(value);
	}

	/// <summary>
	/// Builds scheduled-update options from the installer deltas, keeping the current
	/// task's values for settings the deltas leave out.
	/// </summary>
	internal static AutomaticUpdateTaskOptions CreateInstallerAutomaticUpdateTaskOptions(
		InstallerSettingDeltas deltas,
		IAutomaticUpdateTaskRegistration registration,
		string coordinatorPath)
	{
		ArgumentNullException.ThrowIfNull(deltas);
		ArgumentNullException.ThrowIfNull(registration);
		ArgumentException.ThrowIfNullOrWhiteSpace(coordinatorPath);

		// Each option takes the delta, else the current task's value, else a default. The defaults
		// are enabled, no app scopes, an interval of one day (also used when the current interval
		// is not positive), a start today at 12:00, and only when idle. Scopes are read from the
		// current task's arguments.
		var current = registration.Evaluate(coordinatorPath).TaskDefinition;
		var installedApps = false;
		var portableApps = false;
		if (current is not null)
		{
			AutomaticUpdateTaskRegistration.TryReadAutomaticUpdateScopes(
				current.Arguments,
				out installedApps,
				out portableApps);
		}
		// A delta time is placed on today's date; a current boundary keeps its own date.
		var startBoundary = deltas.ScheduledTime is { } scheduledTime
			? DateTime.Today.Add(scheduledTime.ToTimeSpan())
			: current?.StartBoundary ?? DateTime.Today.AddHours(12);
		return new AutomaticUpdateTaskOptions(
			ScheduledEdition.Client,
			coordinatorPath,
			deltas.ScheduledCheck ?? current?.Enabled ?? true,
			deltas.UpdateInstalledApps ?? installedApps,
			deltas.UpdatePortableApps ?? portableApps,
			deltas.IntervalDays ?? (current?.DaysInterval is { } interval and > 0 ? interval : (short)1),
			startBoundary,
			deltas.OnlyWhenIdle ?? current?.RunOnlyIfIdle ?? true,
			false);
	}

	/// <summary>
	/// Only logs; OnStartup then exits with 0.
	/// </summary>
	private bool HandleUninstallArgs()
	{
		if (!AppStartupInfo.ArgumentsDictionary.ContainsKey("UNINSTALL")) return false;

		Logger?.LogInformation("App /UNINSTALL: scheduled integrations are removed by the privileged host.");
		return true;
	}

	/// <summary>
	/// Returns true when this process must not continue, having already called ExitAppOnStartup,
	/// and false when it owns the lease. A scheduled launch continues only if it already holds the
	/// lease; it never negotiates.
	/// </summary>
	private async Task<bool> HandleAppArgs(bool requiresLoginRetry, CancellationToken cancellationToken)
	{
		if (IsScheduledClientStartup)
		{
			// The scheduled host has already submitted its run. Hand activation to
			// the existing owner when present; never duplicate this startup phase.
			if (_singleInstanceIpc!.OwnsLease)
				return false;
			ExitAppOnStartup(0);
			return true;
		}

		_isInstallUpdates = AppStartupInfo.ArgumentsDictionary.ContainsKey("CHECKAPPUPDATES");
		var ipc = _singleInstanceIpc
			?? throw new InvalidOperationException("The single-instance lease must be created before argument handling.");
		// Message for an existing owner: LOGIN_RETRY, the full argument line for update checks, or
		// ACTIVATE.
		var primaryMessage = requiresLoginRetry
			? "LOGIN_RETRY"
			: _isInstallUpdates
				? string.Join(" ", AppStartupInfo.Arguments)
				: "ACTIVATE";
		// Waits up to 10 s for the owner's response, and 2 s each for exit confirmation and for
		// the pre-startup acknowledgement.
		var coordinator = new SingleInstanceStartupCoordinator(ipc,
			new WindowsClientProcessTakeover(),
			ownerResponseTimeout: TimeSpan.FromSeconds(10),
			exitConfirmationTimeout: TimeSpan.FromSeconds(2),
			preStartupAcknowledgementTimeout: TimeSpan.FromSeconds(2));
		var outcome = await coordinator.DecideAsync(primaryMessage, cancellationToken);
		if (outcome == SingleInstanceStartupOutcome.StartupOwnershipRetained)
		{
			Logger?.LogInformation(
				"The client {ProcessId} retained the single-instance lease as the {LeaseRole} owner.",
				Environment.ProcessId,
				PrivilegedLaunchBootstrap.ParseHandoffArguments(
						AppStartupInfo.Arguments,
						out _)
					== PrivilegedHandoffArgumentParseResult.Valid
					? "handoff replacement"
					: "interactive");
			return false;
		}
		if (outcome == SingleInstanceStartupOutcome.ExitAcknowledged)
		{
			Logger?.LogInformation("The existing client acknowledged the startup request; exiting.");
		}
		else
		{
			Logger?.LogInformation(
				"Single-instance ownership could not be established safely; exiting. Outcome={Outcome}; Connect={ConnectResult}; OwnerProcessId={OwnerProcessId}.",
				outcome,
				coordinator.LastSendResult?.Status,
				coordinator.LastSendResult?.ServerProcessId);
			// Only a failed-closed outcome on a user-initiated, non-scheduled launch offers to end
			// the unresponsive owner. If that succeeds, this process continues startup as the
			// owner.
			if (ShouldOfferUnresponsiveOwnerReplacement(outcome,
				IsScheduledClientStartup,
				AppStartupInfo.Arguments)
				&& OfferUnresponsiveOwnerReplacement(coordinator))
				return false;
		}
		ExitAppOnStartup(0);
		return true;
	}

	internal static bool ShouldOfferUnresponsiveOwnerReplacement(
		SingleInstanceStartupOutcome outcome,
		bool isScheduledClientStartup,
		IReadOnlyList<string> launchArguments)
		=> outcome == SingleInstanceStartupOutcome.ExitFailedClosed
			&& !isScheduledClientStartup
			&& IsUserInitiatedLaunch(launchArguments);

	/// <summary>
	/// Returns true only when the user agrees and the replacement succeeds. A refusal or a failed
	/// replacement returns false, and the caller exits.
	/// </summary>
	private bool OfferUnresponsiveOwnerReplacement(SingleInstanceStartupCoordinator coordinator)
	{
		var title = Loc.Get("Startup.NotRespondingTitle");
		if (!MessageBoxExtensions.ShowYesNoBox(
			Loc.Get("Startup.NotRespondingMessage"), title, MessageBoxImage.Warning))
		{
			Logger?.LogInformation(
				"The user chose to close instead of ending the unresponsive client.");
			return false;
		}
		if (coordinator.TryReplaceUnresponsiveOwner())
		{
			Logger?.LogInformation(
				"The user ended the unresponsive client; process {ProcessId} continues as the owner.",
				Environment.ProcessId);
			return true;
		}

		Logger?.LogWarning(
			"The unresponsive client could not be ended or verified (owner {OwnerProcessId}).",
			coordinator.LastSendResult?.ServerProcessId);
		MessageBoxExtensions.ShowErrorBox(
			Loc.Get("Startup.EndOwnerFailed"), title);
		return false;
	}

	/// <summary>
	/// Releases the app's resources and completes WPF's exit, then ends the process with the exit
	/// code, a watchdog ending it should a cleanup step hang.
	/// </summary>
	protected override void OnExit(ExitEventArgs e)
	{
		// Set first, so that failure handlers suppress dialogs and scheduled messages are refused
		// during cleanup. Dispose runs before base.OnExit, each failure goes to ReportExitFailure,
		// and the process then ends with the application's exit code.
		IsAppShutdownStarted = true;
		ExecuteExitCleanup(
			[Dispose, () => CompleteWpfExit(e)],
			ReportExitFailure,
			() => TerminateProcess(e.ApplicationExitCode));
	}

	protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
	{
		// The static PreventExit flag vetoes the end of the Windows session.
		if (ViewModelLocator.PreventExit && e is not null)
			e.Cancel = true;

		base.OnSessionEnding(e);
	}

	/// <summary>
	/// Disposes the App explicitly, requests WPF shutdown, and then ends the process at once with
	/// the same code.
	/// </summary>
	private static void ExitAppOnStartup(int exitCode)
	{
		IsAppShutdownStarted = true;
		(Application.Current as App)?.Dispose();
		Current?.Shutdown(exitCode);
		Environment.Exit(exitCode);
	}

	/// <summary>
	/// Lets base.OnExit run as one of the cleanup steps.
	/// </summary>
	private void CompleteWpfExit(ExitEventArgs e) => base.OnExit(e);

	/// <summary>
	/// Environment.Exit does not return normally; if it throws instead, FailFast in finally still
	/// ends the process.
	/// </summary>
	private static void TerminateProcess(int exitCode)
	{
		try
		{
			Environment.Exit(exitCode);
		}
		finally
		{
			Environment.FailFast(
				$"QuickInstaller could not complete process termination with exit code {exitCode}.");
		}
	}

	/// <summary>
	/// The watchdog defaults to 5 seconds.
	/// </summary>
	internal static void ExecuteExitCleanup(
		IEnumerable<Action> cleanupSteps,
		Action<Exception> observeLocalFailure,
		Action terminateProcess,
		TimeSpan? watchdogTimeout = null)
		=> ApplicationExitCleanup.ExecuteAndTerminate(
			cleanupSteps,
			observeLocalFailure,
			terminateProcess,
			watchdogTimeout ?? TimeSpan.FromSeconds(5));

	/// <summary>
	/// Reads the field directly, so no logger is resolved during exit.
	/// </summary>
	private void ReportExitFailure(Exception exception)
		=> HandleExitFailure(exception, _logger, ResolveFailureReporter());

	internal static void HandleExitFailure(
		Exception exception,
		ILogger? logger,
		IFailureReporter failureReporter)
		=> ApplicationExitFailureReporter.Report(exception, logger, failureReporter);

	/// <summary>
	/// Each reference is detached before cleanup, with the lease and the privileged client taken
	/// atomically. A second call, since both ExitAppOnStartup and OnExit reach Dispose, therefore
	/// finds nulls. The privileged client is disposed synchronously, and step failures go to
	/// ReportExitFailure.
	/// </summary>
	public void Dispose()
	{
		var themeManager = _themeManager;
		_themeManager = null;
		var mainWindow = _mainWindow;
		_mainWindow = null;
		var adoptedPrivilegedClient = Interlocked.Exchange(
			ref _adoptedPrivilegedClient,
			null);
		var singleInstanceIpc = Interlocked.Exchange(ref _singleInstanceIpc, null);
		ApplicationExitCleanup.Execute([
			() => adoptedPrivilegedClient?.DisposeAsync().AsTask().GetAwaiter().GetResult(),
			() => themeManager?.Dispose(),
			() => mainWindow?.Dispose(),
			() => singleInstanceIpc?.Dispose()
		], ReportExitFailure);
	}
}
