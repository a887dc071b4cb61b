namespace QI.PrivilegedOperations;

/// <summary>How a privileged operation ended.</summary>
public enum PrivilegedExecutionOutcome
{
    Completed,
    Failed,
    Rejected,
    Cancelled,
}

/// <summary>
/// The result of one privileged operation, as the host reports it and the client reads it;
/// <see cref="Handoff"/> is the descriptor a PrepareHandoff request prepared, and
/// <see cref="OwnedTaskConfigurationResult"/> what a ConfigureOwnedTasks request read back.
/// </summary>
public sealed record PrivilegedExecutionResult(
    PrivilegedExecutionOutcome Outcome,
    int? ExitCode = null,
    string? Error = null,
    PrivilegedHostHandoffDescriptor? Handoff = null,
    OwnedTaskConfigurationResult? OwnedTaskConfigurationResult = null);

/// <summary>An operation that passed its checks and is ready to run; disposing it releases what it holds.</summary>
public interface IPreparedPrivilegedOperation : IAsyncDisposable
{
    Task<PrivilegedExecutionResult> ExecuteAsync(CancellationToken cancellationToken);
}

/// <summary>
/// What preparing an operation gives: either a final result (nothing left to run) or a prepared
/// operation that the caller executes and then disposes.
/// </summary>
public sealed class PrivilegedOperationPreparation
{
    private PrivilegedOperationPreparation(PrivilegedExecutionResult? result, IPreparedPrivilegedOperation? operation)
    {
        Result = result;
        Operation = operation;
    }

    public PrivilegedExecutionResult? Result { get; }

    public IPreparedPrivilegedOperation? Operation { get; }

    public static PrivilegedOperationPreparation Complete(PrivilegedExecutionResult result) =>
        new(result ?? throw new ArgumentNullException(nameof(result)), null);

    public static PrivilegedOperationPreparation Ready(IPreparedPrivilegedOperation operation) =>
        new(null, operation ?? throw new ArgumentNullException(nameof(operation)));

    /// <summary>Runs the prepared operation, if any, and disposes it on every path.</summary>
    public async Task<PrivilegedExecutionResult> ExecuteAsync(CancellationToken cancellationToken)
    {
        if (Operation is null)
            return Result!;
        await using (Operation.ConfigureAwait(false))
            return await Operation.ExecuteAsync(cancellationToken).ConfigureAwait(false);
    }
}
