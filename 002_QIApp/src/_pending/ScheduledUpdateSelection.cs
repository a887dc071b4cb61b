// PLACEHOLDER for issue 7's ScheduledUpdateSelection (QI.App.UI.Services, UI/Services/Scheduling/),
// reduced to the scope value that ScheduledClientInvocation reads and writes; the lead replaces it at merge.
namespace QI.App.UI.Services;

public sealed record ScheduledUpdateSelection(string Scope)
{
    public static bool TryParse(string? value, out ScheduledUpdateSelection? selection)
    {
        selection = value is "check" or "installed" or "portable" or "installed,portable" or "portable,installed" ? new(value) : null;
        return selection is not null;
    }

    public override string ToString() => Scope;
}
