using System.Runtime.InteropServices;

namespace QI.App;

/// <summary>Which build of the client runs: the installed one, or the portable one that carries its own runtime.</summary>
public static class ClientBuildIdentity
{
    /// <summary>
    /// True for the portable build: it is self-contained, so the .NET runtime it runs on sits in
    /// its own folder instead of a shared installation.
    /// </summary>
    public static bool IsPortable { get; } = string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(RuntimeEnvironment.GetRuntimeDirectory())),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory)),
        StringComparison.OrdinalIgnoreCase);

    /// <summary>"QuickInstaller 1.2.3", with " (Portable)" for the portable build.</summary>
    public static string FormatMainWindowTitle(string product, string? version)
    {
        var title = string.IsNullOrWhiteSpace(version) ? product : $"{product} {version}";
        return IsPortable ? title + " (Portable)" : title;
    }
}
