/*
 * Source-generated regexes that match a leading quality tag with a pipe, a leading 24/7 marker,
 * and a trailing bracketed year.
 */
using System.Text.RegularExpressions;

namespace Galvato.Core.Utils;

public static partial class FilenameParser
{
    // ===== Compile-time Regex (Source Generated) =====
    [GeneratedRegex(@"^(8K|4K|UHD|FHD|HD|SD)\s*\|\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QualityPrefixRegex();

    /// <summary>
    /// The lookahead rejects '24/70'; 24/7 must end the text or be followed by whitespace, a pipe,
    /// a colon or a hyphen.
    /// </summary>
    [GeneratedRegex(@"^24\s*/\s*7(?=$|[\s|:\-])", RegexOptions.CultureInvariant)]
    private static partial Regex TwentyFourSevenRegex();

    /// <summary>
    /// Group 1 captures the year, so 'Heat (1995) [4K]' yields 1995.
    /// </summary>
    [GeneratedRegex(@"[\[(]((?:19|20)\d{2})[\])](?:\s*[\[(](?:4K|UHD|HDR|FHD|HD|3D)[\])])*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    private static partial Regex YearTagRegex();
    
    /// <summary>
    /// Same tail, but the match includes the leading whitespace, so removing it leaves no trailing
    /// space.
    /// </summary>
    [GeneratedRegex(@"\s+[\[(](?:19|20)\d{2}[\])](?:\s*[\[(](?:4K|UHD|HDR|FHD|HD|3D)[\])])*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    private static partial Regex YearTagSuffixRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
