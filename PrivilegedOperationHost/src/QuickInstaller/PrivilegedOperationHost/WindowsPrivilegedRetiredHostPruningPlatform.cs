/*
 * Performs the Windows file-system and process checks behind retired-host pruning. Trust decisions
 * combine the path layout, version-resource fields compared against the product identity chosen
 * from the context's product name, reparse-point and access-protection checks, and signer
 * verification. Only RemoveHostDirectory changes the disk. The authority lease comes from a lock
 * file in a protected audit subdirectory.
 */
namespace QuickInstaller.PrivilegedOperationHost;

using System.Diagnostics;
using QI.PrivilegedOperations;

internal sealed class WindowsPrivilegedRetiredHostPruningPlatform(Process shellProcess) : IPrivilegedRetiredHostPruningPlatform
{
    /// <summary>
    /// The protected subdirectory is prepared and the lock path resolved when this object is
    /// constructed, before any lease is requested.
    /// </summary>
    private readonly PrivilegedAuthorityLockFile _authorityLock = new(
        Path.Combine(PrivilegedHostAuditStorage.PrepareProtectedSubdirectory("ScheduledTaskAuthority"), ".store.lock"),
        true);

    public IDisposable AcquireAuthorityLease() => _authorityLock.Acquire();

    /// <summary>
    /// Trusted only if the host path has the form ProductRoot\PrivilegedHost\&lt;version&gt;\host
    /// executable (for example C:\P\PrivilegedHost\3.0.1), the host and shell files both exist,
    /// their version resources match the identity, and both carry RequiredSigner.
    /// </summary>
    public bool IsTrustedCurrentInstallation(PrivilegedRetiredHostPruningContext context)
    {
        try
        {
            var hostPath = Path.GetFullPath(context.CurrentHostPath);
            var versionDirectory = Path.GetDirectoryName(hostPath);
            var hostContainer = versionDirectory is null ? null : Path.GetDirectoryName(versionDirectory);
            var shellPath = Path.Combine(context.ProductRoot, "QuickInstaller.exe");
            // Any product name other than this exact ordinal match selects the stable identity.
            var identity = context.ProductName == "QuickInstaller Beta"
                ? PrivilegedProductIdentity.Beta
                : PrivilegedProductIdentity.Stable;
            // The short-circuit order checks that the files exist before their version info is
            // read, and the signer checks run only after every cheaper check passes.
            if (versionDirectory is null || hostContainer is null
                || !Path.GetFileName(hostPath).Equals("QuickInstaller.PrivilegedOperationHost.exe", StringComparison.OrdinalIgnoreCase)
                || !Path.GetFileName(hostContainer).Equals("PrivilegedHost", StringComparison.OrdinalIgnoreCase)
                || !PrivilegedRetiredHostPruning.PathsEqual(Path.GetDirectoryName(hostContainer) ?? string.Empty, context.ProductRoot)
                || !Version.TryParse(Path.GetFileName(versionDirectory), out var hostVersion)
                || !File.Exists(hostPath) || !File.Exists(shellPath)
                || !string.Equals(FileVersionInfo.GetVersionInfo(shellPath).ProductName, identity.ProductName, StringComparison.Ordinal)
                || !string.Equals(FileVersionInfo.GetVersionInfo(shellPath).FileDescription, identity.ExecutableChannelMarker, StringComparison.Ordinal)
                || !string.Equals(FileVersionInfo.GetVersionInfo(hostPath).ProductName, identity.ProductName, StringComparison.Ordinal)
                || !string.Equals(FileVersionInfo.GetVersionInfo(hostPath).FileDescription, identity.HostExecutableMarker, StringComparison.Ordinal))
                return false;

            return ProductBinaryTrust.HasSigner(hostPath, context.RequiredSigner) && ProductBinaryTrust.HasSigner(shellPath, context.RequiredSigner);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// A missing container yields an empty list, which leaves nothing to prune.
    /// </summary>
    public IReadOnlyList<string> EnumerateHostDirectories(string hostContainerPath) => Directory.Exists(hostContainerPath) ? Directory.GetDirectories(hostContainerPath) : Array.Empty<string>();

    public bool IsTrustedRetiredHostDirectory(string hostDirectory, PrivilegedRetiredHostPruningContext context)
    {
        try
        {
            var fullDirectory = Path.GetFullPath(hostDirectory);
            var executablePath = Path.Combine(fullDirectory, "QuickInstaller.PrivilegedOperationHost.exe");
            // The directory must hold exactly one entry, the host executable. That lets
            // RemoveHostDirectory empty it with one file delete before a non-recursive directory
            // delete. IO and access errors here propagate, and the caller logs them and skips the
            // directory.
            var entries = Directory.GetFileSystemEntries(fullDirectory);
            if (shellProcess is null || entries.Length != 1 || !PrivilegedRetiredHostPruning.PathsEqual(entries[0], executablePath)
                || (File.GetAttributes(fullDirectory) & FileAttributes.ReparsePoint) != 0
                || (File.GetAttributes(executablePath) & FileAttributes.ReparsePoint) != 0
                || !PrivilegedAuthorityAccess.IsFileSystemAuthorityProtected(shellProcess, executablePath))
                return false;
            var identity = context.ProductName == "QuickInstaller Beta"
                ? PrivilegedProductIdentity.Beta
                : PrivilegedProductIdentity.Stable;
            var version = FileVersionInfo.GetVersionInfo(executablePath);
            var legacyStableDirectory = identity == PrivilegedProductIdentity.Stable
                && PrivilegedRetiredHostPruning.PathsEqual(Path.GetDirectoryName(fullDirectory) ?? string.Empty, Path.Combine(context.ProductRoot, "PrivilegedHost"));
            return version.ProductName == identity.ProductName
                && identity.IsRetiredHostExecutableMarker(version.FileDescription)
                && version.Comments != "QuickInstaller/PortableCatalogHost"
                && Version.TryParse(Path.GetFileName(fullDirectory), out var directoryVersion)
                && version.FileMajorPart == directoryVersion.Major && version.FileMinorPart == directoryVersion.Minor && version.FileBuildPart == directoryVersion.Build
                && version.FilePrivatePart == (legacyStableDirectory && directoryVersion.Revision < 0 ? 0 : directoryVersion.Revision)
                && ProductBinaryTrust.HasSigner(executablePath, context.RequiredSigner);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Matches host processes by name and compares each executable's directory. A process whose
    /// main module cannot be read counts as running, so its directory is kept.
    /// </summary>
    public bool IsHostDirectoryRunning(string hostDirectory)
    {
        // Process names carry no extension, so ".exe" is stripped before the lookup.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension("QuickInstaller.PrivilegedOperationHost.exe")))
        {
            // Each Process object is disposed, even when the method returns early.
            using (process)
            {
                try
                {
                    var executable = process.MainModule?.FileName;
                    if (executable is not null && PrivilegedRetiredHostPruning.PathsEqual(Path.GetDirectoryName(executable) ?? string.Empty, hostDirectory))
                        return true;
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public void RemoveHostDirectory(string hostDirectory)
    {
        File.Delete(Path.Combine(hostDirectory, "QuickInstaller.PrivilegedOperationHost.exe"));
        // The non-recursive delete throws IOException if any other entry has appeared since the
        // trust check, and ExecuteAsync reports that as Failed.
        Directory.Delete(hostDirectory, recursive: false);
    }
}
