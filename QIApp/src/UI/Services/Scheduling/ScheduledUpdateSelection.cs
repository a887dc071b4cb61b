namespace QI.App.UI.Services;

/// <summary>The app lists whose updates a scheduled run applies.</summary>
[Flags]
public enum ScheduledUpdateScopes
{
    None = 0,
    InstalledApps = 1,
    PortableApps = 2,
}

/// <summary>
/// What a scheduled run does, as its --scheduled-scope value says: "check" only looks for updates,
/// "installed", "portable" or "installed,portable" applies them to those lists.
/// </summary>
public sealed record ScheduledUpdateSelection
{
    /// <summary>The scopes of a run that only checks.</summary>
    public const ScheduledUpdateScopes None = ScheduledUpdateScopes.None;

    private const string CheckScope = "check";
    private const string InstalledScope = "installed";
    private const string PortableScope = "portable";

    private readonly ScheduledUpdateScopes _scopes;

    public ScheduledUpdateSelection(ScheduledUpdateScopes scopes) => _scopes = scopes;

    /// <summary>True when the run looks for updates in both lists and applies none.</summary>
    public bool IsCheckOnly => _scopes == None;

    public ScheduledUpdateScopes GetAutomaticUpdateScopes() => _scopes;

    /// <summary>Parses a scope value; each list may be named once, and "check" stands alone.</summary>
    public static bool TryParse(string? value, out ScheduledUpdateSelection? selection)
    {
        selection = null;
        if (value == CheckScope)
        {
            selection = new(None);
            return true;
        }

        var scopes = None;
        foreach (var part in (value ?? string.Empty).Split(','))
        {
            var scope = part switch
            {
                InstalledScope => ScheduledUpdateScopes.InstalledApps,
                PortableScope => ScheduledUpdateScopes.PortableApps,
                _ => None,
            };
            if (scope == None || scopes.HasFlag(scope))
                return false;
            scopes |= scope;
        }

        selection = new(scopes);
        return true;
    }

    /// <summary>The scope value, in the form <see cref="TryParse"/> reads.</summary>
    public override string ToString() => _scopes switch
    {
        ScheduledUpdateScopes.InstalledApps => InstalledScope,
        ScheduledUpdateScopes.PortableApps => PortableScope,
        None => CheckScope,
        _ => InstalledScope + "," + PortableScope,
    };
}
