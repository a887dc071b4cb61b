/*
 * Holds a task's registration, principal, settings, trigger and action values as an immutable
 * record that ApplicationTask writes to Task Scheduler and fills in when loading.
 */
using Microsoft.Win32.TaskScheduler;

namespace QI.App.UI.Services;

/// <summary>A task as written or read: a logon trigger with RunAtLogon, a daily one with StartBoundary.</summary>
public sealed record AppTaskDefinition
{
    public string TaskName { get; init; } = string.Empty;

    public string? Author { get; init; }

    public string? Description { get; init; }

    public string? Path { get; init; }

    public string? WorkingDirectory { get; init; }

    public string? Arguments { get; init; }

    public bool Enabled { get; init; } = true;

    public TaskRunLevel RunLevel { get; init; } = TaskRunLevel.LUA;

    public TaskLogonType PrincipalLogonType { get; init; } = TaskLogonType.InteractiveToken;

    public string? PrincipalUserId { get; init; }

    /// <summary>
    /// The logon trigger's user, also the account the task is registered under; when null,
    /// PrincipalUserId is used instead.
    /// </summary>
    public string? UserId { get; init; }

    public bool RunAtLogon { get; init; }

    /// <summary>
    /// Paired with StartBoundary: a daily trigger repeating every DaysInterval days is written only
    /// when StartBoundary has a value, and loading gives 0 when there is no daily trigger.
    /// </summary>
    public short DaysInterval { get; init; }

    public DateTime? StartBoundary { get; init; }

    public bool RunOnlyIfIdle { get; init; }

    public TaskInstancesPolicy MultipleInstances { get; init; } = TaskInstancesPolicy.IgnoreNew;

    public TimeSpan ExecutionTimeLimit { get; init; } = TimeSpan.Zero;

    public bool AllowDemandStart { get; init; } = true;

    public bool TriggerEnabled { get; init; } = true;

    public string? OwnerSid { get; init; }
}
