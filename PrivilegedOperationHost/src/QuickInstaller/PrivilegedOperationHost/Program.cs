/*
 * Entry point of the privileged host, which accepts exactly one argument: the pruning switch, or
 * the pipe prefix followed by a non-empty pipe name. In serve mode it works out the only client it
 * admits, QuickInstaller.exe three folders up and signed like this host. It opens the pipe to the
 * users of its parent process and of the desktop shell, and runs the pipe service until the
 * session ends. In pruning mode it builds a pruning context from its own path and version
 * information, then runs prepare and execute. Failures showing that the platform is not Windows,
 * or that the host is unsigned, become exit code 1.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using QI.PrivilegedOperations;

namespace QuickInstaller.PrivilegedOperationHost;

internal static class Program
{
    /// <summary>
    /// A host that no client reaches within this time ends instead of waiting indefinitely.
    /// </summary>
    private static readonly TimeSpan FirstClientTimeout = TimeSpan.FromMinutes(1);

    private static async Task<int> Main(string[] args)
    {
        try
        {
            if (args is [PrivilegedRetiredHostPruning.CommandLineArgument])
                return await PruneRetiredHostsAsync().ConfigureAwait(false);
            // At least one character must follow the prefix, so a bare prefix falls through to the
            // usage message.
            if (args is [var pipeArgument] && pipeArgument.StartsWith(PrivilegedPipes.HostPipeArgumentPrefix, StringComparison.Ordinal)
                && pipeArgument.Length > PrivilegedPipes.HostPipeArgumentPrefix.Length)
                return await ServeAsync(pipeArgument[PrivilegedPipes.HostPipeArgumentPrefix.Length..]).ConfigureAwait(false);
            Console.Error.WriteLine($"Usage: QuickInstaller.PrivilegedOperationHost.exe {PrivilegedRetiredHostPruning.CommandLineArgument} | {PrivilegedPipes.HostPipeArgumentPrefix}<pipe name>");
            // Exit code 2 marks bad arguments, kept apart from the 1 used for the caught failures.
            return 2;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException)
        {
            Console.Error.WriteLine($"The privileged host needs Windows: {exception.Message}");
            return 1;
        }
        catch (System.Security.Cryptography.CryptographicException exception)
        {
            // The signer that admits clients is the host's own; an unsigned host admits none.
            Console.Error.WriteLine($"The privileged host carries no signature to admit its client by: {exception.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Serves the client's privileged operations on the named pipe until the host is released, or
    /// its client is gone and no handoff is pending. Only the product's own client is admitted:
    /// QuickInstaller.exe from the product root, signed by the host's own signer.
    /// </summary>
    private static async Task<int> ServeAsync(string pipeName)
    {
        var hostPath = Environment.ProcessPath ?? throw new InvalidOperationException("The host's own path is unknown.");
        // The same three-level climb as the owned-task handler, so both name the same
        // QuickInstaller.exe.
        var clientPath = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(hostPath))) ?? string.Empty, "QuickInstaller.exe");
        // A client is admitted only if it carries this same signer; see IsProductClient.
        var signer = ProductBinaryTrust.GetSigner(hostPath);
        // Its client is its parent; a handed-off host is adopted by a client of the desktop shell's user.
        using var parent = GetParentProcess();
        using var shell = PrivilegedAuthorityAccess.GetShellProcess();
        // OfType drops a null shell process, so the pipe is opened to one or two user SIDs.
        var clientUsers = new[] { parent, shell }.OfType<Process>().Select(PrivilegedAuthorityAccess.GetUserSid).ToArray();
        // Handoff errors are only written to standard error.
        var session = new PrivilegedHostSession(pipeName, PrivilegedPipes.GetClientProcessId, exception => Console.Error.WriteLine(exception.Message));
        await new PrivilegedOperationPipeService(
                () => PrivilegedPipes.CreateServer(pipeName, NamedPipeServerStream.MaxAllowedServerInstances, clientUsers),
                pipe => IsProductClient(pipe, clientPath, signer),
                session.CreateHandlers(),
                session)
            .RunAsync(FirstClientTimeout)
            .ConfigureAwait(false);
        // Returns 0 however the session ended: by release, by a handoff ending, by the timeout or
        // by the last client leaving.
        return 0;
    }

    private static bool IsProductClient(NamedPipeServerStream pipe, string clientPath, string signer)
    {
        try
        {
            // The client's main module path must equal the expected client path, and the signer is
            // then checked on that expected file.
            using var client = Process.GetProcessById(PrivilegedPipes.GetClientProcessId(pipe));
            return client.MainModule?.FileName is { } clientModule
                && PrivilegedRetiredHostPruning.PathsEqual(clientModule, clientPath)
                && ProductBinaryTrust.HasSigner(clientPath, signer);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // A process that has exited, cannot be opened, or whose modules cannot be read is
            // refused instead of admitted.
            return false;
        }
    }

    /// <summary>
    /// Removes the retired host folders beside this one, for the QuickInstaller process that
    /// started this host. The exit code is 0 when the pruning completed.
    /// </summary>
    private static async Task<int> PruneRetiredHostsAsync()
    {
        var hostPath = Environment.ProcessPath ?? throw new InvalidOperationException("The host's own path is unknown.");
        // The parent that started pruning supplies the user SID that scopes the pruning, and it is
        // also handed to the platform.
        using var shellProcess = GetParentProcess();
        var version = FileVersionInfo.GetVersionInfo(hostPath);
        // The product name and the current version come from this host's own file version info,
        // built from its four file version parts.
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
        // Prepare must run before execute; neither call can be cancelled.
        var preparation = await pruning.PrepareAsync(CancellationToken.None).ConfigureAwait(false);
        var result = await preparation.ExecuteAsync(CancellationToken.None).ConfigureAwait(false);
        if (result.Error is not null)
            Console.Error.WriteLine(result.Error);
        // Any outcome other than Completed gives exit code 1.
        return result.Outcome == PrivilegedExecutionOutcome.Completed ? 0 : 1;
    }

    private static Process GetParentProcess()
    {
        var information = new ProcessBasicInformation();
        // Information class 0 fills the basic information structure below; its marshalled size is
        // passed as the buffer length.
        var status = NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 0, ref information, Marshal.SizeOf<ProcessBasicInformation>(), out _);
        // A nonzero status is printed as eight hex digits.
        if (status != 0)
            throw new InvalidOperationException($"The parent process could not be read (0x{status:X8}).");
        // The parent id comes from InheritedFromUniqueProcessId; GetProcessById throws
        // ArgumentException if that process is gone.
        return Process.GetProcessById((int)information.InheritedFromUniqueProcessId);
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, ref ProcessBasicInformation information, int length, out int returnLength);

    /// <summary>
    /// Six pointer-sized fields in this order, the layout that information class 0 fills; only the
    /// last field is read.
    /// </summary>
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
