namespace QI.PrivilegedOperations;

/// <summary>What ended the wait for a handed-off host to be adopted; the default is a finished adoption.</summary>
public enum PrivilegedHandoffContinuationOutcome
{
    Adopted,
    SourceExited,
    Expired,
}

public static class PrivilegedHandoffContinuationGate
{
    /// <summary>
    /// Waits until the adoption finishes, the process that handed the host off exits, or the
    /// handoff expires, whichever comes first; an adoption that finishes first wins ties.
    /// </summary>
    public static async Task<PrivilegedHandoffContinuationOutcome> WaitForAdoptionAsync(Task adoption, Task sourceExit, Task timeout)
    {
        await Task.WhenAny(adoption, sourceExit, timeout).ConfigureAwait(false);
        if (adoption.IsCompleted)
            return PrivilegedHandoffContinuationOutcome.Adopted;
        return sourceExit.IsCompleted ? PrivilegedHandoffContinuationOutcome.SourceExited : PrivilegedHandoffContinuationOutcome.Expired;
    }
}
