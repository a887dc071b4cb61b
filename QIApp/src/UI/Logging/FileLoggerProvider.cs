/*
 * Provides loggers that turn every enabled entry into one formatted line and append it to a dated
 * file in the given folder. All loggers share the provider's scope provider, so a scope pushed
 * through any logger appears on every line written while it is open. A static lock serialises
 * appends across all provider instances in the process.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace QI.App.UI.Logging;

/// <summary>
/// Writes log entries, with their scopes and exceptions, to one file a day in a folder
/// (QuickInstaller-yyyyMMdd.log). Entries of all categories and processes go to the same file.
/// </summary>
public sealed class FileLoggerProvider(string folder) : ILoggerProvider, ISupportExternalScope
{
    private static readonly object WriteLock = new();
    /// <summary>
    /// The logging factory replaces this through SetScopeProvider; the default keeps scopes working
    /// when the provider is used on its own.
    /// </summary>
    private IExternalScopeProvider _scopes = new LoggerExternalScopeProvider();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void SetScopeProvider(IExternalScopeProvider scopeProvider) => _scopes = scopeProvider;

    public void Dispose()
    {
    }

    private void Write(string category, LogLevel level, EventId eventId, string message, Exception? exception)
    {
        // One timestamp drives both the line's time and the file name, so an entry stamped
        // 23:59:59.999 goes to that day's file even if the append happens after midnight.
        var now = DateTimeOffset.Now;
        var line = new StringBuilder()
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
            .Append(" [").Append(level).Append("] ").Append(category);
        if (eventId.Id != 0)
            line.Append('[').Append(eventId.Id).Append(']');
        line.Append(" (").Append(Environment.ProcessId).Append(')');
        // Each open scope adds " => " and its text, e.g. " => Id=7, Kind=Exit" for a structured
        // scope.
        _scopes.ForEachScope((scope, builder) => builder.Append(" => ").Append(FormatScope(scope)), line);
        line.Append(": ").AppendLine(message);
        if (exception is not null)
            line.AppendLine(exception.ToString());
        try
        {
            lock (WriteLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, $"QuickInstaller-{now:yyyyMMdd}.log"), line.ToString());
            }
        }
        catch (IOException)
        {
            // Another process holds the file for a moment; the entry is lost rather than the caller failing.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Structured scopes print as Key=Value pairs joined by commas, leaving out the
    /// {OriginalFormat} template entry. Other scopes use ToString, and a null scope gives null,
    /// which Append skips.
    /// </summary>
    private static string? FormatScope(object? scope)
        => scope is IEnumerable<KeyValuePair<string, object?>> pairs
            ? string.Join(", ", pairs.Where(pair => pair.Key != "{OriginalFormat}").Select(pair => $"{pair.Key}={pair.Value}"))
            : scope?.ToString();

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => provider._scopes.Push(state);

        /// <summary>
        /// This logger applies no minimum level of its own; every level except None is written.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
                provider.Write(category, logLevel, eventId, formatter(state, exception), exception);
        }
    }
}
