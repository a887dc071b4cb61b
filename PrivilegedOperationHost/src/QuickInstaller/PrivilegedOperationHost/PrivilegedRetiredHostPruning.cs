/*
 * Removes retired privileged-host version directories in two phases. PrepareAsync takes the
 * authority lease and checks the context and the current installation. It then gathers the
 * directories under ProductRoot\PrivilegedHost that are named as versions, leaving out the current
 * host's directory and any directory the platform rejects or reports as running. The lease passes
 * to the prepared operation, so ExecuteAsync deletes that fixed list while the lease is held, and
 * the lease is released in DisposeAsync. Handled failures in either phase go to the optional
 * observer and come back as a Failed result instead of an exception.
 */
namespace QuickInstaller.PrivilegedOperationHost;

using QI.PrivilegedOperations;

internal sealed partial class PrivilegedRetiredHostPruning
{
    private readonly PrivilegedRetiredHostPruningContext _context;
    private readonly IPrivilegedRetiredHostPruningPlatform _platform;
    /// <summary>
    /// When this is null, handled failures are not reported anywhere, but they still produce Failed
    /// results.
    /// </summary>
    private readonly Func<Exception, ValueTask>? _observeFailure;

    internal const string CommandLineArgument = "--prune-retired-hosts";

    public PrivilegedRetiredHostPruning(PrivilegedRetiredHostPruningContext context, IPrivilegedRetiredHostPruningPlatform platform, Func<Exception, ValueTask>? observeFailure = null)
    {
        _context = context;
        _platform = platform;
        _observeFailure = observeFailure;
    }

    private ValueTask ObserveFailureAsync(Exception exception) => _observeFailure?.Invoke(exception) ?? ValueTask.CompletedTask;

    public async ValueTask<PrivilegedOperationPreparation> PrepareAsync(CancellationToken cancellationToken)
    {
        // The token is checked only here, before the lease is taken; later steps do not observe
        // it.
        cancellationToken.ThrowIfCancellationRequested();
        IDisposable? authorityLease = null;
        try
        {
            // The lease is taken before validation, so the trust checks and the enumeration both
            // run while it is held.
            authorityLease = _platform.AcquireAuthorityLease();
            if (!IsValidContext(_context) || !_platform.IsTrustedCurrentInstallation(_context))
                return PrivilegedOperationPreparation.Complete(Rejected("The current product installation is not trusted for cleanup."));
            var preparedOperation = new PreparedPruneOperation(
                _platform,
                await TrustedRetiredHostDirectoriesAsync().ConfigureAwait(false),
                authorityLease!,
                ObserveFailureAsync);
            // Ownership of the lease now belongs to the prepared operation; clearing the local
            // stops the finally block from releasing it. On a rejection or a caught exception the
            // local is still set, so finally releases the lease.
            authorityLease = null;
            return PrivilegedOperationPreparation.Ready(preparedOperation);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or InvalidOperationException or NotSupportedException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            await ObserveFailureAsync(exception).ConfigureAwait(false);
            return PrivilegedOperationPreparation.Complete(new(PrivilegedExecutionOutcome.Failed, Error: exception.Message));
        }
        finally
        {
            authorityLease?.Dispose();
        }
    }

    private async ValueTask<IReadOnlyList<string>> TrustedRetiredHostDirectoriesAsync()
    {
        // Example: with current host C:\P\PrivilegedHost\2.1.0\host.exe, the candidate
        // C:\P\PrivilegedHost\1.9.0 is kept, 2.1.0 is excluded as current, and
        // C:\P\PrivilegedHost\logs fails the version-name test. The case-insensitive Distinct
        // means a directory listed twice is checked once.
        var hostContainer = Path.Combine(_context.ProductRoot, "PrivilegedHost");
        var currentDirectory = Path.GetDirectoryName(_context.CurrentHostPath);
        var retiredDirectories = _platform.EnumerateHostDirectories(hostContainer)
            .Where(candidate => IsImmediateVersionDirectory(candidate, hostContainer))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(candidate => !PathsEqual(candidate, currentDirectory));
        var trusted = new List<string>();
        foreach (var directory in retiredDirectories)
        {
            try
            {
                // A directory reaches the running-process check only after it passes the trust
                // check, and it is kept only if it is trusted and not running.
                if (_platform.IsTrustedRetiredHostDirectory(directory, _context) && !_platform.IsHostDirectoryRunning(directory))
                    trusted.Add(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                await ObserveFailureAsync(exception).ConfigureAwait(false);
            }
        }
        return trusted;
    }

    private static bool IsImmediateVersionDirectory(string path, string hostContainer)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // The name must parse as a Version, which needs two to four numeric parts ("1.9" and
            // "1.9.0" pass, "1" fails). The parent must equal the container, so deeper nested
            // paths are rejected.
            return PathsEqual(Path.GetDirectoryName(fullPath) ?? string.Empty, hostContainer) && Version.TryParse(Path.GetFileName(fullPath), out _);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves both paths to full form, trims one trailing separator and compares without regard
    /// to case, so "C:\P\" equals "c:\p". A null or invalid path compares unequal instead of
    /// throwing.
    /// </summary>
    internal static bool PathsEqual(string left, string right)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static PrivilegedExecutionResult Rejected(string error) => new(PrivilegedExecutionOutcome.Rejected, Error: error);

    /// <summary>
    /// Keeps the lease acquired during preparation until it is disposed, so the caller must dispose
    /// it to release the lock.
    /// </summary>
    private sealed class PreparedPruneOperation(
        IPrivilegedRetiredHostPruningPlatform platform,
        IReadOnlyList<string> hostDirectories,
        IDisposable authorityLease,
        Func<Exception, ValueTask> observeFailure) : IPreparedPrivilegedOperation, IAsyncDisposable
    {
        public async Task<PrivilegedExecutionResult> ExecuteAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Deletions run in list order; the first handled failure ends the loop, leaving
                // earlier deletions done and later directories untouched. An empty list completes
                // at once.
                foreach (var hostDirectory in hostDirectories)
                    platform.RemoveHostDirectory(hostDirectory);
                return new(PrivilegedExecutionOutcome.Completed, 0);
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or InvalidOperationException or NotSupportedException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            {
                await observeFailure(exception).ConfigureAwait(false);
                return new(PrivilegedExecutionOutcome.Failed, Error: exception.Message);
            }
        }

        public ValueTask DisposeAsync()
        {
            // ExecuteAsync never releases the lease itself; only this method does.
            authorityLease.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
