namespace QI.PrivilegedOperations;

/// <summary>The owned-task rules both the client and the host apply.</summary>
public static class OwnedTaskConfigurationPolicy
{
    /// <summary>
    /// AutoStart starts the client minimized at the user's logon; the daily-update task starts a
    /// scheduled run with the chosen scope and schedule. Both are the user's, in its task folder.
    /// </summary>
    public static (OwnedTaskDefinition AutoStart, OwnedTaskDefinition DailyUpdates) CreateDesiredDefinitions(
        OwnedTaskConfigurationContext context,
        OwnedTaskConfigurationChoices choices)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(choices);
        var identity = new AutomaticUpdateProductIdentity(context.ProductName);
        var folderPath = "\\" + context.TaskRootName + " User";
        var autoStart = new OwnedTaskDefinition(
            OwnedTaskKind.AutoStart,
            folderPath,
            identity.AutoStartTaskName,
            $"Starts {context.ProductName} minimized when you sign in.",
            context.ProductName,
            context.ExecutablePath,
            Path.GetDirectoryName(context.ExecutablePath) ?? string.Empty,
            "/MINIMIZED",
            choices.AutoStart == OwnedTaskDesiredState.Enabled,
            context.RunWithHighestPrivileges ? OwnedTaskRunLevel.Highest : OwnedTaskRunLevel.Limited,
            context.UserSid,
            OwnedTaskTriggerKind.Logon,
            null,
            null,
            false);
        return (autoStart, autoStart with
        {
            Kind = OwnedTaskKind.DailyUpdates,
            TaskName = identity.CheckTaskName,
            Description = $"Runs {context.ProductName}'s scheduled app update check.",
            Arguments = AutomaticUpdateTaskArguments.Create(Guid.NewGuid(), choices.UpdateInstalledApps, choices.UpdatePortableApps),
            Enabled = choices.DailyUpdates == OwnedTaskDesiredState.Enabled,
            TriggerKind = OwnedTaskTriggerKind.Daily,
            DaysInterval = choices.IntervalDays,
            StartMinuteOfDay = choices.StartMinuteOfDay,
            RunOnlyIfIdle = choices.OnlyWhenIdle,
        });
    }

    /// <summary>The user may replace a task that is absent, or its own and limited.</summary>
    public static bool IsClientReplaceable(OwnedTaskReadback readback)
    {
        ArgumentNullException.ThrowIfNull(readback);
        return readback.State == OwnedTaskReadbackState.Absent
            || (readback.State == OwnedTaskReadbackState.Owned
                && readback.OwnedByCurrentUser
                && readback.Definition?.RunLevel == OwnedTaskRunLevel.Limited);
    }

    /// <summary>
    /// An administrator reads what the user cannot, creates tasks (the owned-task folder is an
    /// administrator's), and changes or removes tasks the user may not replace.
    /// </summary>
    public static bool RequiresAdministrator(OwnedTaskConfigurationChoices choices, OwnedTaskConfigurationReadback current)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(current);
        return RequiresAdministrator(choices.AutoStart, current.AutoStart)
            || RequiresAdministrator(choices.DailyUpdates, current.DailyUpdates);
    }

    /// <summary>
    /// Turns each Unchanged choice into the task's current state (the daily task's with its scope
    /// and schedule); an unreadable task stays Unchanged.
    /// </summary>
    public static OwnedTaskConfigurationChoices MaterializePreserved(OwnedTaskConfigurationChoices choices, OwnedTaskConfigurationReadback current)
    {
        ArgumentNullException.ThrowIfNull(choices);
        ArgumentNullException.ThrowIfNull(current);
        var result = choices with { AutoStart = Materialize(choices.AutoStart, current.AutoStart) };
        if (choices.DailyUpdates != OwnedTaskDesiredState.Unchanged)
            return result;
        result = result with { DailyUpdates = Materialize(choices.DailyUpdates, current.DailyUpdates) };
        if (current.DailyUpdates.Definition is not { } daily)
            return result;
        AutomaticUpdateTaskArguments.TryRead(daily.Arguments, out _, out var installed, out var portable);
        return result with
        {
            UpdateInstalledApps = installed,
            UpdatePortableApps = portable,
            IntervalDays = daily.DaysInterval is { } interval and > 0 ? interval : choices.IntervalDays,
            StartMinuteOfDay = daily.StartMinuteOfDay ?? choices.StartMinuteOfDay,
            OnlyWhenIdle = daily.RunOnlyIfIdle,
        };
    }

    private static bool RequiresAdministrator(OwnedTaskDesiredState choice, OwnedTaskReadback current) => choice switch
    {
        OwnedTaskDesiredState.Unchanged => current.State == OwnedTaskReadbackState.Unavailable,
        OwnedTaskDesiredState.Absent => !IsClientReplaceable(current),
        _ => current.State == OwnedTaskReadbackState.Absent || !IsClientReplaceable(current),
    };

    private static OwnedTaskDesiredState Materialize(OwnedTaskDesiredState choice, OwnedTaskReadback current) =>
        choice != OwnedTaskDesiredState.Unchanged
            ? choice
            : current.State switch
            {
                OwnedTaskReadbackState.Absent => OwnedTaskDesiredState.Absent,
                OwnedTaskReadbackState.Owned => current.Definition!.Enabled ? OwnedTaskDesiredState.Enabled : OwnedTaskDesiredState.Disabled,
                _ => OwnedTaskDesiredState.Unchanged,
            };
}
