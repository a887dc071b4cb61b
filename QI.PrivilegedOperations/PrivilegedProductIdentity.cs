namespace QI.PrivilegedOperations;

/// <summary>
/// The version-info markers of one release channel: the product name both executables carry, the
/// client's and the host's file descriptions, and the host descriptions that earlier releases used.
/// </summary>
public sealed class PrivilegedProductIdentity
{
    public static PrivilegedProductIdentity Stable { get; } = new("QuickInstaller", "QuickInstaller", "QuickInstaller Privileged Operation Host");

    public static PrivilegedProductIdentity Beta { get; } = new("QuickInstaller Beta", "QuickInstaller Beta", "QuickInstaller Beta Privileged Operation Host");

    private PrivilegedProductIdentity(string productName, string executableChannelMarker, string hostExecutableMarker)
    {
        ProductName = productName;
        ExecutableChannelMarker = executableChannelMarker;
        HostExecutableMarker = hostExecutableMarker;
    }

    public string ProductName { get; }

    public string ExecutableChannelMarker { get; }

    public string HostExecutableMarker { get; }

    /// <summary>
    /// A retired host is one of this channel's hosts: it carries the current host marker, or the
    /// bare assembly name that hosts carried before they had a channel marker.
    /// </summary>
    public bool IsRetiredHostExecutableMarker(string? fileDescription) =>
        string.Equals(fileDescription, HostExecutableMarker, StringComparison.Ordinal)
        || string.Equals(fileDescription, "QuickInstaller.PrivilegedOperationHost", StringComparison.Ordinal);
}
