/*
 * Brings the two owned tasks to the chosen state. It reads the store, lets a limited user stop
 * early when policy says an administrator is needed, applies each task's choice, and reads the
 * store again to judge the outcome. Each choice is compared with what was actually read, so a task
 * that already matches is left untouched. The comparison ignores the daily task's request id.
 */
namespace QI.PrivilegedOperations;

/// <summary>Whose rights the engine writes with.</summary>
public enum OwnedTaskWriteAuthority
{
    /// <summary>
    /// Access denied while applying is returned as RequiresAdministrator instead of thrown.
    /// </summary>
    LimitedUser,
    /// <summary>
    /// Writes are attempted without the precheck, and access errors propagate to the caller.
    /// </summary>
    Administrator,
}

/// <summary>Applies owned-task choices to a store and reads them back; used by the client and the host.</summary>
public sealed class OwnedTaskConfigurationEngine(IOwnedTaskConfigurationStore store)
{
    /// <summary>
    /// With the user's rights, a need for an administrator (or a denied write) ends the call;
    /// otherwise each task that differs is written or removed. Healthy when the readback matches.
    /// </summary>
    public OwnedTaskConfigurationResult Configure(
        OwnedTaskConfigurationContext context,
        OwnedTaskConfigurationChoices choices,
        OwnedTaskWriteAuthority authority)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(choices);
        // Invalid choices throw here rather than producing a result.
        if (!choices.HasValidShape())
            throw new ArgumentException("The owned-task configuration choices are invalid.", nameof(choices));
        var desired = OwnedTaskConfigurationPolicy.CreateDesiredDefinitions(context, choices);
        var current = store.Read();
        var limited = authority == OwnedTaskWriteAuthority.LimitedUser;
        // The precheck runs only for a limited user, on the state read before any change.
        if (limited && OwnedTaskConfigurationPolicy.RequiresAdministrator(choices, current))
            return new OwnedTaskConfigurationResult(OwnedTaskConfigurationOutcome.RequiresAdministrator, current);
        try
        {
            // AutoStart is applied before DailyUpdates; if the daily step then fails, the
            // auto-start change has already been made.
            Apply(choices.AutoStart, desired.AutoStart, current.AutoStart);
            Apply(choices.DailyUpdates, desired.DailyUpdates, current.DailyUpdates);
        }
        catch (UnauthorizedAccessException) when (limited)
        {
            // The store is read again after a partial apply, so the caller sees what changed
            // before the denial.
            return new OwnedTaskConfigurationResult(OwnedTaskConfigurationOutcome.RequiresAdministrator, store.Read());
        }
        // Health is judged on a fresh read, not on the writes having returned.
        var readback = store.Read();
        return new OwnedTaskConfigurationResult(
            IsSatisfied(choices.AutoStart, desired.AutoStart, readback.AutoStart)
                && IsSatisfied(choices.DailyUpdates, desired.DailyUpdates, readback.DailyUpdates)
                ? OwnedTaskConfigurationOutcome.Healthy
                : OwnedTaskConfigurationOutcome.Unhealthy,
            readback);
    }

    private void Apply(OwnedTaskDesiredState choice, OwnedTaskDefinition desired, OwnedTaskReadback current)
    {
        // Absent deletes only when something is there; an Unchanged choice is never written or
        // deleted.
        if (choice == OwnedTaskDesiredState.Absent && current.State != OwnedTaskReadbackState.Absent)
            store.Delete(desired.Kind);
        else if (choice is OwnedTaskDesiredState.Enabled or OwnedTaskDesiredState.Disabled && !IsSatisfied(choice, desired, current))
            store.Write(desired);
    }

    /// <summary>
    /// Unchanged passes unless the task could not be read; Absent needs an Absent readback.
    /// </summary>
    private static bool IsSatisfied(OwnedTaskDesiredState choice, OwnedTaskDefinition desired, OwnedTaskReadback actual) => choice switch
    {
        OwnedTaskDesiredState.Unchanged => actual.State != OwnedTaskReadbackState.Unavailable,
        OwnedTaskDesiredState.Absent => actual.State == OwnedTaskReadbackState.Absent,
        _ => actual.Definition is { } read && actual.Reason is null && Matches(desired, read),
    };

    // The daily task's request id may differ, its scope may not.
    private static bool Matches(OwnedTaskDefinition desired, OwnedTaskDefinition read) =>
        string.Equals(desired.TaskName, read.TaskName, StringComparison.OrdinalIgnoreCase)
        && string.Equals(desired.ExecutablePath, read.ExecutablePath, StringComparison.OrdinalIgnoreCase)
        && ArgumentsMatch(desired, read)
        && desired.Enabled == read.Enabled
        && desired.RunLevel == read.RunLevel
        && string.Equals(desired.UserId, read.UserId, StringComparison.OrdinalIgnoreCase)
        && desired.TriggerKind == read.TriggerKind
        && desired.DaysInterval == read.DaysInterval
        && desired.StartMinuteOfDay == read.StartMinuteOfDay
        && desired.RunOnlyIfIdle == read.RunOnlyIfIdle;

    /// <summary>
    /// Non-daily tasks compare arguments exactly. For the daily task only the scope counts: the
    /// read arguments must parse, and their flags must equal those parsed from the desired ones.
    /// Desired installed against a read installed,portable fails, while two different request ids
    /// with the same scope match.
    /// </summary>
    private static bool ArgumentsMatch(OwnedTaskDefinition desired, OwnedTaskDefinition read)
    {
        if (desired.Kind != OwnedTaskKind.DailyUpdates)
            return string.Equals(desired.Arguments, read.Arguments, StringComparison.Ordinal);
        AutomaticUpdateTaskArguments.TryRead(desired.Arguments, out _, out var installed, out var portable);
        return AutomaticUpdateTaskArguments.TryRead(read.Arguments, out _, out var readInstalled, out var readPortable)
            && installed == readInstalled
            && portable == readPortable;
    }
}
