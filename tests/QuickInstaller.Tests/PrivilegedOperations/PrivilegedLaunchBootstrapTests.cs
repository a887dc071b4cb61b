/*
 * Tests PrivilegedLaunchBootstrap.ExecuteAsync, which decides at start-up what happens to the
 * privileged host. The process may adopt a handed-off host or restart at normal integrity. It may
 * instead hand its host to an already running owner, or start a normal replacement and transfer
 * the host to whichever process becomes the owner. FakeRuntime records each runtime call as a
 * string and returns configurable results, and FakeResolution reports the replacement's outcome
 * from the same runtime. Each test therefore sets a few fields and asserts the exact call
 * sequence. By default the process is elevated, the host is available for every operation kind, no
 * owner exists and the replacement becomes the final owner.
 */
using QI.App;
using QI.PrivilegedOperations;
using Xunit;

namespace QuickInstaller.Tests.PrivilegedOperations;

public sealed class PrivilegedLaunchBootstrapTests
{
    private const int OwnerProcessId = 500;
    private const int ReplacementProcessId = 600;
    /// <summary>
    /// Scheduled-run arguments; with them the launch intent becomes Update instead of User.
    /// </summary>
    private static readonly string[] UpdateArguments = ["/SCHEDULED", $"--scheduled-request-id={Guid.NewGuid()}", "--scheduled-scope=installed"];

