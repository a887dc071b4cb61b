/*
 * Checks how detected apps are matched to catalogue entries and how version strings are compared,
 * against four fixed entries.
 */
using QI.App.Logic.AppCataloguing;
using QI.App.Web;
using Xunit;

namespace QuickInstaller.Tests.Apps;

public sealed class CatalogueMatcherTests
{
    private static readonly CatalogueEntry[] Entries =
    [
        Entry(1, "Mozilla Firefox", "Mozilla Corporation"),
        Entry(2, "Visual Studio", "Microsoft"),
        Entry(3, "Visual Studio Code", "Microsoft Corporation"),
        Entry(4, "7-Zip", "Igor Pavlov"),
    ];

    private static CatalogueEntry Entry(int id, string name, string publisher)
        => new(id, name, publisher, 7, "1.0", [], null);

    /// <summary>
    /// Only the name and publisher vary; the key, version and platform are fixed.
    /// </summary>
    private static int? MatchedId(string name, string? publisher)
        => CatalogueMatcher.Match(new DetectedApp("key", name, "1.0", publisher, "x64"), Entries)?.Id;

    [Fact]
    public void An_installed_app_finds_its_entry_by_name_without_version_and_architecture()
    {
        // A shorter publisher such as Mozilla, or none at all, still matches, and the name's
        // version and bracketed suffix are ignored.
        Assert.Equal(1, MatchedId("Mozilla Firefox 128.0.3 (x64 en-US)", "Mozilla"));
        Assert.Equal(4, MatchedId("7-Zip 23.01 (x64)", null));
    }

    [Fact]
    public void The_longest_catalogued_name_wins_and_other_names_or_publishers_do_not_match()
    {
        Assert.Equal(3, MatchedId("Visual Studio Code", "Microsoft Corporation"));
        Assert.Null(MatchedId("Mozilla Firefox", "Waterfox Ltd"));
        Assert.Null(MatchedId("Firefox", "Mozilla"));
    }

    /// <summary>
    /// Versions compare part by part as numbers: 2.0 is older than 10.0, 1.2 equals 1.2.0, a -beta3
    /// suffix does not count, and with no installed version nothing is newer.
    /// </summary>
    [Theory]
    [InlineData("128.0.1", "128.0", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("2.0", "10.0", false)]
    [InlineData("2.1.0-beta3", "2.0", true)]
    [InlineData("1.0", null, false)]
    public void A_version_is_newer_only_by_its_numbers(string? available, string? installed, bool expected)
        => Assert.Equal(expected, CatalogueMatcher.IsNewer(available, installed));
}
