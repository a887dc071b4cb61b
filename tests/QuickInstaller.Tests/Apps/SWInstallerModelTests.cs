/*
 * Checks how a catalogue installer is run: exe and msi setups go through a fake host, and portable
 * packages are unpacked from a zip straight into the app's folder.
 */
using System.IO.Compression;
using QI.App.Models;
using QI.App.Web;
using QuickInstaller.Tests.Scheduling;
using Xunit;

namespace QuickInstaller.Tests.Apps;

public sealed class SWInstallerModelTests
{
    private static SWInstallerModel Installer(string url, string? arguments = null)
        => new(new CatalogueEntry(1, "App", null, 7, "2.0", [], null), new CatalogueInstaller(url, arguments));

    [Fact]
    public async Task An_exe_runs_itself_and_an_msi_runs_through_msiexec_elevated()
    {
        var host = new FakeHost();

        // The second argument is the target folder, which is null for a setup; the host records
        // every program it runs and its arguments.
        await Installer("https://example.invalid/setup-x64.exe", "/S").InstallAsync("setup-x64.exe", null, host, default);
        await Installer("https://example.invalid/app.msi", "/qn").InstallAsync("app.msi", null, host, default);

        Assert.Equal(["setup-x64.exe", Path.Combine(Environment.SystemDirectory, "msiexec.exe")], host.Ran);
        // An msi runs as msiexec from the system folder, with /i and the quoted package path ahead
        // of the catalogue's own arguments.
        Assert.Equal(["/S", "/i \"app.msi\" /qn"], host.Arguments);
    }

    [Fact]
    public async Task A_portable_package_is_unpacked_into_the_apps_folder_without_elevation()
    {
        var folder = Directory.CreateTempSubdirectory("qi-portable").FullName;
        try
        {
            var app = Directory.CreateDirectory(Path.Combine(folder, "App")).FullName;
            File.WriteAllText(Path.Combine(app, "App.exe"), "1.0");
            var package = Path.Combine(folder, "App.zip");
            using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("App.exe").Open()))
                writer.Write("2.0");
            var host = new FakeHost();

            // The package's App.exe holds 2.0 and replaces the installed file holding 1.0; the
            // empty Ran list shows the host was never asked to run anything.
            var result = await Installer("https://example.invalid/App.zip").InstallAsync(package, app, host, default);

            Assert.True(SWInstallerModel.IsInstalled(result));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(app, "App.exe")));
            Assert.Empty(host.Ran);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
