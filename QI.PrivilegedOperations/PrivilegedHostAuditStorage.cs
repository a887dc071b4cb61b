using System.Security.AccessControl;
using System.Security.Principal;

namespace QI.PrivilegedOperations;

/// <summary>
/// The host's own storage under the machine-wide application data, in folders that only
/// administrators and SYSTEM may change.
/// </summary>
public static class PrivilegedHostAuditStorage
{
    public static string RootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "QuickInstaller",
        "PrivilegedHost");

    /// <summary>
    /// Creates (or re-protects) <c>RootDirectory\name</c> with an ACL that does not inherit: full
    /// control for Administrators and SYSTEM, read and execute for users; returns its path.
    /// </summary>
    public static string PrepareProtectedSubdirectory(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
            throw new ArgumentException("The audit subdirectory must be a single folder name.", nameof(name));
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        var path = Path.Combine(RootDirectory, name);
        var directory = new DirectoryInfo(path);
        if (directory.Exists)
            directory.SetAccessControl(security);
        else
            security.CreateDirectory(path);
        return path;
    }
}
