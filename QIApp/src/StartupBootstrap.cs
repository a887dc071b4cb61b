using Microsoft.Extensions.Logging;
using QI.App.UI;
using QI.App.UI.Logging;
using QI.App.UI.Services;

namespace QI.App;

/// <summary>What start-up sets up before anything else: the log and the user's settings.</summary>
public sealed record StartupDependencies(ILoggerFactory LoggerFactory, SettingsStorageService SettingsStorage);

/// <summary>Prepares the user's local storage, the log and the settings store for start-up.</summary>
public static class StartupBootstrap
{
    /// <summary>May run more than once; the log is the same process-wide one each time.</summary>
    public static StartupDependencies Initialize()
    {
        Directory.CreateDirectory(AppVariables.AppUserLocalStorageFolder);
        var loggerFactory = LogHelper.LoggerFactory;
        loggerFactory.CreateLogger(nameof(StartupBootstrap)).LogInformation(
            "QuickInstaller {Version} starting in process {ProcessId} on {OperatingSystem}.",
            Web.QIWebServiceClient.ClientVersion,
            Environment.ProcessId,
            Environment.OSVersion);
        return new StartupDependencies(loggerFactory, new SettingsStorageService());
    }
}
