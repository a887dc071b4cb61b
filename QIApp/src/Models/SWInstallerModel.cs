using System.IO.Compression;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using QI.App.Web;
using QI.PrivilegedOperations;

namespace QI.App.Models;

/// <summary>An installer the catalogue offers for an app, and what it and its entry tell of it.</summary>
public sealed partial class SWInstallerModel(CatalogueEntry entry, CatalogueInstaller installer) : ObservableObject
{
    private static readonly string[] WebInstallerWords = ["web", "online", "stub", "netinst"];

    /// <summary>The installer's size in bytes, known once it has been downloaded.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownloadSizeText), nameof(DownloadFileSize))]
    private long? _downloadSize;

    public CatalogueEntry Entry { get; } = entry;

    public CatalogueInstaller Installer { get; } = installer;

    public string AppDisplayVersion => Entry.Version;

    public string? DescriptionUrl => Entry.PublisherUrl;

    /// <summary>True for an .msi package, false for an .exe installer, null when the file type tells neither.</summary>
    public bool? IsMsi => Extension switch { ".msi" => true, ".exe" => false, _ => null };

    /// <summary>A portable package, a .zip archive, is unpacked rather than installed.</summary>
    public bool IsPortable => Extension is ".zip";

    public bool IsBeta => PreRelease().IsMatch(Entry.Version);

    /// <summary>A small installer that fetches the app while it runs, as its file name tells ("setup-web.exe").</summary>
    public bool IsWebInstaller => FileNameWords().Any(WebInstallerWords.Contains);

    /// <summary>The platform the catalogue or else the installer's file name names ("x64", "x86", "ARM64"), or null.</summary>
    public string? Platform => Installer.Platform ?? FileNameWords().FirstOrDefault(word => word is "x64" or "amd64" or "win64" or "x86" or "win32" or "arm64") switch
    {
        "x64" or "amd64" or "win64" => "x64",
        "x86" or "win32" => "x86",
        "arm64" => "ARM64",
        _ => null,
    };

    /// <summary>The culture name of the language the installer is for, or null.</summary>
    public string? Language => Installer.Language;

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

    /// <summary>
    /// The entry's installers, or portable packages as <paramref name="portable"/> asks, first the one for
    /// <paramref name="platform"/> and <paramref name="language"/>, then those matching one of them; null when
    /// the entry has none of that kind.
    /// </summary>
    public static SWInstallerModel? Choose(CatalogueEntry entry, bool portable, string? platform, string? language)
        => Offered(entry, portable)
            .OrderByDescending(installer => installer.Platform == platform)
            .ThenByDescending(installer => installer.Language == language)
            .FirstOrDefault();

    /// <summary>The entry's installers, or its portable packages as <paramref name="portable"/> asks.</summary>
    public static IEnumerable<SWInstallerModel> Offered(CatalogueEntry entry, bool portable)
        => entry.Installers.Select(installer => new SWInstallerModel(entry, installer)).Where(installer => installer.IsPortable == portable);

    /// <summary>
    /// Installs the downloaded <paramref name="file"/>: a portable package is unpacked into
    /// <paramref name="appFolder"/> without elevation; an .msi runs through msiexec.exe, any other installer
    /// itself, with the catalogue's arguments, elevated by <paramref name="host"/>.
    /// </summary>
    public async Task<PrivilegedExecutionResult> InstallAsync(string file, string? appFolder, IPrivilegedHostHandoffClient host, CancellationToken cancellationToken)
    {
        if (IsPortable)
        {
            await Task.Run(() => ZipFile.ExtractToDirectory(file, appFolder!, overwriteFiles: true), cancellationToken);
            return new(PrivilegedExecutionOutcome.Completed, 0);
        }
        var arguments = Installer.Arguments ?? string.Empty;
        return IsMsi == true
            ? await host.RunElevatedAsync(Path.Combine(Environment.SystemDirectory, "msiexec.exe"), $"/i \"{file}\" {arguments}".TrimEnd(), cancellationToken)
            : await host.RunElevatedAsync(file, arguments, cancellationToken);
    }

    /// <summary>Installed: the installer exited with 0, or with 3010 or 1641, which leave a restart of Windows pending.</summary>
    public static bool IsInstalled(PrivilegedExecutionResult result)
        => result is { Outcome: PrivilegedExecutionOutcome.Completed, ExitCode: 0 } || IsRestartPending(result);

    public static bool IsRestartPending(PrivilegedExecutionResult result)
        => result is { Outcome: PrivilegedExecutionOutcome.Completed, ExitCode: 3010 or 1641 };

    private string Extension => Path.GetExtension(FileName).ToLowerInvariant();

    private string FileName => Uri.TryCreate(Installer.Url, UriKind.Absolute, out var uri)
        ? Path.GetFileName(uri.LocalPath)
        : Path.GetFileName(Installer.Url);

    private IEnumerable<string> FileNameWords()
        => Regex.Split(Path.GetFileNameWithoutExtension(FileName).ToLowerInvariant(), "[^a-z0-9]+");

    [GeneratedRegex("(alpha|beta|preview|rc)", RegexOptions.IgnoreCase)]
    private static partial Regex PreRelease();
}
