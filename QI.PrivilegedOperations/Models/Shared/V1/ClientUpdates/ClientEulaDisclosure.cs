namespace QI.Models.Shared.V1.ClientUpdates;

/// <summary>The licence agreement of a client build: its revision and its text.</summary>
/// <param name="Revision">The revision the user accepts; a new revision is accepted anew.</param>
public sealed record ClientEulaDisclosure(string Revision, string Text);
