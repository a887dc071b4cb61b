namespace QI.App.UI.Services;

/// <summary>Runs the client's scheduled runs, one at a time.</summary>
public interface IScheduledClientSession
{
    /// <summary>Raised with the request id and the completion of each run that starts.</summary>
    event Action<Guid, Task<int>>? RunAccepted;

    /// <summary>True from a run's acceptance until it completes.</summary>
    bool IsRunning { get; }

    /// <summary>
    /// Starts a run; its completion gives a <see cref="ScheduledRunExit"/> code. A request made while
    /// another runs completes at once as Blocked, one made after <see cref="RequestStop"/> as Cancelled.
    /// </summary>
    Task<int> RunAsync(Guid requestId, ScheduledUpdateSelection selection);

    /// <summary>Stops the running run, which ends Cancelled, and refuses further runs.</summary>
    void RequestStop();
}
