using Microsoft.Extensions.Logging;

namespace QI.App.UI.Logging;

/// <summary>The client's logging, available from the first line of start-up on.</summary>
public static class LogHelper
{
    private static readonly Lazy<ILoggerFactory> Factory = new(() => Microsoft.Extensions.Logging.LoggerFactory.Create(builder => builder
        .SetMinimumLevel(LogLevel.Debug)
        .AddProvider(new FileLoggerProvider(LogFolder))));

    /// <summary>%LOCALAPPDATA%\QuickInstaller\Logs.</summary>
    public static string LogFolder => Path.Combine(AppVariables.AppUserLocalStorageFolder, "Logs");

    /// <summary>Writes to the daily log file in <see cref="LogFolder"/>.</summary>
    public static ILoggerFactory LoggerFactory => Factory.Value;
}
