using System.Diagnostics;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QI.App.UI.Composition;
using QI.App.UI.Diagnostics;
using QI.App.UI.Services;
using QI.App.UI.Theming;
using QI.PrivilegedOperations;
using ZalnoRia.Core.WPF;
using ZalnoRia.Core.WPF.Localization;

namespace QI.App.UI.ViewModels;

/// <summary>
/// Builds the client's service container once, makes it <see cref="Ioc.Default"/>, and hands the
/// main and settings view models to the XAML, which finds this as the application resource "Locator".
/// </summary>
public sealed class ViewModelLocator
{
    private static readonly object BuildLock = new();

    /// <param name="configure">Adds the registrations only the starting App knows.</param>
    /// <param name="ipc">The single-instance lease this process owns, whose messages the main view model handles.</param>
    public ViewModelLocator(Action<IServiceCollection> configure, ISingleInstanceIpc? ipc)
    {
        ArgumentNullException.ThrowIfNull(configure);
        lock (BuildLock)
        {
            if (Services is not null)
                return;
            var services = new ServiceCollection();
            services.AddSingleton(new SettingsStorageService());
            if (ipc is not null)
                services.AddSingleton(ipc);
            services.AddSingleton<IThemeManager, ThemeManager>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<ForegroundActivityService>();
            services.AddSingleton<IForegroundActivityGate>(provider => provider.GetRequiredService<ForegroundActivityService>());
            services.AddSingleton<IAutomaticUpdateRunRecordStore>(_ => new JsonAutomaticUpdateRunRecordStore());
            services.AddSingleton<IScheduledAutomaticUpdateAdmission>(provider => new ScheduledAutomaticUpdateAdmission(
                () => provider.GetRequiredService<SettingsViewModel>().Settings.KeepAdministratorAccessUntilQuickInstallerCloses,
                () => provider.GetRequiredService<PrivilegedLaunchOwnerService>().Host is not null));
            services.AddSingleton(provider => new PrivilegedLaunchOwnerService(
                provider.GetRequiredService<OnDemandPrivilegedOperationClient>(),
                provider.GetRequiredService<IForegroundActivityGate>(),
                MainViewModel.AcceptPrivilegedLaunch));
            services.AddSingleton<IMissingRuntimeFileHandler>(provider => new MissingRuntimeFileHandler(
                RemovedRuntimeFilesGate.Shared,
                provider.GetRequiredService<ILogger<MissingRuntimeFileHandler>>(),
                AskToRestartClient,
                () => RestartClient(ipc)));
            services.AddStartupServices();
            services.AddAppLists();
            AdministratorOperationComposition.AddOnDemandPrivilegedOperationClient(services);
            configure(services);
            Services = services.BuildServiceProvider();
            Ioc.Default.ConfigureServices(Services);
        }
    }

    private static IServiceProvider? Services { get; set; }

    /// <summary>Asks whether to restart the client after a .NET runtime file went missing.</summary>
    internal static bool AskToRestartClient() => MessageBoxExtensions.ShowYesNoBox(
        Loc.Get("Startup.MissingRuntimeFileMessage"), Loc.Get("Startup.FailureTitle"), MessageBoxImage.Error);

    /// <summary>
    /// Starts the client anew with this launch's own arguments, without an elevated start's handoff,
    /// and closes this one. <paramref name="lease"/>, what holds the single-instance lease, is given up
    /// first, so the new process keeps the lease instead of handing its ACTIVATE to this one.
    /// </summary>
    internal static void RestartClient(IDisposable? lease)
    {
        var start = new ProcessStartInfo(AppStartupInfo.ExecutablePath) { UseShellExecute = false };
        foreach (var argument in PrivilegedLaunchBootstrap.GetLaunchArguments(AppStartupInfo.Arguments))
            start.ArgumentList.Add(argument);
        lease?.Dispose();
        Process.Start(start);
        Application.Current?.Shutdown();
    }

    /// <summary>While true, the client vetoes the end of the Windows session.</summary>
    public static bool PreventExit { get; set; }

    public MainViewModel Main => Ioc.Default.GetRequiredService<MainViewModel>();

    public SettingsViewModel SettingsVM => Ioc.Default.GetRequiredService<SettingsViewModel>();
}
