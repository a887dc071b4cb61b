using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace QI.PrivilegedOperations;

/// <summary>
/// Decides whether a process's user could change what the host is about to trust, by reading the
/// process token and the file system ACLs.
/// </summary>
public static class PrivilegedAuthorityAccess
{
    // Above the file's own folder, adding entries changes nothing on the path: only removing,
    // replacing or re-permissioning a folder does.
    private const FileSystemRights ReplaceRights = FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
    private const FileSystemRights ChangeRights = ReplaceRights | FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes;

    private static readonly SecurityIdentifier[] Authorities =
    [
        new(WellKnownSidType.BuiltinAdministratorsSid, null),
        new(WellKnownSidType.LocalSystemSid, null),
        new("S-1-5-80-956008885-3418522649-1831038044-1851658227-1845248011"), // TrustedInstaller
    ];

    /// <summary>
    /// True when neither the file nor any folder above it can be changed by the process's user:
    /// every owner is Administrators, SYSTEM or TrustedInstaller, and no allow entry that applies
    /// to the user or one of its groups grants a change right to anyone else (on the folders above
    /// the file's own, a right that removes, replaces or re-permissions them).
    /// </summary>
    public static bool IsFileSystemAuthorityProtected(Process process, string path)
    {
        ArgumentNullException.ThrowIfNull(process);
        var userSids = GetTokenSids(process);
        FileSystemInfo? item = new FileInfo(Path.GetFullPath(path));
        for (var depth = 0; item is not null; depth++)
        {
            var rights = depth < 2 ? ChangeRights : ReplaceRights;
            if (!item.Exists)
                return false;
            FileSystemSecurity security = item is FileInfo file ? file.GetAccessControl() : ((DirectoryInfo)item).GetAccessControl();
            if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Authorities.Contains(owner))
                return false;
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (rule.AccessControlType == AccessControlType.Allow
                    && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0
                    && (rule.FileSystemRights & rights) != 0
                    && rule.IdentityReference is SecurityIdentifier sid
                    && !Authorities.Contains(sid)
                    && userSids.Contains(sid))
                    return false;
            }
            item = item is FileInfo info ? info.Directory : ((DirectoryInfo)item).Parent;
        }
        return true;
    }

    /// <summary>The user SID of the process's token.</summary>
    public static SecurityIdentifier GetUserSid(Process process)
    {
        using var identity = OpenIdentity(process);
        return identity.User ?? throw new InvalidOperationException("The process token has no user.");
    }

    /// <summary>The process of the desktop shell this process runs with; null when no shell runs.</summary>
    public static Process? GetShellProcess() =>
        GetWindowThreadProcessId(GetShellWindow(), out var processId) != 0 ? Process.GetProcessById((int)processId) : null;

    private static HashSet<SecurityIdentifier> GetTokenSids(Process process)
    {
        using var identity = OpenIdentity(process);
        var sids = new HashSet<SecurityIdentifier>(identity.Groups?.OfType<SecurityIdentifier>() ?? []);
        if (identity.User is { } user)
            sids.Add(user);
        return sids;
    }

    private static WindowsIdentity OpenIdentity(Process process)
    {
        const uint TokenQuery = 0x0008;
        if (!OpenProcessToken(process.Handle, TokenQuery, out var token))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            return new WindowsIdentity(token);
        }
        finally
        {
            CloseHandle(token);
        }
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
