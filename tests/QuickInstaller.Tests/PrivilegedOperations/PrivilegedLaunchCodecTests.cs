/*
 * Checks the text codecs used by privileged launch. The host handoff descriptor is packed into one
 * command-line token. Owner messages travel over single-instance IPC behind a fixed prefix. The
 * rendezvous argument carries a pipe name. Round-trip tests confirm every field survives, and each
 * malformed row breaks one rule so that a parser accepting it is caught.
 */
using System.Buffers.Text;
using System.Text;
using QI.App;
using QI.PrivilegedOperations;
using Xunit;

namespace QuickInstaller.Tests.PrivilegedOperations;

public sealed class PrivilegedLaunchCodecTests
{
    /// <summary>
    /// Owner messages are this prefix followed by JSON; a message without the prefix is not an
    /// owner message.
    /// </summary>
    private const string OwnerPrefix = "PRIVILEGED-LAUNCH ";
    private static readonly Guid RequestId = Guid.Parse("0b9f3c1e-5d7a-4e4b-9a51-3f2d8c6e7a10");

    /// <summary>
    /// Shared with the handoff and bootstrap tests, where the process id 4321 shows up in the Adopt
    /// call; expiry defaults to one minute from now.
    /// </summary>
    internal static PrivilegedHostHandoffDescriptor Descriptor(TimeSpan? expiresIn = null) =>
        new(4321, "QuickInstaller.PrivilegedHost.abc", "c2VjcmV0", PrivilegedHostHandoffPurpose.FinalOwnerHandoff, DateTimeOffset.UtcNow + (expiresIn ?? TimeSpan.FromMinutes(1)));

