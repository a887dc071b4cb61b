namespace QI.App.UI.Diagnostics;

/// <summary>Sends the queued diagnostics for the rest of the client's life.</summary>
public interface IDiagnosticLifecycleService
{
    /// <summary>Starts sending; queued diagnostics go out while the user shares diagnostics.</summary>
    Task StartAsync(CancellationToken cancellationToken);
}
