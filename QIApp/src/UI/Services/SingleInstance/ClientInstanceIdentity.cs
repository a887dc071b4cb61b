using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace QI.App.UI.Services;

/// <summary>
/// The names of one user's single-instance lease and pipe. They are kept apart per user, session and
/// edition, the edition being the executable the client runs from (peers are verified against it).
/// </summary>
public sealed record ClientInstanceIdentity(string LeaseName, string PipeName)
{
    public static ClientInstanceIdentity Current { get; } = ForCurrentProcess();

    private static ClientInstanceIdentity ForCurrentProcess()
    {
        string? user;
        if (OperatingSystem.IsWindows())
        {
            using var windowsIdentity = WindowsIdentity.GetCurrent();
            user = windowsIdentity.User?.Value;
        }
        else
        {
            user = Environment.UserName;
        }
        using var process = Process.GetCurrentProcess();
        var edition = Path.GetFullPath(Environment.ProcessPath ?? AppContext.BaseDirectory).ToUpperInvariant();
        var scope = string.Join('|', user, process.SessionId, edition);
        // Pipe names are machine-wide on Windows and socket paths are short on Linux: a hash keeps
        // the names unique and short.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)))[..32];
        return new($"QuickInstaller.{key}.lease", $"QuickInstaller.{key}");
    }
}
