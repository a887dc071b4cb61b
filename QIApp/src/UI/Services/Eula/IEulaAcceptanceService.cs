using QI.Models.Shared.V1.ClientUpdates;

namespace QI.App.UI.Services;

/// <summary>Whether start-up goes on past the licence agreement.</summary>
public enum StartupEulaOutcome
{
    /// <summary>The revision is accepted: start-up goes on.</summary>
    Admitted,
    /// <summary>Not accepted, and the launch may not ask the user: start-up ends until an interactive launch.</summary>
    DeferredUntilInteractive,
    /// <summary>The user declined: start-up ends.</summary>
    Declined,
}

/// <summary>The user's acceptance of the client's licence agreement.</summary>
public interface IEulaAcceptanceService
{
    bool IsAccepted(ClientEulaDisclosure terms);

    Task<StartupEulaOutcome> AdmitStartupAsync(ClientEulaDisclosure terms, bool interactive, CancellationToken ct);
}
