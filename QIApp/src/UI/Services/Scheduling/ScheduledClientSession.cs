/*
 * Admits one scheduled run at a time and tracks it through a lock-guarded cancellation source and
 * request id. RunAsync refuses or starts a run synchronously and announces an accepted run's
 * completion task through RunAccepted. The run waits until the foreground is idle, then a freshly
 * created runtime does the work. RequestStop is final: it cancels the current run and makes every
 * later request end as Cancelled.
 */
using Microsoft.Extensions.Logging;

namespace QI.App.UI.Services;

/// <summary>
/// Runs one scheduled run at a time: each waits until no user-started operation is in progress,
/// then gets a fresh runtime from the factory, so it works on the current view models.
/// </summary>
public sealed class ScheduledClientSession(
    Func<IScheduledUpdateRuntime> runtimeFactory,
    IForegroundActivityGate foregroundGate,
    ILogger<ScheduledClientSession> logger) : IScheduledClientSession
{
    private readonly object _sync = new();
    private CancellationTokenSource? _running;
    private Guid _runningRequestId;
    private bool _stopped;

    public event Action<Guid, Task<int>>? RunAccepted;

    public bool IsRunning
    {
        get
        {
            lock (_sync)
                return _running is not null;
        }
    }

    public Task<int> RunAsync(Guid requestId, ScheduledUpdateSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        CancellationTokenSource cancellation;
        lock (_sync)
        {
            if (_stopped || _running is not null)
            {
                // After a stop the refusal is Cancelled; a repeat of the running request gets
                // RequestedExitReady; any other request while one runs gets Blocked.
                var refusal = _stopped ? ScheduledRunExit.Cancelled
                    : requestId == _runningRequestId ? ScheduledRunExit.RequestedExitReady
                    : ScheduledRunExit.Blocked;
                logger.LogInformation("Scheduled run {RequestId} was not started: {Refusal}.", requestId, refusal);
                return Task.FromResult((int)refusal);
            }

            // The slot is claimed inside the lock so two concurrent callers cannot both start; the
            // run itself begins outside it.
            _running = cancellation = new CancellationTokenSource();
            _runningRequestId = requestId;
        }

        var completion = RunCoreAsync(requestId, selection, cancellation);
        // Raised after the run has begun, so a handler may receive a task that is already
        // complete.
        RunAccepted?.Invoke(requestId, completion);
        return completion;
    }

    public void RequestStop()
    {
        lock (_sync)
        {
            _stopped = true;
            _running?.Cancel();
        }
    }

    private async Task<int> RunCoreAsync(Guid requestId, ScheduledUpdateSelection selection, CancellationTokenSource cancellation)
    {
        ScheduledRunExit exit;
        try
        {
            await foregroundGate.WaitUntilIdleAsync(cancellation.Token);
            logger.LogInformation("Scheduled run {RequestId} ({Selection}) started.", requestId, selection);
            // The factory is called only after the wait, so the runtime sees the view models as
            // they are when the run begins.
            exit = await runtimeFactory().RunAsync(requestId, selection, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            exit = ScheduledRunExit.Cancelled;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Scheduled run {RequestId} failed.", requestId);
            exit = ScheduledRunExit.Failed;
        }
        finally
        {
            // Cleared under the lock before the source is disposed, so RequestStop, which cancels
            // under the same lock, never reaches a disposed source.
            lock (_sync)
                _running = null;
            cancellation.Dispose();
        }

        logger.LogInformation("Scheduled run {RequestId} ended: {Exit}.", requestId, exit);
        return (int)exit;
    }
}
