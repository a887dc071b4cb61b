/*
 * Exercises the single-instance machinery on real pipes and a real lease file in the temp folder.
 * SingleInstanceIpc holds the lease and serves the pipe, and SingleInstanceStartupCoordinator
 * decides at startup whether a launch forwards its message and exits or keeps ownership. Each test
 * builds its own identity, so no test sees another's lease or pipe. Every instance made through
 * Instance is disposed at the end, before the lease file is deleted. The takeover fake shows
 * whether the coordinator tried to end an owner, and the handlers on MessageReceived make an owner
 * accept, refuse or hang.
 */
using QI.App.UI.Services;
using Xunit;

namespace QuickInstaller.Tests.SingleInstance;

/// <summary>Runs on real pipes and a real lease file; each test has identity names of its own.</summary>
public sealed class SingleInstanceIpcTests : IDisposable
{
    /// <summary>
    /// Short is for waits a test expects to run out; Connect is generous for waits that should
    /// succeed.
    /// </summary>
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan Connect = TimeSpan.FromSeconds(5);
    private readonly ClientInstanceIdentity _identity;
    private readonly List<IDisposable> _disposables = [];

    public SingleInstanceIpcTests()
    {
        // A new key per test makes both the lease name and the pipe name unique.
        var key = Guid.NewGuid().ToString("N");
        _identity = new ClientInstanceIdentity($"qi-test-{key}.lease", $"qi-test-{key}");
    }

    /// <summary>
    /// Takeover fake that verifies only this process as a peer, records each end request and leaves
    /// the result to the test's delegate.
    /// </summary>
    private sealed class FakeTakeover(Func<int, bool> endOwner) : IClientProcessTakeover
    {
        public List<int> Ended { get; } = [];

        public bool IsVerifiedPeer(int processId) => processId == Environment.ProcessId;

        public bool TryEndOwner(int processId, TimeSpan exitTimeout)
        {
            Ended.Add(processId);
            return endOwner(processId);
        }
    }

    /// <summary>An instance that trusts only this test process, as the OS names it through the pipe.</summary>
    private SingleInstanceIpc Instance(Func<int, bool>? isVerifiedPeer = null)
    {
        // Kept for disposal at the end, so the lease and pipe are freed even when an assertion
        // fails; the scheduled sender below passes false instead of true.
        var ipc = new SingleInstanceIpc(_identity, isVerifiedPeer ?? (id => id == Environment.ProcessId), true);
        _disposables.Add(ipc);
        return ipc;
    }

    /// <summary>A short wait for an exit or a connection only where the test expects it to run out.</summary>
    private static SingleInstanceStartupCoordinator Coordinator(ISingleInstanceIpc ipc, IClientProcessTakeover? takeover = null, TimeSpan? wait = null)
        => new(ipc, takeover ?? new FakeTakeover(_ => false), Short, wait ?? Connect, wait ?? Connect);

    [Fact]
    public async Task SecondInstanceMessageReachesOwnerAndTheLaunchExitsAcknowledged()
    {
        // The owner routes messages through StartupPhaseInstanceMessages, whose callback counts
        // how often the window is brought forward.
        var owner = Instance();
        var broughtForward = 0;
        var startup = new StartupPhaseInstanceMessages(() => broughtForward++);
        owner.MessageReceived += startup.TryAccept;
        owner.StartServer();

        var second = Instance();
        var coordinator = Coordinator(second);
        // The launch sends ACTIVATE; the owner accepts it, so the launch exits acknowledged and
        // the send result names this process as the owner.
        var outcome = await coordinator.DecideAsync("ACTIVATE", CancellationToken.None);
        // The owner's side is awaited too, so the test does not go on before the exchange has
        // finished.
        await owner.WaitForAcknowledgementAsync();

        Assert.Equal(SingleInstanceStartupOutcome.ExitAcknowledged, outcome);
        Assert.Equal(new SingleInstanceSendResult(SingleInstanceSendStatus.Completed, Environment.ProcessId), coordinator.LastSendResult);
        // A scheduled run needs a ready owner, and after End the main window's handler takes over.
        Assert.False(startup.TryAccept("SCHEDULED-RUN 42"));
        // End hands back the message accepted during startup; after it nothing more is accepted
        // here, and the bring-forward callback ran once.
        Assert.Equal(["ACTIVATE"], startup.End());
        Assert.False(startup.TryAccept("ACTIVATE"));
        Assert.Equal(1, broughtForward);
    }

    [Fact]
    public async Task ScheduledRunSentWithoutTheLeaseReachesTheOwnerWhichAcceptsOrRefusesIt()
    {
        var owner = Instance();
        var received = new List<ScheduledClientInvocation?>();
        // Parses every message, accepts the first and refuses every later one.
        owner.MessageReceived += message =>
        {
            ScheduledClientInvocation.TryParseMessage(message, out var invocation);
            received.Add(invocation);
            return received.Count == 1;
        };
        owner.StartServer();
        // This sender is built with false and sends to the owner without holding the lease; it is
        // disposed by its using rather than by the test's list.
        using var scheduled = new SingleInstanceIpc(_identity, id => id == Environment.ProcessId, false);
        var run = new ScheduledClientInvocation(Guid.NewGuid(), new(ScheduledUpdateScopes.InstalledApps));

        // The first send is accepted and the second refused as Busy; both reached the owner and
        // parsed to the same invocation.
        Assert.Equal(SingleInstanceSendStatus.Completed, (await scheduled.SendAsync(run.ToMessage(), Connect, Connect, CancellationToken.None)).Status);
        Assert.Equal(SingleInstanceSendStatus.Busy, (await scheduled.SendAsync(run.ToMessage(), Connect, Connect, CancellationToken.None)).Status);
        Assert.Equal([run, run], received);
    }

