namespace QI.App.UI.Services;

/// <summary>
/// The owner's handler while the main window does not yet exist. It accepts a second launch's
/// announcements (ACTIVATE, LOGIN_RETRY, an argument list with CHECKAPPUPDATES), brings the startup
/// window forward and holds them until <see cref="End"/> hands them over once. Anything else is
/// refused, so its sender is not acknowledged for work nothing is ready to do yet.
/// </summary>
public sealed class StartupPhaseInstanceMessages(Action bringForward)
{
    private readonly Lock _gate = new();
    private List<string>? _held = [];

    public bool TryAccept(string message)
    {
        if (!IsStartupAnnouncement(message))
            return false;
        lock (_gate)
        {
            if (_held is null)
                return false;
            _held.Add(message);
        }
        bringForward();
        return true;
    }

    /// <summary>Stops accepting and returns the messages held so far; a later call returns none.</summary>
    public IReadOnlyList<string> End()
    {
        lock (_gate)
        {
            var held = _held ?? [];
            _held = null;
            return held;
        }
    }

    private static bool IsStartupAnnouncement(string message)
        => message is "ACTIVATE" or "LOGIN_RETRY"
            || message.Split(' ').Any(argument => argument.Trim('"', ' ').TrimStart('/', '-')
                .Equals("CHECKAPPUPDATES", StringComparison.OrdinalIgnoreCase));
}
