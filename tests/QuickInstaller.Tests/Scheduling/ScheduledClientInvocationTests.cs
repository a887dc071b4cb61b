/*
 * Checks ScheduledClientInvocation, which reads a scheduled start from command-line arguments and
 * carries it to a running client as a pipe message. IsRequested is true for any list containing
 * the /SCHEDULED marker, even a malformed one. TryParseArguments and TryParseMessage need a valid
 * request id and scope. An invocation turned into a message must parse back equal.
 */
using QI.App.UI.Services;
using Xunit;

namespace QuickInstaller.Tests.Scheduling;

public sealed class ScheduledClientInvocationTests
{
    /// <summary>
    /// Argument form and parsed form of the same request id, so a parse can be compared with the
    /// expected Guid.
    /// </summary>
    private const string Id = "--scheduled-request-id=6f1c2a4e-7d1b-4c2a-9e55-0d6a1b2c3d4e";
    private static readonly Guid RequestId = Guid.Parse("6f1c2a4e-7d1b-4c2a-9e55-0d6a1b2c3d4e");

    [Theory]
    [InlineData("check", ScheduledUpdateScopes.None)]
    [InlineData("installed", ScheduledUpdateScopes.InstalledApps)]
    [InlineData("portable", ScheduledUpdateScopes.PortableApps)]
    [InlineData("installed,portable", ScheduledUpdateScopes.InstalledApps | ScheduledUpdateScopes.PortableApps)]
    public void Task_arguments_parse_and_travel_over_the_pipe_unchanged(string scope, ScheduledUpdateScopes expected)
    {
        // The trailing unrelated argument shows that an extra option does not stop the parse.
        string[] arguments = ["/SCHEDULED", Id, "--scheduled-scope=" + scope, "--adopt-privileged-host=x"];

        Assert.True(ScheduledClientInvocation.IsRequested(arguments));
        Assert.True(ScheduledClientInvocation.TryParseArguments(arguments, out var invocation));
        Assert.Equal(RequestId, invocation!.RequestId);
        Assert.Equal(expected, invocation.Selection.GetAutomaticUpdateScopes());
        // Only the check scope is check-only, and it gives no update scopes.
        Assert.Equal(scope == "check", invocation.Selection.IsCheckOnly);

        // ToMessage and TryParseMessage must round-trip to an equal invocation.
        Assert.True(ScheduledClientInvocation.TryParseMessage(invocation.ToMessage(), out var received));
        Assert.Equal(invocation, received);
    }

    /// <summary>
    /// Each row has the marker but breaks one rule: no id, no scope, an id that is not a Guid or is
    /// Guid.Empty, an empty or unknown scope, a repeated scope, check combined with another scope,
    /// the scope option given twice, or the marker given twice.
    /// </summary>
    [Theory]
    [InlineData("/SCHEDULED --scheduled-scope=check")]
    [InlineData("/SCHEDULED " + Id)]
    [InlineData("/SCHEDULED --scheduled-request-id=not-a-guid --scheduled-scope=check")]
    [InlineData("/SCHEDULED --scheduled-request-id=00000000-0000-0000-0000-000000000000 --scheduled-scope=check")]
    [InlineData("/SCHEDULED " + Id + " --scheduled-scope=")]
    [InlineData("/SCHEDULED " + Id + " --scheduled-scope=everything")]
    [InlineData("/SCHEDULED " + Id + " --scheduled-scope=installed,installed")]
    [InlineData("/SCHEDULED " + Id + " --scheduled-scope=check,portable")]
    [InlineData("/SCHEDULED " + Id + " --scheduled-scope=check --scheduled-scope=installed")]
    [InlineData("/SCHEDULED /SCHEDULED " + Id + " --scheduled-scope=check")]
    public void A_requested_but_malformed_invocation_does_not_parse(string message)
    {
        // Splitting on spaces turns the same text into an argument list, so one row tests both
        // parsers.
        Assert.True(ScheduledClientInvocation.IsRequested(message.Split(' ')));
        Assert.False(ScheduledClientInvocation.TryParseArguments(message.Split(' '), out var invocation));
        Assert.Null(invocation);
        Assert.False(ScheduledClientInvocation.TryParseMessage(message, out _));
    }

    [Theory]
    [InlineData("ACTIVATE")]
    [InlineData("LOGIN_RETRY")]
    [InlineData(Id + " --scheduled-scope=check")]
    [InlineData("")]
    public void Other_messages_are_no_scheduled_invocation(string message)
    {
        // Without the marker nothing counts as a scheduled invocation, not even a valid id and
        // scope or the empty message.
        Assert.False(ScheduledClientInvocation.IsRequested(message.Split(' ')));
        Assert.False(ScheduledClientInvocation.TryParseMessage(message, out _));
    }
}
