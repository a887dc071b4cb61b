/*
 * Waits for a handoff outcome through the gate and, for any non-default outcome, cancels the
 * pending adoption, then terminates and disposes whatever process the adoption still produced.
 * Unexpected failures go to a caller-supplied observer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QI.PrivilegedOperations;

internal static class PrivilegedHandoffContinuationCleanup
{
    public static async Task<PrivilegedHandoffContinuationOutcome> WaitForOutcomeAsync<TAdoption>(
        Task<TAdoption> adoptionTask,
        Task sourceExit,
        Task timeout,
        CancellationTokenSource adoptionCancellation,
        Action<TAdoption> terminate,
        Func<Exception, ValueTask> observeFailure)
        where TAdoption : IDisposable
    {
        ArgumentNullException.ThrowIfNull(adoptionTask);
        ArgumentNullException.ThrowIfNull(sourceExit);
        ArgumentNullException.ThrowIfNull(timeout);
        ArgumentNullException.ThrowIfNull(adoptionCancellation);
        ArgumentNullException.ThrowIfNull(terminate);
        ArgumentNullException.ThrowIfNull(observeFailure);

        var outcome = await PrivilegedHandoffContinuationGate.WaitForAdoptionAsync(
            adoptionTask,
            sourceExit,
            timeout).ConfigureAwait(false);
        // A default outcome returns at once, leaving the adoption task running and its
        // cancellation source untouched.
        if (outcome == default)
        {
            return outcome;
        }

        // Cancelling before the await lets a pending adoption that observes the token end early
        // instead of stalling this cleanup.
        adoptionCancellation.Cancel();

        try
        {
            // Disposal runs after terminate even if terminate throws, and that exception then
            // reaches observeFailure.
            using var adoptedProcess = await adoptionTask.ConfigureAwait(false);
            terminate(adoptedProcess);
        }
        catch (OperationCanceledException)
            when (adoptionCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await observeFailure(exception).ConfigureAwait(false);
        }

        return outcome;
    }
}
