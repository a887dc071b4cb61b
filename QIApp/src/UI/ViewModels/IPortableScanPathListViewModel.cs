namespace QI.App.UI.ViewModels;

/// <summary>What the portable scan path editor asks of the list it edits.</summary>
public interface IPortableScanPathListViewModel
{
    /// <summary>Asks the editor to put the keyboard focus into a row, such as one just added.</summary>
    event EventHandler<PortableScanPathRowViewModel>? FocusRequested;

    /// <summary>Focus left <paramref name="row"/> for another row or out of the editor.</summary>
    void RowLostFocus(PortableScanPathRowViewModel row);

    /// <summary>Saves the edited rows as the scan paths.</summary>
    void Commit();
}
