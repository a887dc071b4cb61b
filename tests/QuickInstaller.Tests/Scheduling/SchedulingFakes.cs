/*
 * Fakes and a fixture shared by the scheduling tests. They build an AutomaticUpdateRun whose app
 * lists, elevated host, result sink and clock are all in memory and whose record goes to a
 * temporary folder. The app lists install through the fake host, which only logs each installer
 * and returns a set exit code. Tests can then read back what ran, what was recorded and what was
 * shown.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using QI.App.UI.Services;
using QI.App.UI.ViewModels;
using QI.PrivilegedOperations;

namespace QuickInstaller.Tests.Scheduling;

/// <summary>An app list whose updates are given and installed through the host; FindUpdatesAsync can be held until cancelled.</summary>
internal sealed class FakeAppList(params AutomaticUpdateCandidate[] updates) : IInstalledAppsViewModel, IPortableAppsViewModel
{
    /// <summary>
    /// When set, FindUpdatesAsync waits until its token is cancelled, for tests that stop a run
    /// mid-search.
    /// </summary>
    public bool HoldUntilCancelled;
    /// <summary>
    /// When set, FindUpdatesAsync throws it right after counting the search.
    /// </summary>
    public Exception? Failure;
    public int Searches;

    /// <summary>
    /// Searches is counted before the failure or the hold, so a failed or held search still counts.
    /// </summary>
    public async Task<IReadOnlyList<AutomaticUpdateCandidate>> FindUpdatesAsync(CancellationToken cancellationToken)
    {
        Searches++;
        if (Failure is not null)
            throw Failure;
        if (HoldUntilCancelled)
            await Task.Delay(Timeout.Infinite, cancellationToken);
        return updates;
    }

    /// <summary>
    /// Installs by asking the host to run the AppId plus .exe with /quiet, so the host's log names
    /// each candidate.
    /// </summary>
    public Task<PrivilegedExecutionResult> InstallUpdateAsync(AutomaticUpdateCandidate candidate, IPrivilegedHostHandoffClient host, CancellationToken cancellationToken)
        => host.RunElevatedAsync(candidate.AppId + ".exe", "/quiet", cancellationToken);

    public List<AutomaticUpdateCandidate> Recorded = [];

    /// <summary>
    /// Collects what the run reports as updated, in the order given.
    /// </summary>
    public Task RecordUpdatesAsync(IReadOnlyList<AutomaticUpdateCandidate> updated)
    {
        Recorded.AddRange(updated);
        return Task.CompletedTask;
    }
}

/// <summary>Runs installers "elevated" with the exit code given per installer, 0 otherwise.</summary>
internal sealed class FakeHost : IPrivilegedHostHandoffClient
{
    /// <summary>
    /// Exit code per installer path; GetValueOrDefault gives 0 for any path that is not listed.
    /// </summary>
    public Dictionary<string, int> ExitCodes = [];
    public List<string> Ran = [];
    public List<string> Arguments = [];

    /// <summary>
    /// The outcome is always Completed, so a failure shows only as a nonzero exit code, which the
    /// run under test must interpret.
    /// </summary>
    public Task<PrivilegedExecutionResult> RunElevatedAsync(string executablePath, string arguments, CancellationToken cancellationToken)
    {
        Ran.Add(executablePath);
        Arguments.Add(arguments);
        return Task.FromResult(new PrivilegedExecutionResult(
            PrivilegedExecutionOutcome.Completed, ExitCodes.GetValueOrDefault(executablePath)));
    }
}

internal sealed class FakeSink : IAutomaticUpdateRunResultSink
{
    /// <summary>
    /// Every result handed to the sink, with its notify flag, in order.
    /// </summary>
    public List<(AutomaticUpdateRunRecord Run, bool Notify)> Shown = [];

    public void ShowAutomaticUpdateRun(AutomaticUpdateRunRecord run, bool notify) => Shown.Add((run, notify));
}

internal sealed class FixedTime : TimeProvider
{
    /// <summary>
    /// A fixed instant, so the record's FinishedAt can be asserted exactly.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 12, 14, 3, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>An AutomaticUpdateRun over fakes, with its record written to a temporary file.</summary>
internal sealed class RunFixture : IDisposable
{
    /// <summary>
    /// A unique temporary folder per fixture; Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("qi-scheduling-").FullName;

    public FakeAppList Installed = new();
    public FakeAppList Portable = new();
    public FakeHost Host = new();
    public FakeSink Sink = new();
    /// <summary>
    /// Set to true by the presenter's keep-open callback.
    /// </summary>
    public bool KeptOpen;

    public string RecordPath => Path.Combine(_folder, "automatic-update-run.json");

    /// <summary>
    /// The fields are read when CreateRun is called, so tests set lists and exit codes before that;
    /// the presenter's last delegate always returns true.
    /// </summary>
    public AutomaticUpdateRun CreateRun() => new(
        Installed,
        Portable,
        Host,
        new JsonAutomaticUpdateRunRecordStore(RecordPath),
        new AttentionRetainingAutomaticUpdateRunPresenter(Sink, () => KeptOpen = true, () => true),
        new FixedTime(),
        NullLogger<AutomaticUpdateRun>.Instance);

    /// <summary>
    /// Parses the record file written by the run; it throws if no run wrote one.
    /// </summary>
    public JsonElement ReadRecord() => JsonDocument.Parse(File.ReadAllText(RecordPath)).RootElement;

    public void Dispose() => Directory.Delete(_folder, true);
}
