namespace QI.App.UI.Services;

/// <summary>
/// Whether this client was started by the daily-update task; registered as a service so the main
/// view model holds back interactive start-up until the user opens the window.
/// </summary>
public sealed record ScheduledClientStartup(bool IsScheduledClientStartup);
