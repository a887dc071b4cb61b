namespace QI.App;

/// <summary>Whether a process's end could be observed.</summary>
internal enum ProcessOutcome
{
    Completed,
    Failed,
}

/// <summary>How a process ended; the exit code is known only for a completed one.</summary>
internal sealed record ProcessExitResult(ProcessOutcome Outcome, int? ExitCode);
