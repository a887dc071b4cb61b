/*
 * Checks PrivilegedHandoffContinuationCleanup.WaitForOutcomeAsync, which races an adoption task
 * against a source-exit task and an expiry task. When adoption wins, nothing is cancelled or
 * ended. Otherwise the method requests cancellation and cleans up whatever the adoption still
 * produces. A late adopted process is passed to the terminate callback and disposed, a fault goes
 * to the failure callback, and a cancellation is dropped.
 */
using QI.PrivilegedOperations;
using Xunit;

namespace QuickInstaller.Tests.PrivilegedOperations;

public sealed class PrivilegedHandoffContinuationCleanupTests
{
    /// <summary>
    /// Stands in for the adopted result and only records that it was disposed.
    /// </summary>
    private sealed class AdoptedProcess : IDisposable
    {
        public bool Disposed;

        public void Dispose() => Disposed = true;
    }

    [Fact]
    public async Task FinishedAdoptionIsLeftAlone()
    {
        var adopted = new AdoptedProcess();
        using var cancellation = new CancellationTokenSource();
        var terminated = false;

        var outcome = await PrivilegedHandoffContinuationCleanup.WaitForOutcomeAsync(
            Task.FromResult(adopted), Task.CompletedTask, Task.CompletedTask, cancellation, _ => terminated = true, _ => ValueTask.CompletedTask);

        Assert.Equal(PrivilegedHandoffContinuationOutcome.Adopted, outcome);
        Assert.False(cancellation.IsCancellationRequested || terminated || adopted.Disposed);
    }

    [Theory]
    [InlineData(true, "cancelled", false, false)]
    [InlineData(false, "completed", true, false)]
    [InlineData(false, "faulted", false, true)]
    public async Task UnfinishedAdoptionIsCancelledAndALateAdopterEnded(bool sourceExited, string lateAdoption, bool ended, bool observed)
    {
        var adopted = new AdoptedProcess();
        using var cancellation = new CancellationTokenSource();
        var adoption = new TaskCompletionSource<AdoptedProcess>();
        // What the adoption still does once it is cancelled.
        cancellation.Token.Register(() => _ = lateAdoption switch
        {
            "completed" => adoption.TrySetResult(adopted),
            "faulted" => adoption.TrySetException(new IOException("pipe broke")),
            _ => adoption.TrySetCanceled(cancellation.Token),
        });
        var terminated = new List<AdoptedProcess>();
        var failures = new List<Exception>();

        var outcome = await PrivilegedHandoffContinuationCleanup.WaitForOutcomeAsync(
            adoption.Task,
            sourceExited ? Task.CompletedTask : new TaskCompletionSource().Task,
            sourceExited ? new TaskCompletionSource().Task : Task.CompletedTask,
            cancellation,
            terminated.Add,
            exception =>
            {
                failures.Add(exception);
                return ValueTask.CompletedTask;
            });

        Assert.Equal(sourceExited ? PrivilegedHandoffContinuationOutcome.SourceExited : PrivilegedHandoffContinuationOutcome.Expired, outcome);
        // Cancellation is requested whenever adoption lost the race, whatever the adoption does
        // afterwards.
        Assert.True(cancellation.IsCancellationRequested);
        Assert.Equal(ended, terminated.Count == 1 && adopted.Disposed);
        // Only the faulted late adoption reports its IOException; a cancelled one reports nothing.
        Assert.Equal(observed, failures is [IOException]);
    }
}
