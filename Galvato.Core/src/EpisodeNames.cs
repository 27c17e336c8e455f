/*
 * Turns a raw episode name into a display title: text after an episode marker such as S01E02 or
 * 1x02 is kept, otherwise the name goes through OnDemandCountries.Display and a leading copy of
 * the series name, without its trailing year, is cut off. An empty result falls back to a numbered
 * "Folge" label.
 */
using System.Text.RegularExpressions;

namespace Galvato.Core;

/// <summary>Display cleanup for series episode titles.</summary>
public static partial class EpisodeNames
{
    [GeneratedRegex(@"(?:^|[\s|:–—-])(?:S\d{1,3}\s*E\d{1,4}|\d{1,3}x\d{1,4})(?=$|[\s|:–—-])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    private static partial Regex MarkerPattern();

    [GeneratedRegex(@"\s*\((?:19|20)\d{2}\)$", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    private static partial Regex YearPattern();

    [GeneratedRegex(@"^\s*\((?:19|20)\d{2}\)", RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    private static partial Regex LeadingYearPattern();

    public static string Clean(string name, string series, int number)
    {
        string title = name.Trim();
        Match marker = MarkerPattern().Match(title);
        if (marker.Success)
        {
            // Example: "Show - S01E03 - Pilot" leaves " - Pilot", trimmed to "Pilot".
            title = title[(marker.Index + marker.Length)..].Trim(' ', '-', '–', '—', '|', ':');
        }
        else
        {
            // Keep a service's variant label, then remove a leading copy of
            // the series title.
            title = OnDemandCountries.Display(title).Item2.TrimStart('|', ' ');

            string baseSeries = YearPattern().Replace(series, "").Trim();
            if (baseSeries.Length > 0 && title.StartsWith(baseSeries, StringComparison.OrdinalIgnoreCase))
            {
                string remainder = title[baseSeries.Length..];
                // The separator check keeps series "Show" from cutting "Showdown" to "down"; an
                // exact match leaves an empty title.
                if (remainder.Length is 0 || remainder[0] is ' ' or '-' or ':' or '|' or '–' or '—')
                {
                    title = LeadingYearPattern().Replace(remainder, "").Trim(' ', '-', '–', '—', '|', ':');
                }
            }
        }

        return title.Length > 0 ? title : $"Folge {number:N0}";
    }
}