    private static string Encode(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void HandoffDescriptorRoundTripsAsOneCommandLineToken()
    {
        // The descriptor is already expired yet still round-trips, so parsing does not check
        // expiry.
        var descriptor = Descriptor(TimeSpan.FromMinutes(-5));
        var value = PrivilegedHostHandoffDescriptorCodec.Serialize(descriptor);

        // The token must contain no whitespace or quotes, so it stays a single command-line
        // argument.
        Assert.DoesNotContain(value, character => char.IsWhiteSpace(character) || character == '"');
        Assert.True(PrivilegedHostHandoffDescriptorCodec.TryDeserialize(value, out var parsed));
        Assert.Equal(descriptor, parsed);
    }

    /// <summary>
    /// Rejected inputs: null, empty, characters outside base64url, a base64url token passed in
    /// unencoded, a zero process id, a pipe name with a space, an empty secret, purpose 7, and a
    /// missing pipe name.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not base64url!")]
    [InlineData("bm90IGpzb24")]
    [InlineData("{'HostProcessId':0,'PipeName':'p','Secret':'s','Purpose':1,'ExpiresAtUtc':'2030-01-01T00:00:00Z'}")]
    [InlineData("{'HostProcessId':5,'PipeName':'a b','Secret':'s','Purpose':1,'ExpiresAtUtc':'2030-01-01T00:00:00Z'}")]
    [InlineData("{'HostProcessId':5,'PipeName':'p','Secret':'','Purpose':1,'ExpiresAtUtc':'2030-01-01T00:00:00Z'}")]
    [InlineData("{'HostProcessId':5,'PipeName':'p','Secret':'s','Purpose':7,'ExpiresAtUtc':'2030-01-01T00:00:00Z'}")]
    [InlineData("{'HostProcessId':5,'Secret':'s','Purpose':1,'ExpiresAtUtc':'2030-01-01T00:00:00Z'}")]
    public void HandoffDescriptorCodecRefusesMalformedValues(string? value)
    {
        // JSON rows are written with single quotes for readability. They are converted to real
        // JSON and base64url-encoded so that they reach the field checks instead of failing on the
        // encoding. All other rows are passed in raw.
        var encoded = value is not null && value.StartsWith('{') ? Encode(value.Replace('\'', '"')) : value;

        Assert.False(PrivilegedHostHandoffDescriptorCodec.TryDeserialize(encoded, out var descriptor));
        Assert.Null(descriptor);
    }

    [Fact]
    public void OwnerMessagesRoundTrip()
    {
        // The schedule comes from a parsed scheduled-run message, and the proposal must round-trip
        // it as part of the request.
        Assert.True(QI.App.UI.Services.ScheduledClientInvocation.TryParseMessage($"/SCHEDULED --scheduled-request-id={RequestId} --scheduled-scope=installed", out var schedule));
        var proposal = PrivilegedLaunchOwnerMessageCodec.CreateProposal(
            new(RequestId, PrivilegedLaunchIntent.Update, schedule),
            PrivilegedLaunchProposalMode.ReserveWithTransfer);
        var descriptor = Descriptor();

        Assert.True(PrivilegedLaunchOwnerMessageCodec.TryParse(proposal, out var reserve));
        Assert.Equal(PrivilegedLaunchOwnerMessageKind.ReserveWithTransfer, reserve!.Kind);
        Assert.Equal(new PrivilegedLaunchOwnerRequest(RequestId, PrivilegedLaunchIntent.Update, schedule), reserve.Request);
        Assert.True(PrivilegedLaunchOwnerMessageCodec.TryParse(PrivilegedLaunchOwnerMessageCodec.CreateCommit(RequestId, 77, descriptor), out var commit));
        // Commit keeps the owner process id and the full descriptor; Abort keeps the id with no
        // descriptor. Neither carries a request.
        Assert.Equal(new PrivilegedLaunchOwnerMessage(PrivilegedLaunchOwnerMessageKind.Commit, RequestId, null, 77, descriptor), commit);
        Assert.True(PrivilegedLaunchOwnerMessageCodec.TryParse(PrivilegedLaunchOwnerMessageCodec.CreateAbort(RequestId, 77), out var abort));
        Assert.Equal(new PrivilegedLaunchOwnerMessage(PrivilegedLaunchOwnerMessageKind.Abort, RequestId, null, 77, null), abort);
    }

    /// <summary>
    /// Rejected messages: no prefix, broken JSON, an empty request id, Kind 9, Intent 1 without a
    /// Schedule, Intent 0 with a Schedule, Kind 2 lacking an owner id and handoff, Kind 2 with an
    /// invalid handoff token, and Kind 3 with an owner id and handoff.
    /// </summary>
    [Theory]
    [InlineData("ACTIVATE")]
    [InlineData(OwnerPrefix + "{not json")]
    [InlineData(OwnerPrefix + "{'Kind':0,'RequestId':'00000000-0000-0000-0000-000000000000','Intent':0}")]
    [InlineData(OwnerPrefix + "{'Kind':9,'RequestId':'$id','Intent':0}")]
    [InlineData(OwnerPrefix + "{'Kind':0,'RequestId':'$id','Intent':1}")]
    [InlineData(OwnerPrefix + "{'Kind':0,'RequestId':'$id','Intent':0,'Schedule':'/SCHEDULED'}")]
    [InlineData(OwnerPrefix + "{'Kind':2,'RequestId':'$id'}")]
    [InlineData(OwnerPrefix + "{'Kind':2,'RequestId':'$id','OwnerProcessId':7,'Handoff':'bad!'}")]
    [InlineData(OwnerPrefix + "{'Kind':3,'RequestId':'$id','OwnerProcessId':7,'Handoff':'x'}")]
    public void OwnerMessageCodecRefusesOtherAndMalformedMessages(string message)
    {
        // Quotes and the $id placeholder are replaced here, so each row fails only on its intended
        // field and never on a missing request id.
        message = message.Replace('\'', '"').Replace("$id", RequestId.ToString());
        Assert.False(PrivilegedLaunchOwnerMessageCodec.TryParse(message, out var parsed));
        Assert.Null(parsed);
    }

    /// <summary>
    /// Only a single --privileged-owner-rendezvous=name with a name free of spaces parses. A
    /// missing value, a space, or a repeated argument yields false and a null name.
    /// </summary>
    [Theory]
    [InlineData(new[] { "/MINIMIZED", "--privileged-owner-rendezvous=QuickInstaller.PrivilegedLaunch.1f" }, "QuickInstaller.PrivilegedLaunch.1f")]
    [InlineData(new[] { "/MINIMIZED" }, null)]
    [InlineData(new[] { "--privileged-owner-rendezvous" }, null)]
    [InlineData(new[] { "--privileged-owner-rendezvous=a b" }, null)]
    [InlineData(new[] { "--privileged-owner-rendezvous=a", "--privileged-owner-rendezvous=b" }, null)]
    public void RendezvousArgumentParsesOnlyOnceAndWellFormed(string[] arguments, string? expected)
    {
        Assert.Equal(expected is not null, PrivilegedLaunchOwnerRendezvousCodec.TryParse(arguments, out var pipeName));
        Assert.Equal(expected, pipeName);
    }
}
