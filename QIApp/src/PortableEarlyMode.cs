using System.Security.Cryptography;
using System.Text;

namespace QI.App;

/// <summary>
/// A portable build can be started early, by whatever unpacked it, with <see cref="Argument"/>;
/// that launcher waits on a named event derived from the executable's path until the client is
/// ready for the user.
/// </summary>
public static class PortableEarlyMode
{
    public const string Argument = "--portable-early";

    /// <summary>Signals readiness when started early and the launcher still waits; otherwise does nothing.</summary>
    public static Task AcknowledgeReadinessAsync(IReadOnlyList<string> arguments, string processPath, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        cancellationToken.ThrowIfCancellationRequested();
        if (!arguments.Contains(Argument, StringComparer.OrdinalIgnoreCase))
            return Task.CompletedTask;
        if (EventWaitHandle.TryOpenExisting(ReadinessEventName(processPath), out var readiness))
        {
            using (readiness)
                readiness.Set();
        }
        return Task.CompletedTask;
    }

    /// <summary>Local\QuickInstaller.PortableReady.{hash of the full, upper-cased executable path}.</summary>
    public static string ReadinessEventName(string processPath)
        => @"Local\QuickInstaller.PortableReady." + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(processPath).ToUpperInvariant())))[..32];
}
