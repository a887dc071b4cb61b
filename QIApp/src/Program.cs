using QI.App.UI;
using QI.App.UI.Services;

namespace QI.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        AppStartupInfo.Arguments = args;
        ScheduledClientInvocation.TryParseArguments(args, out var invocation);
        if (invocation is not null && SendScheduledRunToOwner(invocation) is { } ownerAnswer)
            return ownerAnswer;
        var app = new App
        {
            IsScheduledClientStartup = ScheduledClientInvocation.IsRequested(args),
            InitialScheduledInvocation = invocation,
        };
        try
        {
            return app.Run();
        }
        catch (Exception exception) when (RemovedRuntimeFilesGate.IsMissingRuntimeFile(exception))
        {
            // A missing runtime file that escapes the app's own handlers gets the one restart offer
            // here, unless they made it; the app, and with it the lease, is let go before the restart.
            RemovedRuntimeFilesGate.Shared.TryHandle(exception, app.Logger,
                UI.ViewModels.ViewModelLocator.AskToRestartClient, () => UI.ViewModels.ViewModelLocator.RestartClient(app));
            return -1;
        }
    }

    /// <summary>
    /// The scheduled host: a limited scheduled start hands its run to a running client over the
    /// single-instance pipe, without taking the lease, and ends with the owner's answer: 0 when it
    /// accepted the run, Blocked when it refused it. Null when no owner answered, so the client
    /// starts; an elevated start reaches the owner through the privileged owner reservation instead.
    /// </summary>
    private static int? SendScheduledRunToOwner(ScheduledClientInvocation invocation)
    {
        if (ElevationHelper.IsRunningAsAdmin)
            return null;
        using var ipc = new SingleInstanceIpc(ClientInstanceIdentity.Current, new WindowsClientProcessTakeover().IsVerifiedPeer, false);
        return ipc.SendAsync(invocation.ToMessage(), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), CancellationToken.None)
            .GetAwaiter().GetResult().Status switch
            {
                SingleInstanceSendStatus.Completed => 0,
                SingleInstanceSendStatus.Busy => (int)ScheduledRunExit.Blocked,
                _ => null,
            };
    }
}
