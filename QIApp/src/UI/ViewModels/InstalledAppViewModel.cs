using System.ComponentModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QI.App.Logic.AppCataloguing;
using QI.App.Models;

namespace QI.App.UI.ViewModels;

/// <summary>A row of the installed apps list: an app of the uninstall registry.</summary>
public sealed partial class InstalledAppViewModel : AppModelBase
{
    private string? _appExecVersion;

    /// <summary>True when a process of the app runs; refreshed each time the row's menu opens.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CloseProcessesCommand))]
    private bool _hasRunningProcesses;

    public InstalledAppViewModel(DetectedApp app, AppSettingsModel appSettings, InstalledAppsViewModel host)
        : base(app, appSettings, host)
    {
        CloseProcessesCommand = new RelayCommand(CloseProcesses, () => HasRunningProcesses);
    }

    public string InstallLocation => App.InstallLocation ?? string.Empty;

    /// <summary>The file version of the app's executable, which can differ from the version it registered.</summary>
    public string AppExecVersion => _appExecVersion ??= App.Executable is { } executable && File.Exists(executable)
        ? FileVersionInfo.GetVersionInfo(executable).FileVersion ?? string.Empty
        : string.Empty;

    /// <summary>Asks the app's running processes to close their windows.</summary>
    public IRelayCommand CloseProcessesCommand { get; }

    public void RefreshProcessMenuState()
    {
        var processes = RunningProcesses();
        HasRunningProcesses = processes.Count > 0;
        processes.ForEach(process => process.Dispose());
    }

    private void CloseProcesses()
    {
        foreach (var process in RunningProcesses())
        {
            using (process)
                process.CloseMainWindow();
        }
        HasRunningProcesses = false;
    }

    /// <summary>The processes whose program lies in the app's folder.</summary>
    private List<Process> RunningProcesses()
    {
        var running = new List<Process>();
        if (Location is not { Length: > 0 } folder)
            return running;
        var prefix = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.MainModule?.FileName?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)
                {
                    running.Add(process);
                    continue;
                }
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
            {
                // Processes of other users or elevated ones cannot be read and are not the app's.
            }
            process.Dispose();
        }
        return running;
    }
}
