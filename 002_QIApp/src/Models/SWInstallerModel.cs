using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using QI.App.Web;

namespace QI.App.Models;

/// <summary>The installer the catalogue offers for an app, and what its entry tells of it.</summary>
public sealed partial class SWInstallerModel(CatalogueEntry entry) : ObservableObject
{
    private static readonly string[] WebInstallerWords = ["web", "online", "stub", "netinst"];

    /// <summary>The installer's size in bytes, known once it has been downloaded.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadSizeText), nameof(DownloadFileSize))]
    private long? _downloadSize;

    public CatalogueEntry Entry { get; } = entry;

    public string AppDisplayVersion => Entry.Version;

    public string? DescriptionUrl => Entry.PublisherUrl;

    /// <summary>True for an .msi package, false for an .exe installer, null when the file type tells neither.</summary>
    public bool? IsMsi => Extension switch { ".msi" => true, ".exe" => false, _ => null };

    /// <summary>An archive is unpacked rather than installed.</summary>
    public bool IsPortable => Extension is ".zip" or ".7z";

    public bool IsBeta => PreRelease().IsMatch(Entry.Version);

    /// <summary>A small installer that fetches the app while it runs, as its file name tells ("setup-web.exe").</summary>
    public bool IsWebInstaller => FileNameWords().Any(WebInstallerWords.Contains);

    /// <summary>The platform the installer's file name names ("x64", "x86", "ARM64"), or null.</summary>
    public string? Platform => FileNameWords().FirstOrDefault(word => word is "x64" or "amd64" or "win64" or "x86" or "win32" or "arm64") switch
    {
        "x64" or "amd64" or "win64" => "x64",
        "x86" or "win32" => "x86",
        "arm64" => "ARM64",
        _ => null,
    };

    public string DownloadSizeText => DownloadSize is { } bytes ? FormatSize(bytes) : string.Empty;

    public string DownloadFileSize => DownloadSizeText;

    /// <summary>"512 B", "1.5 KB", "12.3 MB", "1.2 GB".</summary>
    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double size = bytes;
        var unit = 0;
        for (; size >= 1024 && unit < units.Length - 1; unit++)
            size /= 1024;
        return unit == 0 ? $"{bytes} B" : $"{size:0.#} {units[unit]}";
    }

    private string Extension => Path.GetExtension(FileName).ToLowerInvariant();

    private string FileName => Uri.TryCreate(Entry.InstallerUrl, UriKind.Absolute, out var uri)
        ? Path.GetFileName(uri.LocalPath)
        : Path.GetFileName(Entry.InstallerUrl);

    private IEnumerable<string> FileNameWords()
        => Regex.Split(Path.GetFileNameWithoutExtension(FileName).ToLowerInvariant(), "[^a-z0-9]+");

    [GeneratedRegex("(alpha|beta|preview|rc)", RegexOptions.IgnoreCase)]
    private static partial Regex PreRelease();
}
