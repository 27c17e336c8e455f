/*
 * Caches filtered TV guide builds per playlist so that repeated requests with equal inputs share
 * one background task. Get first drops cached builds from a different source or whose task faulted
 * or was cancelled. It then returns a matching build, or starts a Task.Run that filters channels
 * by country, favorites and category scope, builds rows and groups them by scope name or channel
 * group. Each playlist holds at most six builds, and Retain drops playlists whose ids are no
 * longer listed.
 */
using Galvato.Core;

namespace Galvato.App;

internal sealed record GuideData(
    GuideChannel[] Rows,
    Dictionary<string, GuideChannel[]> Groups,
    string[] Countries);

internal sealed class GuideDataCache
{
    /// <summary>
    /// Keyed by playlist id; each list runs from least to most recently used, so index 0 is the
    /// next build evicted.
    /// </summary>
    private readonly Dictionary<string, List<(GuideBuildKey Key, Task<GuideData> Task)>> playlists =
        new(StringComparer.Ordinal);

    public Task<GuideData> Get(GuideBuildKey key)
    {
        if (!playlists.TryGetValue(key.PlaylistId, out var entries)) playlists[key.PlaylistId] = entries = [];
        // Only builds from the current source survive, so a new channel array or EPG discards
        // every older filter for that playlist; faulted and cancelled builds are removed so the
        // same key starts a fresh build.
        entries.RemoveAll(entry => !entry.Key.SameSource(key) || entry.Task.IsFaulted || entry.Task.IsCanceled);
        var index = entries.FindIndex(entry => entry.Key.Matches(key));
        if (index >= 0)
        {
            // A hit is moved to the end of the list, marking it most recently used.
            var current = entries[index];
            entries.RemoveAt(index);
            entries.Add(current);
            return current.Task;
        }

        var task = Task.Run(() =>
        {
            var countries = CountrySelection.Codes(key.Countries);
            HashSet<string>? favorites = key.Favorites is null ? null : key.Favorites.ToHashSet(StringComparer.Ordinal);
            // Filled from every channel before any filter applies, so the country list always
            // covers the whole playlist, not just the rows shown.
            HashSet<string> availableCountries = new(StringComparer.Ordinal);
            var matching = new List<Channel>();
            foreach (var channel in key.Channels)
            {
                var code = ChannelCountries.GetCode(channel);
                if (code.Length > 0) availableCountries.Add(code);
                // An empty country selection means no country filter at all.
                if (countries.Count > 0 && !countries.Contains(code)) continue;
                if (favorites is not null && !favorites.Contains(channel.Url)) continue;
                // A scope belonging to another playlist excludes every channel, giving an empty
                // guide.
                if (key.Scope is not null && (key.Scope.PlaylistId != key.PlaylistId || !key.Scope.Urls.Contains(channel.Url))) continue;
                matching.Add(channel);
            }

            var rows = TvGuide.Build(matching.ToArray(), key.Epg, key.Mappings, CancellationToken.None, key.Bundle);
            var groups = rows.GroupBy(row => key.Scope?.Name ?? row.Channel.Group).OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            foreach (var group in groups.Values) GuideCategoryRow.CommonCountry(group);
            return new GuideData(rows, groups, [.. availableCountries.OrderBy(ChannelCountries.Name)]);
        });
        // With six builds already cached, the least recently used one is dropped first, keeping
        // the count at six.
        if (entries.Count >= 6) entries.RemoveAt(0);
        entries.Add((key, task));
        return task;
    }

    public void Retain(IEnumerable<string> ids)
    {
        var retained = ids.ToHashSet(StringComparer.Ordinal);
        foreach (var id in playlists.Keys.Where(id => !retained.Contains(id)).ToArray()) playlists.Remove(id);
    }
}

/// <summary>
/// The inputs of one guide build. Builds from the same source (the same channel array, EPG and
/// mappings) are kept; among them the one with the same filter is reused.
/// </summary>
internal sealed record GuideBuildKey(
    string PlaylistId,
    Channel[] Channels,
    EpgIndex? Epg,
    IReadOnlyDictionary<string, string>? Mappings,
    string? Countries,
    IReadOnlyCollection<string>? Favorites,
    bool Bundle,
    GuideCategoryScope? Scope,
    int AliasVersion)
{
    public bool SameSource(GuideBuildKey other)
        => ReferenceEquals(Channels, other.Channels) && ReferenceEquals(Epg, other.Epg) && ReferenceEquals(Mappings, other.Mappings)
            && Bundle == other.Bundle && AliasVersion == other.AliasVersion;

    public bool Matches(GuideBuildKey other)
        => SameSource(other) && Countries == other.Countries
            && (Favorites is null ? other.Favorites is null : other.Favorites is not null && Favorites.ToHashSet(StringComparer.Ordinal).SetEquals(other.Favorites))
            && (Scope is null ? other.Scope is null : other.Scope is not null && Scope.PlaylistId == other.Scope.PlaylistId && Scope.Name == other.Scope.Name && Scope.Urls.SetEquals(other.Scope.Urls));
}
