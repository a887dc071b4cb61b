namespace QI.App.Logic.AppCataloguing;

/// <summary>
/// An app found on this machine, in the uninstall registry or as a portable executable.
/// <paramref name="Key"/> tells it apart from every other app found.
/// </summary>
public sealed record DetectedApp(string Key, string Name, string? Version, string? Publisher, string? Platform)
{
    public string? InstallLocation { get; init; }

    /// <summary>The app's main executable, when known.</summary>
    public string? Executable { get; init; }

    public DateTime? InstallDate { get; init; }

    /// <summary>Size on disk in bytes, when known.</summary>
    public long? Size { get; init; }

    /// <summary>The Windows language id (LCID) of the app, when known.</summary>
    public int? LanguageId { get; init; }
}
