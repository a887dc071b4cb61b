namespace QI.App.UI.Diagnostics;

/// <summary>Runs the steps that release the client's resources at exit.</summary>
public static class ApplicationExitCleanup
{
    /// <summary>Runs every step, whatever an earlier one did; each failure goes to <paramref name="observeFailure"/>.</summary>
    public static void Execute(IEnumerable<Action> cleanupSteps, Action<Exception> observeFailure)
    {
        ArgumentNullException.ThrowIfNull(cleanupSteps);
        ArgumentNullException.ThrowIfNull(observeFailure);
        foreach (var step in cleanupSteps)
        {
            try
            {
                step();
            }
            catch (Exception exception)
            {
                try
                {
                    observeFailure(exception);
                }
                catch (Exception observerException)
                {
                    System.Diagnostics.Trace.WriteLine(observerException.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Runs the steps, then ends the process. A watchdog ends it after <paramref name="watchdogTimeout"/>
    /// when a step hangs; the process is ended once either way.
    /// </summary>
    public static void ExecuteAndTerminate(
        IEnumerable<Action> cleanupSteps,
        Action<Exception> observeLocalFailure,
        Action terminateProcess,
        TimeSpan watchdogTimeout)
    {
        ArgumentNullException.ThrowIfNull(terminateProcess);
        var terminated = 0;
        void TerminateOnce()
        {
            if (Interlocked.Exchange(ref terminated, 1) == 0)
                terminateProcess();
        }

        using var watchdog = new Timer(_ => TerminateOnce(), null, watchdogTimeout, Timeout.InfiniteTimeSpan);
        try
        {
            Execute(cleanupSteps, observeLocalFailure);
        }
        finally
        {
            TerminateOnce();
        }
    }
}
