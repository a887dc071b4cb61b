/*
 * Runs the owned-task configuration engine against an in-memory store. It checks the outcome, the
 * writes and deletes the engine makes, and the readback it returns, under administrator and
 * limited-user authority. Context, Choices and Owned come from the policy tests; the first choice
 * is AutoStart and the second is the daily task.
 */
using QI.PrivilegedOperations;
using Xunit;
using static QI.PrivilegedOperations.OwnedTaskDesiredState;
using static QuickInstaller.Tests.OwnedTasks.OwnedTaskConfigurationPolicyTests;

namespace QuickInstaller.Tests.OwnedTasks;

public sealed class OwnedTaskConfigurationEngineTests
{
    /// <summary>
    /// Write throws first when DenyWrites is set; otherwise it records its call and stores the
    /// change. LoseWrites keeps the call but not the change, so the next Read still shows the old
    /// state. Every stored write reads back as owned by the current user.
    /// </summary>
    private sealed class FakeStore : IOwnedTaskConfigurationStore
    {
        public OwnedTaskReadback AutoStart = OwnedTaskReadback.Absent(OwnedTaskKind.AutoStart);
        public OwnedTaskReadback Daily = OwnedTaskReadback.Absent(OwnedTaskKind.DailyUpdates);
        public List<string> Calls = [];
        public bool DenyWrites;
        public bool LoseWrites;

        public OwnedTaskConfigurationReadback Read() => new(AutoStart, Daily);

        public void Write(OwnedTaskDefinition definition)
        {
            if (DenyWrites)
                throw new UnauthorizedAccessException("Access is denied.");
            Calls.Add("write " + definition.Kind);
            if (!LoseWrites)
                Set(definition.Kind, OwnedTaskReadback.Owned(definition, true));
        }

        public void Delete(OwnedTaskKind kind)
        {
            Calls.Add("delete " + kind);
            Set(kind, OwnedTaskReadback.Absent(kind));
        }

        private void Set(OwnedTaskKind kind, OwnedTaskReadback readback)
        {
            if (kind == OwnedTaskKind.AutoStart)
                AutoStart = readback;
            else
                Daily = readback;
        }
    }

    private static OwnedTaskConfigurationResult Configure(FakeStore store, OwnedTaskConfigurationChoices choices, OwnedTaskWriteAuthority authority) =>
        new OwnedTaskConfigurationEngine(store).Configure(Context, choices, authority);

    [Fact]
    public void An_administrator_creates_both_tasks_and_reads_them_back_healthy()
    {
        var store = new FakeStore();

        var result = Configure(store, Choices(Enabled, Disabled), OwnedTaskWriteAuthority.Administrator);

        Assert.Equal(OwnedTaskConfigurationOutcome.Healthy, result.Outcome);
        // AutoStart is written before the daily task, and a Disabled choice still creates the
        // daily task, only switched off.
        Assert.Equal(["write AutoStart", "write DailyUpdates"], store.Calls);
        Assert.False(result.Readback.DailyUpdates.Definition!.Enabled);
    }

    [Fact]
    public void The_user_writes_nothing_when_an_administrator_is_needed()
    {
        var store = new FakeStore();

        var result = Configure(store, Choices(Enabled, Unchanged), OwnedTaskWriteAuthority.LimitedUser);

        Assert.Equal(OwnedTaskConfigurationOutcome.RequiresAdministrator, result.Outcome);
        // The limited user gets RequiresAdministrator before any write is tried.
        Assert.Empty(store.Calls);
    }

    [Fact]
    public void The_user_rewrites_only_the_own_task_that_differs_and_a_new_request_id_is_no_difference()
    {
        var store = new FakeStore { AutoStart = Owned(OwnedTaskKind.AutoStart), Daily = Owned(OwnedTaskKind.DailyUpdates) };
        var otherScope = new FakeStore
        {
            Daily = OwnedTaskReadback.Owned(
                Owned(OwnedTaskKind.DailyUpdates).Definition! with { Arguments = AutomaticUpdateTaskArguments.Create(Guid.NewGuid(), false, true) },
                true),
        };

        var result = Configure(store, Choices(Disabled, Enabled), OwnedTaskWriteAuthority.LimitedUser);
        // The daily task already in store is left alone, even though a fresh write would carry a
        // new request id. otherScope's daily arguments name only the portable scope, and that
        // difference alone causes a write.
        Configure(otherScope, Choices(Unchanged, Enabled), OwnedTaskWriteAuthority.LimitedUser);

        Assert.Equal(OwnedTaskConfigurationOutcome.Healthy, result.Outcome);
        Assert.Equal(["write AutoStart"], store.Calls);
        Assert.Equal(["write DailyUpdates"], otherScope.Calls);
    }

    [Fact]
    public void A_denied_write_needs_an_administrator_and_a_write_that_does_not_read_back_is_unhealthy()
    {
        var denied = new FakeStore { AutoStart = Owned(OwnedTaskKind.AutoStart), DenyWrites = true };
        var lost = new FakeStore { LoseWrites = true };

        // For a limited user a denied write becomes RequiresAdministrator, while for an
        // administrator the same denial is thrown. A write that Read does not show afterwards is
        // Unhealthy.
        Assert.Equal(OwnedTaskConfigurationOutcome.RequiresAdministrator, Configure(denied, Choices(Disabled, Unchanged), OwnedTaskWriteAuthority.LimitedUser).Outcome);
        Assert.Equal(OwnedTaskConfigurationOutcome.Unhealthy, Configure(lost, Choices(Enabled, Unchanged), OwnedTaskWriteAuthority.Administrator).Outcome);
        Assert.Throws<UnauthorizedAccessException>(() => Configure(denied, Choices(Disabled, Unchanged), OwnedTaskWriteAuthority.Administrator));
    }

    [Fact]
    public void Absent_removes_a_present_task_unchanged_leaves_it_and_an_unreadable_task_is_unhealthy()
    {
        var store = new FakeStore { AutoStart = Owned(OwnedTaskKind.AutoStart), Daily = Owned(OwnedTaskKind.DailyUpdates) };
        var unreadable = new FakeStore { Daily = OwnedTaskReadback.Unavailable(OwnedTaskKind.DailyUpdates, "denied") };

        // Absent deletes the present daily task and Unchanged leaves AutoStart as it was; an
        // unreadable daily task makes even an all-Unchanged run Unhealthy.
        var result = Configure(store, Choices(Unchanged, Absent), OwnedTaskWriteAuthority.LimitedUser);

        Assert.Equal(OwnedTaskConfigurationOutcome.Healthy, result.Outcome);
        Assert.Equal(["delete DailyUpdates"], store.Calls);
        Assert.Equal(OwnedTaskReadbackState.Owned, result.Readback.AutoStart.State);
        Assert.Equal(OwnedTaskConfigurationOutcome.Unhealthy, Configure(unreadable, Choices(Unchanged, Unchanged), OwnedTaskWriteAuthority.Administrator).Outcome);
    }
}
