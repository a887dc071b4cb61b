using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace QI.App.Web;

/// <summary>What the client sends when the user submits an app the catalogue does not know.</summary>
public sealed record AppSubmission(string Name, string? Publisher, string? Version);

/// <summary>
/// The app catalogue of the product's web service, at the address of the settings: pages of apps by
/// category, one app, app submissions and installer downloads.
/// </summary>
public sealed class CatalogueClient(QIWebServiceClient service)
{
    private const int PageSize = 100;
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The apps from <paramref name="skip"/> on, at most <paramref name="take"/>; of one category, or all.</summary>
    public async Task<IReadOnlyList<CatalogueEntry>> GetPageAsync(int? categoryId, int skip, int take, CancellationToken cancellationToken)
    {
        var category = categoryId is { } id ? $"category={id}&" : string.Empty;
        return await Http.GetFromJsonAsync<List<CatalogueEntry>>(Url($"api/catalogue?{category}skip={skip}&take={take}"), Json, cancellationToken) ?? [];
    }

    /// <summary>The whole catalogue, page by page until a page comes back short.</summary>
    public async Task<IReadOnlyList<CatalogueEntry>> GetAllAsync(CancellationToken cancellationToken)
    {
        var entries = new List<CatalogueEntry>();
        IReadOnlyList<CatalogueEntry> page;
        do
        {
            page = await GetPageAsync(null, entries.Count, PageSize, cancellationToken);
            entries.AddRange(page);
        }
        while (page.Count == PageSize);
        return entries;
    }

    /// <summary>The app with <paramref name="id"/>, or null when the catalogue has none.</summary>
    public async Task<CatalogueEntry?> GetAppAsync(string id, CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(Url($"api/catalogue/{Uri.EscapeDataString(id)}"), cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CatalogueEntry>(Json, cancellationToken);
    }

    public Task SubmitAppAsync(AppSubmission submission, CancellationToken cancellationToken)
        => service.PostAsync("api/submissions", submission, cancellationToken);

    /// <summary>
    /// Downloads the entry's <paramref name="installer"/> into <paramref name="folder"/>, reporting the percentage
    /// done when the size is known; returns the installer's path.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(CatalogueEntry entry, CatalogueInstaller installer, string folder, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var url = Url(installer.Url);
        var fileName = Path.GetFileName(url.LocalPath) is { Length: > 0 } name ? name : $"{entry.Id}.exe";
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, fileName);
        var partial = path + ".part";

        using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = File.Create(partial);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                done += read;
                if (length > 0)
                    progress?.Report(done * 100d / length.Value);
            }
        }

        File.Move(partial, path, overwrite: true);
        return path;
    }

    /// <summary>A path of the web service, or an absolute URL as it is.</summary>
    private Uri Url(string pathOrUrl) => new(service.BaseAddress, pathOrUrl);
}
