/*
 * Builds, once, a map from each channel to the guide timelines of itself and its variants, then
 * answers "which programme is on now" queries against it. MatchAt scans every timeline for the
 * programme airing at a given time and records the earliest moment any of those answers can
 * change. That result is published as a snapshot, and later calls within its window reuse it
 * instead of scanning again. The returned predicate matches a channel when every search word
 * appears in the title or description of one of its current programmes.
 */
using System.Runtime.CompilerServices;

namespace Galvato.Core;

/// <summary>
/// Maps each channel and its variants to their guide timelines, so a search can match channels
/// by the programme currently airing. A snapshot of the current programmes is reused until the
/// earliest programme change.
/// </summary>
public sealed class CurrentProgrammeSearchIndex
{
    private readonly Timeline[] timelines;
    /// <summary>
    /// Keyed by instance, so a channel only matches if the caller passes the same object used at
    /// construction.
    /// </summary>
    private readonly Dictionary<Channel, int[]> stations = new(ReferenceEqualityComparer.Instance);
    private Snapshot? snapshot;

    public CurrentProgrammeSearchIndex(
        Channel[] channels,
        EpgIndex epg,
        IReadOnlyDictionary<string, string> mappings,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var timelineIndices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var timelineItems = new List<Timeline>();
        for (int index = 0; index < channels.Length; index++)
        {
            // Checks for cancellation once every 256 channels rather than on every iteration.
            if ((index & 255) is 0) token.ThrowIfCancellationRequested();

            var channel = channels[index];
            var guide = new HashSet<int>();
            foreach (var station in (channel.Variants ?? []).Prepend(channel))
            {
                var match = epg.Match(station, mappings);
                if (match is null) continue;

                int timeline;
                // Stations that resolve to the same guide id, compared case-insensitively, share
                // one timeline, so each schedule is loaded only once.
                if (!timelineIndices.TryGetValue(match.Id, out timeline))
                {
                    timeline = timelineItems.Count;
                    timelineIndices.Add(match.Id, timeline);
                    timelineItems.Add(new(epg.Schedule(match.Id)));
                }
                guide.Add(timeline);
            }
            // The set removes duplicates when a channel and its variants map to the same guide.
            stations[channel] = [.. guide];
        }
        this.timelines = [.. timelineItems];
    }

    /// <summary>True while the sweep is current for <paramref name="now"/>, with no allocation.</summary>
    public bool IsCurrent(DateTimeOffset now) => Volatile.Read(ref snapshot)?.Contains(now) == true;

    /// <summary>
    /// Returns a predicate over a snapshot taken for <paramref name="now"/>, reusing the published
    /// snapshot while it still covers <paramref name="now"/>.
    /// </summary>
    public Func<Channel, string[], bool> MatchAt(DateTimeOffset now, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var current = Volatile.Read(ref snapshot);
        // A snapshot built for an earlier time stays valid until the first programme start or stop
        // after that time.
        if (current?.Contains(now) == true)
            return current.Matches;

        var programmes = new EpgProgramme?[timelines.Length];
        var until = DateTimeOffset.MaxValue;
        for (int index = 0; index < timelines.Length; index++)
        {
            if ((index & 255) is 0) token.ThrowIfCancellationRequested();
            var at = timelines[index].At(now);
            programmes[index] = at.Programme;
            // The snapshot's window ends at the earliest change across all timelines.
            if (at.ValidUntil < until) until = at.ValidUntil;
        }

        token.ThrowIfCancellationRequested();
        current = new(stations, programmes, now, until);
        // Concurrent callers may each build a snapshot; whichever writes last is kept.
        Volatile.Write(ref snapshot, current);
        return current.Matches;
    }

    /// <summary>Null-safe, case-insensitive contains check.</summary>
    private static bool ContainsText(string? text, string word)
    {
        return text?.Contains(word, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    private sealed class Timeline(EpgProgramme[] programmes)
    {
        public (EpgProgramme? Programme, DateTimeOffset ValidUntil) At(DateTimeOffset now)
        {
            // Assumes programmes are sorted by Start; lo ends as the first programme starting
            // after now.
            int lo = 0, hi = programmes.Length;
            while (lo < hi)
            {
                int mid = lo + (hi - lo) / 2;
                if (programmes[mid].Start <= now) lo = mid + 1;
                else hi = mid;
            }
            var until = lo < programmes.Length ? programmes[lo].Start : DateTimeOffset.MaxValue;
            // The scan stops once no earlier programme ends after now. For example, with A
            // 10:00–11:00, B 10:30–10:45, C 11:00–12:00 and now 10:50, lo is 2. B has already
            // ended, so A is returned, valid until 11:00.
            for (int index = lo - 1; index >= 0 && maximumStops[index] > now; index--)
            {
                if (programmes[index].Stop > now)
                    return (programmes[index], programmes[index].Stop < until ? programmes[index].Stop : until);
            }
            return (null, until);
        }

        /// <summary>
        /// A running maximum of Stop over each prefix, which lets At stop scanning back early.
        /// </summary>
        private readonly DateTimeOffset[] maximumStops = MaximumStops(programmes);

        private static DateTimeOffset[] MaximumStops(EpgProgramme[] values)
        {
            var result = new DateTimeOffset[values.Length];
            var farthest = DateTimeOffset.MinValue;
            for (int index = 0; index < values.Length; index++)
                result[index] = farthest = values[index].Stop > farthest ? values[index].Stop : farthest;
            return result;
        }
    }

    private sealed class Snapshot(
        Dictionary<Channel, int[]> stations,
        EpgProgramme?[] programmes,
        DateTimeOffset from,
        DateTimeOffset until)
    {
        public bool Contains(DateTimeOffset now) => now >= from && now < until;

        public bool Matches(Channel channel, string[] words)
        {
            if (!stations.TryGetValue(channel, out var guide)) return false;
            foreach (var match in guide)
            {
                var current = programmes[match];
                // An empty word list matches any channel that currently has a programme on air.
                if (current is not null && words.All(word => ContainsText(current.Title, word) || ContainsText(current.Description, word)))
                    return true;
            }
            return false;
        }
    }
}
