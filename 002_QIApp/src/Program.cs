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
        return app.Run();
    }
}
