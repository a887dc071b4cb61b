/*
 * Handles ProcessLaunch by starting the named executable directly, without the shell, with the
 * given arguments and working directory. It then waits for the process to exit and returns its
 * exit code as a Completed result.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using QI.PrivilegedOperations;

namespace QuickInstaller.PrivilegedOperationHost;

/// <summary>Runs a process elevated, as the host runs, and answers with its exit code.</summary>
internal sealed class ProcessLaunchOperationHandler : IPrivilegedOperationHandler
{
    public string Operation => nameof(PrivilegedOperationKind.ProcessLaunch);

    public async Task<PrivilegedOperationResponse> HandleAsync(JsonElement payload, PipeStream pipe, CancellationToken cancellationToken)
    {
        var invocation = payload.Deserialize<PrivilegedProcessInvocation>();
        // A missing payload or an empty executable path is rejected before anything starts.
        if (string.IsNullOrEmpty(invocation?.ExecutablePath))
            return new(new(PrivilegedExecutionOutcome.Rejected, Error: "The process launch names no executable."));
        // Null arguments or a null working directory become empty strings.
        using var process = Process.Start(new ProcessStartInfo(invocation.ExecutablePath, invocation.Arguments ?? string.Empty)
        {
            UseShellExecute = false,
            WorkingDirectory = invocation.WorkingDirectory ?? string.Empty,
        }) ?? throw new InvalidOperationException($"{invocation.ExecutablePath} did not start.");
        // If Ended is cancelled, this wait throws and the started process keeps running; the
        // dispatcher lets that cancellation close the connection.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return new(new(PrivilegedExecutionOutcome.Completed, process.ExitCode));
    }
}
