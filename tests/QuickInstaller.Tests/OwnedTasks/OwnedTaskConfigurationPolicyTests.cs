/*
 * Exercises OwnedTaskConfigurationPolicy, which turns the client's choices for the logon
 * auto-start task and the daily update task into task definitions. It also decides whether the
 * current tasks may be replaced without an administrator and fills Unchanged choices from what was
 * read back. The shared helpers build a fixed context and fixed choices. Owned builds a readback
 * from the policy's own desired definition and overrides only Enabled and RunLevel, so each
 * readback matches what the policy writes except in the field under test.
 * OwnedTaskReconciliationTests imports these helpers statically.
 */
using QI.PrivilegedOperations;
using Xunit;
using static QI.PrivilegedOperations.OwnedTaskDesiredState;

namespace QuickInstaller.Tests.OwnedTasks;

public sealed class OwnedTaskConfigurationPolicyTests
{
    internal static readonly OwnedTaskConfigurationContext Context =
        new("QuickInstaller", "QuickInstaller", "S-1-5-21-7", @"C:\Program Files\QuickInstaller\QuickInstaller.exe", false);

    /// <summary>
    /// Only the two desired states vary. The assertions below show that the remaining positions map
    /// to installed scope true, portable false, DaysInterval 2, StartMinuteOfDay 450 and
    /// RunOnlyIfIdle true.
    /// </summary>
    internal static OwnedTaskConfigurationChoices Choices(OwnedTaskDesiredState autoStart, OwnedTaskDesiredState daily) =>
        new(autoStart, daily, true, false, 2, 450, true);

    /// <summary>A task as the policy would write it, read back with the given state and owner.</summary>
    internal static OwnedTaskReadback Owned(OwnedTaskKind kind, bool enabled = true, bool ownedByUser = true, OwnedTaskRunLevel runLevel = OwnedTaskRunLevel.Limited)
    {
        // Both tasks are requested Enabled so that either definition exists; the with expression
        // then sets the readback's actual enabled flag and run level.
        var desired = OwnedTaskConfigurationPolicy.CreateDesiredDefinitions(Context, Choices(Enabled, Enabled));
        var definition = kind == OwnedTaskKind.AutoStart ? desired.AutoStart : desired.DailyUpdates;
        return OwnedTaskReadback.Owned(definition with { Enabled = enabled, RunLevel = runLevel }, ownedByUser);
    }

    private static readonly OwnedTaskReadback AbsentAutoStart = OwnedTaskReadback.Absent(OwnedTaskKind.AutoStart);
    private static readonly OwnedTaskReadback AbsentDaily = OwnedTaskReadback.Absent(OwnedTaskKind.DailyUpdates);

    [Fact]
    public void Desired_tasks_start_the_client_minimized_at_logon_and_a_scheduled_run_daily()
    {
        // Daily is requested Disabled, yet its definition is still produced, with Enabled false,
        // rather than omitted.
        var (autoStart, daily) = OwnedTaskConfigurationPolicy.CreateDesiredDefinitions(Context, Choices(Enabled, Disabled));

        Assert.Equal((@"\QuickInstaller User", "/MINIMIZED", OwnedTaskTriggerKind.Logon, true), (autoStart.FolderPath, autoStart.Arguments, autoStart.TriggerKind, autoStart.Enabled));
        Assert.Equal((OwnedTaskTriggerKind.Daily, (short?)2, (int?)450, true, false), (daily.TriggerKind, daily.DaysInterval, daily.StartMinuteOfDay, daily.RunOnlyIfIdle, daily.Enabled));
        // The daily task's scope is stored in its command-line arguments, not in a field, so it is
        // read back through AutomaticUpdateTaskArguments.
        Assert.True(AutomaticUpdateTaskArguments.TryRead(daily.Arguments, out _, out var installed, out var portable));
        Assert.Equal((true, false), (installed, portable));
        Assert.Equal(("S-1-5-21-7", OwnedTaskRunLevel.Limited), (daily.UserId, daily.RunLevel));
    }

    [Fact]
    public void Only_absent_tasks_and_the_users_own_limited_tasks_are_client_replaceable()
    {
        // Each false case changes one condition: another owner, a Highest run level, or an
        // unreadable task.
        Assert.True(OwnedTaskConfigurationPolicy.IsClientReplaceable(AbsentAutoStart));
        Assert.True(OwnedTaskConfigurationPolicy.IsClientReplaceable(Owned(OwnedTaskKind.AutoStart)));
        Assert.False(OwnedTaskConfigurationPolicy.IsClientReplaceable(Owned(OwnedTaskKind.AutoStart, ownedByUser: false)));
        Assert.False(OwnedTaskConfigurationPolicy.IsClientReplaceable(Owned(OwnedTaskKind.AutoStart, runLevel: OwnedTaskRunLevel.Highest)));
        Assert.False(OwnedTaskConfigurationPolicy.IsClientReplaceable(OwnedTaskReadback.Unavailable(OwnedTaskKind.DailyUpdates, "denied")));
    }

