using System.ComponentModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Resources;
using Microsoft.Extensions.Logging;

namespace QI.App.UI.Diagnostics;

/// <summary>What kind of failure it is.</summary>
public enum FailureClassification
{
    /// <summary>The operation was cancelled as asked.</summary>
    Cancelled,
    /// <summary>The machine, its files or the network failed, not QuickInstaller.</summary>
    Environmental,
    /// <summary>A file or component of QuickInstaller or its runtime is missing.</summary>
    MissingResource,
    /// <summary>Anything else: a defect.</summary>
    Unexpected,
}

/// <summary>How a failure is logged locally and whether it may be sent as a diagnostic.</summary>
public sealed record FailureDecision(LogLevel LocalLogLevel, FailureClassification Classification, bool IsDiagnosticEligible);

/// <summary>Decides how a failure is logged and whether it is worth a diagnostic.</summary>
public static class FailureClassifier
{
    public static FailureDecision Classify(FailureContext failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        var exception = Unwrap(failure.Exception);
        // A cancellation someone asked for is an outcome, not a failure; one nobody asked for
        // (a timeout) tells of the environment.
        if (exception is OperationCanceledException)
        {
            return failure.CancellationOrigin != CancellationOrigin.None || failure.CancellationToken.IsCancellationRequested
                ? new(LogLevel.Information, FailureClassification.Cancelled, false)
                : new(LogLevel.Warning, FailureClassification.Environmental, false);
        }
        if (IsMissingResource(exception))
            return new(LogLevel.Warning, FailureClassification.MissingResource, false);
        if (exception is IOException or UnauthorizedAccessException or HttpRequestException or SocketException
            or Win32Exception or TimeoutException)
            return new(LogLevel.Warning, FailureClassification.Environmental, false);
        // Only QuickInstaller's own defects are sent as diagnostics.
        return new(LogLevel.Error, FailureClassification.Unexpected, failure.Ownership == FailureOwnership.QuickInstaller);
    }

    private static bool IsMissingResource(Exception exception)
        => exception is DllNotFoundException or FileLoadException or MissingManifestResourceException
            || exception is FileNotFoundException { FileName: { } fileName } && fileName.Contains(", Version=", StringComparison.Ordinal);

    /// <summary>The exception the wrappers of tasks, reflection and type initializers carry.</summary>
    private static Exception Unwrap(Exception exception)
    {
        while (true)
        {
            var inner = exception switch
            {
                AggregateException { InnerExceptions.Count: 1 } aggregate => aggregate.InnerExceptions[0],
                TargetInvocationException or TypeInitializationException => exception.InnerException,
                _ => null,
            };
            if (inner is null)
                return exception;
            exception = inner;
        }
    }
}
