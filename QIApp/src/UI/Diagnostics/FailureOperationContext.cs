namespace QI.App.UI.Diagnostics;

/// <summary>A coded result of a failed operation, where one is known.</summary>
public enum FailureOperationOutcomeCode
{
    Unknown,
}

/// <summary>The operation a failure happened in, as sent with its diagnostic.</summary>
/// <param name="Area">The part of the client, for example "Background".</param>
/// <param name="Operation">What it was doing.</param>
/// <param name="Component">The component that ran it.</param>
/// <param name="Outcome">How it ended.</param>
/// <param name="UserInitiated">Whether the user started it.</param>
public sealed record FailureOperationContext(
    string Area,
    string Operation,
    string Component,
    string Outcome,
    bool UserInitiated,
    FailureOperationOutcomeCode OutcomeCode);
