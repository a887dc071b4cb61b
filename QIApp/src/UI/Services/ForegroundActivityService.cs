namespace QI.App.UI.Services;

/// <summary>
/// Tracks the user-started operations in progress: each marks itself busy with
/// <see cref="BeginOperation"/> and disposes the result when it ends.
/// </summary>
public sealed class ForegroundActivityService : IForegroundActivityGate
{
    private readonly object _sync = new();
    private int _operations;
    private TaskCompletionSource _idle = CreateIdle(completed: true);

    public bool IsIdle
    {
        get
        {
            lock (_sync)
                return _operations == 0;
        }
    }

    /// <summary>Raised with true when the first operation begins and with false when the last one ends.</summary>
    public event Action<bool>? BusyChanged;

    /// <summary>Marks a user-started operation in progress until the returned object is disposed.</summary>
    public IDisposable BeginOperation()
    {
        bool first;
        lock (_sync)
        {
            first = _operations++ == 0;
            if (first)
                _idle = CreateIdle(completed: false);
        }
        if (first)
            BusyChanged?.Invoke(true);
        return new Operation(this);
    }

    public Task WaitUntilIdleAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
            return _idle.Task.WaitAsync(cancellationToken);
    }

    private void EndOperation()
    {
        TaskCompletionSource? idle = null;
        lock (_sync)
        {
            if (--_operations == 0)
                idle = _idle;
        }
        if (idle is not null)
        {
            idle.TrySetResult();
            BusyChanged?.Invoke(false);
        }
    }

    private static TaskCompletionSource CreateIdle(bool completed)
    {
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (completed)
            idle.SetResult();
        return idle;
    }

    private sealed class Operation(ForegroundActivityService owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                owner.EndOperation();
        }
    }
}
