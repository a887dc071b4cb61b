using System.Windows.Input;

namespace QI.App.Models;

/// <summary>A row whose app can be installed from the catalogue, with its status and publisher link.</summary>
public interface ISWInstallerViewModel : ISWInstallerItem
{
    SWStatusModel SWStatus { get; }

    /// <summary>Opens the URL it is given in the browser.</summary>
    ICommand OpenInternetCommand { get; }
}
