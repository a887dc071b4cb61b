/*
 * Checks ScheduledClientLifetime's decision to exit after a run: only a scheduled start leaves on
 * its own, and a user opening the client, a run needing attention, check-only results or a busy
 * client each keep it open.
 */
using QI.App.UI.Services;
using Xunit;

namespace QuickInstaller.Tests.Scheduling;

public sealed class ScheduledClientLifetimeTests
{
    [Theory]
    [InlineData(true, false, false, false, false, true)]
    [InlineData(false, false, false, false, false, false)]
    [InlineData(true, true, false, false, false, false)]
    [InlineData(true, false, true, false, false, false)]
    [InlineData(true, false, false, true, false, false)]
    [InlineData(true, false, false, false, true, false)]
    public void A_scheduled_start_exits_after_its_run_only_when_nothing_keeps_it(
        bool scheduledStart, bool userOpened, bool attention, bool checkOnly, bool busy, bool exits)
    {
        var lifetime = new ScheduledClientLifetime(scheduledStart, true);
        // Each row passes either a check-only or an InstalledApps selection; only the check-only
        // one keeps the client open.
        lifetime.KeepOpenForCheckOnlyResults(new ScheduledUpdateSelection(
            checkOnly ? ScheduledUpdateSelection.None : ScheduledUpdateScopes.InstalledApps));
        if (userOpened)
            lifetime.UserOpenedClient();
        if (attention)
            lifetime.KeepOpenForAttention();

        // busy is given at the moment of the decision rather than registered beforehand.
        Assert.Equal(exits, lifetime.ShouldExitAfterCompletion(busy));
    }
}
