namespace QI.App.UI.Diagnostics;

/// <summary>Offers a restart, once, when a file of the .NET runtime QuickInstaller runs on is missing.</summary>
public interface IMissingRuntimeFileHandler
{
    bool IsMissingRuntimeFile(Exception exception);

    void OfferRestartOnce(Exception exception);
}
