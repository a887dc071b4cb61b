/*
 * Tests start-up failure handling. Classification is driven by exception kind, by whether the
 * token was cancelled and by ownership. An occurrence is presented only once, whichever handler
 * reaches it. Exit cleanup and its watchdog are exercised, along with the gate for a missing
 * rendering runtime and the check for runtime files deleted from disk.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using QI.App;
using QI.App.UI.Diagnostics;
using Xunit;

namespace QuickInstaller.Tests.Startup;

public sealed class FailureHandlingTests
{
    /// <summary>
    /// Each row gives the exception, whether the token is cancelled, the ownership, and then the
    /// expected classification, log level and whether the failure may be sent. The
    /// TypeInitializationException row expects MissingResource, so the classifier has to look at
    /// the inner DllNotFoundException.
    /// </summary>
    public static TheoryData<Exception, bool, FailureOwnership, FailureClassification, LogLevel, bool> Failures => new()
    {
        // A cancellation that was asked for, even wrapped by a task, is an outcome.
        { new AggregateException(new OperationCanceledException()), true, FailureOwnership.QuickInstaller, FailureClassification.Cancelled, LogLevel.Information, false },
        // One nobody asked for is a timeout of the environment.
        { new TaskCanceledException(), false, FailureOwnership.QuickInstaller, FailureClassification.Environmental, LogLevel.Warning, false },
        { new Win32Exception(5), false, FailureOwnership.QuickInstaller, FailureClassification.Environmental, LogLevel.Warning, false },
        { new TypeInitializationException("T", new DllNotFoundException("Unable to load DLL 'x.dll'")), false, FailureOwnership.QuickInstaller, FailureClassification.MissingResource, LogLevel.Warning, false },
        { new InvalidOperationException(), false, FailureOwnership.QuickInstaller, FailureClassification.Unexpected, LogLevel.Error, true },
        // Only QuickInstaller's own defects are sent.
        { new InvalidOperationException(), false, FailureOwnership.Unknown, FailureClassification.Unexpected, LogLevel.Error, false },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Classifier_decides_by_kind_cancellation_and_ownership(
        Exception exception, bool cancelled, FailureOwnership ownership, FailureClassification classification, LogLevel level, bool eligible)
    {
        // Only the exception, its ownership and the token's state vary. The cancellation origin,
        // the flag and the expectation stay fixed so that they don't affect the result.
        var failure = new FailureContext(FailureOccurrence.For(exception), exception, ownership, CancellationOrigin.None, false,
            FailureExpectation.Unexpected, new CancellationToken(cancelled));

        // FailureDecision is compared as a whole, so level, classification and eligibility must
        // all match.
        Assert.Equal(new FailureDecision(level, classification, eligible), FailureClassifier.Classify(failure));
    }

    [Fact]
    public void An_occurrence_is_presented_once_whichever_handler_meets_it()
    {
        var exception = new InvalidOperationException();

        // For returns the same object for the same exception, so the second claim sees the first
        // one. A new exception gets its own unclaimed occurrence.
        Assert.True(FailureOccurrence.For(exception).TryClaimPresentation());
        Assert.False(FailureOccurrence.For(exception).TryClaimPresentation());
        Assert.Same(FailureOccurrence.For(exception), FailureOccurrence.For(exception));
        Assert.True(FailureOccurrence.For(new InvalidOperationException()).TryClaimPresentation());
    }

    [Fact]
    public void Exit_cleanup_runs_every_step_past_a_failing_one_and_terminates_once()
    {
        var ran = new List<int>();
        var observed = new List<string>();
        var terminations = 0;

        // The first and third steps throw, yet the second and fourth still run. The observer
        // receives each failure, and its own exception must not stop the remaining steps. The
        // one-minute watchdog is never reached here.
        ApplicationExitCleanup.ExecuteAndTerminate([
            () => throw new InvalidOperationException("first"),
            () => ran.Add(2),
            () => throw new IOException("third"),
            () => ran.Add(4),
        ], failure => { observed.Add(failure.Message); throw new Exception("observer"); }, () => terminations++, TimeSpan.FromMinutes(1));

        // Only the steps that don't throw add to the list, in their original order.
        Assert.Equal([2, 4], ran);
        Assert.Equal(["first", "third"], observed);
        // Termination happens once, after all steps have run.
        Assert.Equal(1, terminations);
    }

    [Fact]
    public void Exit_watchdog_terminates_while_a_step_hangs()
    {
        using var terminated = new ManualResetEventSlim();
        var terminations = 0;

        // The step blocks for up to ten seconds until termination signals it. The 50 ms watchdog
        // must call terminate while the step still hangs, which releases it. A count of one
        // afterwards shows that finishing the steps does not terminate a second time.
        ApplicationExitCleanup.ExecuteAndTerminate(
            [() => Assert.True(terminated.Wait(TimeSpan.FromSeconds(10)))],
            _ => { },
            () => { Interlocked.Increment(ref terminations); terminated.Set(); },
            TimeSpan.FromMilliseconds(50));

        Assert.Equal(1, terminations);
    }

    [Fact]
    public void Rendering_gate_presents_and_exits_once_and_leaves_other_failures()
    {
        var gate = new RenderingRuntimeFailureGate();
        var presented = 0;
        var exits = new List<int>();
        var missing = new TypeInitializationException("System.Windows.Media.MediaContext",
            new DllNotFoundException("Unable to load DLL 'wpfgfx_cor3.dll' or one of its dependencies"));

        // The first rendering failure is handled, presented and followed by an exit.
        Assert.True(gate.TryHandle(missing, null, () => presented++, exits.Add));
        // A second rendering failure, here a missing PresentationCore, is handled but is neither
        // presented nor followed by another exit.
        Assert.True(gate.TryHandle(new FileNotFoundException("x", "PresentationCore, Version=10.0.0.0"), null, () => presented++, exits.Add));
        // A DLL unrelated to rendering is not the gate's concern and is left to the other
        // handlers.
        Assert.False(gate.TryHandle(new DllNotFoundException("Unable to load DLL 'other.dll'"), null, () => presented++, exits.Add));

        Assert.Equal(1, presented);
        Assert.Equal([RenderingRuntimeFailureGate.ExitCode], exits);
    }

    [Fact]
    public void A_missing_runtime_file_is_one_the_runtime_lists_outside_the_launch_directory_that_is_gone()
    {
        var root = Directory.CreateTempSubdirectory("qi-tpa").FullName;
        var app = Path.Combine(root, "app");
        var present = Path.Combine(root, "shared", "System.Present.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(present)!);
        File.WriteAllText(present, "");
        // The list joins three paths with the platform path separator: a listed file outside the
        // app folder that was never created, a listed file that exists, and a file inside the app
        // folder.
        var list = string.Join(Path.PathSeparator,
            Path.Combine(root, "shared", "System.Gone.dll"), present, Path.Combine(app, "QuickInstaller.Own.dll"));
        // FileName carries a full assembly display name, and the gate must match it to a listed
        // file by its simple name.
        static Exception Load(string name) => new FileNotFoundException("missing", name + ", Version=10.0.0.0, Culture=neutral");

        // Only the listed file that is outside the launch directory and gone counts, even when
        // wrapped in a TypeInitializationException.
        Assert.True(RemovedRuntimeFilesGate.IsMissingRuntimeFile(new TypeInitializationException("T", Load("System.Gone")), list, app));
        Assert.False(RemovedRuntimeFilesGate.IsMissingRuntimeFile(Load("System.Present"), list, app));
        Assert.False(RemovedRuntimeFilesGate.IsMissingRuntimeFile(Load("QuickInstaller.Own"), list, app));
        Assert.False(RemovedRuntimeFilesGate.IsMissingRuntimeFile(Load("System.Unlisted"), list, app));
        // With no list, nothing can be judged missing.
        Assert.False(RemovedRuntimeFilesGate.IsMissingRuntimeFile(Load("System.Gone"), null, app));
        Directory.Delete(root, true);
    }
}
