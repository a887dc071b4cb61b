using System.Diagnostics;

namespace QI.App.Logic.AppCataloguing;

/// <summary>Finds portable apps: the Windows programs under the folders the user has the client scan.</summary>
public static class PortableAppScanner
{
    private static readonly EnumerationOptions Search = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        MaxRecursionDepth = 4,
    };

    /// <summary>
    /// Every program (.exe with a Windows executable header) under the scan paths, once each, less
    /// uninstallers; folders that do not exist are passed over.
    /// </summary>
    public static IReadOnlyList<DetectedApp> Scan(IEnumerable<string> scanPaths)
    {
        var apps = new Dictionary<string, DetectedApp>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in scanPaths.Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(root, "*.exe", Search))
            {
                var path = Path.GetFullPath(file);
                var fileName = Path.GetFileNameWithoutExtension(path);
                if (apps.ContainsKey(path)
                    || fileName.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
                    || ReadPlatform(path) is not { } platform)
                {
                    continue;
                }

                var info = FileVersionInfo.GetVersionInfo(path);
                var fileInfo = new FileInfo(path);
                apps[path] = new DetectedApp(
                    path,
                    string.IsNullOrWhiteSpace(info.ProductName) ? fileName : info.ProductName.Trim(),
                    string.IsNullOrWhiteSpace(info.ProductVersion) ? info.FileVersion : info.ProductVersion.Trim(),
                    string.IsNullOrWhiteSpace(info.CompanyName) ? null : info.CompanyName.Trim(),
                    platform)
                {
                    InstallLocation = fileInfo.DirectoryName,
                    Executable = path,
                    InstallDate = fileInfo.LastWriteTime,
                    Size = fileInfo.Length,
                };
            }
        }
        return [.. apps.Values];
    }

    /// <summary>
    /// The platform a Windows executable is built for ("x64", "x86", "ARM64"), read from its PE header;
    /// null when the file is no Windows executable or cannot be read.
    /// </summary>
    public static string? ReadPlatform(string path)
    {
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            if (reader.BaseStream.Length < 64 || reader.ReadUInt16() != 0x5A4D)
                return null;
            reader.BaseStream.Position = 0x3C;
            var peHeaderOffset = reader.ReadInt32();
            if (peHeaderOffset < 0 || peHeaderOffset + 6 > reader.BaseStream.Length)
                return null;
            reader.BaseStream.Position = peHeaderOffset;
            if (reader.ReadUInt32() != 0x00004550)
                return null;
            return reader.ReadUInt16() switch
            {
                0x8664 => "x64",
                0x014C => "x86",
                0xAA64 => "ARM64",
                _ => null,
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
