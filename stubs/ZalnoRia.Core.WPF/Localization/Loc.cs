// Stands in for ZalnoRia.Core.WPF's Loc: the current language's strings, by key. Each string is also an
// application resource named "L" + key, so XAML reads it as {DynamicResource LKey}.
using System.Globalization;

namespace ZalnoRia.Core.WPF.Localization;

public static class Loc
{
    private static IReadOnlyDictionary<string, string>? _strings;

    /// <summary>Raised after a language has been applied.</summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// The string for <paramref name="key"/>, formatted with <paramref name="args"/>; the key itself
    /// when the language has none. Before any language was applied, the one of the current UI culture
    /// is loaded from the Languages folder beside the program.
    /// </summary>
    public static string Get(string key, params object?[] args)
    {
        if (_strings is null)
        {
            _ = new JsonLanguageProvider
            {
                LanguageFolder = Path.Combine(AppContext.BaseDirectory, "Languages"),
                CurrentCulture = CultureInfo.CurrentUICulture.Name,
            };
        }

        if (_strings is null || !_strings.TryGetValue(key, out var text))
            return key;
        return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
    }

    internal static void Apply(IReadOnlyDictionary<string, string> strings)
    {
        _strings = strings;
        if (Application.Current is { } app)
        {
            app.Dispatcher.Invoke(() =>
            {
                foreach (var (key, text) in strings)
                    app.Resources["L" + key] = text;
            });
        }

        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }
}