    [Fact]
    public async Task LoneInstanceKeepsTheLeaseWhichAnotherTakesOnlyOnceItIsFree()
    {
        var first = Instance();
        var coordinator = Coordinator(first);

        // With no owner the first instance keeps ownership and sends nothing.
        Assert.Equal(SingleInstanceStartupOutcome.StartupOwnershipRetained, await coordinator.DecideAsync("ACTIVATE", CancellationToken.None));
        Assert.Null(coordinator.LastSendResult);
        var second = Instance();
        // A second instance cannot take the held lease or start a server; once the first is
        // disposed the second holds the lease.
        Assert.False(second.OwnsLease);
        Assert.Throws<InvalidOperationException>(second.StartServer);

        first.Dispose();
        Assert.True(second.OwnsLease);
    }

    [Fact]
    public async Task OwnerAnswersBusyWhenNoHandlerAcceptsAndItsLeaseIsTakenOnceItExits()
    {
        var owner = Instance();
        var asked = new List<string>();
        // The throwing handler does not stop the second handler from being asked.
        owner.MessageReceived += message => throw new InvalidOperationException(message);
        owner.MessageReceived += message =>
        {
            asked.Add(message);
            // The second time the owner refuses because it is exiting.
            if (asked.Count == 2)
                Task.Run(owner.Dispose);
            return false;
        };
        owner.StartServer();
        var second = Instance();

        // No handler accepts, so the answer is Busy with the owner's process id, and the message
        // was offered exactly once.
        var result = await second.SendAsync("ACTIVATE", Connect, Short, CancellationToken.None);
        Assert.Equal(new SingleInstanceSendResult(SingleInstanceSendStatus.Busy, Environment.ProcessId), result);
        Assert.Equal(["ACTIVATE"], asked);

        // The coordinator's send reaches the owner a second time and gets Busy, and that handler
        // disposes the owner; the coordinator then keeps ownership of the freed lease.
        var coordinator = Coordinator(second);
        Assert.Equal(SingleInstanceStartupOutcome.StartupOwnershipRetained, await coordinator.DecideAsync("ACTIVATE", CancellationToken.None));
        Assert.Equal(SingleInstanceSendStatus.Busy, coordinator.LastSendResult?.Status);
    }

    [Fact]
    public async Task PeerThatTheOwnerDoesNotVerifyIsNotAnswered()
    {
        // The owner verifies no peer, so the handler is never called and the sender gets Failed,
        // still naming the peer's process id.
        var owner = Instance(isVerifiedPeer: _ => false);
        var asked = 0;
        owner.MessageReceived += _ =>
        {
            asked++;
            return true;
        };
        owner.StartServer();

        var result = await Instance().SendAsync("ACTIVATE", Connect, Short, CancellationToken.None);

        Assert.Equal(new SingleInstanceSendResult(SingleInstanceSendStatus.Failed, Environment.ProcessId), result);
        Assert.Equal(0, asked);
    }

    [Fact]
    public async Task UnreachableOwnerFailsClosedAndIsNotEnded()
    {
        // This instance holds the lease but never starts a server, so nobody answers on the pipe.
        Instance();
        var takeover = new FakeTakeover(_ => true);
        var coordinator = Coordinator(Instance(), takeover, Short);

        // NoServer gives no process id, so the launch exits failed-closed, replacing the owner is
        // refused, and the takeover is never asked to end anyone.
        Assert.Equal(SingleInstanceStartupOutcome.ExitFailedClosed, await coordinator.DecideAsync("ACTIVATE", CancellationToken.None));
        Assert.Equal(new SingleInstanceSendResult(SingleInstanceSendStatus.NoServer, null), coordinator.LastSendResult);
        Assert.False(coordinator.TryReplaceUnresponsiveOwner());
        Assert.Empty(takeover.Ended);
    }

    [Fact]
    public async Task UnresponsiveOwnerIsEndedAndItsLeaseTaken()
    {
        // Set in finally, so the owner's blocked handler thread ends with the test.
        using var hung = new ManualResetEventSlim();
        var owner = Instance();
        // The owner's handler waits for its UI thread before answering, as MainViewModel.AcceptInstanceMessage does; that thread hangs.
        owner.MessageReceived += _ => hung.Wait(TimeSpan.FromSeconds(10));
        owner.StartServer();
        // Ending the owner is modelled by disposing it, which frees its lease.
        var takeover = new FakeTakeover(_ =>
        {
            owner.Dispose();
            return true;
        });
        var coordinator = Coordinator(Instance(), takeover);

        try
        {
            // The send times out, so the launch exits failed-closed; replacing the unresponsive
            // owner then ends this process's id through the takeover and succeeds.
            Assert.Equal(SingleInstanceStartupOutcome.ExitFailedClosed, await coordinator.DecideAsync("ACTIVATE", CancellationToken.None));
            Assert.Equal(SingleInstanceSendStatus.Timeout, coordinator.LastSendResult?.Status);
            Assert.True(coordinator.TryReplaceUnresponsiveOwner());
            Assert.Equal([Environment.ProcessId], takeover.Ended);
        }
        finally
        {
            hung.Set();
        }
    }

    /// <summary>
    /// Disposes every instance made through Instance, then deletes the test's lease file from the
    /// temp folder.
    /// </summary>
    public void Dispose()
    {
        foreach (var disposable in _disposables)
            disposable.Dispose();
        File.Delete(Path.Combine(Path.GetTempPath(), _identity.LeaseName));
    }
}
