namespace QI.App.UI.Services;

/// <summary>
/// Presents a run through the client's window, keeps the client open when the run needs the user,
/// and notifies only when the setting asks for it.
/// </summary>
public sealed class AttentionRetainingAutomaticUpdateRunPresenter(
    IAutomaticUpdateRunResultSink sink,
    Action keepOpenForAttention,
    Func<bool> notify) : IAutomaticUpdateRunPresenter
{
    public void Present(AutomaticUpdateRunRecord run)
    {
        ArgumentNullException.ThrowIfNull(run);
        if (run.Exit is ScheduledRunExit.NeedsAttention or ScheduledRunExit.Failed
            || run.Items.Any(item => item.Outcome == AutomaticUpdateOutcome.UpdatedRestartPending))
            keepOpenForAttention();
        sink.ShowAutomaticUpdateRun(run, notify());
    }
}
