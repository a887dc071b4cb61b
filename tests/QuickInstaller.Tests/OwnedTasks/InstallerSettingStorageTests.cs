/*
 * Checks several start-up and setup helpers against a per-test temporary folder. It covers how
 * setup's setting deltas are written into the user settings, the scheduled-update registration
 * file, launch-argument parsing, and how the client tells an installed copy from a portable one.
 */
using QI.App.UI;
using QI.App.UI.Services;
using Xunit;

namespace QuickInstaller.Tests.OwnedTasks;

public sealed class InstallerSettingStorageTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "qi-installer-settings-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Not every test creates the folder, so Dispose checks first.
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Only the diagnostics, analytics and EULA deltas vary here; the other positions are fixed.
    /// </summary>
    private static InstallerSettingDeltas Deltas(bool? diagnostics, bool? analytics, bool eula) =>
        new(diagnostics, analytics, true, null, null, null, null, null, eula);

    [Fact]
    public void Setup_deltas_are_recorded_under_the_keys_start_up_reads()
    {
        var storage = new SettingsStorageService(Path.Combine(_folder, "settings.json"));

        SettingsStorageService.RecordInstallerSettingDeltas(Deltas(true, false, true), storage, () => "2024-05");

        // A second instance over the same file shows the values were saved to disk, not only held
        // in memory.
        var reader = new SettingsStorageService(storage.FilePath);
        Assert.True(reader.GetUserSetting<bool?>("DiagnosticSharing", null));
        Assert.False(reader.GetUserSetting<bool?>("UsageAnalytics", null));
        Assert.Equal("2024-05", reader.GetUserSetting<string?>("AcceptedEulaRevision", null));
    }

    [Fact]
    public void Deltas_that_are_not_given_leave_the_users_settings_alone()
    {
        var storage = new SettingsStorageService(Path.Combine(_folder, "settings.json"));
        storage.SetUserSetting<bool?>("DiagnosticSharing", true);
        storage.SetUserSetting("AcceptedEulaRevision", "2023-01");

        // The revision callback throws, which proves it is called only when the EULA delta is set;
        // null deltas keep the existing values and add none.
        SettingsStorageService.RecordInstallerSettingDeltas(Deltas(null, null, false), storage, () => throw new InvalidOperationException("not read"));

        Assert.True(storage.GetUserSetting<bool?>("DiagnosticSharing", null));
        Assert.Null(storage.GetUserSetting<bool?>("UsageAnalytics", null));
        Assert.Equal("2023-01", storage.GetUserSetting<string?>("AcceptedEulaRevision", null));
    }

    [Fact]
    public void The_registration_record_round_trips_and_a_missing_or_broken_file_has_none()
    {
        var path = Path.Combine(_folder, "scheduled-update-registration.json");
        var store = new JsonScheduledIntegrationStore(path);
        var record = new ScheduledIntegrationRecord(@"C:\Program Files\QuickInstaller\QuickInstaller.exe", Guid.NewGuid());

        // Load gives null both before any save and after the file is made unreadable JSON.
        Assert.Null(store.Load());
        store.Save(record);
        Assert.Equal(record, new JsonScheduledIntegrationStore(path).Load());
        File.WriteAllText(path, "{ not json");
        Assert.Null(store.Load());
        store.Delete();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void An_uninstall_launch_is_seen_by_its_key_whatever_its_prefix_or_case()
    {
        // Arguments is shared static state, so it is restored in finally to keep other tests
        // unaffected.
        var before = AppStartupInfo.Arguments;
        try
        {
            AppStartupInfo.Arguments = ["/Uninstall", "--set-autostart=enabled"];

            // Keys are looked up without their / or -- prefix and without regard to case, and a
            // key=value argument maps the key to its value.
            Assert.True(AppStartupInfo.ArgumentsDictionary.ContainsKey("UNINSTALL"));
            Assert.Equal("enabled", AppStartupInfo.ArgumentsDictionary["set-autostart"]);
        }
        finally
        {
            AppStartupInfo.Arguments = before;
        }
    }

    [Fact]
    public void An_installed_client_has_its_host_folder_beside_it_and_a_portable_copy_has_not()
    {
        var installed = Path.Combine(_folder, "installed");
        var portable = Path.Combine(_folder, "portable");
        // Only the PrivilegedHost folder beside the executable decides the edition; the executable
        // files themselves are never created.
        Directory.CreateDirectory(Path.Combine(installed, "PrivilegedHost"));
        Directory.CreateDirectory(portable);
        var provider = new ClientBuildAutomaticUpdateEditionProvider();

        Assert.Equal(ScheduledEdition.Client, provider.GetEdition(Path.Combine(installed, "QuickInstaller.exe")));
        Assert.Equal(ScheduledEdition.Portable, provider.GetEdition(Path.Combine(portable, "QuickInstaller.exe")));
    }
}
