/*
 * Keeps a list of watched channels per playlist, shown and grouped by calendar day in the Berlin
 * time zone. Record prunes entries older than the last 14 Berlin days and skips an immediate
 * repeat. Snapshot returns a copy of the list, Group turns entries into newest-first days, and
 * Resolve finds an entry's channel again in a loaded playlist.
 */
using System.Text.Json.Serialization;

namespace Galvato.Core;

public sealed record WatchHistoryEntry(string PlaylistId, string PlaylistName, Channel Channel, DateTimeOffset WatchedAtUtc)
{
    [JsonIgnore]
    public DateTimeOffset BerlinTime => WatchHistory.InBerlin(WatchedAtUtc);

    [JsonIgnore]
    public DateOnly Date => DateOnly.FromDateTime(BerlinTime.DateTime);

    [JsonIgnore]
    public string TimeLabel => BerlinTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

    [JsonIgnore]
    public string TimeDetails => Loc.T(BerlinTime.ToString("dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
        + (BerlinTime.Offset == TimeSpan.FromHours(2) ? " MESZ (UTC+02:00)" : " MEZ (UTC+01:00)"));
}

public sealed record WatchHistoryDay(DateOnly Date, WatchHistoryEntry[] Entries)
{
    public bool IsDayHeader => true;

    public string Label => Date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero-padded HH:mm labels sort in time order, so entries at 21:30 and 09:05 give the date
    /// label followed by (09:05 - 21:30).
    /// </summary>
    public string RangeLabel => $"{Label}{(Entries.Length > 0 ? $" ({Entries.Min(entry => entry.TimeLabel)} - {Entries.Max(entry => entry.TimeLabel)})" : "")}";
}

public sealed class WatchHistory
{
    private static readonly TimeZoneInfo Berlin = TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time");
    private readonly List<WatchHistoryEntry> entries;

    public WatchHistory(IEnumerable<WatchHistoryEntry>? saved = null) =>
        entries = saved?.ToList() ?? [];

    public static DateTimeOffset InBerlin(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, Berlin);

    public WatchHistoryEntry[] Snapshot() => entries.ToArray();

    public bool Prune(DateTimeOffset now)
    {
        // Today counts as one of the 14 kept days, so firstDay is 13 days back.
        var firstDay = DateOnly.FromDateTime(InBerlin(now).DateTime).AddDays(-13);
        return entries.RemoveAll(entry => entry.Date < firstDay) > 0;
    }

    public void Clear() => entries.Clear();
    public void Clear(string playlistId) => entries.RemoveAll(entry => entry.PlaylistId == playlistId);

    public bool Record(string playlistId, string playlistName, Channel channel, DateTimeOffset utc)
    {
        Prune(utc);
        // Variants are dropped from the stored copy, and the time is kept in UTC.
        var entry = new WatchHistoryEntry(playlistId, playlistName, channel with { Variants = null }, utc.ToUniversalTime());
        var previous = entries.LastOrDefault();
        // Only the newest entry is compared: the same playlist, URL and Berlin day again is not
        // recorded and returns false.
        if (previous?.PlaylistId == playlistId && previous.Channel.Url == channel.Url && previous.Date == entry.Date) return false;
        entries.Add(entry);
        return true;
    }

    public static WatchHistoryDay[] Group(IEnumerable<WatchHistoryEntry> history, CancellationToken token = default)
    {
        var groups = new Dictionary<DateOnly, List<WatchHistoryEntry>>();
        foreach (var entry in history)
        {
            token.ThrowIfCancellationRequested();
            if (!groups.TryGetValue(entry.Date, out var day)) groups[entry.Date] = day = [];
            day.Add(entry);
        }
        return groups.OrderByDescending(group => group.Key).Select(group => new WatchHistoryDay(group.Key,
            group.Value.AsEnumerable().Reverse().OrderByDescending(entry => entry.WatchedAtUtc).ToArray())).ToArray();
    }

    public static Channel? Resolve(WatchHistoryEntry entry, PlaylistEntry playlist)
    {
        if (entry.PlaylistId != playlist.Id) return null;
        return playlist.Playlist.Channels.FirstOrDefault(channel => channel.Url == entry.Channel.Url) is { } exact
            ? exact
            : playlist.Playlist.Channels.Where(channel =>
                channel.Name == entry.Channel.Name
                && channel.Group == entry.Channel.Group).Take(2).ToArray() is [{ } single] ? single : null;
    }
}
