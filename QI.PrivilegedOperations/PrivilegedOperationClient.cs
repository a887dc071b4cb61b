using System.Diagnostics;
using System.IO.Pipes;

namespace QI.PrivilegedOperations;

/// <summary>
/// One connection to a running host: each request is written and its response read before the
/// next request goes out. The static members start a host elevated or adopt a handed-off one.
/// </summary>
public sealed class PrivilegedOperationClient(PipeStream pipe) : IPrivilegedOperationClient
{
    private const string HostExecutableName = "QuickInstaller.PrivilegedOperationHost.exe";
    // Held while a host is being started, so that an elevated launch sees the host as Starting.
    private const string StartingSemaphoreName = @"Local\QuickInstaller.PrivilegedHost.Starting";
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);

    private readonly SemaphoreSlim _exchange = new(1, 1);

    public async Task<PrivilegedOperationResponse> SendAsync(PrivilegedOperationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        await _exchange.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await PrivilegedPipes.WriteAsync(pipe, request, cancellationToken).ConfigureAwait(false);
            return await PrivilegedPipes.ReadAsync<PrivilegedOperationResponse>(pipe, cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("The privileged host closed the connection.");
        }
        catch (OperationCanceledException)
        {
            // The host goes on with the request; its answer would be read as the next request's.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _exchange.Release();
        }
    }

    public ValueTask DisposeAsync() => pipe.DisposeAsync();

    /// <summary>The host of the client's own version: <c>ProductRoot\PrivilegedHost\&lt;version&gt;\</c>.</summary>
    public static string GetHostPath(string productRoot, string clientExecutablePath)
    {
        var version = FileVersionInfo.GetVersionInfo(clientExecutablePath);
        return Path.Combine(
            productRoot,
            "PrivilegedHost",
            new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart).ToString(),
            HostExecutableName);
    }

    /// <summary>True while some process is starting a host.</summary>
    public static bool IsHostStarting()
    {
        // A mark that this process may not open was made by an elevated process that still holds it.
        using var starting = OpenStartingMark();
        if (starting?.WaitOne(0) != true)
            return true;
        starting.Release();
        return false;
    }

    /// <summary>Starts the host installed beside this client elevated (asking for consent when needed) and connects to it.</summary>
    public static Task<IPrivilegedOperationClient> StartElevatedHostAsync(CancellationToken cancellationToken) =>
        StartElevatedHostAsync(
            GetHostPath(AppContext.BaseDirectory, Environment.ProcessPath ?? throw new InvalidOperationException("The client's path is unknown.")),
            cancellationToken);

    public static async Task<IPrivilegedOperationClient> StartElevatedHostAsync(string hostPath, CancellationToken cancellationToken)
    {
        var pipeName = $"QuickInstaller.PrivilegedHost.{Guid.NewGuid():N}";
        using var starting = OpenStartingMark();
        var marked = starting?.WaitOne(0) == true;
        try
        {
            using var host = Process.Start(new ProcessStartInfo(hostPath, PrivilegedPipes.HostPipeArgumentPrefix + pipeName)
            {
                UseShellExecute = true,
                Verb = "runas",
            }) ?? throw new InvalidOperationException("The privileged host did not start.");
            return await ConnectAsync(pipeName, host.Id, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (marked)
                starting!.Release();
        }
    }

    private static Semaphore? OpenStartingMark()
    {
        try
        {
            return new Semaphore(1, 1, StartingSemaphoreName);
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Connects to a host's pipe, and keeps the connection only when that host process serves it.</summary>
    public static async Task<PrivilegedOperationClient> ConnectAsync(string pipeName, int hostProcessId, CancellationToken cancellationToken)
    {
        var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await stream.ConnectAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);
            if (PrivilegedPipes.GetServerProcessId(stream) != hostProcessId)
                throw new InvalidOperationException($"The pipe {pipeName} is not served by privileged host {hostProcessId}.");
            return new PrivilegedOperationClient(stream);
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Takes over a handed-off host; null when the host refused the adoption.</summary>
    public static async Task<PrivilegedOperationClient?> AdoptAsync(PrivilegedHostHandoffDescriptor descriptor, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        var client = await ConnectAsync(descriptor.PipeName, descriptor.HostProcessId, cancellationToken).ConfigureAwait(false);
        try
        {
            var response = await client.SendAsync(
                    PrivilegedOperationRequest.Create(PrivilegedOperationKind.AdoptHandoff, descriptor.Secret, PrivilegedHostLifetime.BestEffort),
                    cancellationToken)
                .ConfigureAwait(false);
            if (response.Result.Outcome == PrivilegedExecutionOutcome.Completed)
                return client;
        }
        catch
        {
            await client.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        await client.DisposeAsync().ConfigureAwait(false);
        return null;
    }
}
