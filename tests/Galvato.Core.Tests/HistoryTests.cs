/*
 * Tests WatchHistory. Recording skips a repeat of the same channel within one Berlin day. Entries
 * are grouped by Berlin date, pruning keeps fourteen Berlin days, and stored entries are resolved
 * back to current playlist channels. LanguageTests checks that Loc raises one Changed event per
 * real language switch and formats numbers for the current culture.
 */
namespace Galvato.Core.Tests;

public class HistoryTests
{
    private static readonly Channel Zdf = new("ZDF", "DE | Vollprogramm", "http://127.0.0.1:9/zdf") { Variants = [new("ZDF HD", "x", "http://127.0.0.1:9/hd")] };
    private static readonly Channel Arte = new("Arte", "FR | General", "http://127.0.0.1:9/arte");

    [Fact]
    public void HistoryRecordsChangesPerBerlinDayAndGroupsNewestFirst()
    {
        // 22:30 UTC in summer is already the next day in Berlin.
        var evening = new DateTimeOffset(2024, 7, 1, 21, 30, 0, TimeSpan.Zero);
        var history = new WatchHistory();

        // 21:30 UTC is 23:30 in Berlin. +20 min (23:50) repeats the last channel on the same
        // Berlin day and is not recorded. +40 min is 00:10 on the next Berlin day and is recorded
        // again.
        Assert.True(history.Record("p", "Main", Zdf, evening));
        Assert.False(history.Record("p", "Main", Zdf, evening.AddMinutes(20)));
        Assert.True(history.Record("p", "Main", Zdf, evening.AddMinutes(40)));
        Assert.True(history.Record("p", "Main", Arte, evening.AddMinutes(41)));
        // Given with a +05:00 offset, but stored as UTC as the assertion below shows.
        Assert.True(history.Record("p", "Main", Zdf, evening.AddMinutes(42).ToOffset(TimeSpan.FromHours(5))));

        var entries = history.Snapshot();
        // Stored channels drop their Variants.
        Assert.Null(entries[0].Channel.Variants);
        Assert.Equal(TimeSpan.Zero, entries[^1].WatchedAtUtc.Offset);
        var days = WatchHistory.Group(entries);
        // The later Berlin day comes first: 2 July holds 00:10, 00:11 and 00:12; 1 July holds
        // 23:30.
        Assert.Equal([new DateOnly(2024, 7, 2), new DateOnly(2024, 7, 1)], days.Select(day => day.Date));
        Assert.Equal(["ZDF", "Arte", "ZDF"], days[0].Entries.Select(entry => entry.Channel.Name));
        // The label shows the date and the first and last local times of that day.
        Assert.Equal("02.07.2024 (00:10 - 00:12)", days[0].RangeLabel);
        Assert.Equal("23:30", days[1].Entries[0].TimeLabel);
    }

    [Fact]
    public void HistoryKeepsFourteenBerlinDays()
    {
        // With 14 Berlin days kept from 20 March, 6 March is dropped. 22:30 UTC on 6 March is
        // 23:30 that day in Berlin (UTC+1) and goes. 23:30 UTC is already 00:30 on 7 March and
        // stays.
        var now = new DateTimeOffset(2024, 3, 20, 12, 0, 0, TimeSpan.Zero);
        var history = new WatchHistory(
        [
            new WatchHistoryEntry("p", "Main", Zdf, new DateTimeOffset(2024, 3, 6, 22, 30, 0, TimeSpan.Zero)),
            new WatchHistoryEntry("p", "Main", Arte, new DateTimeOffset(2024, 3, 6, 23, 30, 0, TimeSpan.Zero)),
            new WatchHistoryEntry("q", "Other", Arte, now.AddHours(-1)),
        ]);

        // Prune reports true only when it removed something.
        Assert.True(history.Prune(now));
        Assert.Equal(["Arte", "Arte"], history.Snapshot().Select(entry => entry.Channel.Name));
        Assert.False(history.Prune(now));
        // Clear with a playlist id removes only that playlist's entries; Clear() empties all.
        history.Clear("q");
        Assert.Single(history.Snapshot());
        history.Clear();
        Assert.Empty(history.Snapshot());
    }

    [Fact]
    public void HistoryResolvesChannelsByAddressOrByUniqueName()
    {
        var entry = new WatchHistoryEntry("p", "Main", Zdf, DateTimeOffset.UtcNow);
        // Wraps the channels in a playlist entry with id "p" and name "Main".
        PlaylistEntry List(params Channel[] channels) => new("p", "Main", new Playlist(channels, "Main", 0), []);
        var moved = Zdf with { Url = "http://127.0.0.1:9/zdf-new" };

        Assert.Same(Zdf, WatchHistory.Resolve(entry, List(Arte, Zdf)));
        // With no exact URL match, one channel with the same name and group is accepted.
        Assert.Same(moved, WatchHistory.Resolve(entry, List(Arte, moved)));
        // Two channels with that name make the match ambiguous, so the result is null. A different
        // group or playlist id also yields null.
        Assert.Null(WatchHistory.Resolve(entry, List(moved, moved with { Url = "http://127.0.0.1:9/zdf-2" })));
        Assert.Null(WatchHistory.Resolve(entry, List(moved with { Group = "Other" })));
        Assert.Null(WatchHistory.Resolve(entry with { PlaylistId = "q" }, List(Zdf)));
    }
}

[Collection("Global state")]
public class LanguageTests
{
    [Fact]
    public void LanguageSwitchRaisesOneChangeAndFormatsForTheCulture()
    {
        // Counts Changed events raised while the handler is attached.
        var changes = 0;
        void Count() => changes++;
        Loc.Changed += Count;
        try
        {
            Loc.SetLanguage("de");
            // The German culture formats 1.5 as "1,5", and German text passes through T unchanged.
            Assert.Equal(("de", "1,5"), (Loc.Language, Loc.F("{0:0.0}", 1.5)));
            Assert.Equal("Sender anzeigen", Loc.T("Sender anzeigen"));

            // The count of 1 assumes the process starts in German, so setting "de" above raised
            // nothing. "EN" switches once, and the following "en" is a no-op because case is
            // ignored.
            Loc.SetLanguage("EN");
            Loc.SetLanguage("en");

            Assert.Equal(1, changes);
            Assert.True(Loc.English);
            Assert.Equal(("en", "en-US", "1.5"), (Loc.Language, Loc.Culture.Name, Loc.F("{0:0.0}", 1.5)));
            // A null text becomes an empty string.
            Assert.Equal("", Loc.T(null));
        }
        finally
        {
            Loc.SetLanguage("de");
            Loc.Changed -= Count;
        }
        // Switching back to German in finally raised the second event.
        Assert.Equal((2, false), (changes, Loc.English));
    }
}
