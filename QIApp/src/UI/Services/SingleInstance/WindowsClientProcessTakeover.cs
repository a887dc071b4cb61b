/*
 * Decides whether a process id belongs to a peer client and, if so, terminates it. Verification
 * opens the process with limited query rights and compares its full image path with this process's
 * executable path, ignoring case. It then compares the user SID on the process token with the
 * current user's SID. TryEndOwner kills a process only when that check passes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QI.App.UI.Services;

/// <summary>
/// Verifies and ends another client process through Windows: a peer runs this process's executable
/// for this process's user, as its image path and its token tell.
/// </summary>
public sealed class WindowsClientProcessTakeover : IClientProcessTakeover
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;

    public bool IsVerifiedPeer(int processId)
    {
        // Non-positive ids, non-Windows systems and an unknown own path all mean not verified,
        // before any native call.
        if (processId <= 0 || !OperatingSystem.IsWindows() || Environment.ProcessPath is not { } executablePath)
            return false;
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, (uint)processId);
        if (process.IsInvalid)
            return false;
        // The buffer holds up to 32768 characters; length goes in as that capacity and comes back
        // as the number of characters written.
        var imagePath = new StringBuilder(32768);
        var length = imagePath.Capacity;
        // The short-circuit order means the token is opened only once the image path matches; any
        // failed call gives false.
        if (!QueryFullProcessImageName(process, 0, imagePath, ref length)
            || !string.Equals(Path.GetFullPath(imagePath.ToString()), Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase)
            || !OpenProcessToken(process, TokenQuery, out var token))
            return false;
        using (token)
        {
            // A peer token without a user SID is never verified.
            using var peer = new WindowsIdentity(token.DangerousGetHandle());
            using var current = WindowsIdentity.GetCurrent();
            return peer.User is not null && peer.User == current.User;
        }
    }

    public bool TryEndOwner(int processId, TimeSpan exitTimeout)
    {
        // This process is never the owner it ends.
        if (processId == Environment.ProcessId || !IsVerifiedPeer(processId))
            return false;
        try
        {
            using var owner = Process.GetProcessById(processId);
            owner.Kill();
            // True only if the process exits within the timeout; Kill itself does not wait.
            return owner.WaitForExit(exitTimeout);
        }
        catch (ArgumentException)
        {
            // The owner has exited already.
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            // Failures to kill or wait, such as denied access, report false instead of throwing.
            return false;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder exeName, ref int size);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint desiredAccess, out SafeAccessTokenHandle token);
}
