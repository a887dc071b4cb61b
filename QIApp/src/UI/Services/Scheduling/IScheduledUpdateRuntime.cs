namespace QI.App.UI.Services;

/// <summary>Carries out one scheduled run.</summary>
public interface IScheduledUpdateRuntime
{
    /// <summary>Runs the selection; a cancelled run ends as <see cref="ScheduledRunExit.Cancelled"/>.</summary>
    Task<ScheduledRunExit> RunAsync(Guid requestId, ScheduledUpdateSelection selection, CancellationToken cancellationToken);
}
