using System.Diagnostics;
using System.Runtime.InteropServices;
using QI.PrivilegedOperations;

namespace QuickInstaller.PrivilegedOperationHost;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            if (args is [PrivilegedRetiredHostPruning.CommandLineArgument])
                return await PruneRetiredHostsAsync().ConfigureAwait(false);
            Console.Error.WriteLine($"Usage: QuickInstaller.PrivilegedOperationHost.exe {PrivilegedRetiredHostPruning.CommandLineArgument}");
            return 2;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException)
        {
            Console.Error.WriteLine($"The privileged host needs Windows: {exception.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Removes the retired host folders beside this one, for the QuickInstaller process that
    /// started this host. The exit code is 0 when the pruning completed.
    /// </summary>
    private static async Task<int> PruneRetiredHostsAsync()
    {
        var hostPath = Environment.ProcessPath ?? throw new InvalidOperationException("The host's own path is unknown.");
        using var shellProcess = GetParentProcess();
        var version = FileVersionInfo.GetVersionInfo(hostPath);
        var context = new PrivilegedRetiredHostPruningContext(
            version.ProductName ?? string.Empty,
            Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(hostPath))) ?? string.Empty,
            hostPath,
            PrivilegedAuthorityAccess.GetUserSid(shellProcess).Value,
            ProductBinaryTrust.GetSigner(hostPath),
            new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart));
        var pruning = new PrivilegedRetiredHostPruning(
            context,
            new WindowsPrivilegedRetiredHostPruningPlatform(shellProcess),
            exception =>
            {
                Console.Error.WriteLine(exception.Message);
                return ValueTask.CompletedTask;
            });
        var preparation = await pruning.PrepareAsync(CancellationToken.None).ConfigureAwait(false);
        var result = await preparation.ExecuteAsync(CancellationToken.None).ConfigureAwait(false);
        if (result.Error is not null)
            Console.Error.WriteLine(result.Error);
        return result.Outcome == PrivilegedExecutionOutcome.Completed ? 0 : 1;
    }

    private static Process GetParentProcess()
    {
        var information = new ProcessBasicInformation();
        var status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref information, Marshal.SizeOf<ProcessBasicInformation>(), out _);
        if (status != 0)
            throw new InvalidOperationException($"The parent process could not be read (0x{status:X8}).");
        return Process.GetProcessById((int)information.InheritedFromUniqueProcessId);
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, ref ProcessBasicInformation information, int length, out int returnLength);

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }
}
