// PLACEHOLDER for issue 7's ScheduledClientInvocation (QI.App.UI.Services, UI/Services/Scheduling/),
// with the members issue 4's files use and the same argument form; the lead replaces it at merge.
namespace QI.App.UI.Services;

public sealed record ScheduledClientInvocation(Guid RequestId, ScheduledUpdateSelection Selection)
{
    private const string ScheduledSwitch = "/SCHEDULED";
    private const string RequestIdPrefix = "--scheduled-request-id=";
    private const string ScopePrefix = "--scheduled-scope=";

    public static bool IsRequested(IReadOnlyList<string> arguments) =>
        arguments.Any(argument => argument.Equals(ScheduledSwitch, StringComparison.OrdinalIgnoreCase));

    public static bool TryParseArguments(IReadOnlyList<string> arguments, out ScheduledClientInvocation? invocation)
    {
        invocation = null;
        var requestIds = arguments.Where(argument => argument.StartsWith(RequestIdPrefix, StringComparison.Ordinal)).ToArray();
        var scopes = arguments.Where(argument => argument.StartsWith(ScopePrefix, StringComparison.Ordinal)).ToArray();
        if (arguments.Count(argument => argument.Equals(ScheduledSwitch, StringComparison.OrdinalIgnoreCase)) != 1
            || requestIds is not [var requestIdArgument] || scopes is not [var scopeArgument]
            || !Guid.TryParse(requestIdArgument.AsSpan(RequestIdPrefix.Length), out var requestId) || requestId == Guid.Empty
            || !ScheduledUpdateSelection.TryParse(scopeArgument[ScopePrefix.Length..], out var selection))
            return false;
        invocation = new(requestId, selection!);
        return true;
    }

    public static bool TryParseMessage(string? message, out ScheduledClientInvocation? invocation)
    {
        invocation = null;
        return message is not null && TryParseArguments(message.Split(' ', StringSplitOptions.RemoveEmptyEntries), out invocation);
    }

    public string ToMessage() => $"{ScheduledSwitch} {RequestIdPrefix}{RequestId:D} {ScopePrefix}{Selection}";
}
