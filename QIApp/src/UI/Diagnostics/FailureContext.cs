namespace QI.App.UI.Diagnostics;

/// <summary>Whose code failed.</summary>
public enum FailureOwnership
{
    Unknown,
    QuickInstaller,
}

/// <summary>What the code that reports a failure expected of it.</summary>
public enum FailureExpectation
{
    Unknown,
    /// <summary>No handler expected it: it reached an unhandled-exception handler.</summary>
    Unexpected,
    /// <summary>It faulted a task that nobody awaited.</summary>
    Unobserved,
    /// <summary>It can only come from a defect.</summary>
    Bug,
}

/// <summary>Who asked for the cancellation behind a failure, when the reporter knows.</summary>
public enum CancellationOrigin
{
    None,
    User,
    Shutdown,
}

/// <summary>A failure with what its reporter knows about it, classified and queued as a diagnostic.</summary>
public sealed record FailureContext(
    FailureOccurrence Occurrence,
    Exception Exception,
    FailureOwnership Ownership,
    CancellationOrigin CancellationOrigin,
    bool Recovered,
    FailureExpectation Expectation,
    CancellationToken CancellationToken)
{
    /// <summary>The operation that failed, when known.</summary>
    public FailureOperationContext? Operation { get; init; }

    /// <summary>A failure in QuickInstaller's own code.</summary>
    public static FailureContext QuickInstaller(
        FailureOccurrence occurrence,
        Exception exception,
        bool recovered,
        FailureExpectation expectation,
        CancellationOrigin cancellationOrigin,
        CancellationToken cancellationToken)
        => new(occurrence, exception, FailureOwnership.QuickInstaller, cancellationOrigin, recovered, expectation, cancellationToken);
}