    /// <summary>
    /// A transfer is required only when the runtime's FinalOwnerProcessId differs from the
    /// replacement's id. CompleteAsync logs whether the transfer succeeded and returns the
    /// runtime's Completion result.
    /// </summary>
    private sealed class FakeResolution(FakeRuntime runtime) : IPrivilegedLaunchOwnerResolution
    {
        public int ReplacementProcessId => PrivilegedLaunchBootstrapTests.ReplacementProcessId;
        public int FinalOwnerProcessId => runtime.FinalOwnerProcessId;
        public bool RequiresTransfer => FinalOwnerProcessId != ReplacementProcessId;
        public Task<PrivilegedHostTransferResult> CompleteAsync(PrivilegedHostTransferResult transfer, CancellationToken cancellationToken) =>
            runtime.Done($"Complete:{transfer.IsTransferred}", runtime.Completion);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class FakeRuntime : IPrivilegedLaunchRuntime
    {
        public readonly List<string> Calls = [];
        public readonly PrivilegedHostHandoffDescriptor Handoff = PrivilegedLaunchCodecTests.Descriptor();
        /// <summary>
        /// NotPresent by default, so the bootstrap goes on to start a replacement.
        /// </summary>
        public PrivilegedExistingOwnerReservationStatus OwnerStatus = PrivilegedExistingOwnerReservationStatus.NotPresent;
        public bool OwnerRequiresTransfer;
        public PrivilegedHostTransferResult Transfer = new(true);
        public PrivilegedHostTransferResult Completion = new(true);
        public int FinalOwnerProcessId = ReplacementProcessId;
        public ProcessExitResult ReplacementExit = new(ProcessOutcome.Completed, 0);

        public bool IsElevated { get; set; } = true;
        public PrivilegedHostAvailability HostAvailability { get; set; } =
            new(PrivilegedHostAvailabilityStatus.Available, Enum.GetValues<PrivilegedOperationKind>());
        public PrivilegedOperationClient? AdoptedClient => null;

        // The transfer runs beside the owner commit, so calls are logged under a lock.
        public Task<T> Done<T>(string call, T result)
        {
            lock (Calls)
                Calls.Add(call);
            return Task.FromResult(result);
        }

        public Task<bool> AdoptAsync(PrivilegedHostHandoffDescriptor descriptor, PrivilegedLaunchIntent intent, CancellationToken cancellationToken) =>
            Done($"Adopt:{descriptor.HostProcessId}:{intent}", true);
        public void StartNormalReplacement(string arguments) => Done($"StartNormal:{arguments}", 0);
        /// <summary>
        /// The reservation carries the owner's id except when NotPresent. It carries a failure
        /// message only for Rejected or Uncertain, and the bootstrap surfaces that message as the
        /// exception text.
        /// </summary>
        public Task<PrivilegedExistingOwnerReservation> TryReserveExistingOwnerAsync(PrivilegedLaunchOwnerRequest request, CancellationToken cancellationToken) =>
            Done($"Reserve:{request.Intent}", new PrivilegedExistingOwnerReservation(
                OwnerStatus,
                request,
                OwnerStatus == PrivilegedExistingOwnerReservationStatus.NotPresent ? null : OwnerProcessId,
                OwnerRequiresTransfer,
                OwnerStatus is PrivilegedExistingOwnerReservationStatus.Rejected or PrivilegedExistingOwnerReservationStatus.Uncertain ? "owner said no" : null));
        public Task<PrivilegedHostTransferResult> CompleteExistingOwnerAsync(
            PrivilegedExistingOwnerReservation reservation, PrivilegedHostHandoffDescriptor? descriptor, CancellationToken cancellationToken) =>
            Done($"Commit:{descriptor is not null}", new PrivilegedHostTransferResult(true));
        public Task AbortExistingOwnerAsync(PrivilegedExistingOwnerReservation reservation, CancellationToken cancellationToken) => Done("Abort", 0);
        public Task<PrivilegedHostHandoffDescriptor> PrepareHandoffAsync(
            PrivilegedHostLifetime lifetime, PrivilegedHostHandoffPurpose purpose, CancellationToken cancellationToken) => Done($"Prepare:{purpose}", Handoff);
        public Task<PrivilegedHostTransferResult> TransferToAsync(PrivilegedHostHandoffDescriptor descriptor, int processId, CancellationToken cancellationToken) =>
            Done($"Transfer:{processId}", Transfer);
        public Task<IPrivilegedLaunchOwnerResolution> StartNormalReplacementForHandoffAsync(
            PrivilegedHostHandoffDescriptor descriptor, IReadOnlyList<string> arguments, CancellationToken cancellationToken) =>
            Done<IPrivilegedLaunchOwnerResolution>("StartReplacement", new FakeResolution(this));
        public Task<ProcessExitResult> WaitForReplacementExitAsync(int processId, CancellationToken cancellationToken) => Done($"Wait:{processId}", ReplacementExit);
        public void TerminateReplacement(int processId) => Done($"Terminate:{processId}", 0);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private static Task<PrivilegedLaunchBootstrapOutcome> ExecuteAsync(FakeRuntime runtime, params string[] arguments) =>
        PrivilegedLaunchBootstrap.ExecuteAsync(arguments, runtime, CancellationToken.None);

    /// <summary>
    /// Builds the adoption argument from the same descriptor the runtime prepares, so its host id
    /// 4321 appears in the Adopt call.
    /// </summary>
    private static string HandoffArgument(FakeRuntime runtime) =>
        "--adopt-privileged-host=" + PrivilegedHostHandoffDescriptorCodec.Serialize(runtime.Handoff);

    [Fact]
    public async Task NotElevatedWithoutHandoffGoesOnWithoutAdministratorAccess()
    {
        var runtime = new FakeRuntime { IsElevated = false };

        // Without elevation and without a handoff argument, no runtime call is made and neither
        // flag is set.
        var outcome = await ExecuteAsync(runtime, "/MINIMIZED");

        Assert.Equal(new PrivilegedLaunchBootstrapOutcome(false, false), outcome);
        Assert.Empty(runtime.Calls);
    }

    [Fact]
    public async Task NotElevatedWithHandoffAdoptsTheHost()
    {
        var runtime = new FakeRuntime { IsElevated = false };

        var outcome = await ExecuteAsync(runtime, HandoffArgument(runtime), "/MINIMIZED");

        Assert.Equal(new PrivilegedLaunchBootstrapOutcome(false, true, AlreadyOwned: true), outcome);
        // Adoption uses the descriptor's process id and the User intent, because /MINIMIZED is not
        // a scheduled launch.
        Assert.Equal(["Adopt:4321:User"], runtime.Calls);
    }

    [Fact]
    public async Task ElevatedProcessWithHandoffArgumentIsRefused()
    {
        var runtime = new FakeRuntime();

        // An elevated process must not adopt a handoff; it throws before making any runtime call.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ExecuteAsync(runtime, HandoffArgument(runtime)));
        Assert.Empty(runtime.Calls);
    }

    [Fact]
    public async Task UnavailableHostThatAllowsProcessLaunchRestartsAtNormalIntegrity()
    {
        var runtime = new FakeRuntime { HostAvailability = new(PrivilegedHostAvailabilityStatus.Unavailable, [PrivilegedOperationKind.ProcessLaunch]) };

        // The arguments are rejoined into one command line, with the argument that contains a
        // space quoted, and the source process then exits.
        var outcome = await ExecuteAsync(runtime, "/MINIMIZED", "a b");

        Assert.True(outcome.ExitSourceProcess);
        Assert.Equal(["StartNormal:/MINIMIZED \"a b\""], runtime.Calls);
    }

    [Fact]
    public async Task UnavailableHostWithoutProcessLaunchFails()
    {
        var runtime = new FakeRuntime { HostAvailability = new(PrivilegedHostAvailabilityStatus.Unavailable, []) };

        // Without ProcessLaunch among the allowed kinds there is no fallback, and nothing is
        // called.
        await Assert.ThrowsAsync<PrivilegedHostUnavailableException>(() => ExecuteAsync(runtime));
        Assert.Empty(runtime.Calls);
    }

    [Fact]
    public async Task OwnerReservedWithoutTransferIsCommittedAloneWhileItsHostRuns()
    {
        // With a host already running, the reserved owner is committed without a descriptor and no
        // handoff is prepared.
        var runtime = new FakeRuntime
        {
            HostAvailability = new(PrivilegedHostAvailabilityStatus.AlreadyRunning, []),
            OwnerStatus = PrivilegedExistingOwnerReservationStatus.Reserved,
        };

        var outcome = await ExecuteAsync(runtime);

        Assert.True(outcome.ExitSourceProcess);
        Assert.Equal(["Reserve:User", "Commit:False"], runtime.Calls);
    }

    [Fact]
    public async Task OwnerReservedWithTransferReceivesThePreparedHost()
    {
        var runtime = new FakeRuntime { OwnerStatus = PrivilegedExistingOwnerReservationStatus.Reserved, OwnerRequiresTransfer = true };

        var outcome = await ExecuteAsync(runtime);

        Assert.True(outcome.ExitSourceProcess);
        // Preparing the handoff and reserving the owner can overlap, so the log is sorted before
        // comparing; the host goes to the owner's id 500.
        Assert.Equal(["Commit:True", "Prepare:FinalOwnerHandoff", "Reserve:User", $"Transfer:{OwnerProcessId}"], runtime.Calls.Order());
    }

    [Fact]
    public async Task ReservationIsAbortedWhenTheTransferFails()
    {
        var runtime = new FakeRuntime
        {
            OwnerStatus = PrivilegedExistingOwnerReservationStatus.Reserved,
            OwnerRequiresTransfer = true,
            Transfer = new(false, "host refused"),
        };

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => ExecuteAsync(runtime));

        Assert.Equal("host refused", failure.Message);
        // The transfer's failure message becomes the exception text, and aborting the reservation
        // is the last call.
        Assert.Equal("Abort", runtime.Calls[^1]);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RejectionEndsAnUpdateLaunchQuietlyAndFailsAUserLaunch(bool update)
    {
        var runtime = new FakeRuntime { OwnerStatus = PrivilegedExistingOwnerReservationStatus.Rejected };

        // A rejected scheduled run exits the source process without error, while a user launch
        // throws with the owner's message. Both stop right after the reservation.
        if (update)
            Assert.True((await ExecuteAsync(runtime, UpdateArguments)).ExitSourceProcess);
        else
            Assert.Equal("owner said no", (await Assert.ThrowsAsync<InvalidOperationException>(() => ExecuteAsync(runtime))).Message);
        Assert.Equal([$"Reserve:{(update ? "Update" : "User")}"], runtime.Calls);
    }

    [Fact]
    public async Task UncertainOwnerFailsTheLaunch()
    {
        var runtime = new FakeRuntime { OwnerStatus = PrivilegedExistingOwnerReservationStatus.Uncertain };

        // An uncertain owner is neither committed nor aborted, and the launch throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ExecuteAsync(runtime));
        Assert.Equal(["Reserve:User"], runtime.Calls);
    }

    [Fact]
    public async Task ReplacementIsTerminatedWhenTheFinalOwnerDoesNotAccept()
    {
        // The final owner 500 differs from replacement 600, so the host is transferred to 500.
        // When completion then reports failure, replacement 600 is terminated and the completion
        // message is thrown.
        var runtime = new FakeRuntime { FinalOwnerProcessId = OwnerProcessId, Completion = new(false, "owner did not adopt") };

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => ExecuteAsync(runtime));

        Assert.Equal("owner did not adopt", failure.Message);
        Assert.Equal(
            ["Reserve:User", "Prepare:FinalOwnerHandoff", "StartReplacement", $"Transfer:{OwnerProcessId}", "Complete:True", $"Terminate:{ReplacementProcessId}"],
            runtime.Calls);
    }

    [Fact]
    public async Task InstallerFinalizationExitsWithTheReplacementsExitCode()
    {
        // Installer finalization waits for the replacement and returns its exit code as the
        // source's. The replacement is also the final owner, so no Transfer call occurs.
        var runtime = new FakeRuntime { ReplacementExit = new(ProcessOutcome.Completed, 1602) };

        var outcome = await ExecuteAsync(runtime, "--apply-installer-setting-deltas", "--autostart=0");

        Assert.Equal((true, 1602), (outcome.ExitSourceProcess, outcome.SourceExitCode));
        Assert.Equal(
            ["Reserve:User", "Prepare:FinalOwnerHandoff", "StartReplacement", "Complete:True", $"Wait:{ReplacementProcessId}"],
            runtime.Calls);
    }
}
