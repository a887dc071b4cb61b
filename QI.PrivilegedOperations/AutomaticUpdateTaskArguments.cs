/*
 * Builds and parses the daily-update task's arguments, encoding the two update flags as an index
 * into Scopes. Create and TryRead share that table, so a round trip returns the same request id
 * and flags.
 */
namespace QI.PrivilegedOperations;

/// <summary>
/// The daily-update task's command line:
/// <c>/SCHEDULED --scheduled-request-id=&lt;guid&gt; --scheduled-scope=&lt;check|installed|portable|installed,portable&gt;</c>.
/// </summary>
public static class AutomaticUpdateTaskArguments
{
    private const string RequestIdPrefix = "--scheduled-request-id=";
    private const string ScopePrefix = "--scheduled-scope=";
    private static readonly string[] Scopes = ["check", "installed", "portable", "installed,portable"];

    /// <summary>
    /// The index is installed plus twice portable: neither gives check (0), installed only 1,
    /// portable only 2, both 3.
    /// </summary>
    public static string Create(Guid requestId, bool updateInstalledApps, bool updatePortableApps) =>
        $"/SCHEDULED {RequestIdPrefix}{requestId:D} {ScopePrefix}{Scopes[(updateInstalledApps ? 1 : 0) + (updatePortableApps ? 2 : 0)]}";

    /// <summary>Reads arguments in exactly that form and order; false, with no scope, for anything else.</summary>
    public static bool TryRead(string? arguments, out Guid requestId, out bool updateInstalledApps, out bool updatePortableApps)
    {
        requestId = Guid.Empty;
        var scope = -1;
        // A token that is extra, missing or out of order, a wrong prefix, a GUID not in D format
        // or an unknown scope leaves scope at -1, so both flags are false and false is returned.
        // With only the scope unknown, requestId still holds the parsed GUID.
        if (arguments?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is ["/SCHEDULED", var id, var scopeArgument]
            && id.StartsWith(RequestIdPrefix, StringComparison.Ordinal)
            && scopeArgument.StartsWith(ScopePrefix, StringComparison.Ordinal)
            && Guid.TryParseExact(id[RequestIdPrefix.Length..], "D", out requestId))
            scope = Array.IndexOf(Scopes, scopeArgument[ScopePrefix.Length..]);
        updateInstalledApps = scope is 1 or 3;
        updatePortableApps = scope is 2 or 3;
        return scope >= 0;
    }
}
