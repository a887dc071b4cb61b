namespace QI.App.UI.Services;

/// <summary>
/// A scheduled run asked of the client, as the daily-update task starts it
/// (<c>/SCHEDULED --scheduled-request-id=&lt;guid&gt; --scheduled-scope=&lt;scope&gt;</c>) or as a
/// second instance passes it to the owner over the single-instance pipe (the same arguments
/// joined with spaces).
/// </summary>
public sealed record ScheduledClientInvocation(Guid RequestId, ScheduledUpdateSelection Selection)
{
    private const string ScheduledSwitch = "/SCHEDULED";
    private const string RequestIdPrefix = "--scheduled-request-id=";
    private const string ScopePrefix = "--scheduled-scope=";

    /// <summary>True when the arguments carry the scheduled switch, whether or not the rest parses.</summary>
    public static bool IsRequested(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        return arguments.Any(IsSwitch);
    }

    /// <summary>
    /// Parses the switch, one non-empty request id and one scope; other arguments are left to
    /// their own readers.
    /// </summary>
    public static bool TryParseArguments(IReadOnlyList<string> arguments, out ScheduledClientInvocation? invocation)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        invocation = null;
        var requestIds = arguments.Where(argument => argument.StartsWith(RequestIdPrefix, StringComparison.Ordinal)).ToArray();
        var scopes = arguments.Where(argument => argument.StartsWith(ScopePrefix, StringComparison.Ordinal)).ToArray();
        if (arguments.Count(IsSwitch) != 1
            || requestIds.Length != 1
            || scopes.Length != 1
            || !Guid.TryParse(requestIds[0].AsSpan(RequestIdPrefix.Length), out var requestId)
            || requestId == Guid.Empty
            || !ScheduledUpdateSelection.TryParse(scopes[0][ScopePrefix.Length..], out var selection))
        {
            return false;
        }

        invocation = new(requestId, selection!);
        return true;
    }

    /// <summary>Parses an invocation received over the single-instance pipe.</summary>
    public static bool TryParseMessage(string? message, out ScheduledClientInvocation? invocation)
    {
        invocation = null;
        return message is not null
            && TryParseArguments(message.Split(' ', StringSplitOptions.RemoveEmptyEntries), out invocation);
    }

    /// <summary>The message that passes this invocation to the owner over the single-instance pipe.</summary>
    public string ToMessage() => $"{ScheduledSwitch} {RequestIdPrefix}{RequestId:D} {ScopePrefix}{Selection}";

    private static bool IsSwitch(string argument)
        => argument.Equals(ScheduledSwitch, StringComparison.OrdinalIgnoreCase);
}