    [Fact]
    public void An_administrator_is_needed_to_create_to_read_the_unreadable_and_to_touch_foreign_tasks()
    {
        bool Requires(OwnedTaskDesiredState autoStart, OwnedTaskReadback currentAutoStart, OwnedTaskDesiredState daily, OwnedTaskReadback currentDaily) =>
            OwnedTaskConfigurationPolicy.RequiresAdministrator(Choices(autoStart, daily), new(currentAutoStart, currentDaily));

        // Leaving absent tasks Unchanged needs nothing, while creating an absent task needs an
        // administrator; changing the user's own limited tasks does not.
        Assert.False(Requires(Unchanged, AbsentAutoStart, Unchanged, AbsentDaily));
        Assert.True(Requires(Enabled, AbsentAutoStart, Unchanged, AbsentDaily));
        Assert.False(Requires(Disabled, Owned(OwnedTaskKind.AutoStart), Enabled, Owned(OwnedTaskKind.DailyUpdates)));
        // Removing another user's task needs elevation, and so does a task that could not be read
        // or runs at Highest, even when left Unchanged or only disabled. Removing the user's own
        // task does not.
        Assert.True(Requires(Unchanged, AbsentAutoStart, Absent, Owned(OwnedTaskKind.DailyUpdates, ownedByUser: false)));
        Assert.False(Requires(Absent, AbsentAutoStart, Absent, Owned(OwnedTaskKind.DailyUpdates)));
        Assert.True(Requires(Unchanged, OwnedTaskReadback.Unavailable(OwnedTaskKind.AutoStart, "denied"), Unchanged, AbsentDaily));
        Assert.True(Requires(Disabled, Owned(OwnedTaskKind.AutoStart, runLevel: OwnedTaskRunLevel.Highest), Unchanged, AbsentDaily));
    }

    [Fact]
    public void Unchanged_choices_take_the_current_state_and_the_daily_tasks_scope_and_schedule()
    {
        // The readback differs from the fixed Choices in scope (installed false, portable true),
        // interval 3, start minute 90 and idle flag, so every preserved value can be told apart
        // from the defaults.
        var daily = OwnedTaskReadback.Owned(
            Owned(OwnedTaskKind.DailyUpdates).Definition! with
            {
                Arguments = AutomaticUpdateTaskArguments.Create(Guid.NewGuid(), false, true),
                DaysInterval = 3,
                StartMinuteOfDay = 90,
                RunOnlyIfIdle = false,
            },
            true);

        var materialized = OwnedTaskConfigurationPolicy.MaterializePreserved(
            Choices(Unchanged, Unchanged),
            new(Owned(OwnedTaskKind.AutoStart, enabled: false), daily));

        // Unchanged auto-start becomes Disabled because its readback is disabled, and Unchanged
        // daily becomes Enabled; scope and schedule come from the daily task and replace the fixed
        // values.
        Assert.Equal(new OwnedTaskConfigurationChoices(Disabled, Enabled, false, true, 3, 90, false), materialized);
    }

    [Fact]
    public void Materializing_makes_absent_tasks_absent_keeps_unreadable_ones_unchanged_and_explicit_choices_as_they_are()
    {
        var unreadable = OwnedTaskConfigurationPolicy.MaterializePreserved(
            Choices(Unchanged, Unchanged),
            new(AbsentAutoStart, OwnedTaskReadback.Unavailable(OwnedTaskKind.DailyUpdates, "denied")));
        var explicitChoices = OwnedTaskConfigurationPolicy.MaterializePreserved(
            Choices(Enabled, Absent),
            new(Owned(OwnedTaskKind.AutoStart, enabled: false), Owned(OwnedTaskKind.DailyUpdates)));

        // An absent auto-start becomes Absent. An unreadable daily task stays Unchanged and keeps
        // the choice's own schedule. Explicit Enabled and Absent pass through even though the
        // readback disagrees.
        Assert.Equal(Choices(Absent, Unchanged), unreadable);
        Assert.Equal(Choices(Enabled, Absent), explicitChoices);
    }
}
