/*
 * Decides how a launch continues when it may be elevated. A non-elevated process either adopts the
 * privileged host named by a handoff argument or runs without elevated access. An elevated process
 * first offers its launch to an already running client over single-instance IPC, reserving it,
 * then committing or aborting. If no client takes the launch, it prepares the host, starts a
 * normal-integrity replacement that carries a serialized descriptor, transfers the host and waits
 * for acceptance. Every handshake step is bounded by the descriptor's expiry, and an expiry is
 * reported as a handoff exception naming the process involved.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QI.App.UI.Services;
using QI.PrivilegedOperations;

namespace QI.App;

/// <summary>
/// Wraps the IPC sender in a reserve, commit or abort exchange with an existing client; callers
/// pass the reservation from TryReserveAsync to either CompleteAsync or AbortAsync.
/// </summary>
internal sealed class PrivilegedExistingOwnerHandoff(ISingleInstanceIpc sender)
{
    /// <summary>
    /// Sends a plain Reserve proposal first and escalates to ReserveWithTransfer only when the
    /// client answers Busy; both proposals pass the same 10 and 60 second limits to SendAsync.
    /// </summary>
    public async Task<PrivilegedExistingOwnerReservation> TryReserveAsync(
        PrivilegedLaunchOwnerRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var reserved = await sender.SendAsync(
                PrivilegedLaunchOwnerMessageCodec.CreateProposal(
                    request,
                    PrivilegedLaunchProposalMode.Reserve),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(60),
                cancellationToken)
            .ConfigureAwait(false);
        // A Completed answer counts only when it carries the responding process id; Completed
        // without an id falls through to Uncertain below.
        if (reserved.Status == SingleInstanceSendStatus.Completed && reserved.ServerProcessId is { } ownerProcessId)
        {
            return new(
                PrivilegedExistingOwnerReservationStatus.Reserved,
                request,
                ownerProcessId,
                requiresTransfer: false);
        }
        // NotPresent requires both NoServer and no process id, so NoServer that still names a
        // process is treated as Uncertain.
        if (reserved.Status == SingleInstanceSendStatus.NoServer && reserved.ServerProcessId is null)
        {
            return new(PrivilegedExistingOwnerReservationStatus.NotPresent, request);
        }
        // Only Busy leads to the second proposal; any other status left here is reported as
        // Uncertain with the status in the error text.
        if (reserved.Status != SingleInstanceSendStatus.Busy)
        {
            return Uncertain(request, reserved);
        }

        // The second proposal asks the busy client to accept the launch together with the host, so
        // a success is returned with requiresTransfer set and the caller must hand over the host
        // before committing.
        var transfer = await sender.SendAsync(
                PrivilegedLaunchOwnerMessageCodec.CreateProposal(
                    request,
                    PrivilegedLaunchProposalMode.ReserveWithTransfer),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(60),
                cancellationToken)
            .ConfigureAwait(false);
        if (transfer.Status == SingleInstanceSendStatus.Completed
            && transfer.ServerProcessId is { } transferOwnerProcessId)
        {
            return new(
                PrivilegedExistingOwnerReservationStatus.Reserved,
                request,
                transferOwnerProcessId,
                requiresTransfer: true);
        }
        // Busy on the transfer proposal is final and becomes Rejected, keeping whatever process id
        // the client reported.
        if (transfer.Status == SingleInstanceSendStatus.Busy)
        {
            return new(
                PrivilegedExistingOwnerReservationStatus.Rejected,
                request,
                transfer.ServerProcessId,
                error: "The existing client is busy.");
        }
        if (transfer.Status == SingleInstanceSendStatus.NoServer
            && transfer.ServerProcessId is null)
        {
            return new(PrivilegedExistingOwnerReservationStatus.NotPresent, request);
        }
        return Uncertain(request, transfer);
    }

    /// <summary>
    /// Commits against the process that was reserved: success needs a Completed status and a
    /// responding process id equal to the reserved one, so an answer from any other process is a
    /// failure whose text includes the status; the descriptor is null when no host moves.
    /// </summary>
    public async Task<PrivilegedHostTransferResult> CompleteAsync(
        PrivilegedExistingOwnerReservation reservation,
        PrivilegedHostHandoffDescriptor? descriptor,
        CancellationToken cancellationToken)
    {
        if (reservation.Status != PrivilegedExistingOwnerReservationStatus.Reserved
            || reservation.OwnerProcessId is not { } ownerProcessId)
        {
            // Commit is only meaningful after a successful reservation, so anything else is a
            // caller error rather than a failed result.
            throw new ArgumentException("The existing owner was not reserved.", nameof(reservation));
        }

        var committed = await sender.SendAsync(
                PrivilegedLaunchOwnerMessageCodec.CreateCommit(
                    reservation.Request.RequestId,
                    ownerProcessId,
                    descriptor),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(60),
                cancellationToken)
            .ConfigureAwait(false);
        return committed.Status == SingleInstanceSendStatus.Completed
            && committed.ServerProcessId == ownerProcessId
                ? new PrivilegedHostTransferResult(true)
                : new PrivilegedHostTransferResult(
                    false,
                    $"The reserved client did not commit the privileged launch ({committed.Status}).");
    }

    /// <summary>
    /// Can be called with any reservation: only Reserved ones with an owner id send an abort, using
    /// short 2 second limits, and the send result is discarded.
    /// </summary>
    public Task AbortAsync(
        PrivilegedExistingOwnerReservation reservation,
        CancellationToken cancellationToken)
    {
        return reservation.Status == PrivilegedExistingOwnerReservationStatus.Reserved
            && reservation.OwnerProcessId is { } ownerProcessId
                ? sender.SendAsync(
                    PrivilegedLaunchOwnerMessageCodec.CreateAbort(
                        reservation.Request.RequestId,
                        ownerProcessId),
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(2),
                    cancellationToken)
                : Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the process id from the last reply so the caller can log which client was involved.
    /// </summary>
    private static PrivilegedExistingOwnerReservation Uncertain(
        PrivilegedLaunchOwnerRequest request,
        SingleInstanceSendResult result)
    {
        return new(
            PrivilegedExistingOwnerReservationStatus.Uncertain,
            request,
            result.ServerProcessId,
            error: $"Existing-owner acceptance is uncertain ({result.Status}).");
    }
}

internal static class PrivilegedLaunchBootstrap
{
    /// <summary>
    /// IsHandoffArgument matches both the bare name and the name followed by "=", while
    /// ParseHandoffArguments accepts only the second form with a payload.
    /// </summary>
    private const string PrivilegedHandoffArgumentName = "--adopt-privileged-host";
    private const string PrivilegedHandoffArgumentPrefix = PrivilegedHandoffArgumentName + "=";

    /// <summary>Establishes the client identity required by an elevated privileged host.</summary>
    public static async Task<PrivilegedLaunchBootstrapOutcome> ExecuteAsync(
        IReadOnlyList<string> arguments,
        IPrivilegedLaunchRuntime runtime,
        CancellationToken cancellationToken,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        ArgumentNullException.ThrowIfNull(runtime);
        logger ??= NullLogger.Instance;
        // A malformed handoff argument throws before the elevation check, so neither branch runs
        // with it.
        var handoffArgument = ParseHandoffArguments(
            arguments,
            out var incomingHandoff);
        if (handoffArgument == PrivilegedHandoffArgumentParseResult.Invalid)
        {
            throw new InvalidOperationException("The privileged-host handoff argument is invalid.");
        }

        // Non-elevated: a valid handoff means a host was passed in and is adopted,
        // HasElevatedAccess reporting access through that host and AlreadyOwned taking the
        // adoption result; without one the process simply runs unprivileged.
        if (!runtime.IsElevated)
        {
            if (handoffArgument == PrivilegedHandoffArgumentParseResult.Valid)
            {
                return new(
                    ShouldExit: false,
                    HasElevatedAccess: true,
                    AlreadyOwned: await runtime.AdoptAsync(
                        incomingHandoff!,
                        CreateOwnerRequest(arguments).Intent,
                        cancellationToken)
                        .ConfigureAwait(false));
            }
            return new(ShouldExit: false, HasElevatedAccess: false);
        }

        // Handoff descriptors are adopted only on the non-elevated branch above, so an elevated
        // process that receives one stops here.
        if (handoffArgument == PrivilegedHandoffArgumentParseResult.Valid)
        {
            throw new InvalidOperationException(
                "A privileged-host replacement process must run at normal integrity.");
        }

        var hostAvailability = runtime.HostAvailability;
        // A host that is unavailable because it is AlreadyRunning or Starting is treated as owned
        // by another client, so the launch goes to the owner probe instead of relaunching.
        var hostAlreadyOwned = hostAvailability is
        {
            IsAvailable: false,
            Status: PrivilegedHostAvailabilityStatus.AlreadyRunning
                or PrivilegedHostAvailabilityStatus.Starting
        };
        // Any other unavailability ends this process: it restarts itself as a normal replacement
        // with its original arguments quoted for Windows when process launch is supported, and
        // otherwise throws with the availability attached.
        if (!hostAvailability.IsAvailable && !hostAlreadyOwned)
        {
            if (hostAvailability.SupportsOperation(PrivilegedOperationKind.ProcessLaunch))
            {
                runtime.StartNormalReplacement(JoinWindowsArguments(arguments));
                return new(ShouldExit: true, HasElevatedAccess: false);
            }

            throw new PrivilegedHostUnavailableException(hostAvailability);
        }

        var ownerRequest = CreateOwnerRequest(arguments);
        var existingOwner = await runtime
            .TryReserveExistingOwnerAsync(ownerRequest, cancellationToken)
            .ConfigureAwait(false);
        logger.LogInformation(
            "Elevated {Intent} launch {SourceProcessId} probed for an existing client: {OwnerProbe} (owner {OwnerProcessId}, transfer required: {RequiresTransfer}).",
            ownerRequest.Intent,
            Environment.ProcessId,
            existingOwner.Status,
            existingOwner.OwnerProcessId,
            existingOwner.RequiresTransfer);
        // A rejected scheduled update exits without error, while a rejected user launch is
        // surfaced as a failure.
        if (existingOwner.Status == PrivilegedExistingOwnerReservationStatus.Rejected)
        {
            if (ownerRequest.Intent == PrivilegedLaunchIntent.Update)
            {
                return new(ShouldExit: true, HasElevatedAccess: false);
            }

            throw new InvalidOperationException(
                existingOwner.Error
                ?? "The existing client rejected the privileged launch.");
        }
        if (existingOwner.Status == PrivilegedExistingOwnerReservationStatus.Uncertain)
        {
            throw new InvalidOperationException(
                existingOwner.Error ?? "Existing-owner acceptance is uncertain.");
        }
        // Reserved without transfer: the existing client takes the launch with a null descriptor,
        // so no host is prepared and this process exits once the commit succeeds.
        if (existingOwner is
        {
            Status: PrivilegedExistingOwnerReservationStatus.Reserved,
            RequiresTransfer: false
        })
        {
            var committed = await runtime.CompleteExistingOwnerAsync(
                existingOwner,
                descriptor: null,
                cancellationToken)
                .ConfigureAwait(false);
            if (!committed.IsTransferred)
            {
                throw new InvalidOperationException(
                    committed.Error
                    ?? "The existing client did not commit the privileged launch.");
            }

            return new(ShouldExit: true, HasElevatedAccess: false);
        }

        // Only two cases reach this point: Reserved with transfer, or NotPresent.
        // reservedOwnerPending stays true until both transfer and commit succeed, so any
        // exception, including one from PrepareHandoffAsync, makes the finally block abort the
        // reservation.
        PrivilegedHostHandoffDescriptor? handoff = null;
        var reservedOwnerPending =
            existingOwner.Status == PrivilegedExistingOwnerReservationStatus.Reserved;
        try
        {
            handoff = await runtime.PrepareHandoffAsync(
                    PrivilegedHostLifetime.BestEffort,
                    PrivilegedHostHandoffPurpose.FinalOwnerHandoff,
                    cancellationToken)
                .ConfigureAwait(false);
            logger.LogInformation(
                "Prepared privileged host {HostProcessId} for the handoff; it expires at {ExpiresAtUtc:O}.",
                handoff.HostProcessId,
                handoff.ExpiresAtUtc);

            // The host transfer and the owner commit run concurrently under one deadline tied to
            // the descriptor's expiry; Task.Run starts TransferToAsync on the thread pool. Both
            // are awaited together so an expiry is reported against the owner's process id, then
            // the transfer result is checked before the commit result.
            if (existingOwner is
                {
                    Status: PrivilegedExistingOwnerReservationStatus.Reserved
                } reservedOwner)
            {
                using var handshake = CreateHandshakeDeadline(handoff, cancellationToken);
                var transferTask = Task.Run(
                    () => runtime.TransferToAsync(
                        handoff,
                        reservedOwner.OwnerProcessId!.Value,
                        handshake.Token));
                var ownerCommitTask = runtime.CompleteExistingOwnerAsync(
                    reservedOwner,
                    handoff,
                    handshake.Token);
                await ObserveHandshakeAsync(
                        Task.WhenAll(transferTask, ownerCommitTask),
                        handshake,
                        reservedOwner.OwnerProcessId!.Value,
                        cancellationToken)
                    .ConfigureAwait(false);
                var transfer = await transferTask.ConfigureAwait(false);
                if (!transfer.IsTransferred)
                {
                    throw new InvalidOperationException(
                        transfer.Error
                        ?? "The privileged host was not transferred to the existing client.");
                }
                var ownerCommit = await ownerCommitTask.ConfigureAwait(false);
                if (!ownerCommit.IsTransferred)
                {
                    throw new InvalidOperationException(
                        ownerCommit.Error
                        ?? "The existing client did not commit the transferred host.");
                }
                reservedOwnerPending = false;
                logger.LogInformation(
                    "Transferred privileged host {HostProcessId} to existing client {OwnerProcessId}.",
                    handoff.HostProcessId,
                    reservedOwner.OwnerProcessId);
                return new(ShouldExit: true, HasElevatedAccess: false);
            }
        }
        finally
        {
            if (reservedOwnerPending)
            {
                // CancellationToken.None lets the abort be sent even when the caller's token is
                // already cancelled.
                await runtime.AbortExistingOwnerAsync(
                        existingOwner,
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }

        // Reaching here means no client was reserved and the handoff was prepared. The replacement
        // is started with the descriptor, and the resolution reports the replacement, the process
        // that ends up as final owner and whether a transfer is still needed; it is disposed when
        // this block ends.
        var ownerResolution = await runtime.StartNormalReplacementForHandoffAsync(
                handoff!,
                arguments,
                cancellationToken)
            .ConfigureAwait(false);
        await using (ownerResolution)
        {
            var completed = false;
            try
            {
                using var handshake = CreateHandshakeDeadline(handoff!, cancellationToken);
                // When a transfer is required, the host goes to the final owner, which may differ
                // from the replacement; otherwise the transfer counts as done. Expiry is reported
                // against the replacement in both steps.
                var transfer = ownerResolution.RequiresTransfer
                    ? await ObserveHandshakeAsync(
                        runtime.TransferToAsync(
                            handoff!,
                            ownerResolution.FinalOwnerProcessId,
                            handshake.Token),
                        handshake,
                        ownerResolution.ReplacementProcessId,
                        cancellationToken).ConfigureAwait(false)
                    : new PrivilegedHostTransferResult(true);
                // The transfer result is passed to the resolution's completion step, and both must
                // succeed; the handshake error is preferred over the transfer error in the
                // message.
                var handshakeTransfer = await ObserveHandshakeAsync(
                        ownerResolution.CompleteAsync(
                            transfer,
                            handshake.Token),
                        handshake,
                        ownerResolution.ReplacementProcessId,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!transfer.IsTransferred || !handshakeTransfer.IsTransferred)
                {
                    throw new InvalidOperationException(
                        handshakeTransfer.Error
                        ?? transfer.Error
                        ?? "The final client did not accept the privileged host.");
                }

                logger.LogInformation(
                    "Final client {FinalOwnerProcessId} accepted privileged host {HostProcessId} from replacement {ReplacementProcessId}.",
                    ownerResolution.FinalOwnerProcessId,
                    handoff!.HostProcessId,
                    ownerResolution.ReplacementProcessId);

                // Without the installer finalization argument the exit code stays 0; with it, the
                // replacement must itself be the final owner and this process waits for it,
                // returning its exit code, and throws when the exit is not Completed or has no
                // code.
                int replacementExitCode = 0;
                if (arguments.Contains(
                    "--apply-installer-setting-deltas",
                    StringComparer.Ordinal))
                {
                    if (ownerResolution.FinalOwnerProcessId != ownerResolution.ReplacementProcessId)
                    {
                        throw new InvalidOperationException(
                            "Installer finalization requires the launched normal replacement to remain the final owner.");
                    }

                    logger.LogInformation(
                        "Waiting for normal replacement {ReplacementProcessId} to finish installer finalization.",
                        ownerResolution.ReplacementProcessId);
                    var replacementResult = await runtime.WaitForReplacementExitAsync(
                            ownerResolution.ReplacementProcessId,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (replacementResult.Outcome != ProcessOutcome.Completed
                        || replacementResult.ExitCode is null)
                    {
                        throw new InvalidOperationException(
                            "Installer finalization could not observe the normal replacement result.");
                    }
                    replacementExitCode = replacementResult.ExitCode.Value;
                }

                // Set only immediately before returning, so every exception or failed check above,
                // including an expired handshake, leads the finally block to terminate the
                // replacement.
                completed = true;
                return new(
                    ShouldExit: true,
                    HasElevatedAccess: false,
                    ExitCode: replacementExitCode);
            }
            finally
            {
                if (!completed)
                {
                    runtime.TerminateReplacement(ownerResolution.ReplacementProcessId);
                }
            }
        }
    }

    /// <summary>
    /// Linked to the caller's token and cancelled at the descriptor's expiry: a descriptor expiring
    /// 30 seconds from now gives CancelAfter of 30 seconds, and one already past is cancelled at
    /// once. Callers dispose the returned source.
    /// </summary>
    internal static CancellationTokenSource CreateHandshakeDeadline(
        PrivilegedHostHandoffDescriptor descriptor,
        CancellationToken cancellationToken)
    {
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var timeRemaining = descriptor.ExpiresAtUtc - DateTimeOffset.UtcNow;
        if (timeRemaining <= TimeSpan.Zero)
        {
            deadline.Cancel();
        }
        else
        {
            deadline.CancelAfter(timeRemaining);
        }
        return deadline;
    }

    /// <summary>
    /// Reuses the non-generic overload for the expiry translation; once that returns the step has
    /// finished, so the second await only reads its result.
    /// </summary>
    private static async Task<T> ObserveHandshakeAsync<T>(
        Task<T> handshakeStep,
        CancellationTokenSource deadline,
        int processId,
        CancellationToken cancellationToken)
    {
        await ObserveHandshakeAsync(
                (Task)handshakeStep,
                deadline,
                processId,
                cancellationToken)
            .ConfigureAwait(false);
        return await handshakeStep.ConfigureAwait(false);
    }

    /// <summary>
    /// Because the deadline is linked to the caller's token, a caller cancellation also cancels the
    /// deadline; the filter's second check keeps that case as a plain OperationCanceledException,
    /// so only a true expiry becomes Expired. Other exceptions pass through unchanged.
    /// </summary>
    private static async Task ObserveHandshakeAsync(
        Task handshakeStep,
        CancellationTokenSource deadline,
        int processId,
        CancellationToken cancellationToken)
    {
        try
        {
            await handshakeStep.ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
            when (deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new PrivilegedLaunchHandoffException(
                PrivilegedLaunchHandoffFailure.Expired,
                processId,
                $"The privileged handoff to process {processId} expired before the host transfer was accepted.",
                exception: exception);
        }
    }

    /// <summary>
    /// Internal handoff and rendezvous arguments are removed before parsing. A requested but
    /// unparsable schedule throws; a parsed schedule gives Update intent and no request gives User.
    /// Each call creates a new request id.
    /// </summary>
    internal static PrivilegedLaunchOwnerRequest CreateOwnerRequest(
        IReadOnlyList<string> arguments)
    {
        var launchArguments = GetLaunchArguments(arguments);
        ScheduledClientInvocation? schedule = null;
        if (ScheduledClientInvocation.IsRequested(launchArguments)
            && !ScheduledClientInvocation.TryParseArguments(launchArguments, out schedule))
        {
            throw new InvalidOperationException("The scheduled update invocation is invalid.");
        }
        return new(
            Guid.NewGuid(),
            schedule is null
                ? PrivilegedLaunchIntent.User
                : PrivilegedLaunchIntent.Update,
            schedule);
    }

    /// <summary>
    /// Returns a new array in the original order, without either internal argument.
    /// </summary>
    internal static IReadOnlyList<string> GetLaunchArguments(IReadOnlyList<string> arguments)
    {
        return arguments
            .Where(argument =>
                !IsHandoffArgument(argument)
                && !PrivilegedLaunchOwnerRendezvousCodec.IsArgument(argument))
            .ToArray();
    }

    /// <summary>Parses an optional internal privileged-host handoff argument.</summary>
    public static PrivilegedHandoffArgumentParseResult ParseHandoffArguments(
        IReadOnlyList<string> arguments,
        out PrivilegedHostHandoffDescriptor? descriptor)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        descriptor = null;
        // Exactly one candidate is allowed, and it must carry the "=" prefix and a payload that
        // deserializes to a ClientRestart or FinalOwnerHandoff descriptor. For example, a lone
        // bare name or two prefixed copies give Invalid.
        var candidates = arguments.Where(IsHandoffArgument).ToArray();
        if (candidates.Length == 0)
        {
            return PrivilegedHandoffArgumentParseResult.NotPresent;
        }

        var valid = candidates.Length == 1
            && candidates[0].StartsWith(PrivilegedHandoffArgumentPrefix, StringComparison.Ordinal)
            && PrivilegedHostHandoffDescriptorCodec.TryDeserialize(
                candidates[0][PrivilegedHandoffArgumentPrefix.Length..],
                out descriptor)
            && descriptor?.Purpose is
                PrivilegedHostHandoffPurpose.ClientRestart
                or PrivilegedHostHandoffPurpose.FinalOwnerHandoff;
        if (!valid)
        {
            // Cleared so a failed parse never leaves a partly accepted descriptor in the out
            // parameter.
            descriptor = null;
            return PrivilegedHandoffArgumentParseResult.Invalid;
        }

        return PrivilegedHandoffArgumentParseResult.Valid;
    }

    /// <summary>
    /// Builds the normal-integrity replacement command line.
    /// </summary>
    public static string BuildReplacementArguments(
        PrivilegedHostHandoffDescriptor descriptor,
        IReadOnlyList<string> originalArguments,
        string? ownerRendezvousPipeName = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(originalArguments);
        // The new descriptor goes first, then the rendezvous argument when a pipe name is given,
        // then the original arguments with any earlier handoff or rendezvous arguments dropped so
        // none is repeated.
        var descriptorArgument = PrivilegedHandoffArgumentPrefix
            + PrivilegedHostHandoffDescriptorCodec.Serialize(descriptor);
        var arguments = new List<string> { descriptorArgument };
        if (ownerRendezvousPipeName is not null)
        {
            arguments.Add(
                PrivilegedLaunchOwnerRendezvousCodec.CreateArgument(
                    ownerRendezvousPipeName));
        }

        arguments.AddRange(
            originalArguments.Where(argument =>
                !IsHandoffArgument(argument)
                && !PrivilegedLaunchOwnerRendezvousCodec.IsArgument(argument)));
        return JoinWindowsArguments(arguments);
    }

    /// <summary>
    /// Each argument is quoted on its own and the results are joined with single spaces.
    /// </summary>
    private static string JoinWindowsArguments(IEnumerable<string> arguments)
    {
        return string.Join(' ', arguments.Select(QuoteWindowsArgument));
    }

    /// <summary>
    /// Quotes by the usual Windows command-line parsing rules. A non-empty argument with no
    /// whitespace or quote is returned unchanged, and an empty one becomes a pair of quotes.
    /// Backslashes are doubled only before a quote or before the closing quote: a"b becomes "a\"b",
    /// and C:\my dir\ becomes "C:\my dir\\".
    /// </summary>
    private static string QuoteWindowsArgument(string argument)
    {
        ArgumentNullException.ThrowIfNull(argument);
        if (argument.Length > 0
            && !argument.Any(character => char.IsWhiteSpace(character) || character == '"'))
        {
            return argument;
        }

        var builder = new StringBuilder(argument.Length + 2);
        builder.Append('"');
        var pendingBackslashes = 0;
        foreach (var character in argument)
        {
            // Backslashes are held back until the next character shows whether they precede a
            // quote and must be doubled.
            if (character == '\\')
            {
                pendingBackslashes++;
            }
            else if (character == '"')
            {
                builder
                    .Append('\\', (pendingBackslashes * 2) + 1)
                    .Append('"');
                pendingBackslashes = 0;
            }
            else
            {
                builder.Append('\\', pendingBackslashes).Append(character);
                pendingBackslashes = 0;
            }
        }
        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        builder.Append('\\', pendingBackslashes * 2);
        return builder.Append('"').ToString();
    }

    /// <summary>
    /// Ordinal, so the match is case-sensitive, and a longer name such as the name plus "-x" does
    /// not match.
    /// </summary>
    private static bool IsHandoffArgument(string argument)
    {
        return argument.Equals(PrivilegedHandoffArgumentName, StringComparison.Ordinal)
            || argument.StartsWith(
                PrivilegedHandoffArgumentPrefix,
                StringComparison.Ordinal);
    }
}
