/*
 * Defines the contract for privileged operation handlers, each named by an operation string and
 * run asynchronously on a JSON payload and the open pipe, plus an immutable scheduled-trigger
 * settings record.
 */
using System.IO.Pipes;
using System.Text.Json;
using QI.PrivilegedOperations;

namespace QuickInstaller.PrivilegedOperationHost;

internal interface IPrivilegedOperationHandler
{
    string Operation { get; }

    Task<PrivilegedOperationResponse> HandleAsync(
        JsonElement payload,
        PipeStream pipe,
        CancellationToken cancellationToken);
}

internal sealed record PrivilegedScheduledIntegrationTriggerSnapshot(
    int TriggerType,
    bool Enabled,
    string UserId,
    int DaysInterval,
    string StartBoundary);
