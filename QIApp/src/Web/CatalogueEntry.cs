namespace QI.App.Web;

/// <summary>An app of the product's catalogue, as the web service sends it, with the installers it offers.</summary>
public sealed record CatalogueEntry(
    int Id,
    string Name,
    string? Publisher,
    int CategoryId,
    string Version,
    IReadOnlyList<CatalogueInstaller> Installers,
    string? PublisherUrl,
    string? LicenseType = null);

/// <summary>
/// An installer or portable package of a catalogue app: its download, the arguments it runs with, and the
/// platform ("x64", "x86", "ARM64") and language (a culture name) it is for, when it is for one.
/// </summary>
public sealed record CatalogueInstaller(string Url, string? Arguments, string? Platform = null, string? Language = null);
