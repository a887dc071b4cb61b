/*
 * Lists the apps Windows records as installed by reading the Uninstall keys of the machine and the
 * user in the 64-bit and 32-bit registry views. Read walks the four hive and view pairs in order
 * and keeps the first app found under each key; ToApp drops unnamed entries, system components,
 * child entries and updates, then fills a DetectedApp, taking the executable from DisplayIcon
 * through ExecutableOf and its platform from PortableAppScanner.ReadPlatform.
 */
using System.Globalization;
using Microsoft.Win32;

namespace QI.App.Logic.AppCataloguing;

/// <summary>The apps Windows lists as installed: the uninstall registry of the machine and the user, in both views.</summary>
public static class InstalledAppsRegistry
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Every listed app with a name, less system components and updates of other apps. The user's list
    /// is the same in both views and is read once.
    /// </summary>
    public static IReadOnlyList<DetectedApp> Read()
    {
        var apps = new Dictionary<string, DetectedApp>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hive, view) in new[]
        {
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Registry64),
            (RegistryHive.CurrentUser, RegistryView.Registry32),
        })
        {
            // On a 32-bit Windows the 64-bit view is skipped for both hives.
            if (view == RegistryView.Registry64 && !Environment.Is64BitOperatingSystem)
                continue;
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = baseKey.OpenSubKey(UninstallKey);
            foreach (var subKeyName in uninstall?.GetSubKeyNames() ?? [])
            {
                // User keys carry no view, so both CurrentUser passes make the same key
                // ("HKCU\Foo") and the ContainsKey check skips the second; machine keys differ by
                // view ("HKLM\Registry64\Foo", "HKLM\Registry32\Foo") and count as two apps.
                var key = hive == RegistryHive.CurrentUser ? $@"HKCU\{subKeyName}" : $@"HKLM\{view}\{subKeyName}";
                using var entry = uninstall!.OpenSubKey(subKeyName);
                if (!apps.ContainsKey(key) && entry is not null && ToApp(entry, key, view) is { } app)
                    apps[key] = app;
            }
        }
        return [.. apps.Values];
    }

    private static DetectedApp? ToApp(RegistryKey entry, string key, RegistryView view)
    {
        var name = entry.GetValue("DisplayName") as string;
        if (string.IsNullOrWhiteSpace(name)
            || entry.GetValue("SystemComponent") is 1
            || entry.GetValue("ParentKeyName") is not null
            || entry.GetValue("ReleaseType") is "Update" or "Hotfix" or "Security Update")
        {
            return null;
        }

        var executable = ExecutableOf(entry.GetValue("DisplayIcon") as string);
        // The platform comes from the executable's PE header when it can be read; otherwise the
        // view decides, x64 for Registry64 and x86 for Registry32.
        return new DetectedApp(
            key,
            name.Trim(),
            (entry.GetValue("DisplayVersion") as string)?.Trim(),
            (entry.GetValue("Publisher") as string)?.Trim(),
            (executable is null ? null : PortableAppScanner.ReadPlatform(executable))
                ?? (view == RegistryView.Registry64 ? "x64" : "x86"))
        {
            // Quoted or blank locations become the bare path or null; InstallDate must be exactly
            // yyyyMMdd or is null; EstimatedSize is in kilobytes, so 2048 gives 2,097,152 bytes,
            // multiplied as a long.
            InstallLocation = (entry.GetValue("InstallLocation") as string)?.Trim().Trim('"') is { Length: > 0 } location ? location : null,
            Executable = executable,
            InstallDate = DateTime.TryParseExact(entry.GetValue("InstallDate") as string, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
            Size = entry.GetValue("EstimatedSize") is int kilobytes ? kilobytes * 1024L : null,
            LanguageId = entry.GetValue("Language") is int language and > 0 ? language : null,
        };
    }

    /// <summary>The program a DisplayIcon value names ("C:\App\app.exe",0), when it is an .exe that exists.</summary>
    private static string? ExecutableOf(string? displayIcon)
    {
        // Only the part before the first comma is the path, so an icon index is dropped; a null
        // value gives null.
        var path = displayIcon?.Split(',')[0].Trim().Trim('"');
        return path is not null && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(path) ? path : null;
    }
}
