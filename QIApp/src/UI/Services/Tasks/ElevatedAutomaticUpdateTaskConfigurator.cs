/*
 * Sends the privileged host one ConfigureOwnedTasks request carrying the serialised choices and
 * host lifetime, and returns the host's result. The default constructor connects by starting an
 * elevated host and disposes that client after each call. The other constructor reuses the given
 * client and leaves its disposal to the caller.
 */
using System.ComponentModel;
using System.Text.Json;
using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>
/// Has the privileged host configure the owned tasks: one it starts elevated (closed after the
/// call), or one already connected.
/// </summary>
public sealed class ElevatedAutomaticUpdateTaskConfigurator
{
    private const int ErrorCancelled = 1223;
    private readonly Func<CancellationToken, Task<IPrivilegedOperationClient>> _connect;
    private readonly bool _ownsClient;

    public ElevatedAutomaticUpdateTaskConfigurator()
    {
        _connect = async cancellationToken => await PrivilegedOperationClient.StartElevatedHostAsync(cancellationToken).ConfigureAwait(false);
        _ownsClient = true;
    }

    public ElevatedAutomaticUpdateTaskConfigurator(IPrivilegedOperationClient privilegedOperations)
    {
        ArgumentNullException.ThrowIfNull(privilegedOperations);
        _connect = _ => Task.FromResult(privilegedOperations);
    }

    /// <summary>Sends a ConfigureOwnedTasks request; a declined administrator prompt ends Cancelled.</summary>
    public PrivilegedExecutionResult ConfigureOwnedTasks(OwnedTaskConfigurationChoices choices, PrivilegedHostLifetime lifetime)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // Blocks the caller while the work runs on the thread pool, so its awaits never need the
        // caller's synchronisation context; a failure is rethrown here unwrapped.
        return Task.Run(() => ConfigureOwnedTasksAsync(choices, lifetime, CancellationToken.None)).GetAwaiter().GetResult();
    }

    private async Task<PrivilegedExecutionResult> ConfigureOwnedTasksAsync(
        OwnedTaskConfigurationChoices choices,
        PrivilegedHostLifetime lifetime,
        CancellationToken cancellationToken)
    {
        IPrivilegedOperationClient client;
        try
        {
            // Only this native error code counts as a declined prompt; other connection failures
            // propagate.
            client = await _connect(cancellationToken).ConfigureAwait(false);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Cancelled, Error: exception.Message);
        }
        try
        {
            var response = await client.SendAsync(
                new PrivilegedOperationRequest(
                    nameof(PrivilegedOperationKind.ConfigureOwnedTasks),
                    JsonSerializer.SerializeToElement(choices),
                    lifetime),
                cancellationToken).ConfigureAwait(false);
            return response.Result;
        }
        finally
        {
            // The client is disposed whether sending succeeds or throws, but only when this
            // instance started the host.
            if (_ownsClient)
                await client.DisposeAsync().ConfigureAwait(false);
        }
    }
}
