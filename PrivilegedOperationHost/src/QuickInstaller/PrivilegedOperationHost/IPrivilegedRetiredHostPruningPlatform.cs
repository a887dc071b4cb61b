namespace QuickInstaller.PrivilegedOperationHost;

/// <summary>The Windows side of pruning retired hosts: the lease, trust checks, processes and deletion.</summary>
internal interface IPrivilegedRetiredHostPruningPlatform
{
    IDisposable AcquireAuthorityLease();

    bool IsTrustedCurrentInstallation(PrivilegedRetiredHostPruningContext context);

    IReadOnlyList<string> EnumerateHostDirectories(string hostContainerPath);

    bool IsTrustedRetiredHostDirectory(string hostDirectory, PrivilegedRetiredHostPruningContext context);

    bool IsHostDirectoryRunning(string hostDirectory);

    void RemoveHostDirectory(string hostDirectory);
}
