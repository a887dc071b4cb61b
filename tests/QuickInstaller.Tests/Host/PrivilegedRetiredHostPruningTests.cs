/*
 * Drives the retired-host pruning through a fake platform. The tests check which old host folders
 * it removes, how it reports failures and outcomes, and that it always gives back the authority
 * lease it takes. The current host is version 3.0.0 under Root/PrivilegedHost, and each test runs
 * preparation and then execution once.
 */
using QI.PrivilegedOperations;
using QuickInstaller.PrivilegedOperationHost;
using QuickInstaller.PrivilegedOperationHost.Services;
using Xunit;

namespace QuickInstaller.Tests.Host;

public sealed class PrivilegedRetiredHostPruningTests
{
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "qi-prune-root");
    private static readonly string Container = Path.Combine(Root, "PrivilegedHost");

    /// <summary>
    /// The executable path puts the current host in the 3.0.0 folder, matching the version given
    /// last.
    /// </summary>
    private static readonly PrivilegedRetiredHostPruningContext Context = new(
        "QuickInstaller", Root, Path.Combine(Container, "3.0.0", "QuickInstaller.PrivilegedOperationHost.exe"), "S-1-5-21-1", "CN=Signer", new Version(3, 0, 0));

    /// <summary>
    /// Each set names the host folders that answer a check a given way; Removed and the lease
    /// counters record what the pruning did.
    /// </summary>
    private sealed class FakePlatform : IPrivilegedRetiredHostPruningPlatform
    {
        public bool TrustedInstallation = true;
        public List<string> Directories = [];
        public HashSet<string> Untrusted = [];
        public HashSet<string> Running = [];
        public HashSet<string> ThrowsOnCheck = [];
        public HashSet<string> FailsToRemove = [];
        public List<string> Removed = [];
        public int LeasesTaken;
        public int LeasesReleased;

        public IDisposable AcquireAuthorityLease()
        {
            LeasesTaken++;
            return new Lease(this);
        }

        public bool IsTrustedCurrentInstallation(PrivilegedRetiredHostPruningContext context) => TrustedInstallation;

        public IReadOnlyList<string> EnumerateHostDirectories(string hostContainerPath) => Directories;

        /// <summary>
        /// A folder in ThrowsOnCheck fails its trust check with an IOException instead of
        /// answering.
        /// </summary>
        public bool IsTrustedRetiredHostDirectory(string hostDirectory, PrivilegedRetiredHostPruningContext context) =>
            ThrowsOnCheck.Contains(hostDirectory) ? throw new IOException("locked " + hostDirectory) : !Untrusted.Contains(hostDirectory);

        public bool IsHostDirectoryRunning(string hostDirectory) => Running.Contains(hostDirectory);

        public void RemoveHostDirectory(string hostDirectory)
        {
            if (FailsToRemove.Contains(hostDirectory))
                throw new IOException("cannot remove " + hostDirectory);
            Removed.Add(hostDirectory);
        }

        private sealed class Lease(FakePlatform owner) : IDisposable
        {
            public void Dispose() => owner.LeasesReleased++;
        }
    }

    private static string Host(string name) => Path.Combine(Container, name);

    /// <summary>
    /// The callback collects each exception the pruning reports. The run calls PrepareAsync, then
    /// ExecuteAsync on the prepared operation it returns.
    /// </summary>
    private static async Task<(PrivilegedExecutionResult Result, List<Exception> Failures)> RunAsync(FakePlatform platform)
    {
        var failures = new List<Exception>();
        var pruning = new PrivilegedRetiredHostPruning(Context, platform, exception =>
        {
            failures.Add(exception);
            return ValueTask.CompletedTask;
        });
        var preparation = await pruning.PrepareAsync(CancellationToken.None);
        return (await preparation.ExecuteAsync(CancellationToken.None), failures);
    }

    [Fact]
    public async Task UntrustedInstallationIsRejectedAndReleasesTheLease()
    {
        var platform = new FakePlatform { TrustedInstallation = false, Directories = [Host("1.0.0")] };

        var (result, _) = await RunAsync(platform);

        Assert.Equal(PrivilegedExecutionOutcome.Rejected, result.Outcome);
        Assert.Empty(platform.Removed);
        // The lease is still released when the installation check rejects the run.
        Assert.Equal((1, 1), (platform.LeasesTaken, platform.LeasesReleased));
    }

    [Fact]
    public async Task RemovesOnlyTrustedIdleImmediateVersionFolders()
    {
        // Of these folders, only 1.0.0 and 2.2.0 go. The repeat of 1.0.0 is removed once, old is
        // not a version, and the nested and outside 2.0.0 folders are not direct children of the
        // container. 3.0.0 is the current host, 2.0.0 is running and 2.1.0 is untrusted.
        var platform = new FakePlatform
        {
            Directories =
            [
                Host("1.0.0"), Host("1.0.0"), Host("old"), Path.Combine(Host("1.5.0"), "2.0.0"), Path.Combine(Root, "2.0.0"),
                Host("3.0.0"), Host("2.0.0"), Host("2.1.0"), Host("2.2.0"),
            ],
        };
        platform.Running.Add(Host("2.0.0"));
        platform.Untrusted.Add(Host("2.1.0"));

        var (result, failures) = await RunAsync(platform);

        Assert.Equal(PrivilegedExecutionOutcome.Completed, result.Outcome);
        Assert.Equal([Host("1.0.0"), Host("2.2.0")], platform.Removed);
        Assert.Empty(failures);
        Assert.Equal((1, 1), (platform.LeasesTaken, platform.LeasesReleased));
    }

    [Fact]
    public async Task FolderWhoseCheckFailsIsSkippedAndReported()
    {
        var platform = new FakePlatform { Directories = [Host("1.0.0"), Host("2.0.0")] };
        // A check that throws only skips its own folder: the error is reported, 2.0.0 is still
        // removed and the run completes.
        platform.ThrowsOnCheck.Add(Host("1.0.0"));

        var (result, failures) = await RunAsync(platform);

        Assert.Equal(PrivilegedExecutionOutcome.Completed, result.Outcome);
        Assert.Equal([Host("2.0.0")], platform.Removed);
        Assert.IsType<IOException>(Assert.Single(failures));
    }

    [Fact]
    public async Task RemovalStopsAtTheFirstFailureAndReleasesTheLease()
    {
        var platform = new FakePlatform { Directories = [Host("1.0.0"), Host("2.0.0"), Host("2.5.0")] };
        // Removal stops at 2.0.0, so 2.5.0 is never tried, and the run fails with one reported
        // error.
        platform.FailsToRemove.Add(Host("2.0.0"));

        var (result, failures) = await RunAsync(platform);

        Assert.Equal(PrivilegedExecutionOutcome.Failed, result.Outcome);
        Assert.Equal([Host("1.0.0")], platform.Removed);
        Assert.Single(failures);
        Assert.Equal((1, 1), (platform.LeasesTaken, platform.LeasesReleased));
    }

    [Fact]
    public async Task EnumerationFailureIsReportedAsFailedAndReleasesTheLease()
    {
        var platform = new FakePlatform();
        // A null folder list makes the enumeration step throw; the run reports that once and turns
        // it into Failed.
        platform.Directories = null!;

        var (result, failures) = await RunAsync(platform);

        Assert.Equal(PrivilegedExecutionOutcome.Failed, result.Outcome);
        Assert.Single(failures);
        Assert.Equal((1, 1), (platform.LeasesTaken, platform.LeasesReleased));
    }
}
