/*
 * Checks how a client process decides whether to take over a privileged launch offered by another
 * process, and how a finished scheduled run gives its administrator host back. Proposals, commits
 * and aborts are built with PrivilegedLaunchOwnerMessageCodec and passed to
 * PrivilegedLaunchOwnerService.Accept, whose boolean answer is the whole outcome. The service is
 * built from an on-demand host client, a foreground activity gate and a callback that receives
 * each accepted request. The first test holds an adopted host, the second has none, and the third
 * drives ScheduledRunAdministratorRelease against recording fakes.
 */
using System.IO.Pipes;
using QI.App;
using QI.App.UI.Services;
using QI.PrivilegedOperations;
using Xunit;

namespace QuickInstaller.Tests.PrivilegedOperations;

public sealed class PrivilegedLaunchOwnerServiceTests
{
    /// <summary>
    /// Every proposal and commit here uses this one request, so a commit can match the pending
    /// proposal only through its RequestId.
    /// </summary>
    private static readonly PrivilegedLaunchOwnerRequest Request = new(Guid.NewGuid(), PrivilegedLaunchIntent.User, null);

    /// <summary>
    /// Gate fake whose idle state a test sets by hand; WaitUntilIdleAsync returns at once and only
    /// counts calls, so Waits shows whether the release path waited.
    /// </summary>
    private sealed class Activity : IForegroundActivityGate
    {
        public bool IsIdle { get; set; } = true;

        public int Waits;

        public Task WaitUntilIdleAsync(CancellationToken cancellationToken)
        {
            Waits++;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Client fake that records every request and answers each one Completed, standing in for a
    /// retained administrator host.
    /// </summary>
    private sealed class RecordingClient : IPrivilegedOperationClient
    {
        public readonly List<PrivilegedOperationRequest> Requests = [];

        public Task<PrivilegedOperationResponse> SendAsync(PrivilegedOperationRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(new PrivilegedOperationResponse(new(PrivilegedExecutionOutcome.Completed)));
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Builds a proposal for the shared request in the given mode.
    /// </summary>
    private static string Proposal(PrivilegedLaunchProposalMode mode) => PrivilegedLaunchOwnerMessageCodec.CreateProposal(Request, mode);

    [Fact]
    public void ClientHoldingAHostTakesOneLaunchAtATimeAndOnlyItsOwnCommit()
    {
        // A client over an anonymous pipe is enough for Adopt; nothing is sent over it, and the
        // factory throws so that no new host can be started.
        using var pipe = new AnonymousPipeServerStream();
        var accepted = new List<PrivilegedLaunchOwnerRequest>();
        var host = new OnDemandPrivilegedOperationClient(_ => throw new InvalidOperationException("No host is started here."));
        host.Adopt(new PrivilegedOperationClient(pipe));
        var owner = new PrivilegedLaunchOwnerService(host, new Activity(), request =>
        {
            accepted.Add(request);
            return true;
        });

        // The first Reserve is taken, and a second one is refused while it is pending. A commit
        // naming another process id is refused, and only the commit with this process's id
        // completes it, so the callback gets the request exactly once.
        Assert.True(owner.Accept(Proposal(PrivilegedLaunchProposalMode.Reserve)));
        Assert.False(owner.Accept(Proposal(PrivilegedLaunchProposalMode.Reserve)));
        Assert.False(owner.Accept(PrivilegedLaunchOwnerMessageCodec.CreateCommit(Request.RequestId, Environment.ProcessId + 1, null)));
        Assert.True(owner.Accept(PrivilegedLaunchOwnerMessageCodec.CreateCommit(Request.RequestId, Environment.ProcessId, null)));
        Assert.Equal([Request], accepted);
    }

    [Fact]
    public void ClientWithoutAHostTakesALaunchOnlyWithTheHostAndWhileIdle()
    {
        // With no adopted host and the user busy, both Reserve and ReserveWithTransfer are
        // refused.
        var activity = new Activity { IsIdle = false };
        var owner = new PrivilegedLaunchOwnerService(new OnDemandPrivilegedOperationClient(_ => throw new InvalidOperationException()), activity, _ => true);

        Assert.False(owner.Accept(Proposal(PrivilegedLaunchProposalMode.Reserve)));
        Assert.False(owner.Accept(Proposal(PrivilegedLaunchProposalMode.ReserveWithTransfer)));
        // Once idle, ReserveWithTransfer is taken.
        activity.IsIdle = true;
        Assert.True(owner.Accept(Proposal(PrivilegedLaunchProposalMode.ReserveWithTransfer)));
        // The commit is still refused because there is no host to run it on, and only an abort
        // clears the reservation; ACTIVATE is not a launch message at all.
        Assert.False(owner.Accept(PrivilegedLaunchOwnerMessageCodec.CreateCommit(Request.RequestId, Environment.ProcessId, null)));
        Assert.True(owner.Accept(PrivilegedLaunchOwnerMessageCodec.CreateAbort(Request.RequestId, Environment.ProcessId)));
        Assert.False(owner.Accept("ACTIVATE"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ScheduledRunReleasesTheHostOnceIdleUnlessTheUserKeepsIt(bool keep)
    {
        var activity = new Activity();
        var host = new RecordingClient();

        // With keep true nothing is waited for and nothing is sent; with keep false the release
        // waits for idle once and then sends a single Release request.
        await ScheduledRunAdministratorRelease.ReleaseAfterRunAsync(keep, activity, host);

        Assert.Equal(keep ? 0 : 1, activity.Waits);
        Assert.Equal(keep ? [] : [nameof(PrivilegedOperationKind.Release)], host.Requests.Select(request => request.Operation));
    }
}
