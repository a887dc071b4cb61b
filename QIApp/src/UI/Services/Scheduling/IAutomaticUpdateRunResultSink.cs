namespace QI.App.UI.Services;

/// <summary>Where the client's window shows an automatic update run; the main view model implements it.</summary>
public interface IAutomaticUpdateRunResultSink
{
    /// <summary>Shows the run's results; <paramref name="notify"/> asks for a notification as well.</summary>
    void ShowAutomaticUpdateRun(AutomaticUpdateRunRecord run, bool notify);
}
