namespace QI.App.UI.Services;

/// <summary>
/// Decides whether the client exits after a scheduled run. Only a client that the daily-update
/// task started exits, and only while the user has not opened it, no result needs the user, no
/// check-only result waits to be seen and neither the user nor another run is busy.
/// </summary>
public sealed class ScheduledClientLifetime
{
    private readonly bool _isScheduledClientStartup;
    private volatile bool _userOpenedClient;
    private volatile bool _keepOpenForAttention;
    private volatile bool _keepOpenForCheckOnlyResults;

    /// <param name="isScheduledClientStartup">True when the daily-update task started this client.</param>
    /// <param name="keepAdministratorAccessUntilClose">
    /// The user's choice to keep administrator access until QuickInstaller closes. Access kept so
    /// ends with this process, so the choice does not change when a scheduled start exits.
    /// </param>
    public ScheduledClientLifetime(bool isScheduledClientStartup, bool keepAdministratorAccessUntilClose)
    {
        _isScheduledClientStartup = isScheduledClientStartup;
    }

    /// <summary>Keeps the client open when the run only checks, so its results wait for the user.</summary>
    public void KeepOpenForCheckOnlyResults(ScheduledUpdateSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (selection.IsCheckOnly)
            _keepOpenForCheckOnlyResults = true;
    }

    /// <summary>The user brought the window up; from now on the client is theirs.</summary>
    public void UserOpenedClient() => _userOpenedClient = true;

    /// <summary>A result needs the user, so the client stays open.</summary>
    public void KeepOpenForAttention() => _keepOpenForAttention = true;

    /// <param name="busy">True while a user-started operation or another scheduled run is in progress.</param>
    public bool ShouldExitAfterCompletion(bool busy)
        => _isScheduledClientStartup
            && !_userOpenedClient
            && !_keepOpenForAttention
            && !_keepOpenForCheckOnlyResults
            && !busy;
}
