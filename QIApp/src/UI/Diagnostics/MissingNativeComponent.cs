using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace QI.App.UI.Diagnostics;

/// <summary>Names the native library a failure could not load, for the message shown to the user.</summary>
public static partial class MissingNativeComponent
{
    /// <summary>True when the exception or one it wraps is a native library that failed to load.</summary>
    public static bool TryDescribe(Exception exception, [NotNullWhen(true)] out string? component)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is not DllNotFoundException)
                continue;
            // The runtime quotes the library's name: "Unable to load DLL 'name' or one of its dependencies".
            var quoted = QuotedName().Match(current.Message);
            component = quoted.Success ? quoted.Groups[1].Value : current.Message;
            return true;
        }
        component = null;
        return false;
    }

    [GeneratedRegex("'([^']+)'")]
    private static partial Regex QuotedName();
}
