using QI.Models.Shared.V1.ClientUpdates;

namespace QI.App.UI.Services;

/// <summary>Shows the licence agreement to the user.</summary>
public interface IClientEulaPresenter
{
    /// <summary>True when the user accepted <paramref name="terms"/>.</summary>
    /// <param name="forUpdate">The user had accepted an earlier revision.</param>
    Task<bool> PresentAsync(ClientEulaDisclosure terms, bool forUpdate, CancellationToken ct);
}
