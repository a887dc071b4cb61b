using QI.PrivilegedOperations;

namespace QI.App.UI.Services;

/// <summary>
/// The running client's side of an elevated launch: answers the Reserve, ReserveWithTransfer,
/// Commit and Abort messages that arrive through the single-instance pipe, takes over a host
/// handed to it with the commit, and passes the committed launch on through <c>acceptLaunch</c>.
/// </summary>
/// <param name="host">What holds this client's privileged connection.</param>
/// <param name="acceptLaunch">Runs the committed launch (shows the client, or starts its scheduled run); false when it cannot.</param>
public sealed class PrivilegedLaunchOwnerService(
    OnDemandPrivilegedOperationClient host,
    IForegroundActivityGate activity,
    Func<PrivilegedLaunchOwnerRequest, bool> acceptLaunch)
{
    private readonly Lock _gate = new();
    private PrivilegedLaunchOwnerRequest? _reserved;
    private bool _reservedWithTransfer;

    /// <summary>The host connection this client holds, adopted or started on demand; null while it holds none.</summary>
    public IPrivilegedOperationClient? Host => host.Host;

    /// <summary>Answers one single-instance message; false for any other message and for a proposal this client declines.</summary>
    public bool Accept(string message)
    {
        if (!PrivilegedLaunchOwnerMessageCodec.TryParse(message, out var parsed))
            return false;
        return parsed!.Kind switch
        {
            PrivilegedLaunchOwnerMessageKind.Reserve => TryReserve(parsed.Request!, withTransfer: false),
            PrivilegedLaunchOwnerMessageKind.ReserveWithTransfer => TryReserve(parsed.Request!, withTransfer: true),
            PrivilegedLaunchOwnerMessageKind.Commit => Commit(parsed),
            _ => Abort(parsed),
        };
    }

    /// <summary>
    /// One launch is reserved at a time. A client that holds a host takes the launch alone; one
    /// without takes it only together with the host, and only while no user-started operation runs.
    /// </summary>
    private bool TryReserve(PrivilegedLaunchOwnerRequest request, bool withTransfer)
    {
        lock (_gate)
        {
            if (_reserved is not null || (withTransfer ? !activity.IsIdle : Host is null))
                return false;
            (_reserved, _reservedWithTransfer) = (request, withTransfer);
            return true;
        }
    }

    private bool Commit(PrivilegedLaunchOwnerMessage commit)
    {
        PrivilegedLaunchOwnerRequest request;
        lock (_gate)
        {
            if (_reserved?.RequestId != commit.RequestId || commit.OwnerProcessId != Environment.ProcessId
                || _reservedWithTransfer != (commit.Handoff is not null))
                return false;
            (request, _reserved) = (_reserved, null);
        }
        PrivilegedOperationClient? adopted = null;
        if (commit.Handoff is { } handoff)
        {
            // The elevated launch waits for this answer until the handoff expires.
            using var deadline = PrivilegedLaunchBootstrap.CreateHandshakeDeadline(handoff, CancellationToken.None);
            try
            {
                adopted = PrivilegedOperationClient.AdoptAsync(handoff, deadline.Token).GetAwaiter().GetResult();
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or TimeoutException or InvalidOperationException)
            {
                return false;
            }
            if (adopted is null && Host is null)
                return false;
        }
        // The handed-over host is held while the launch is passed on, since a scheduled run is
        // admitted only with a host, and let go again when the launch is refused.
        if (adopted is not null)
            host.Adopt(adopted);
        if (acceptLaunch(request))
            return true;
        if (adopted is not null)
            host.DisposeHostAsync(adopted).AsTask().GetAwaiter().GetResult();
        return false;
    }

    private bool Abort(PrivilegedLaunchOwnerMessage abort)
    {
        lock (_gate)
        {
            if (_reserved?.RequestId != abort.RequestId || abort.OwnerProcessId != Environment.ProcessId)
                return false;
            _reserved = null;
            return true;
        }
    }
}
