/*
 * Collects failure diagnostics in a bounded in-memory channel and, after one start, drains them on
 * a background task that posts each one to the web service's diagnostics endpoint. Reporters call
 * TryQueue from any thread; it converts the failure to a report at queue time and writes only
 * while the consent setting is true. Consent is checked both when queuing and when sending.
 * StartAsync launches the sender at most once and ties it to the first caller's cancellation
 * token.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using QI.App.UI.Services;
using QI.App.Web;

namespace QI.App.UI.Diagnostics;

/// <summary>
/// Queues the diagnostics of failures while the user shares them ("DiagnosticSharing" in the
/// settings) and, once started, sends them to QuickInstaller's web service.
/// </summary>
public sealed class DiagnosticReportQueue(
    SettingsStorageService settings,
    QIWebServiceClient webService,
    ILogger<DiagnosticReportQueue> logger) : IFailureReporter, IDiagnosticLifecycleService
{
    public const string ConsentSetting = "DiagnosticSharing";
    internal const string DiagnosticsPath = "api/diagnostics";

    // The oldest waiting diagnostic makes room when a burst of failures fills the queue.
    private readonly Channel<DiagnosticReport> _queue = Channel.CreateBounded<DiagnosticReport>(
        new BoundedChannelOptions(32) { FullMode = BoundedChannelFullMode.DropOldest });
    private int _started;

    /// <summary>
    /// Only an explicit true counts as sharing; a missing setting (null) and false both mean no.
    /// </summary>
    private bool IsShared => settings.GetUserSetting<bool?>(ConsentSetting, null) == true;

    public bool TryQueue(FailureContext failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        // With sharing off, no report is built. With DropOldest, a full queue evicts its oldest
        // entry instead of rejecting this one.
        return IsShared && _queue.Writer.TryWrite(DiagnosticReport.From(failure));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Only the call that flips 0 to 1 starts the sender, so repeated or concurrent calls are
        // harmless and their tokens are ignored.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            // Task.Run gets CancellationToken.None, so the token is observed only inside the
            // sending loop, not before the task starts.
            ProductOwnedTaskRegistry.Register(
                Task.Run(() => SendQueuedAsync(cancellationToken), CancellationToken.None),
                new FailureOperationContext("Diagnostics", "SendDiagnostics", nameof(DiagnosticReportQueue), "Failed", false, FailureOperationOutcomeCode.Unknown));
        }
        return Task.CompletedTask;
    }

    private async Task SendQueuedAsync(CancellationToken cancellationToken)
    {
        // The writer is never completed, so this loop ends only when the token is cancelled, which
        // throws out of the task.
        await foreach (var report in _queue.Reader.ReadAllAsync(cancellationToken))
        {
            // Consent is read again at sending time: a diagnostic queued before the user stopped
            // sharing is dropped.
            if (!IsShared)
                continue;
            // Only network failures and timeouts or cancellations are logged and skipped so the
            // loop goes on; any other exception ends the sender task.
            try
            {
                await webService.PostAsync(DiagnosticsPath, report, cancellationToken);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                logger.LogWarning(exception, "Sending the diagnostic of failure {FailureOccurrenceId} failed.", report.OccurrenceId);
            }
        }
    }

    /// <summary>What is sent of a failure.</summary>
    internal sealed record DiagnosticReport(
        Guid OccurrenceId,
        string Classification,
        string Ownership,
        string Expectation,
        bool Recovered,
        string ExceptionType,
        string Exception,
        FailureOperationContext? Operation,
        string? ClientVersion,
        string OperatingSystem,
        DateTimeOffset OccurredAt)
    {
        /// <summary>
        /// The classification is computed again here, and the timestamp is taken when the report is
        /// built. The type name falls back to the short name when FullName is null.
        /// </summary>
        public static DiagnosticReport From(FailureContext failure) => new(
            failure.Occurrence.Id,
            FailureClassifier.Classify(failure).Classification.ToString(),
            failure.Ownership.ToString(),
            failure.Expectation.ToString(),
            failure.Recovered,
            failure.Exception.GetType().FullName ?? failure.Exception.GetType().Name,
            failure.Exception.ToString(),
            failure.Operation,
            QIWebServiceClient.ClientVersion,
            RuntimeInformation.OSDescription,
            DateTimeOffset.UtcNow);
    }
}
