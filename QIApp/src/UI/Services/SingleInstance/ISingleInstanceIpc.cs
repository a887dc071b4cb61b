namespace QI.App.UI.Services;

/// <summary>How a message sent to the single-instance owner ended.</summary>
public enum SingleInstanceSendStatus
{
    /// <summary>The owner accepted the message.</summary>
    Completed,
    /// <summary>The owner answered but no handler accepted the message.</summary>
    Busy,
    /// <summary>No owner was listening.</summary>
    NoServer,
    /// <summary>The owner did not answer in time.</summary>
    Timeout,
    /// <summary>The exchange broke off, or the owner could not be verified.</summary>
    Failed,
}

/// <summary>The answer to one message, with the process id of the owner that answered, when known.</summary>
public sealed record SingleInstanceSendResult(SingleInstanceSendStatus Status, int? ServerProcessId);

/// <summary>What a starting client does after it asked for the single-instance lease.</summary>
public enum SingleInstanceStartupOutcome
{
    StartupOwnershipRetained,
    ExitAcknowledged,
    ExitFailedClosed,
}

/// <summary>
/// The per-user lease and the pipe between client instances: the owner serves messages, every
/// other instance sends them to it.
/// </summary>
public interface ISingleInstanceIpc : IDisposable
{
    /// <summary>True when this process holds the lease and so is the owner.</summary>
    bool OwnsLease { get; }

    /// <summary>Raised for each message; a handler returns whether it accepted the message.</summary>
    event Func<string, bool>? MessageReceived;

    void StartServer();

    Task<SingleInstanceSendResult> SendAsync(string message, TimeSpan connectTimeout, TimeSpan responseTimeout, CancellationToken cancellationToken);

    /// <summary>Completes once every message received so far has been answered.</summary>
    Task WaitForAcknowledgementAsync(CancellationToken cancellationToken = default);
}

/// <summary>Verifies and ends another client process.</summary>
public interface IClientProcessTakeover
{
    /// <summary>True when the process runs the same product executable for the same user.</summary>
    bool IsVerifiedPeer(int processId);

    /// <summary>Ends a verified owner process and waits for it to exit; false when it could not.</summary>
    bool TryEndOwner(int processId, TimeSpan exitTimeout);
}
