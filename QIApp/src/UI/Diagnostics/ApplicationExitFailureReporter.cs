/*
 * Turns an exception from an exit cleanup step into an unexpected, shutdown-origin failure context
 * and classifies it. It logs the failure at the level the classification chooses. It hands the
 * failure to the reporter only when the classification marks it as diagnostic-eligible. Any
 * exception from this reporting path goes only to trace output.
 */
using Microsoft.Extensions.Logging;
using QI.App.UI.Logging;

namespace QI.App.UI.Diagnostics;

/// <summary>Reports a failed exit cleanup step: logged, and queued as a diagnostic when eligible.</summary>
public static class ApplicationExitFailureReporter
{
    /// <summary>Never throws, so the remaining cleanup steps still run.</summary>
    public static void Report(Exception exception, ILogger? logger, IFailureReporter failureReporter)
    {
        try
        {
            var failure = FailureContext.QuickInstaller(
                FailureOccurrence.For(exception), exception, true, FailureExpectation.Unexpected, CancellationOrigin.Shutdown, CancellationToken.None);
            var decision = FailureClassifier.Classify(failure);
            // The scope wraps only this log call, so its properties tag this entry and nothing
            // logged after it.
            using (logger?.BeginScope(DiagnosticLogScope.Owned(failure)))
            {
                logger?.TryLogOccurrence(failure.Occurrence, decision.LocalLogLevel, QuickInstallerEventIds.ExitFailure, exception,
                    "An exit cleanup step failed. FailureClassification={FailureClassification}.", decision.Classification);
            }
            if (decision.IsDiagnosticEligible)
                failureReporter.TryQueue(failure);
        }
        catch (Exception reportException)
        {
            System.Diagnostics.Trace.WriteLine(reportException.ToString());
        }
    }
}
