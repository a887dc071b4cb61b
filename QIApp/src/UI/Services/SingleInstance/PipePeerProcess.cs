using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>The process id of the other end of a connected pipe, as the operating system tells it.</summary>
internal static class PipePeerProcess
{
    private const int SolSocket = 1;
    private const int SoPeerCred = 17;

    public static int? GetProcessId(PipeStream pipe)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return pipe is NamedPipeServerStream
                    ? PrivilegedPipes.GetClientProcessId(pipe)
                    : PrivilegedPipes.GetServerProcessId(pipe);
            }
            if (OperatingSystem.IsLinux())
            {
                // .NET's named pipes are Unix domain sockets here; SO_PEERCRED gives the peer's
                // struct ucred { pid, uid, gid }.
                var credentials = new int[3];
                var size = sizeof(int) * 3;
                return getsockopt((int)pipe.SafePipeHandle.DangerousGetHandle(), SolSocket, SoPeerCred, credentials, ref size) == 0
                    ? credentials[0]
                    : null;
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ObjectDisposedException or Win32Exception)
        {
        }
        return null;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int optionName, [Out] int[] optionValue, ref int optionLength);
}
