using System.Runtime.CompilerServices;

namespace QI.App.UI.Diagnostics;

/// <summary>
/// One failure as it travels through the handlers: every handler that meets the same exception
/// gets the same occurrence, so it is logged under one id and shown to the user at most once.
/// </summary>
public sealed class FailureOccurrence
{
    private static readonly ConditionalWeakTable<Exception, FailureOccurrence> Occurrences = new();
    private int _presentationClaimed;

    private FailureOccurrence()
    {
    }

    /// <summary>The id that ties the log entries and the diagnostic of this failure together.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>The occurrence of <paramref name="exception"/>, created on its first report.</summary>
    public static FailureOccurrence For(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return Occurrences.GetValue(exception, _ => new FailureOccurrence());
    }

    /// <summary>True only for the first caller, which then presents the failure to the user.</summary>
    public bool TryClaimPresentation() => Interlocked.Exchange(ref _presentationClaimed, 1) == 0;
}
