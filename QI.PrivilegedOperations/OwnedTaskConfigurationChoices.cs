namespace QI.PrivilegedOperations;

/// <summary>What one owned task should become; Unchanged keeps it as it is.</summary>
public enum OwnedTaskDesiredState
{
    Unchanged,
    Absent,
    Disabled,
    Enabled,
}

/// <summary>
/// The resolved choices for the AutoStart and daily-update tasks, as Setup or the client sends
/// them; the daily values are the schedule the daily-update task gets when it is written.
/// </summary>
public sealed record OwnedTaskConfigurationChoices(
    OwnedTaskDesiredState AutoStart,
    OwnedTaskDesiredState DailyUpdates,
    bool UpdateInstalledApps,
    bool UpdatePortableApps,
    short IntervalDays,
    int StartMinuteOfDay,
    bool OnlyWhenIdle)
{
    /// <summary>Both states are defined, the interval is at least a day and the start lies within a day.</summary>
    public bool HasValidShape() =>
        Enum.IsDefined(AutoStart)
        && Enum.IsDefined(DailyUpdates)
        && IntervalDays > 0
        && StartMinuteOfDay is >= 0 and < 24 * 60;
}
