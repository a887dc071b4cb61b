using QI.Models.Shared.V1.ClientUpdates;

namespace QI.App.UI.ViewModels;

/// <summary>What the licence agreement window shows.</summary>
public sealed class ClientEulaDialogViewModel(ClientEulaDisclosure terms, bool forUpdate)
{
    public string Text => terms.Text;

    /// <summary>True when the user had accepted an earlier revision: the window says the agreement changed.</summary>
    public bool ForUpdate => forUpdate;
}
