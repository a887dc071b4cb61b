using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using QI.App.UI.Services;
using QI.App.UI.ViewModels;
using QI.PrivilegedOperations;

namespace QuickInstaller.Tests.Scheduling;

/// <summary>An app list whose updates are given; FindUpdatesAsync can be held until cancelled.</summary>
internal sealed class FakeAppList(params AutomaticUpdateCandidate[] updates) : IInstalledAppsViewModel, IPortableAppsViewModel
{
    public bool HoldUntilCancelled;
    public Exception? Failure;
    public int Searches;

    public async Task<IReadOnlyList<AutomaticUpdateCandidate>> FindUpdatesAsync(CancellationToken cancellationToken)
    {
        Searches++;
        if (Failure is not null)
            throw Failure;
        if (HoldUntilCancelled)
            await Task.Delay(Timeout.Infinite, cancellationToken);
        return updates;
    }

    public Task<(string InstallerPath, string Arguments)> DownloadInstallerAsync(AutomaticUpdateCandidate candidate, CancellationToken cancellationToken)
        => Task.FromResult((candidate.AppId + ".exe", "/quiet"));
}

/// <summary>Runs installers "elevated" with the exit code given per installer, 0 otherwise.</summary>
internal sealed class FakeHost : IPrivilegedHostHandoffClient
{
    public Dictionary<string, int> ExitCodes = [];
    public List<string> Ran = [];

    public Task<PrivilegedExecutionResult> RunElevatedAsync(string executablePath, string arguments, CancellationToken cancellationToken)
    {
        Ran.Add(executablePath);
        return Task.FromResult(new PrivilegedExecutionResult(
            PrivilegedExecutionOutcome.Completed, ExitCodes.GetValueOrDefault(executablePath)));
    }
}

internal sealed class FakeSink : IAutomaticUpdateRunResultSink
{
    public List<(AutomaticUpdateRunRecord Run, bool Notify)> Shown = [];

    public void ShowAutomaticUpdateRun(AutomaticUpdateRunRecord run, bool notify) => Shown.Add((run, notify));
}

internal sealed class FixedTime : TimeProvider
{
    public static readonly DateTimeOffset Now = new(2026, 12, 14, 3, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>An AutomaticUpdateRun over fakes, with its record written to a temporary file.</summary>
internal sealed class RunFixture : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("qi-scheduling-").FullName;

    public FakeAppList Installed = new();
    public FakeAppList Portable = new();
    public FakeHost Host = new();
    public FakeSink Sink = new();
    public bool KeptOpen;

    public string RecordPath => Path.Combine(_folder, "automatic-update-run.json");

    public AutomaticUpdateRun CreateRun() => new(
        Installed,
        Portable,
        Host,
        new JsonAutomaticUpdateRunRecordStore(RecordPath),
        new AttentionRetainingAutomaticUpdateRunPresenter(Sink, () => KeptOpen = true, () => true),
        new FixedTime(),
        NullLogger<AutomaticUpdateRun>.Instance);

    public JsonElement ReadRecord() => JsonDocument.Parse(File.ReadAllText(RecordPath)).RootElement;

    public void Dispose() => Directory.Delete(_folder, true);
}
