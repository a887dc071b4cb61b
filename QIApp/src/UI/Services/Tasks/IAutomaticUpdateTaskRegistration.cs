namespace QI.App.UI.Services;

/// <summary>
/// The daily-update task as read: its definition (null when there is none, or when it could not be
/// read, which also requires repair) and whether it must be rewritten.
/// </summary>
public sealed record AutomaticUpdateTaskStatus(AppTaskDefinition? TaskDefinition, bool RequiresRepair);

/// <summary>The daily-update task that starts a scheduled run of the client.</summary>
public interface IAutomaticUpdateTaskRegistration : IDisposable
{
    AutomaticUpdateTaskStatus Evaluate(string coordinatorPath);

    AutomaticUpdateTaskStatus Reconcile(AutomaticUpdateTaskOptions options);

    void Remove(string coordinatorPath);
}
