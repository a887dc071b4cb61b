namespace QI.PrivilegedOperations;

/// <summary>
/// An exclusive lock on a file: a lease holds the file open with no sharing until it is disposed,
/// so only one holder at a time, in any process, may act on the authority it guards.
/// </summary>
public sealed class PrivilegedAuthorityLockFile(string path, bool waitForRelease)
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

    public string Path { get; } = path ?? throw new ArgumentNullException(nameof(path));

    /// <summary>
    /// Takes the lease. When the file is held elsewhere it waits for its release if the lock was
    /// made to wait, and otherwise throws the sharing violation.
    /// </summary>
    public IDisposable Acquire()
    {
        while (true)
        {
            try
            {
                return new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
            }
            catch (IOException) when (waitForRelease && File.Exists(Path))
            {
                Thread.Sleep(RetryDelay);
            }
        }
    }
}
