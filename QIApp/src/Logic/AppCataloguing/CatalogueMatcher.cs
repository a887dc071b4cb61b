using System.Text.RegularExpressions;
using QI.App.Web;

namespace QI.App.Logic.AppCataloguing;

/// <summary>Finds the catalogue entry of an app found on this machine, and compares versions.</summary>
public static partial class CatalogueMatcher
{
    private static readonly HashSet<string> ArchitectureWords = ["x64", "x86", "amd64", "arm64", "win64", "bit"];

    /// <summary>
    /// The entry whose name is the app's name or its first words, from a publisher that agrees; the
    /// longest such name wins, so "Visual Studio Code" is not taken for "Visual Studio".
    /// </summary>
    public static CatalogueEntry? Match(DetectedApp app, IEnumerable<CatalogueEntry> entries)
    {
        var name = Normalize(app.Name);
        CatalogueEntry? best = null;
        foreach (var entry in entries)
        {
            var entryName = Normalize(entry.Name);
            if (entryName.Length == 0 || entryName.Length <= (best is null ? 0 : Normalize(best.Name).Length))
                continue;
            if ((name == entryName || name.StartsWith(entryName + " ", StringComparison.Ordinal)) && PublishersAgree(app.Publisher, entry.Publisher))
                best = entry;
        }
        return best;
    }

    /// <summary>
    /// Lower-case words of a name without what varies between installs: bracketed parts, version
    /// numbers and architecture words ("Mozilla Firefox 128.0 (x64 en-US)" gives "mozilla firefox").
    /// </summary>
    public static string Normalize(string? name)
    {
        var words = Words().Matches(Bracketed().Replace(name ?? string.Empty, " ").ToLowerInvariant())
            .Select(match => match.Value)
            .Where(word => !VersionWord().IsMatch(word) && !ArchitectureWords.Contains(word));
        return string.Join(' ', words);
    }

    /// <summary>
    /// True when <paramref name="available"/> has a higher version number than <paramref name="installed"/>;
    /// missing parts count as 0, and an unknown version is never older.
    /// </summary>
    public static bool IsNewer(string? available, string? installed)
    {
        var newer = Numbers(available);
        var current = Numbers(installed);
        if (newer.Count == 0 || current.Count == 0)
            return false;
        for (var i = 0; i < Math.Max(newer.Count, current.Count); i++)
        {
            var difference = newer.ElementAtOrDefault(i).CompareTo(current.ElementAtOrDefault(i));
            if (difference != 0)
                return difference > 0;
        }
        return false;
    }

    /// <summary>Either publisher unknown, or both start with the same word ("Mozilla" and "Mozilla Corporation").</summary>
    private static bool PublishersAgree(string? found, string? catalogued)
    {
        var first = Normalize(found).Split(' ')[0];
        var second = Normalize(catalogued).Split(' ')[0];
        return first.Length == 0 || second.Length == 0 || first == second;
    }

    /// <summary>The leading dotted numbers of a version ("2.1.0-beta3" gives 2, 1, 0).</summary>
    private static List<long> Numbers(string? version)
        => LeadingVersion().Match(version ?? string.Empty) is { Success: true } match
            ? match.Value.Split('.').Select(part => long.TryParse(part, out var number) ? number : 0).ToList()
            : [];

    [GeneratedRegex(@"[\(\[][^\)\]]*[\)\]]")]
    private static partial Regex Bracketed();

    [GeneratedRegex(@"[\p{L}\p{N}+#]+")]
    private static partial Regex Words();

    [GeneratedRegex(@"^v?\d+$")]
    private static partial Regex VersionWord();

    [GeneratedRegex(@"\d+(\.\d+)*")]
    private static partial Regex LeadingVersion();
}
