namespace QI.App.UI.Services;

/// <summary>The executable a scheduled run starts: the client beside which the application lives.</summary>
public static class AutomaticUpdateRunPath
{
    public const string ExecutableName = "QuickInstaller.exe";

    public static string FromApplicationDirectory(string applicationDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationDirectory);
        return Path.Combine(Path.GetFullPath(applicationDirectory), ExecutableName);
    }
}
