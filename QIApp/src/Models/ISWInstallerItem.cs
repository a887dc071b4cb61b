namespace QI.App.Models;

/// <summary>A row with the catalogue's installer for its app, when there is one.</summary>
public interface ISWInstallerItem
{
    SWInstallerModel? SoftwareInstaller { get; }
}
