/*
 * Checks the command line the daily-update task is created with, and that reading it back recovers
 * the same scopes. Anything not in exactly that shape gives no scope.
 */
using QI.App.UI.Services;
using QI.PrivilegedOperations;
using Xunit;

namespace QuickInstaller.Tests.OwnedTasks;

public sealed class AutomaticUpdateTaskArgumentsTests
{
    /// <summary>
    /// A fixed request id keeps the expected strings exact.
    /// </summary>
    private static readonly Guid RequestId = Guid.Parse("6f1c1d2e-0d5b-4a8e-9a43-3f4a5b6c7d8e");

    [Fact]
    public void The_daily_task_carries_the_scheduled_switch_its_request_id_and_its_scope()
    {
        Assert.Equal(
            "/SCHEDULED --scheduled-request-id=6f1c1d2e-0d5b-4a8e-9a43-3f4a5b6c7d8e --scheduled-scope=installed,portable",
            AutomaticUpdateTaskArguments.Create(RequestId, true, true));
    }

    /// <summary>
    /// With neither scope, the argument names check instead of being empty.
    /// </summary>
    [Theory]
    [InlineData(false, false, "check")]
    [InlineData(true, false, "installed")]
    [InlineData(false, true, "portable")]
    [InlineData(true, true, "installed,portable")]
    public void Each_scope_reads_back_as_written(bool installed, bool portable, string scope)
    {
        var arguments = AutomaticUpdateTaskArguments.Create(RequestId, installed, portable);

        Assert.EndsWith("--scheduled-scope=" + scope, arguments);
        Assert.True(AutomaticUpdateTaskRegistration.TryReadAutomaticUpdateScopes(arguments, out var readInstalled, out var readPortable));
        Assert.Equal((installed, portable), (readInstalled, readPortable));
    }

    /// <summary>
    /// These are rejected: no text, another switch, a missing /SCHEDULED switch, an id that is not
    /// a GUID, an unknown scope, a missing id with a repeated scope, and an extra argument after
    /// the scope.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("/MINIMIZED")]
    [InlineData("--scheduled-request-id=6f1c1d2e-0d5b-4a8e-9a43-3f4a5b6c7d8e --scheduled-scope=installed")]
    [InlineData("/SCHEDULED --scheduled-request-id=not-a-guid --scheduled-scope=installed")]
    [InlineData("/SCHEDULED --scheduled-request-id=6f1c1d2e-0d5b-4a8e-9a43-3f4a5b6c7d8e --scheduled-scope=everything")]
    [InlineData("/SCHEDULED --scheduled-scope=portable --scheduled-scope=installed")]
    [InlineData("/SCHEDULED --scheduled-request-id=6f1c1d2e-0d5b-4a8e-9a43-3f4a5b6c7d8e --scheduled-scope=installed /MINIMIZED")]
    public void Other_arguments_give_no_scope(string? arguments)
    {
        Assert.False(AutomaticUpdateTaskRegistration.TryReadAutomaticUpdateScopes(arguments, out var installed, out var portable));
        // A rejected string also leaves both scopes false.
        Assert.False(installed || portable);
    }
}
