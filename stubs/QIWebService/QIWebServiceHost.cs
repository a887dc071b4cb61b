using System.Text.Json;

namespace QIWebService;

/// <summary>
/// Stands in for QuickInstaller's web service, which cannot be had here: the app catalogue, app
/// submissions, usage analytics (events and deletions) and diagnostics. It listens on this machine
/// (http://127.0.0.1:5080 unless --urls says otherwise), serves the catalogue from catalogue.json
/// and appends everything it is sent, one JSON object a line, to received.jsonl in --DataDirectory
/// (the working directory by default).
/// </summary>
public static class QIWebServiceHost
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    public const string ReceivedFileName = "received.jsonl";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var catalogue = JsonSerializer.Deserialize<CatalogueApp[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalogue.json")), JsonOptions) ?? [];
        var receivedPath = Path.Combine(app.Configuration["DataDirectory"] ?? Directory.GetCurrentDirectory(), ReceivedFileName);
        var receivedLock = new SemaphoreSlim(1, 1);

        app.MapGet("/api/catalogue", (int? category, int? skip, int? take) => catalogue
            .Where(entry => category is null || entry.CategoryId == category)
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .Skip(Math.Max(skip ?? 0, 0))
            .Take(Math.Clamp(take ?? 50, 0, 200)));
        app.MapGet("/api/catalogue/{id:int}", (int id) =>
            catalogue.FirstOrDefault(entry => entry.Id == id) is { } entry ? Results.Ok(entry) : Results.NotFound());

        void Keep(string path, string kind) => app.MapPost(path, async (JsonElement body) =>
        {
            var line = JsonSerializer.Serialize(new { kind, receivedAt = DateTimeOffset.UtcNow, body }, JsonOptions);
            await receivedLock.WaitAsync();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(receivedPath)!);
                await File.AppendAllTextAsync(receivedPath, line + "\n");
            }
            finally
            {
                receivedLock.Release();
            }
            return Results.Accepted();
        });
        Keep("/api/submissions", "submission");
        Keep("/api/analytics/events", "analytics-event");
        Keep("/api/analytics/deletions", "analytics-deletion");
        Keep("/api/diagnostics", "diagnostic");
        return app;
    }

    /// <summary>An app of the catalogue, as catalogue.json lists it; its installers are served as they are listed.</summary>
    public sealed record CatalogueApp(
        int Id,
        string Name,
        string Publisher,
        int CategoryId,
        string Version,
        JsonElement Installers,
        string? PublisherUrl,
        string? LicenseType);
}
