/*
 * Hosts the web service in this process over a fresh temporary data folder and points a settings
 * file at its real address. It then checks the catalogue client's paging and installer choice
 * against that service's catalogue data.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using QI.App.Models;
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
        // Port 0 lets the system pick a free port, so the address is only known after StartAsync.
        _service = QIWebServiceHost.Create(["--urls=http://127.0.0.1:0", "--DataDirectory=" + _folder]);
        await _service.StartAsync();
        var settings = new SettingsStorageService(Path.Combine(_folder, "settings.json"));
        // The one bound address is stored with a trailing slash as the client's service address.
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
    public async Task Browsing_pages_through_the_catalogue()
    {
        var all = await _catalogue.GetAllAsync(default);
        var first = await _catalogue.GetPageAsync(null, 0, 3, default);
        var second = await _catalogue.GetPageAsync(null, 3, 3, default);

        Assert.True(all.Count > 6);
        // Pages are given as offset and size: the pages at offsets 0 and 3, three apps each, must
        // together give the first six ids of the full list, in order.
        Assert.Equal(all.Take(6).Select(app => app.Id), first.Concat(second).Select(app => app.Id));
    }

    [Fact(Timeout = 60000)]
    public async Task Choosing_a_platform_and_a_language_picks_the_matching_installer()
    {
        var all = await _catalogue.GetAllAsync(default);
        var firefox = all.Single(app => app.Name == "Mozilla Firefox");

        // Choose takes the app, whether a portable package is wanted, the platform and the
        // culture; de-DE picks the German Firefox installer.
        Assert.Equal("https://download.mozilla.org/?product=firefox-134.0&os=win&lang=de", SWInstallerModel.Choose(firefox, false, "x86", "de-DE")!.Installer.Url);
        // A portable app takes the app's portable package, and none when the catalogue has none.
        Assert.True(SWInstallerModel.Choose(all.Single(app => app.Name == "KeePass"), true, "x86", null)!.IsPortable);
        Assert.Null(SWInstallerModel.Choose(firefox, true, "x64", null));
    }
}
