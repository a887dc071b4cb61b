/*
 * Tests how the sign-in callback in the command-line arguments is handed to an instance that is
 * already running, over a named pipe, and how the coordinator turns that result into a start-up
 * decision. Every test uses a random pipe name so parallel runs cannot meet each other's pipes.
 */
using System.IO.Pipes;
using QI.App.Web;
using QI.App.Web.Security.Protocol;
using Xunit;

namespace QuickInstaller.Tests.Startup;

public sealed class ProtocolCallbackTests
{
    private const string Callback = "qi-desktop://signin-callback?code=abc&state=xyz";

    [Fact(Timeout = 20000)]
    public async Task A_delivered_callback_reaches_the_waiting_instance_and_ends_this_one()
    {
        var pipeName = "qi-test-" + Guid.NewGuid().ToString("N");
        // The server plays the waiting instance. It is inbound only, allows one connection,
        // accepts only the current user and reads a single line.
        await using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        var received = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            return await new StreamReader(server).ReadLineAsync();
        });

        // The callback comes after a switch and is wrapped in quotes. The line received must equal
        // the bare URI, so the handler has to find the callback and strip the quotes.
        var result = await ProtocolCallbackArgsHandler.HandleAsync(["/MINIMIZED", $"\"{Callback}\""], pipeName, default);

        Assert.Equal(Callback, await received);
        // With the callback delivered, the third value of the decision is true, which ends this
        // instance.
        Assert.Equal(new ProtocolCallbackStartupDecision(null, null, true, false), ProtocolCallbackStartupCoordinator.Handle(result, null));
    }

    [Fact(Timeout = 20000)]
    public async Task Without_a_waiting_instance_start_up_goes_on_and_retries_the_sign_in()
    {
        // No server listens on this name, and the 200 ms timeout limits the wait for a connection.
        var result = await ProtocolCallbackArgsHandler.HandleAsync(
            [Callback], "qi-test-" + Guid.NewGuid().ToString("N"), default, TimeSpan.FromMilliseconds(200));

        Assert.Equal(ProtocolCallbackOutcome.NoWaitingInstance, result.Outcome);
        // The fourth value is true, so start-up goes on and the sign-in is retried.
        Assert.Equal(new ProtocolCallbackStartupDecision(null, null, false, true), ProtocolCallbackStartupCoordinator.Handle(result, null));
    }

    [Fact]
    public async Task Without_a_callback_start_up_goes_on_untouched()
    {
        // Neither argument uses the callback scheme, so the pipe is never used and every part of
        // the decision stays empty or false.
        var result = await ProtocolCallbackArgsHandler.HandleAsync(["/CHECKAPPUPDATES", "https://example.invalid/x"], "unused", default);

        Assert.Equal(new ProtocolCallbackStartupDecision(null, null, false, false), ProtocolCallbackStartupCoordinator.Handle(result, null));
    }
}
