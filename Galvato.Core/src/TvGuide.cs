/*
 * Pairs playlist channels with EPG stations and schedules into guide rows, then filters and
 * searches those rows within a time window. Visible and Search read the rows Build returns, and
 * Visible assumes each row's programmes are ordered by start time; DayBounds supplies one calendar
 * day's window in a given zone.
 */
namespace Galvato.Core;

public static class TvGuide
{
    public static GuideChannel[] Build(
        Channel[] channels,
        EpgIndex? epg,
        IReadOnlyDictionary<string, string> mappings,
        CancellationToken token,
        bool bundle = false)
    {
        if (bundle) channels = ChannelBundles.Build(channels, token);
        var rows = new List<GuideChannel>();
        foreach (var channel in channels)
        {
            token.ThrowIfCancellationRequested();
            if (PlaylistSeparators.IsSeparator(channel)) continue;
            // Prefers a matching candidate that has programmes; the sort is stable, so ties keep
            // candidate order. Without an EPG every match is null and the row gets no programmes.
            var station = ChannelBundles.Expand(channel)
                .Select(candidate => epg?.Match(candidate, mappings))
                .Where(candidate => candidate is not null)
                .OrderByDescending(candidate => epg!.Schedule(candidate!.Id).Length > 0)
                .FirstOrDefault();
            rows.Add(new GuideChannel(channel, station, station is null ? [] : epg!.Schedule(station.Id)));
        }
        return rows.ToArray();
    }

    public static (DateTimeOffset Start, DateTimeOffset Stop) DayBounds(DateOnly day, TimeZoneInfo zone)
    {
        DateTimeOffset Boundary(DateOnly value)
        {
            var local = value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Unspecified);
            while (zone.IsInvalidTime(local)) local = local.AddMinutes(1);
            return new DateTimeOffset(local, zone.GetUtcOffset(local));
        }
        return (Boundary(day), Boundary(day.AddDays(1)));
    }

    public static IEnumerable<EpgProgramme> Visible(GuideChannel row, DateTimeOffset start, DateTimeOffset stop)
    {
        foreach (var programme in row.Programmes)
        {
            // Start order lets the loop stop early here, and the overlap test below leaves out a
            // programme that ends exactly at start.
            if (programme.Start >= stop) yield break;
            if (programme.Stop > start) yield return programme;
        }
    }

    public static GuideSearchResult Search(
        GuideChannel[] rows,
        string query,
        DateTimeOffset start,
        DateTimeOffset stop,
        CancellationToken token,
        int limit = 1000)
    {
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every space-separated word must appear, ignoring case; an empty query has no words and
        // so matches everything.
        bool Matches(string value) => words.All(word => value.Contains(word, StringComparison.CurrentCultureIgnoreCase));
        var hits = new List<GuideSearchHit>();
        foreach (var row in rows)
        {
            token.ThrowIfCancellationRequested();
            if (Matches(row.Channel.Name)) hits.Add(new GuideSearchHit(row, null));
            foreach (var programme in Visible(row, start, stop))
            {
                token.ThrowIfCancellationRequested();
                if (!Matches(programme.Title)) continue;
                // A further matching programme once the limit is reached returns the hits gathered
                // so far, flagged as truncated.
                if (hits.Count >= limit) return new GuideSearchResult(hits.ToArray(), true);
                hits.Add(new GuideSearchHit(row, programme));
            }
            if (hits.Count >= limit) return new GuideSearchResult(hits.Take(limit).ToArray(), true);
        }
        return new GuideSearchResult(hits.ToArray(), false);
    }
}
