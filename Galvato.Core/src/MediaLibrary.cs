using System.Collections.Frozen;

namespace Galvato.Core;

/// <summary>
/// Pure read model for the library renderer. Both remembered titles and playback
/// positions are scoped to the connected list.
/// </summary>
public sealed class MediaLibrary
{
    private readonly Dictionary<string, MediaBookmark> bookmarks;
    private readonly Dictionary<string, OnDemandProgress[]> progress;
    private const string EpisodePrefix = "Series/";

    public MediaLibrary(string playlistId,
        IEnumerable<MediaBookmark> saved,
        IEnumerable<OnDemandProgress> positions)
    {
        // Only rows for the connected list survive; when one title has several saved rows, the
        // last one in the input order wins.
        bookmarks = saved.Where(x => x.PlaylistId == playlistId)
            .GroupBy(x => Key(x.Title))
            .ToDictionary(g => g.Key, g => g.Last());
        // Progress is grouped by kind plus title id. A movie without a title id falls back to the
        // last '/' segment of its media id, and a series without one groups under an empty id.
        // Within each group rows run newest first, so element zero is the latest.
        progress = positions.Where(x => x.PlaylistId == playlistId)
            .GroupBy(x => x.Kind + "/" + (x.TitleId ??
                (x.Kind == OnDemandKind.Movie ? x.MediaId.Split('/').Last() : "")))
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.UpdatedAtUtc).ToArray());
    }

    /// <summary>
    /// Remembered state is keyed by the title's section-qualified library identity,
    /// never by the provider's local id, display title, or poster URL alone.
    /// </summary>
    public static string Key(OnDemandTitle title) => title.LibraryKey;

    public IEnumerable<string> Keys => bookmarks.Keys.Union(progress.Keys);

    public static double Percent(OnDemandProgress? value)
    {
        // With no usable position or duration, a completed record counts as 100 and anything else
        // as 0. For example 30 000 of 120 000 ms gives 25.
        if (value is null || value.PositionMs <= 0 || value.DurationMs <= 0)
            return value?.Completed == true ? 100 : 0;
        return Math.Clamp(value.PositionMs * 100d / value.DurationMs, 0, 100);
    }

    public MediaBookmark? Bookmark(OnDemandTitle title) =>
        bookmarks.GetValueOrDefault(Key(title));

    public OnDemandProgress? Latest(OnDemandTitle title) =>
        progress.GetValueOrDefault(Key(title))?.FirstOrDefault();

    public int PlayCount(OnDemandTitle title) =>
        progress.GetValueOrDefault(Key(title))?.Sum(p => p.PlayCount) ?? 0;

    public OnDemandProgress? EpisodeProgress(OnDemandTitle title, string episodeId)
    {
        string mediaId = EpisodePrefix + episodeId;
        return progress.GetValueOrDefault(Key(title))?
            .FirstOrDefault(p => p.MediaId == mediaId);
    }

    public bool EpisodeWatched(OnDemandTitle title, string episodeId) =>
        Bookmark(title)?.Watched == true || EpisodeProgress(title, episodeId)?.Completed == true;

    public bool Watched(OnDemandTitle title) =>
        Watched(title, EpisodeEntries(title));

    private bool Watched(OnDemandTitle title, IReadOnlyDictionary<string, OnDemandProgress> entries)
    {
        // An explicit watched or unwatched bookmark overrides all progress.
        if (Bookmark(title)?.Watched is { } explicitState) return explicitState;
        if (title.Kind == OnDemandKind.Movie) return Latest(title)?.Completed == true;
        var episodes = Bookmark(title)?.Episodes;
        // A series without saved episodes is never derived as watched.
        return episodes is { Length: > 0 } &&
            episodes.All(e => entries.GetValueOrDefault(e.Id)?.Completed == true);
    }

    /// <summary>
    /// A resumable timestamp is meaningful only when it is still “now”. An unwatched
    /// series keeps the last episode under Continue Watching; a completed series does
    /// not resurrect an hour-old final episode, which would visually dominate the shelf.
    /// </summary>
    public bool CanContinue(OnDemandTitle title) => Evaluate(title).Continues;

    /// <summary>
    /// Adjacent records live below their season. Listing series only by season number
    /// would make episode order depend on arrival order, so numbers and ids are tie-breakers.
    /// </summary>
    public OnDemandEpisode? Following(OnDemandTitle title, string episodeId) =>
        Adjacent(title, episodeId, 1);

    /// <summary>Returns null before the first saved episode rather than reporting an
    /// implicit end. The player must not switch streams when the user has not advanced.</summary>
    public OnDemandEpisode? Preceding(OnDemandTitle title, string episodeId) =>
        Adjacent(title, episodeId, -1);

    private OnDemandEpisode? Adjacent(OnDemandTitle title, string episodeId, int step)
    {
        // The order is season, then number, then ordinal id, so that equal season and number pairs
        // still come out in a fixed order.
        OnDemandEpisode[] episodes = (Bookmark(title)?.Episodes ?? [])
            .OrderBy(x => x.Season)
            .ThenBy(x => x.Number)
            .ThenBy(x => x.Id, StringComparer.Ordinal)
            .ToArray();
        int index = Array.FindIndex(episodes, e => e.Id == episodeId) + step;
        // With step -1 on an unknown id, FindIndex gives -1 and the index becomes -2. On the first
        // episode it becomes -1. Both return null, and the first case is also caught by index <
        // step when stepping forward from an unknown id (-1 + 1 = 0 < 1).
        return index < step || index < 0 || index >= episodes.Length ? null : episodes[index];
    }

    /// <summary>
    /// The playable cursor is derived from provider episode order. Movies are a single-title
    /// shelf, not an episode cursor.
    /// </summary>
    public OnDemandEpisode? Next(OnDemandTitle title) => Next(title, EpisodeEntries(title));

    private OnDemandEpisode? Next(
        OnDemandTitle title,
        IReadOnlyDictionary<string, OnDemandProgress> entries)
    {
        OnDemandEpisode[] episodes = (Bookmark(title)?.Episodes ?? [])
            .OrderBy(x => x.Season)
            .ThenBy(x => x.Number)
            .ThenBy(x => x.Id, StringComparer.Ordinal)
            .ToArray();
        if (episodes.Length == 0) return null;

        var bookmark = Bookmark(title);
        bool markedWatched = bookmark?.Watched == true;
        // A series-level watched mark counts every episode as complete, whatever its per-episode
        // progress says.
        bool[] complete = Array.ConvertAll(episodes, e =>
            markedWatched || entries.GetValueOrDefault(e.Id)?.Completed == true);
        if (complete.All(value => value))
        {
            // “Series marked as watched” is completed state, not a playback cursor.
            // Continue Watching remains outside the renderer; the details view opens the
            // first row until explicit per-episode progress deliberately makes this false.
            var last = Latest(title);
            // Every episode is complete, so a cursor only comes back when the latest record still
            // holds a position. It is the episode whose entry is that same record, or null when no
            // episode maps to it.
            if (last is null || last.PositionMs <= 0) return null;

            // Legacy/local completion without per-episode watched metadata: resume its record.
            return Array.Find(episodes, e => entries.GetValueOrDefault(e.Id) == last);
        }

        int lastIndex = -1;
        // One running timestamp is shared by completed rows (their WatchedSinceUtc) and partial
        // rows (their UpdatedAtUtc). A partial row only takes the cursor when it is strictly newer
        // than everything seen before it in episode order.
        DateTimeOffset latestWatchedProgress = DateTimeOffset.MinValue;
        for (int i = 0; i < episodes.Length; i++)
        {
            var position = entries.GetValueOrDefault(episodes[i].Id);
            if (complete[i])
            {
                lastIndex = i;
                if (position?.WatchedSinceUtc is { } watchedAt && watchedAt > latestWatchedProgress)
                    latestWatchedProgress = watchedAt;
            }
            else if (position is { PositionMs: > 0 } &&
                     position.UpdatedAtUtc > latestWatchedProgress)
            {
                // A partial episode creates the cursor. Prior logically-complete
                // episodes must not outrank an actually later partial one; “later” means
                // later playback/modification within this connected list, not an id or number.
                lastIndex = i;
                latestWatchedProgress = position.UpdatedAtUtc;
            }
        }

        // The row known to be completed wins even if its watched timestamp is one tick
        // newer than the previously active partial. Playback writes are coarse enough
        // that an actual advance to a new episode cannot be collapsed into the same tick.
        if (lastIndex >= 0 && !complete[lastIndex])
            return episodes[lastIndex];

        // After the newest completed row, the cursor is the first incomplete episode that follows
        // it.
        for (int i = lastIndex + 1; i < episodes.Length; i++)
            if (!complete[i]) return episodes[i];

        // Nothing incomplete follows the last completed row, so the search wraps to the first
        // incomplete episode. One exists, because the all-complete case has already returned.
        return episodes[Array.IndexOf(complete, false)];
    }

    private IReadOnlyDictionary<string, OnDemandProgress> EpisodeEntries(OnDemandTitle title)
    {
        if (title.Kind != OnDemandKind.Series ||
            !progress.TryGetValue(Key(title), out var entries))
            return FrozenDictionary<string, OnDemandProgress>.Empty;

        var result = new Dictionary<string, OnDemandProgress>(entries.Length, StringComparer.Ordinal);
        foreach (var entry in entries)
            if (entry.MediaId.StartsWith(EpisodePrefix, StringComparison.Ordinal))
                result.TryAdd(entry.MediaId[EpisodePrefix.Length..], entry);
        return result;
    }

    private Evaluation Evaluate(OnDemandTitle title)
    {
        OnDemandProgress? last = Latest(title);
        var episodeEntries = EpisodeEntries(title);
        bool watched = Watched(title, episodeEntries);
        // Next is only computed for series that have any progress; movies and untouched series
        // keep Next as null.
        OnDemandEpisode? next = title.Kind == OnDemandKind.Series && last is not null
            ? Next(title, episodeEntries)
            : null;
        // A hidden bookmark always removes the title from Continue. A watched series continues
        // only with a position and a next episode. An unwatched series also continues when its
        // latest record is completed but a next episode exists.
        bool continues = last is not null &&
            Bookmark(title)?.ContinueHidden != true &&
            (title.Kind == OnDemandKind.Movie
                ? last.PositionMs > 0
                : watched
                    ? last.PositionMs > 0 && next is not null
                    : last.PositionMs > 0 || (last.Completed && next is not null));

        return new(title, last, watched, next, continues);
    }

    public OnDemandTitle[] Select(IEnumerable<OnDemandTitle> titles, MediaShelf shelf, MediaSort sort)
    {
        // This fast path returns the caller's array unchanged when there is no state to merge and
        // no filter or sort applies.
        if (bookmarks.Count == 0 && progress.Count == 0 &&
            shelf == MediaShelf.All && sort == MediaSort.Provider)
            return titles as OnDemandTitle[] ?? titles.ToArray();

        IEnumerable<OnDemandTitle> source = shelf == MediaShelf.Watchlist
            ? titles.Where(t => Bookmark(t)?.Watchlisted == true) : titles;

        var evaluated = source.Select(Evaluate).Where(e => shelf switch
        {
            MediaShelf.Continue => e.Continues,
            MediaShelf.Unwatched => !e.Watched,
            MediaShelf.Watched => e.Watched,
            _ => true
        });

        // The Continue shelf ignores the requested sort and shows the most recently updated first.
        if (shelf == MediaShelf.Continue)
            evaluated = evaluated.OrderByDescending(e => e.Last?.UpdatedAtUtc);
        else evaluated = sort switch
        {
            MediaSort.Name => evaluated.OrderBy(e => e.Title.DisplayName, StringComparer.CurrentCultureIgnoreCase),
            MediaSort.Year => evaluated.OrderByDescending(e =>
                    int.TryParse(e.Title.Year, out int year) ? year : 0)
                .ThenBy(e => e.Title.DisplayName),
            MediaSort.Rating => evaluated.OrderByDescending(e => e.Title.Rating ?? -1)
                .ThenBy(e => e.Title.DisplayName),
            MediaSort.Added => evaluated.OrderByDescending(e => e.Title.AddedAtUtc ?? DateTimeOffset.MinValue)
                .ThenBy(e => e.Title.DisplayName),
            _ => evaluated
        };

        return evaluated.Select(e =>
        {
            var t = e.Title;
            OnDemandEpisode? displayed = t.Kind == OnDemandKind.Series
                ? e.Next ?? e.Last?.Episode
                : null;
            // Provider-cleansed titles are canonical. Series metadata can arrive later
            // and redraw these rows; retro-clean only the transient display copy.
            if (displayed is not null)
                displayed = displayed with
                {
                    Name = EpisodeNames.Clean(displayed.Name, t.PosterTitle, displayed.Number)
                };
            // A series shows the progress of its displayed episode. A movie, or a series with
            // nothing to display, shows the title's latest record.
            OnDemandProgress? progress = displayed is null
                ? e.Last
                : EpisodeProgress(t, displayed.Id);
            double percent = Percent(progress);
            bool active = progress is { PositionMs: > 0 } or { Completed: true };
            bool watched = e.Watched;
            bool listed = Bookmark(t)?.Watchlisted == true;
            // A resume time is shown for unwatched titles, and for watched ones still on Continue.
            // Otherwise the order is watched, next episode, watchlist, then empty.
            string label = progress is { PositionMs: > 0 } p && (!watched || e.Continues)
                ? $"Fortsetzen · {TimeSpan.FromMilliseconds(p.PositionMs):hh\\:mm\\:ss}"
                : watched ? "✓ Gesehen" : e.Continues ? "Nächste Folge" : listed ? "Merkliste" : "";
            // When nothing changed the same instance is returned, which lets the renderer keep
            // reference-equal rows.
            if (t.ProgressPercent == percent && t.WatchLabel == label &&
                t.ResumeEpisode == displayed && t.HasPlaybackProgress == active &&
                t.IsWatched == watched && t.IsWatchlisted == listed)
                return t;
            return t with
            {
                ProgressPercent = percent,
                WatchLabel = label,
                ResumeEpisode = displayed,
                HasPlaybackProgress = active,
                IsWatched = watched,
                IsWatchlisted = listed
            };
        }).ToArray();
    }

    private readonly record struct Evaluation(
        OnDemandTitle Title,
        OnDemandProgress? Last,
        bool Watched,
        OnDemandEpisode? Next,
        bool Continues);
}
