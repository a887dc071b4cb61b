// Stands in for ZalnoRia.Core.WPF's JSON language provider: reads Languages/<culture>.json files (one
// flat object of "Key": "text") and applies them through Loc when a culture is chosen.
using System.Text.Json;

namespace ZalnoRia.Core.WPF.Localization;

public sealed class JsonLanguageProvider
{
    private const string FallbackCulture = "en-US";
    private string _currentCulture = FallbackCulture;

    /// <summary>The shipped language files.</summary>
    public string LanguageFolder { get; set; } = string.Empty;

    /// <summary>The user's own language files, whose strings override the shipped ones; null for none.</summary>
    public string? UserLanguageFolder { get; set; }

    /// <summary>
    /// Setting it applies the culture: English first, then the culture's file, then the user's file,
    /// each overriding the keys of the one before.
    /// </summary>
    public string CurrentCulture
    {
        get => _currentCulture;
        set
        {
            _currentCulture = string.IsNullOrWhiteSpace(value) ? FallbackCulture : value;
            var strings = new Dictionary<string, string>(StringComparer.Ordinal);
            Merge(strings, LanguageFolder, FallbackCulture);
            Merge(strings, LanguageFolder, _currentCulture);
            if (UserLanguageFolder is not null)
                Merge(strings, UserLanguageFolder, _currentCulture);
            Loc.Apply(strings);
        }
    }

    /// <summary>The cultures that have a file in the language folder.</summary>
    public IReadOnlyList<string> AvailableCultures
        => Directory.Exists(LanguageFolder)
            ? Directory.GetFiles(LanguageFolder, "*.json").Select(Path.GetFileNameWithoutExtension).OfType<string>().Order().ToArray()
            : [FallbackCulture];

    private static void Merge(Dictionary<string, string> strings, string folder, string culture)
    {
        var path = Path.Combine(folder, culture + ".json");
        if (!File.Exists(path))
            return;
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [];
        foreach (var (key, text) in values)
            strings[key] = text;
    }
}
