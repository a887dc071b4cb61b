/*
 * Checks ScheduledClientSession, which takes scheduled run requests one at a time and runs each
 * through an AutomaticUpdateRun from the fixture. It waits on a real ForegroundActivityService
 * until the user's operation ends, answers other requests while a run is in progress, and after
 * RequestStop starts no run again.
 */
using Microsoft.Extensions.Logging.Abstractions;
using QI.App.UI.Services;
using QI.App.UI.ViewModels;
using Xunit;

namespace QuickInstaller.Tests.Scheduling;

public sealed class ScheduledClientSessionTests
{
    private static readonly ScheduledUpdateSelection Installed = new(ScheduledUpdateScopes.InstalledApps);

    /// <summary>
    /// The session gets the fixture's factory, so each run it starts is a fresh AutomaticUpdateRun
    /// over the same fakes.
    /// </summary>
    private static ScheduledClientSession CreateSession(RunFixture fixture, IForegroundActivityGate gate)
        => new(fixture.CreateRun, gate, NullLogger<ScheduledClientSession>.Instance);

    [Fact]
    public async Task A_run_waits_for_the_user_and_refuses_other_requests_meanwhile()
    {
        using var fixture = new RunFixture { Installed = new(new AutomaticUpdateCandidate("editor", "Editor", "1", "2")) };
        var activity = new ForegroundActivityService();
        var session = CreateSession(fixture, activity);
        var accepted = new List<Guid>();
        session.RunAccepted += (requestId, _) => accepted.Add(requestId);
        // An open user operation makes the gate busy, so the first run cannot install anything
        // yet.
        var userOperation = activity.BeginOperation();
        var first = Guid.NewGuid();

        // Not awaited: the run stays pending until the user operation is disposed.
        var run = session.RunAsync(first, Installed);
        // A different id while a run is pending is Blocked; the same id again answers
        // RequestedExitReady and does not start a second run.
        var other = await session.RunAsync(Guid.NewGuid(), Installed);
        var again = await session.RunAsync(first, Installed);

        Assert.True(session.IsRunning);
        Assert.Equal((int)ScheduledRunExit.Blocked, other);
        Assert.Equal((int)ScheduledRunExit.RequestedExitReady, again);
        Assert.Empty(fixture.Host.Ran);
        // Ending the user operation lets the pending run install and finish Completed; RunAccepted
        // was raised only for the first id.
        userOperation.Dispose();
        Assert.Equal((int)ScheduledRunExit.Completed, await run);
        Assert.Equal(["editor.exe"], fixture.Host.Ran);
        Assert.Equal([first], accepted);
        Assert.False(session.IsRunning);
    }

    [Fact]
    public async Task A_stopped_run_ends_cancelled_with_its_record_and_no_run_starts_after()
    {
        // The installed list's search waits until cancelled, so the run is still searching when
        // stop is requested.
        using var fixture = new RunFixture { Installed = new() { HoldUntilCancelled = true } };
        var session = CreateSession(fixture, new ForegroundActivityService());

        var run = session.RunAsync(Guid.NewGuid(), Installed);
        session.RequestStop();

        // Stopping cancels the run, which still writes a Cancelled record but shows nothing; a
        // later request is answered Cancelled without another search.
        Assert.Equal((int)ScheduledRunExit.Cancelled, await run);
        Assert.Equal("Cancelled", fixture.ReadRecord().GetProperty("Exit").GetString());
        Assert.Empty(fixture.Sink.Shown);
        Assert.Equal((int)ScheduledRunExit.Cancelled, await session.RunAsync(Guid.NewGuid(), Installed));
        Assert.Equal(1, fixture.Installed.Searches);
    }
}
