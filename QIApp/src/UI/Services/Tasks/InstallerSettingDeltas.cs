namespace QI.App.UI.Services;

/// <summary>
/// The one-shot setting changes Setup hands to the client; null leaves a setting as it is.
/// </summary>
public sealed record InstallerSettingDeltas(
    bool? DiagnosticSharing,
    bool? UsageAnalytics,
    bool? AutoStart,
    bool? ScheduledCheck,
    bool? UpdateInstalledApps,
    bool? UpdatePortableApps,
    TimeOnly? ScheduledTime,
    bool? OnlyWhenIdle,
    bool EulaAccepted,
    short? IntervalDays = null)
{
    /// <summary>True when any part of the daily-update schedule is changed.</summary>
    public bool HasScheduledUpdateDelta =>
        ScheduledCheck.HasValue
        || UpdateInstalledApps.HasValue
        || UpdatePortableApps.HasValue
        || ScheduledTime.HasValue
        || OnlyWhenIdle.HasValue
        || IntervalDays.HasValue;
}
