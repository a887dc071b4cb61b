/*
 * Checks PrivilegedExistingOwnerHandoff, which asks an already running instance over
 * single-instance IPC to reserve, commit or abort a privileged launch. A reservation starts with a
 * Reserve proposal; only if the owner answers Busy does it retry once with ReserveWithTransfer.
 * Commit carries the handoff descriptor to the reserved owner and counts only if that same process
 * accepts it, and Abort is sent only for a Reserved reservation. The fake IPC parses every
 * outgoing message with PrivilegedLaunchOwnerMessageCodec and replies from a fixed queue of
 * answers.
 */
using QI.App;
using QI.App.UI.Services;
using Xunit;

namespace QuickInstaller.Tests.PrivilegedOperations;

public sealed class PrivilegedExistingOwnerHandoffTests
{
    private static readonly PrivilegedLaunchOwnerRequest Request = new(Guid.NewGuid(), PrivilegedLaunchIntent.User, null);

    private sealed class FakeIpc(params SingleInstanceSendResult[] answers) : ISingleInstanceIpc
    {
        /// <summary>
        /// Answers are used in order, and a send beyond the queued answers makes Dequeue throw, so
        /// each test's answer count also caps how many messages may be sent.
        /// </summary>
        private readonly Queue<SingleInstanceSendResult> _answers = new(answers);
        public readonly List<PrivilegedLaunchOwnerMessage> Sent = [];

        public bool OwnsLease => false;

        public event Func<string, bool>? MessageReceived;

        public void StartServer() => MessageReceived?.Invoke(string.Empty);

        public Task<SingleInstanceSendResult> SendAsync(string message, TimeSpan connectTimeout, TimeSpan responseTimeout, CancellationToken cancellationToken)
        {
            // Every outgoing message must parse as an owner message; the parsed form is kept for
            // assertions.
            Assert.True(PrivilegedLaunchOwnerMessageCodec.TryParse(message, out var parsed));
            Sent.Add(parsed!);
            return Task.FromResult(_answers.Dequeue());
        }

        public Task WaitForAcknowledgementAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// NoServer means NotPresent only when no process id came back; with an id, NoServer counts as
    /// Uncertain, as do Timeout and Failed.
    /// </summary>
    [Theory]
    [InlineData(SingleInstanceSendStatus.Completed, 42, (int)PrivilegedExistingOwnerReservationStatus.Reserved)]
    [InlineData(SingleInstanceSendStatus.NoServer, null, (int)PrivilegedExistingOwnerReservationStatus.NotPresent)]
    [InlineData(SingleInstanceSendStatus.NoServer, 42, (int)PrivilegedExistingOwnerReservationStatus.Uncertain)]
    [InlineData(SingleInstanceSendStatus.Timeout, 42, (int)PrivilegedExistingOwnerReservationStatus.Uncertain)]
    [InlineData(SingleInstanceSendStatus.Failed, null, (int)PrivilegedExistingOwnerReservationStatus.Uncertain)]
    public async Task FirstProposalDecidesUnlessTheOwnerIsBusy(SingleInstanceSendStatus answer, int? serverProcessId, int expected)
    {
        var ipc = new FakeIpc(new SingleInstanceSendResult(answer, serverProcessId));

        var reservation = await new PrivilegedExistingOwnerHandoff(ipc).TryReserveAsync(Request, CancellationToken.None);

        Assert.Equal((PrivilegedExistingOwnerReservationStatus)expected, reservation.Status);
        // A reservation settled by the first Reserve never needs a transfer.
        Assert.False(reservation.RequiresTransfer);
        Assert.Equal(PrivilegedLaunchOwnerMessageKind.Reserve, Assert.Single(ipc.Sent).Kind);
        Assert.Equal(Request, ipc.Sent[0].Request);
    }

    /// <summary>
    /// After a first Busy, the second answer decides. Completed reserves with a transfer, a second
    /// Busy becomes Rejected, and the other answers map as they do for the first proposal.
    /// </summary>
    [Theory]
    [InlineData(SingleInstanceSendStatus.Completed, 42, (int)PrivilegedExistingOwnerReservationStatus.Reserved)]
    [InlineData(SingleInstanceSendStatus.Busy, 42, (int)PrivilegedExistingOwnerReservationStatus.Rejected)]
    [InlineData(SingleInstanceSendStatus.NoServer, null, (int)PrivilegedExistingOwnerReservationStatus.NotPresent)]
    [InlineData(SingleInstanceSendStatus.Timeout, 42, (int)PrivilegedExistingOwnerReservationStatus.Uncertain)]
    public async Task BusyOwnerIsAskedToTakeTheHostToo(SingleInstanceSendStatus answer, int? serverProcessId, int expected)
    {
        var ipc = new FakeIpc(new(SingleInstanceSendStatus.Busy, 42), new(answer, serverProcessId));

        var reservation = await new PrivilegedExistingOwnerHandoff(ipc).TryReserveAsync(Request, CancellationToken.None);

        Assert.Equal((PrivilegedExistingOwnerReservationStatus)expected, reservation.Status);
        // RequiresTransfer is set exactly when the retry reserved the owner.
        Assert.Equal(reservation.Status == PrivilegedExistingOwnerReservationStatus.Reserved, reservation.RequiresTransfer);
        Assert.Equal(
            [PrivilegedLaunchOwnerMessageKind.Reserve, PrivilegedLaunchOwnerMessageKind.ReserveWithTransfer],
            ipc.Sent.Select(message => message.Kind));
    }

    [Theory]
    [InlineData(SingleInstanceSendStatus.Completed, 42, true)]
    [InlineData(SingleInstanceSendStatus.Completed, 43, false)]
    [InlineData(SingleInstanceSendStatus.Busy, 42, false)]
    public async Task CommitCountsOnlyWhenTheReservedOwnerAccepted(SingleInstanceSendStatus answer, int serverProcessId, bool transferred)
    {
        var ipc = new FakeIpc(new SingleInstanceSendResult(answer, serverProcessId));
        var descriptor = PrivilegedLaunchCodecTests.Descriptor();
        // The reservation names process 42, so an acceptance from process 43 does not count as a
        // transfer.
        var reservation = new PrivilegedExistingOwnerReservation(PrivilegedExistingOwnerReservationStatus.Reserved, Request, 42, requiresTransfer: true);

        var result = await new PrivilegedExistingOwnerHandoff(ipc).CompleteAsync(reservation, descriptor, CancellationToken.None);

        Assert.Equal(transferred, result.IsTransferred);
        Assert.Equal(new PrivilegedLaunchOwnerMessage(PrivilegedLaunchOwnerMessageKind.Commit, Request.RequestId, null, 42, descriptor), Assert.Single(ipc.Sent));
    }

    [Fact]
    public async Task OnlyAReservedOwnerIsSentAnAbort()
    {
        var ipc = new FakeIpc(new SingleInstanceSendResult(SingleInstanceSendStatus.Completed, 42));
        var handoff = new PrivilegedExistingOwnerHandoff(ipc);

        // The Uncertain abort must send nothing: the fake holds one answer, so a second send would
        // empty the queue and throw.
        await handoff.AbortAsync(new(PrivilegedExistingOwnerReservationStatus.Uncertain, Request, 42), CancellationToken.None);
        await handoff.AbortAsync(new(PrivilegedExistingOwnerReservationStatus.Reserved, Request, 42), CancellationToken.None);

        Assert.Equal(new PrivilegedLaunchOwnerMessage(PrivilegedLaunchOwnerMessageKind.Abort, Request.RequestId, null, 42, null), Assert.Single(ipc.Sent));
    }
}
