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
}
