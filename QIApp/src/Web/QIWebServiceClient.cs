using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using QI.App.UI.Services;

namespace QI.App.Web;

/// <summary>
/// Sends to QuickInstaller's web service at the address in the settings ("WebServiceAddress").
/// </summary>
public sealed class QIWebServiceClient(SettingsStorageService settings)
{
    public const string AddressSetting = "WebServiceAddress";
    public const string DefaultAddress = "http://127.0.0.1:5080/";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The client's version as sent with analytics and diagnostics.</summary>
    public static string? ClientVersion { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(QIWebServiceClient).Assembly).GetName().Version?.ToString();

    /// <summary>Read from the settings on each call, so a changed address is used at once.</summary>
    public Uri BaseAddress => new(settings.GetUserSetting(AddressSetting, DefaultAddress));

    /// <summary>Posts <paramref name="payload"/> as JSON; throws <see cref="HttpRequestException"/> unless the service took it.</summary>
    public async Task PostAsync<T>(string path, T payload, CancellationToken cancellationToken)
    {
        using var response = await Http.PostAsJsonAsync(new Uri(BaseAddress, path), payload, cancellationToken);
        response.EnsureSuccessStatusCode();
    }
}
