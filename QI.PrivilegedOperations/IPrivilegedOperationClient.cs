namespace QI.PrivilegedOperations;

/// <summary>A connection to a running host: each call sends one request and reads its response.</summary>
public interface IPrivilegedOperationClient : IAsyncDisposable
{
    Task<PrivilegedOperationResponse> SendAsync(PrivilegedOperationRequest request, CancellationToken cancellationToken);
}

/// <summary>What the automatic update run uses to run an installer elevated, through the host.</summary>
public interface IPrivilegedHostHandoffClient
{
    /// <summary>Runs the executable elevated and waits for it; the result carries its exit code.</summary>
    Task<PrivilegedExecutionResult> RunElevatedAsync(string executablePath, string arguments, CancellationToken cancellationToken);
}
