namespace QI.App.UI.Diagnostics;

/// <summary>Queues a failure as a diagnostic for QuickInstaller's web service.</summary>
public interface IFailureReporter
{
    /// <summary>True when the failure was queued; false when the user does not share diagnostics.</summary>
    bool TryQueue(FailureContext failure);
}
