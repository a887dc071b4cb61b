using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using QI.App.UI.Services;
using QI.App.Web;
using QIWebService;
using Xunit;

namespace QuickInstaller.Tests.Apps;

/// <summary>Runs against the web service stand-in and its catalogue.json, hosted in this process on a free loopback port.</summary>
public sealed class CatalogueClientTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("qi-catalogue").FullName;
    private WebApplication? _service;
    private CatalogueClient _catalogue = null!;

    public async Task InitializeAsync()
    {
        _service = QIWebServiceHost.Create(["--urls=http://127.0.0.1:0", "--DataDirectory=" + _folder]);
        await _service.StartAsync();
        var settings = new SettingsStorageService(Path.Combine(_folder, "settings.json"));
        settings.SetUserSetting(QIWebServiceClient.AddressSetting,
            _service.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single() + "/");
        _catalogue = new CatalogueClient(new QIWebServiceClient(settings));
    }

    public async Task DisposeAsync()
    {
        await _service!.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact(Timeout = 60000)]
    public async Task Browsing_pages_through_the_catalogue_and_filters_by_category()
    {
        var all = await _catalogue.GetAllAsync(default);
        var first = await _catalogue.GetPageAsync(null, 0, 3, default);
        var second = await _catalogue.GetPageAsync(null, 3, 3, default);
        var development = await _catalogue.GetPageAsync(12, 0, 50, default);

        Assert.True(all.Count > 6);
        Assert.Equal(all.Take(6).Select(app => app.Id), first.Concat(second).Select(app => app.Id));
        Assert.Equal(all.Where(app => app.CategoryId == 12).Select(app => app.Name), development.Select(app => app.Name));
        Assert.NotEmpty(development);
    }

    [Fact(Timeout = 60000)]
    public async Task An_app_has_an_update_only_when_the_catalogue_has_a_newer_version()
    {
        var sevenZip = (await _catalogue.GetAllAsync(default)).Single(app => app.Name == "7-Zip");
        var id = sevenZip.Id.ToString();

        Assert.Equal(sevenZip, await _catalogue.GetUpdateAsync(id, "23.01", default));
        Assert.Null(await _catalogue.GetUpdateAsync(id, sevenZip.Version, default));
        Assert.Null(await _catalogue.GetUpdateAsync("999999", "1.0", default));
    }
}
