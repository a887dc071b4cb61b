using Microsoft.Extensions.Logging;

namespace QI.App.UI.Logging;

/// <summary>The event ids of QuickInstaller's log entries about failures.</summary>
public static class QuickInstallerEventIds
{
    public static readonly EventId StartupFailure = new(1000, nameof(StartupFailure));
    public static readonly EventId ExitFailure = new(1001, nameof(ExitFailure));
}
