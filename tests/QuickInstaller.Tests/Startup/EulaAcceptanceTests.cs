/*
 * Checks that EULA acceptance is tracked by revision. Each test pairs the service with a settings
 * file in a fresh temporary folder and a scripted presenter that gives a fixed answer and records
 * every window it is asked to show. The first test accepts the embedded terms once and expects
 * later start-ups to pass without asking again. The second starts from an older accepted revision
 * and checks that a new one waits for an interactive start and stays unaccepted when declined.
 */
using QI.App.UI.Services;
using QI.Models.Shared.V1.ClientUpdates;
using Xunit;

namespace QuickInstaller.Tests.Startup;

public sealed class EulaAcceptanceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and settings
    /// file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("qi-eula").FullName;
    private readonly SettingsStorageService _settings;
    private readonly Presenter _presenter = new();

    public EulaAcceptanceTests() => _settings = new SettingsStorageService(Path.Combine(_folder, "settings.json"));

    /// <summary>
    /// The recursive delete also removes the settings file the service wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    private sealed class Presenter : IClientEulaPresenter
    {
        public bool Accepts;
        /// <summary>
        /// One entry per window shown, holding its forUpdate flag, so tests check both how often
        /// the window appeared and in which mode.
        /// </summary>
        public List<bool> Presented = [];

        public Task<bool> PresentAsync(ClientEulaDisclosure terms, bool forUpdate, CancellationToken ct)
        {
            Presented.Add(forUpdate);
            return Task.FromResult(Accepts);
        }
    }

    [Fact]
    public async Task The_embedded_revision_is_presented_once_and_then_admitted()
    {
        var terms = EmbeddedClientEula.Load();
        var service = new EulaAcceptanceService(_settings, _presenter);
        _presenter.Accepts = true;

        Assert.False(string.IsNullOrWhiteSpace(terms.Revision));
        Assert.Contains("licence agreement", terms.Text);
        // No revision was accepted before, so this interactive start shows the window as a first
        // agreement (false). Accepting it lets the following non-interactive start pass without
        // any window.
        Assert.Equal(StartupEulaOutcome.Admitted, await service.AdmitStartupAsync(terms, true, default));
        Assert.Equal(StartupEulaOutcome.Admitted, await service.AdmitStartupAsync(terms, false, default));
        Assert.True(service.IsAccepted(terms));
        Assert.Equal([false], _presenter.Presented);
    }

    [Fact]
    public async Task A_new_revision_is_deferred_when_not_interactive_and_declined_stays_unaccepted()
    {
        // Recording "old" as accepted makes "new" a changed revision rather than a first one.
        _settings.SetUserSetting(EulaAcceptanceService.AcceptedRevisionSetting, "old");
        var terms = new ClientEulaDisclosure("new", "text");
        var service = new EulaAcceptanceService(_settings, _presenter);

        // A changed revision cannot be asked about without interaction, so start-up is deferred
        // and no window is shown.
        Assert.Equal(StartupEulaOutcome.DeferredUntilInteractive, await service.AdmitStartupAsync(terms, false, default));
        Assert.Empty(_presenter.Presented);
        Assert.Equal(StartupEulaOutcome.Declined, await service.AdmitStartupAsync(terms, true, default));
        // The user had accepted an earlier revision, so the window tells of a changed agreement.
        Assert.Equal([true], _presenter.Presented);
        Assert.False(service.IsAccepted(terms));
    }
}
