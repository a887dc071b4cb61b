// Stands in for ZalnoRia.Core's URL test on strings (IsValidUrl), which the client's grid cells use for links.
namespace ZalnoRia.Core;

public static class UrlExtensions
{
    /// <summary>
    /// True when <paramref name="value"/> is an absolute URL; with <paramref name="webOnly"/>, only an
    /// http or https one.
    /// </summary>
    public static bool IsValidUrl(this string? value, bool webOnly = false)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && (!webOnly || uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
