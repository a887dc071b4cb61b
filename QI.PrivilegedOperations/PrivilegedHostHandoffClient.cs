/*
 * Lets an automatic update run launch an installer elevated over a host connection: each call
 * sends one ProcessLaunch request and returns the result the host reports.
 */
namespace QI.PrivilegedOperations;

/// <summary>Runs processes elevated through the host that <paramref name="client"/> is connected to.</summary>
public sealed class PrivilegedHostHandoffClient(IPrivilegedOperationClient client) : IPrivilegedHostHandoffClient
{
    public async Task<PrivilegedExecutionResult> RunElevatedAsync(string executablePath, string arguments, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(executablePath);
        // Null arguments become empty, the working directory is the executable's folder, and
        // RetainUntilReleased keeps the host running after the launch.
        var request = PrivilegedOperationRequest.Create(
            PrivilegedOperationKind.ProcessLaunch,
            new PrivilegedProcessInvocation(executablePath, arguments ?? string.Empty, Path.GetDirectoryName(executablePath)),
            PrivilegedHostLifetime.RetainUntilReleased);
        return (await client.SendAsync(request, cancellationToken).ConfigureAwait(false)).Result;
    }
}
