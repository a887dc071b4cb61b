/*
 * Runs a real privileged host in this process on a uniquely named pipe and talks to it through
 * real named-pipe clients. StartHost wires PrivilegedHostSession and
 * PrivilegedOperationPipeService together and returns the host's run task. Each test awaits that
 * task to show the host ends on its own once its clients leave or it is released. Requests go
 * through PrivilegedOperationClient, the on-demand client or PrivilegedHostHandoffClient. They
 * cover process launch, refusal of unknown operations and of unadmitted clients, handoff
 * preparation, transfer and adoption, and a cancelled request. Launches run /bin/sh, so these
 * tests need a shell at that path.
 */
using System.IO.Pipes;
using System.Text.Json;
using QI.App.UI.Services;
using QI.PrivilegedOperations;
using QuickInstaller.PrivilegedOperationHost;
using Xunit;

namespace QuickInstaller.Tests.PrivilegedOperations;

public sealed class PrivilegedOperationPipeServiceTests
{
    /// <summary>
    /// Upper bound for connects and for awaiting the host's end; a hung host fails the test once
    /// this runs out instead of blocking it.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

    /// <summary>
    /// admit is asked about every connecting client; firstClientTimeout limits the wait for a first
    /// client and defaults to Patience.
    /// </summary>
    private static (Task Run, string PipeName) StartHost(bool admit = true, TimeSpan? firstClientTimeout = null)
    {
        // A fresh Guid per host keeps parallel tests, and the several hosts within one test, off
        // each other's pipe.
        var pipeName = $"qi-host-test-{Guid.NewGuid():N}";
        // Every client here is this test process.
        var session = new PrivilegedHostSession(pipeName, _ => Environment.ProcessId, _ => { });
        // Each server stream allows the maximum number of pipe instances and uses asynchronous
        // I/O.
        var service = new PrivilegedOperationPipeService(
            () => new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous),
            _ => admit,
            session.CreateHandlers(),
            session);
        // RunAsync is started but not awaited; the caller keeps the task and awaits it at the end
        // of the test.
        return (service.RunAsync(firstClientTimeout ?? Patience), pipeName);
    }

    /// <summary>
    /// Connects to the given pipe within Patience and wraps the stream in a
    /// PrivilegedOperationClient.
    /// </summary>
    private static async Task<PrivilegedOperationClient> ConnectAsync(string pipeName)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(Patience, CancellationToken.None);
        return new PrivilegedOperationClient(pipe);
    }

    /// <summary>
    /// Sends one operation with its payload and the BestEffort lifetime, and returns only the
    /// execution result of the response.
    /// </summary>
    private static async Task<PrivilegedExecutionResult> SendAsync<T>(IPrivilegedOperationClient client, PrivilegedOperationKind operation, T payload) =>
        (await client.SendAsync(PrivilegedOperationRequest.Create(operation, payload, PrivilegedHostLifetime.BestEffort), CancellationToken.None)).Result;

    [Fact]
    public async Task HostRunsAProcessForItsClientRefusesUnknownOperationsAndEndsWhenTheClientIsGone()
    {
        var (run, pipeName) = StartHost();
        var client = await ConnectAsync(pipeName);

        // The shell exits with 3 and the result is Completed with exit code 3, so a nonzero child
        // exit is reported back rather than treated as a failure.
        var launch = await new PrivilegedHostHandoffClient(client).RunElevatedAsync("/bin/sh", "-c \"exit 3\"", CancellationToken.None);
        // The operation name is built by hand and has no handler; the host answers Failed and
        // names the operation in its error.
        var unknown = (await client.SendAsync(new("FormatDisk", JsonSerializer.SerializeToElement(0), PrivilegedHostLifetime.BestEffort), CancellationToken.None)).Result;
        // Disposing the only client is what lets the run task finish.
        await client.DisposeAsync();

        Assert.Equal(new PrivilegedExecutionResult(PrivilegedExecutionOutcome.Completed, 3), launch);
        Assert.Equal(PrivilegedExecutionOutcome.Failed, unknown.Outcome);
        Assert.Contains("FormatDisk", unknown.Error);
        await run.WaitAsync(Patience);
    }

    [Fact]
    public async Task RefusedClientGetsNoAnswerAndAHostNobodyReachesEnds()
    {
        // With admit false and a two-second wait for a first client, the host never answers and
        // ends once that wait runs out.
        var (run, pipeName) = StartHost(admit: false, firstClientTimeout: TimeSpan.FromSeconds(2));
        await using var client = await ConnectAsync(pipeName);

        // The refused client gets no response; its send fails with an IOException instead.
        await Assert.ThrowsAnyAsync<IOException>(() => SendAsync(client, PrivilegedOperationKind.Release, (object?)null));
        await run.WaitAsync(Patience);
    }

    [Fact]
    public async Task PreparedHandoffIsAdoptedOnlyWithItsSecretTransferredAndTheHostReleased()
    {
        var (run, pipeName) = StartHost();
        await using var source = await ConnectAsync(pipeName);
        // Prepares a FinalOwnerHandoff; the descriptor carries the pipe name, the secret, the host
        // process id and the purpose.
        var prepared = await SendAsync(source, PrivilegedOperationKind.PrepareHandoff, PrivilegedHostHandoffPurpose.FinalOwnerHandoff);
        var descriptor = prepared.Handoff!;
        // TransferHandoff is left running while the adopter connects and adopts, and it is awaited
        // only after adoption.
        var transfer = SendAsync(source, PrivilegedOperationKind.TransferHandoff, Environment.ProcessId);
        await using var adopter = await ConnectAsync(descriptor.PipeName);

        // A wrong secret is Rejected but leaves the adopter's connection usable, so the real
        // secret can still be sent over the same pipe.
        var wrongSecret = await SendAsync(adopter, PrivilegedOperationKind.AdoptHandoff, "guess");
        var adopted = await SendAsync(adopter, PrivilegedOperationKind.AdoptHandoff, descriptor.Secret);

        Assert.Equal((Environment.ProcessId, PrivilegedHostHandoffPurpose.FinalOwnerHandoff), (descriptor.HostProcessId, descriptor.Purpose));
        Assert.Equal(PrivilegedExecutionOutcome.Rejected, wrongSecret.Outcome);
        Assert.Equal(PrivilegedExecutionOutcome.Completed, adopted.Outcome);
        Assert.Equal(PrivilegedExecutionOutcome.Completed, (await transfer.WaitAsync(Patience)).Outcome);
        // Releasing through the adopter ends the host, which the run task then shows.
        Assert.Equal(PrivilegedExecutionOutcome.Completed, (await SendAsync(adopter, PrivilegedOperationKind.Release, (object?)null)).Outcome);
        await run.WaitAsync(Patience);
    }

    [Fact]
    public async Task OnDemandClientServesFromTheAdoptedHostAndAfterItsReleaseStartsAnother()
    {
        // The test starts the adopted host itself; the factory below counts only the hosts the
        // on-demand client has to start.
        var (adoptedRun, adoptedPipe) = StartHost();
        var started = 0;
        await using var client = new OnDemandPrivilegedOperationClient(async _ =>
        {
            started++;
            return await ConnectAsync(StartHost().PipeName);
        });
        // Adopt hands over an existing connection, so the first launch goes through it and started
        // stays 0.
        client.Adopt(await ConnectAsync(adoptedPipe));
        var installer = new PrivilegedHostHandoffClient(client);

        Assert.Equal(3, (await installer.RunElevatedAsync("/bin/sh", "-c \"exit 3\"", CancellationToken.None)).ExitCode);
        // After Release the adopted host's run ends, and the next launch makes the on-demand
        // client call its factory once for a new host.
        Assert.Equal(PrivilegedExecutionOutcome.Completed, (await SendAsync(client, PrivilegedOperationKind.Release, (object?)null)).Outcome);
        await adoptedRun.WaitAsync(Patience);
        Assert.Equal(0, started);
        Assert.Equal(4, (await installer.RunElevatedAsync("/bin/sh", "-c \"exit 4\"", CancellationToken.None)).ExitCode);
        Assert.Equal(1, started);
    }

    [Fact]
    public async Task RequestCancelledWhileTheHostWorksLeavesTheNextRequestItsOwnAnswer()
    {
        await using var client = new OnDemandPrivilegedOperationClient(async _ => await ConnectAsync(StartHost().PipeName));
        var installer = new PrivilegedHostHandoffClient(client);
        // Cancels after 500 ms while the shell is still in its two-second sleep.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

        // The cancelled launch throws; the next launch on the same client must still return its
        // own exit code 2.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.RunElevatedAsync("/bin/sh", "-c \"sleep 2; exit 1\"", cancel.Token));
        Assert.Equal(2, (await installer.RunElevatedAsync("/bin/sh", "-c \"exit 2\"", CancellationToken.None)).ExitCode);
    }
}
