namespace QI.App.UI.Diagnostics;

/// <summary>
/// Log scopes that tell whose diagnostic the entries inside them belong to: the failure being
/// handled, or a handler further up that will report the failure itself.
/// </summary>
public static class DiagnosticLogScope
{
    /// <summary>The entries belong to <paramref name="failure"/>'s diagnostic.</summary>
    public static IReadOnlyDictionary<string, object?> Owned(FailureContext failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        return new Dictionary<string, object?>
        {
            ["Diagnostic"] = "Owned",
            ["FailureOccurrenceId"] = failure.Occurrence.Id,
            ["FailureOwnership"] = failure.Ownership,
            ["FailureExpectation"] = failure.Expectation,
        };
    }

    /// <summary>The failure is rethrown; the handler that catches it reports it.</summary>
    public static IReadOnlyDictionary<string, object?> Defer()
        => new Dictionary<string, object?> { ["Diagnostic"] = "Deferred" };
}
