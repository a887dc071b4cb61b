/*
 * Drives AutomaticUpdateRun over the fakes of RunFixture, with a selection of installed apps,
 * portable apps, both, or a check only. Each test reads back what the run leaves behind: the
 * installers the fake host ran, the searches and recorded updates of each app list, the JSON
 * record on disk, what the result sink was shown, and whether the presenter asked to keep the
 * client open.
 */
using QI.App.UI.Services;
using QI.App.UI.ViewModels;
using Xunit;

namespace QuickInstaller.Tests.Scheduling;

public sealed class AutomaticUpdateRunTests
{
    /// <summary>
    /// Shared request id, which must come back in the written record.
    /// </summary>
    private static readonly Guid RequestId = Guid.NewGuid();
    /// <summary>
    /// The fake lists install each candidate as its AppId plus .exe, so the host's log names them
    /// editor.exe, player.exe and tool.exe.
    /// </summary>
    private static readonly AutomaticUpdateCandidate Editor = new("editor", "Editor", "1.0", "2.0");
    private static readonly AutomaticUpdateCandidate Player = new("player", "Player", "3.1", "3.2");
    private static readonly AutomaticUpdateCandidate Tool = new("tool", "Tool", null, "5.0");

    [Fact]
    public async Task Updates_of_the_selected_lists_are_installed_elevated_and_recorded()
    {
        using var fixture = new RunFixture { Installed = new(Editor, Player), Portable = new(Tool) };

        // Only InstalledApps is selected, so the portable list is never searched.
        var exit = await fixture.CreateRun().RunAsync(RequestId, new(ScheduledUpdateScopes.InstalledApps), CancellationToken.None);

        Assert.Equal(ScheduledRunExit.Completed, exit);
        Assert.Equal(["editor.exe", "player.exe"], fixture.Host.Ran);
        Assert.Equal(0, fixture.Portable.Searches);
        var record = fixture.ReadRecord();
        Assert.Equal(RequestId, record.GetProperty("RequestId").GetGuid());
        // FinishedAt comes from FixedTime, so it can be compared exactly.
        Assert.Equal(FixedTime.Now, record.GetProperty("FinishedAt").GetDateTimeOffset());
        Assert.Equal("Completed", record.GetProperty("Exit").GetString());
        Assert.Equal(["Updated", "Updated"], record.GetProperty("Items").EnumerateArray().Select(item => item.GetProperty("Outcome").GetString()));
        // A completed run is shown once with notify set, and nothing keeps the client open.
        var (shown, notify) = Assert.Single(fixture.Sink.Shown);
        Assert.Equal(2, shown.Items.Count);
        Assert.True(notify);
        Assert.False(fixture.KeptOpen);
    }

    [Fact]
    public async Task A_failing_install_needs_attention_and_the_others_still_install()
    {
        using var fixture = new RunFixture { Installed = new(Editor), Portable = new(Player, Tool) };
        // A nonzero exit for one installer marks only that item Failed; the run still installs the
        // rest and ends NeedsAttention.
        fixture.Host.ExitCodes["player.exe"] = 1603;

        var exit = await fixture.CreateRun().RunAsync(
            RequestId, new(ScheduledUpdateScopes.InstalledApps | ScheduledUpdateScopes.PortableApps), CancellationToken.None);

        Assert.Equal(ScheduledRunExit.NeedsAttention, exit);
        Assert.Equal(["editor.exe", "player.exe", "tool.exe"], fixture.Host.Ran);
        Assert.Equal(["Updated", "Failed", "Updated"], fixture.ReadRecord().GetProperty("Items").EnumerateArray().Select(item => item.GetProperty("Outcome").GetString()));
        // A run that needs attention asks the presenter to keep the client open.
        Assert.True(fixture.KeptOpen);
    }

    [Fact]
    public async Task A_restart_exit_counts_as_installed_and_each_list_records_its_installs()
    {
        using var fixture = new RunFixture { Installed = new(Editor, Player), Portable = new(Tool) };
        // Editor's installer returns 3010, which is recorded as UpdatedRestartPending; Player's
        // 1603 is recorded as Failed.
        fixture.Host.ExitCodes["editor.exe"] = 3010;
        fixture.Host.ExitCodes["player.exe"] = 1603;

        await fixture.CreateRun().RunAsync(
            RequestId, new(ScheduledUpdateScopes.InstalledApps | ScheduledUpdateScopes.PortableApps), CancellationToken.None);

        Assert.Equal(["UpdatedRestartPending", "Failed", "Updated"], fixture.ReadRecord().GetProperty("Items").EnumerateArray().Select(item => item.GetProperty("Outcome").GetString()));
        // Each list records only its own installs that counted: Editor with its pending restart
        // but not the failed Player, and Tool on the portable list.
        Assert.Equal([Editor], fixture.Installed.Recorded);
        Assert.Equal([Tool], fixture.Portable.Recorded);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_check_only_run_looks_at_both_lists_and_installs_nothing(bool updatesFound)
    {
        // One case has an update on each list, the other has both lists empty.
        using var fixture = updatesFound
            ? new RunFixture { Installed = new(Editor), Portable = new(Tool) }
            : new RunFixture();

        // A check-only selection searches each list once and installs nothing; every update is
        // shown as Found and the record's scope is check.
        var exit = await fixture.CreateRun().RunAsync(RequestId, new(ScheduledUpdateSelection.None), CancellationToken.None);

        Assert.Equal(ScheduledRunExit.Completed, exit);
        Assert.Empty(fixture.Host.Ran);
        Assert.Equal((1, 1), (fixture.Installed.Searches, fixture.Portable.Searches));
        Assert.Equal(updatesFound ? ["Found", "Found"] : [], Assert.Single(fixture.Sink.Shown).Run.Items.Select(item => item.Outcome.ToString()));
        Assert.Equal("check", fixture.ReadRecord().GetProperty("Scope").GetString());
    }

    [Fact]
    public async Task A_list_that_cannot_be_refreshed_fails_the_run()
    {
        // The installed list throws from its search, so the run ends Failed, records that exit and
        // keeps the client open.
        using var fixture = new RunFixture { Installed = new() { Failure = new HttpRequestException("offline") } };

        var exit = await fixture.CreateRun().RunAsync(RequestId, new(ScheduledUpdateScopes.InstalledApps), CancellationToken.None);

        Assert.Equal(ScheduledRunExit.Failed, exit);
        Assert.Equal("Failed", fixture.ReadRecord().GetProperty("Exit").GetString());
        Assert.True(fixture.KeptOpen);
    }
}
