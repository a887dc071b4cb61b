namespace QI.App.UI;

/// <summary>
/// The client's command line and where it runs from. Program.Main sets the arguments; until then
/// they are the process's own.
/// </summary>
public static class AppStartupInfo
{
    private static IReadOnlyList<string> _arguments = Environment.GetCommandLineArgs()[1..];

    public static IReadOnlyList<string> Arguments
    {
        get => _arguments;
        set
        {
            _arguments = value ?? throw new ArgumentNullException(nameof(value));
            ArgumentsDictionary = ToDictionary(value);
        }
    }

    /// <summary>
    /// Each argument by its key: quotes and spaces trimmed, leading slashes and dashes dropped,
    /// cut at the first '=' ("/MINIMIZED" is MINIMIZED, "--x=1" is x with value 1); keys ignore case.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ArgumentsDictionary { get; private set; } = ToDictionary(_arguments);

    /// <summary>The folder the client's executable is in.</summary>
    public static string ApplicationPath { get; } = AppContext.BaseDirectory;

    public static string ExecutablePath =>
        Environment.ProcessPath ?? throw new InvalidOperationException("The QuickInstaller executable path is unavailable.");

    private static Dictionary<string, string> ToDictionary(IEnumerable<string> arguments)
    {
        var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var argument in arguments)
        {
            var text = argument.Trim('"', ' ').TrimStart('/', '-');
            var separator = text.IndexOf('=');
            if (text.Length > 0)
                dictionary[separator < 0 ? text : text[..separator]] = separator < 0 ? string.Empty : text[(separator + 1)..];
        }
        return dictionary;
    }
}
