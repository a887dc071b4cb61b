namespace QI.App.UI.Services;

/// <summary>Tells whether a user-started operation is in progress in the client.</summary>
public interface IForegroundActivityGate
{
    /// <summary>True when no user-started operation is in progress.</summary>
    bool IsIdle { get; }

    /// <summary>Completes once no user-started operation is in progress.</summary>
    Task WaitUntilIdleAsync(CancellationToken cancellationToken);
}
