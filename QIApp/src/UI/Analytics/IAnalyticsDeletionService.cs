namespace QI.App.UI.Analytics;

/// <summary>Asks the web service to delete the analytics of identifiers queued for deletion.</summary>
public interface IAnalyticsDeletionService
{
    Task ProcessPendingAsync(CancellationToken cancellationToken);
}
