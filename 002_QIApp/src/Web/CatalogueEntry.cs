namespace QI.App.Web;

/// <summary>An app of the product's catalogue, as the web service sends it.</summary>
public sealed record CatalogueEntry(
    int Id,
    string Name,
    string? Publisher,
    int CategoryId,
    string Version,
    string InstallerUrl,
    string? InstallerArguments,
    string? PublisherUrl,
    string? LicenseType = null);
