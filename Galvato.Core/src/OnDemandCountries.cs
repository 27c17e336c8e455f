using System;
using System.Text.RegularExpressions;

namespace Galvato.Core;

/// <summary>
/// Resolves the country of on-demand catalog entries (the ISP encodes it differently per
/// provider) into the sorting prefix that live channel categories carry, so the two
/// lists sort and look the same.
/// </summary>
public static partial class OnDemandCountries
{
    /// <summary>
    /// Country code and the remaining display name, behind a leading "| " so it sorts
    /// like a flagged entry.
    /// </summary>
    public static (string Code, string Poster) Display(string name, string category = null)
    {
        // A quality tag in front of the real prefix is stripped only when a country
        // or language code shows up behind it:
        //   "(1992) (US) PL ..."   country code after a year, stripped first
        //   "HD EN   Brћnka"       quality tag in front, language code behind it
        string stripped = OriginalCountrySuffix().Replace(name.Trim().TrimStart('|').Trim(), "");
        // The quality strip is tried on a copy and kept only if a country or language code
        // follows, so a title that merely starts with "HD" keeps its first word.
        string unquality = QualityPrefix().Replace(stripped, "");
        if (unquality != stripped && (EnglishPrefix().IsMatch(unquality)
            || ChannelCountries.Display(unquality).Code.Length > 0))
        {
            // "HD EN   Brћnka": the country block sees the language code
            stripped = unquality;
        }
        var english = EnglishPrefix().Match(stripped);
        if (english.Success)
        {
            return ("GB", "| " + QualityPrefix().Replace(stripped[english.Length..].TrimStart(EnglishSeparators), ""));
        }
        (string Code, string Poster) hit = ChannelCountries.Display(stripped, category);
        // Only applies when a category is given and the leading word is a plain 2 to 24 letter
        // word, which may be an ordinary word rather than a code.
        if (category != null && hit.Code.Length > 0 && WeakPrefix().IsMatch(stripped))
        {
            // A leading word that only MIGHT be a country code is decided by the category
            string categoryCode = Display(category).Code;
            // A region code from the category never overrides; only a different, concrete country
            // code wins.
            if (categoryCode is { Length: > 0 } && categoryCode != hit.Code && !ChannelCountries.IsRegion(categoryCode))
            {
                return (categoryCode, "| " + stripped);
            }
        }
        // A bare year is not a title — show the whole entry instead
        var shown = hit.Poster.AsSpan().TrimStart("| ".AsSpan());
        // Example: "US (1994)" would leave "(1994)" as the title, so the entry drops its code and
        // shows whole.
        if (YearOnly().IsMatch(shown))
        {
            hit = ("", stripped);
        }
        else if (hit.Code.Length > 0)
        {
            // Quality tags hiding BEHIND a stripped country code are cut now
            if (shown.Length != hit.Poster.Length - 2
                || !hit.Poster.StartsWith("| ", StringComparison.Ordinal)
                || QualityPrefix().IsMatch(shown))
            {
                // Strips pipes and spaces, then quality tags, and re-adds exactly one "| " so the
                // poster keeps the same prefix form as other hits.
                hit = (hit.Code, "| " + QualityPrefix().Replace(hit.Poster.TrimStart(PosterTrim), ""));
            }
        }

        if (hit.Code.Length > 0 || category == null)
        {
            return hit;
        }
        // Recursion has no category, so it ends after one level.
        string inherited = Display(category).Code; // "BR · Action & Thriller" inherits BR
        return inherited.Length > 0 ? (inherited, "| " + hit.Poster) : hit;
    }

    /// <summary>
    /// A dynamic-range tag (Dolby Vision or HDR) standing as a word of its own.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\d])(?:DV|DOVI|DOLBY[\s-]?VISION|HDR(?:10)?)(?![\p{L}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EnhancedTag();

    /// <summary>
    /// Whether the name carries a dynamic-range tag in front of its poster name.
    /// </summary>
    public static bool IsEnhancedVersion(string name, string poster)
    {
        // The poster must appear after at least one character of the name; a poster at position 0
        // or absent gives false.
        int cut = poster.Length == 0 ? -1 : name.IndexOf(poster, StringComparison.Ordinal);
        return cut > 0 && EnhancedTag().IsMatch(name.AsSpan(0, cut));
    }

    /// <summary>
    /// Whether a leading word in the name is more likely a plain word than a proven
    /// country code — the category then decides via <see cref="Display(string, string)"/>.
    /// </summary>
    public static bool HasWordPrefix(string name) => WeakPrefix().IsMatch(
        QualityPrefix().Replace(name.Trim().TrimStart('|').Trim(), ""));

    /// <summary>
    /// "GB" is named here because English-prefixed entries map to GB, which would otherwise read as
    /// only the United Kingdom.
    /// </summary>
    public static string Name(string code) => code == "GB" ? "English / United Kingdom" : ChannelCountries.Name(code);

    [GeneratedRegex(@"^\[?(?:EN|ENG|ENGLISH)(?:\s*\]|\s*[|:/\-]|\s+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EnglishPrefix();

    [GeneratedRegex(@"^(?:\[?(?:4K|UHD|FHD|HD|SD|2160p|1080p|720p|BLU-?RAY|BDRIP|REMUX|WEB-?DL|WEBRIP|DV|DOVI|DOLBY[\s-]?VISION|HDR10(?:\+|\s*/\s*PLUS|PLUS)?|HDR|HEVC|H\.?265|10BIT|ATMOS)\]?(?:\s*[|:/\-]\s*|\s+))+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QualityPrefix();

    /// <summary>
    /// A parenthesized origin country code right behind a "(year)" at the end of the name.
    /// </summary>
    [GeneratedRegex(@"(?<=\((?:19|20)\d{2}\))\s*\([A-Z]{2,3}\)$", RegexOptions.CultureInvariant)]
    private static partial Regex OriginalCountrySuffix();

    /// <summary>
    /// The negative lookahead rejects a word followed by a separator, since "EN |" or "DE:" looks
    /// like a deliberate code block.
    /// </summary>
    [GeneratedRegex(@"^[\p{L}]{2,24}\s+(?![\s|:/\-\]])", RegexOptions.CultureInvariant)]
    private static partial Regex WeakPrefix();

    [GeneratedRegex(@"^\((?:19|20)\d{2}\)$", RegexOptions.CultureInvariant)]
    private static partial Regex YearOnly();

    private static readonly char[] EnglishSeparators = [' ', '|', ':', '-', ']'];

    internal static readonly char[] PosterTrim = ['|', ' '];
}
