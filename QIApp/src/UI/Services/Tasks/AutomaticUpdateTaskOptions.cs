namespace QI.App.UI.Services;

/// <summary>
/// How the daily-update task is written; the coordinator is the executable it starts. With
/// PreserveReleasedTaskState the found (or released) task's enabled state is kept.
/// </summary>
public sealed record AutomaticUpdateTaskOptions(
    ScheduledEdition Edition,
    string CoordinatorPath,
    bool Enabled,
    bool UpdateInstalledApps,
    bool UpdatePortableApps,
    short IntervalDays,
    DateTime StartBoundary,
    bool OnlyWhenIdle,
    bool PreserveReleasedTaskState);
