/*
 * Handles the ConfigureOwnedTasks request. It checks the choices in the payload and finds the user
 * of the process at the other end of the pipe. It then builds a context that points at
 * QuickInstaller.exe three folder levels above this host and runs the shared engine on Task
 * Scheduler with administrator authority. The method always hands back a completed task: expected
 * failures become a Failed result that carries the exception message, so they are not thrown.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using QI.PrivilegedOperations;

namespace QuickInstaller.PrivilegedOperationHost;

/// <summary>
/// Applies the client's owned-task choices with the client's engine and an administrator's rights,
/// for the pipe client's user, starting QuickInstaller.exe in the product root above this host.
/// </summary>
internal sealed class ConfigureOwnedTasksOperationHandler : IPrivilegedOperationHandler
{
    public string Operation => nameof(PrivilegedOperationKind.ConfigureOwnedTasks);

    public Task<PrivilegedOperationResponse> HandleAsync(JsonElement payload, PipeStream pipe, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // A payload that does not deserialize, or that deserializes to null, is rejected just
            // like choices of the wrong shape, and nothing is read or written.
            if (payload.Deserialize<OwnedTaskConfigurationChoices>() is not { } choices || !choices.HasValidShape())
                return Respond(new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Rejected, Error: "The owned-task choices are invalid."));
            // The tasks belong to the pipe client's user, not to the elevated host. The SID is
            // taken from the connected process, and that process is disposed when the try block
            // ends.
            using var client = Process.GetProcessById(PrivilegedPipes.GetClientProcessId(pipe));
            var hostPath = Environment.ProcessPath ?? throw new InvalidOperationException("The host's own path is unknown.");
            // Three GetDirectoryName calls climb from the host executable to the product root: for
            // root\a\b\host.exe this gives root. A path too short to climb gives null, which
            // becomes an empty root, and the client path is then just QuickInstaller.exe.
            var productRoot = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(hostPath))) ?? string.Empty;
            var identity = new AutomaticUpdateProductIdentity("QuickInstaller");
            var context = new OwnedTaskConfigurationContext(
                identity.ProductName,
                identity.TaskRootName,
                PrivilegedAuthorityAccess.GetUserSid(client).Value,
                Path.Combine(productRoot, "QuickInstaller.exe"),
                false);
            using var store = new TaskSchedulerOwnedTaskStore(context);
            // Administrator authority makes the engine skip its limited-user precheck, so an
            // access error propagates to the catch below instead of becoming
            // RequiresAdministrator.
            var result = new OwnedTaskConfigurationEngine(store).Configure(context, choices, OwnedTaskWriteAuthority.Administrator);
            // Only a Healthy readback counts as Completed with exit code 0. Unhealthy is reported
            // as Failed but still carries the readback, so the client can see which task differs.
            return Respond(result.Outcome == OwnedTaskConfigurationOutcome.Healthy
                ? new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Completed, 0, OwnedTaskConfigurationResult: result)
                : new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Failed, Error: "The owned tasks did not read back as chosen.", OwnedTaskConfigurationResult: result));
        }
        catch (Exception exception) when (exception is JsonException or COMException or UnauthorizedAccessException or IOException or InvalidOperationException or ArgumentException)
        {
            // Only these exception types are turned into a result here; any other one propagates
            // to the dispatcher, which also answers with Failed.
            return Respond(new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Failed, Error: exception.Message));
        }
    }

    private static Task<PrivilegedOperationResponse> Respond(PrivilegedExecutionResult result) =>
        Task.FromResult(new PrivilegedOperationResponse(result));
}
