namespace QI.App.UI.Analytics;

/// <summary>Tells the web service that this installation is in use, when the user agrees.</summary>
public interface IActiveInstallationAnalytics
{
    Task RecordActivityAsync(CancellationToken cancellationToken);
}
