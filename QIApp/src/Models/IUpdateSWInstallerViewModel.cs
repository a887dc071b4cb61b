using System.Windows.Input;

namespace QI.App.Models;

/// <summary>
/// A row of an app on this machine: its catalogue update when it has one, otherwise a button that
/// submits the app to the catalogue.
/// </summary>
public interface IUpdateSWInstallerViewModel : ISWInstallerViewModel
{
    string AppDisplayName { get; }

    string AppPublisher { get; }

    bool IsExtraDetailsVisible { get; }

    /// <summary>Visible when the catalogue has the app.</summary>
    Visibility SoftwareVisible { get; }

    /// <summary>Visible when the catalogue was reached and does not have the app.</summary>
    Visibility SubmitAppButtonVisible { get; }

    string SubmitAppButtonText { get; }

    ICommand SubmitAppCommand { get; }
}
