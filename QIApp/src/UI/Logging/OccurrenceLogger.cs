using Microsoft.Extensions.Logging;
using QI.App.UI.Diagnostics;

namespace QI.App.UI.Logging;

/// <summary>Logs a failure under its occurrence id, never throwing from a failure handler.</summary>
public static class OccurrenceLogger
{
    /// <summary>False when logging itself failed; the failure is then only traced.</summary>
    public static bool TryLogOccurrence(
        this ILogger logger,
        FailureOccurrence occurrence,
        LogLevel level,
        EventId eventId,
        Exception? exception,
        string message,
        params object?[] args)
    {
        try
        {
            using (logger.BeginScope(new Dictionary<string, object?> { ["FailureOccurrenceId"] = occurrence.Id }))
                logger.Log(level, eventId, exception, message, args);
            return true;
        }
        catch (Exception loggingException)
        {
            System.Diagnostics.Trace.WriteLine(loggingException.ToString());
            return false;
        }
    }
}
