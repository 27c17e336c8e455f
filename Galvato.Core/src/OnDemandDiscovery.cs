/*
 * Turns a flat title array into up to seven named shelves for the on-demand page, each capped at
 * 18 titles. The local Add function lets the media library pick and order titles, or falls back to
 * Sort without one, and drops shelves that come out empty. Cancellation is checked before every
 * shelf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Galvato.Core;

/// <summary>
/// A discovery shelf beyond the catalog folders.
/// </summary>
public sealed record OnDemandShelf(
    string Name,
    OnDemandTitle[] Titles,
    MediaShelf Shelf = MediaShelf.All,
    MediaSort Sort = MediaSort.Provider,
    string Category = null);

/// <summary>
/// Builds the on-demand page's ready-made shelves (continue watching, watchlist, top rated,
/// newly added, largest categories, all titles) from any provider's flat title collection.
/// </summary>
public static class OnDemandDiscovery
{
    public static OnDemandShelf[] Build(OnDemandTitle[] titles, MediaLibrary library, CancellationToken token = default)
    {
        var result = new List<OnDemandShelf>();
        if (library != null)
        {
            // These shelves need the library's watch state, so they exist only when a library is
            // given.
            Add("Weiterschauen", MediaShelf.Continue, MediaSort.Provider);
            Add("Merkliste", MediaShelf.Watchlist, MediaSort.Provider);
        }
        if (titles.Any(t => t.Rating is > 0))
        {
            Add("Top bewertet", MediaShelf.All, MediaSort.Rating);
        }
        if (titles.Any(t => t.AddedAtUtc.HasValue))
        {
            Add("Neu hinzugefügt", MediaShelf.All, MediaSort.Added);
        }
        // The three largest non-blank categories win, with ties broken by name: with 40, 40 and 12
        // titles, the two 40s come first in alphabetical order.
        foreach (var group in titles.Where(t => !string.IsNullOrWhiteSpace(t.Category))
            .GroupBy(t => t.Category)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
            .Take(3))
        {
            token.ThrowIfCancellationRequested();
            // The 18-title cut happens before the library filters, so a category shelf may hold
            // fewer than 18 titles.
            var shown = group.Take(18).ToArray();
            // The shelf name drops the country code and the "| " prefix that OnDemandCountries
            // adds.
            result.Add(new OnDemandShelf(OnDemandCountries.Display(group.Key).Poster.TrimStart('|', ' '),
                library?.Select(shown, MediaShelf.All, MediaSort.Provider) ?? shown, Category: group.Key));
        }
        // This fallback applies only when every other shelf was skipped or came out empty.
        if (result.Count == 0 && titles.Length > 0)
        {
            Add("Alle Titel", MediaShelf.All, MediaSort.Provider);
        }
        return [.. result];

        void Add(string name, MediaShelf shelf, MediaSort sort)
        {
            token.ThrowIfCancellationRequested();
            var shown = library?.Select(titles, shelf, sort) ?? Sort(titles, sort);
            if (shown.Length > 0)
            {
                result.Add(new OnDemandShelf(name, [.. shown.Take(18)], shelf, sort));
            }
        }
    }

    /// <summary>
    /// Missing ratings count as -1 and missing dates as the earliest date, so those titles sink to
    /// the end, with names breaking ties; Provider returns the input array unchanged.
    /// </summary>
    private static OnDemandTitle[] Sort(OnDemandTitle[] titles, MediaSort sort) => sort switch
    {
        MediaSort.Rating => [.. titles.OrderByDescending(t => t.Rating ?? -1)
            .ThenBy(t => t.DisplayName, StringComparer.CurrentCultureIgnoreCase)],
        MediaSort.Added => [.. titles.OrderByDescending(t => t.AddedAtUtc ?? DateTimeOffset.MinValue)
            .ThenBy(t => t.DisplayName, StringComparer.CurrentCultureIgnoreCase)],
        _ => titles
    };
}

/// <summary>A provider's category and the number of titles in it.</summary>
public sealed record OnDemandCategory(string Name, int Count);
