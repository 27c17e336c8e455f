/*
 * Tests the TV guide and archive (catch-up) logic with programmes placed relative to one captured
 * UTC instant. It covers building guide rows from channels and an EpgIndex, bundling channel
 * variants, and searching within a time window. It also covers local day bounds across clock
 * changes, playback addresses for each archive mode, availability rules, and how catch-up requests
 * are clamped and rounded.
 */
using System.Globalization;

namespace Galvato.Core.Tests;

public class GuideTests
{
    /// <summary>
    /// Static, so every test in the class shares one instant; all expected times and URLs are
    /// derived from it.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private static EpgProgramme P(string station, double fromHours, double toHours, string title)
        => new(station, Now.AddHours(fromHours), Now.AddHours(toHours), title, null!);

    [Fact]
    public void GuideRowsUseTheBestMatchedVariantAndSearchWithinTheWindow()
    {
        var epg = new EpgIndex(new EpgData(
            [new EpgStation("zdf.de", ["ZDF"], null!), new EpgStation("zdfhd.x", ["ZDF Backup"], null!), new EpgStation("arte.fr", ["Arte"], null!)],
            [P("zdf.de", -1, 0.5, "heute"), P("zdf.de", 0.5, 2, "Krimi"), P("zdf.de", 30, 31, "Krimi später"), P("arte.fr", -2, 3, "Krimi Doku")], 4, null));
        // The channel "ZDF HD" is matched by EpgId to a station with no programmes, while "ZDF"
        // has none set. With bundle true these become one row. "### News ###" produces no row, and
        // "Krimi Kanal" gets a row without a station.
        Channel[] channels =
        [
            new("ZDF HD", "Misc", "http://127.0.0.1:9/1", EpgId: "zdfhd.x"), new("ZDF", "Misc", "http://127.0.0.1:9/2"),
            new("### News ###", "Misc", "http://127.0.0.1:9/3"), new("Arte", "Misc", "http://127.0.0.1:9/4"), new("Krimi Kanal", "Misc", "http://127.0.0.1:9/5"),
        ];

        var rows = TvGuide.Build(channels, epg, new Dictionary<string, string>(), CancellationToken.None, bundle: true);

        Assert.Equal(["ZDF", "Arte", "Krimi Kanal"], rows.Select(row => row.Channel.Name));
        // The variant matched to an empty schedule loses against the one with programmes.
        Assert.Equal("zdf.de", rows[0].Station.Id);
        Assert.Null(rows[2].Station);
        Assert.Empty(rows[2].Programmes);
        // Returns the programmes overlapping the hour: "heute" (-1 to 0.5 h) and "Krimi" (0.5 to 2
        // h). "Krimi später" at +30 h is outside.
        Assert.Equal(["heute", "Krimi"], TvGuide.Visible(rows[0], Now, Now.AddHours(1)).Select(p => p.Title));

        var result = TvGuide.Search(rows, "krimi", Now.AddHours(-3), Now.AddHours(3), CancellationToken.None);
        // Matching ignores case and covers channel names as well as titles. "Krimi später" lies
        // outside ±3 h. A channel-name hit has a null Programme, so nothing follows its colon.
        Assert.Equal(["ZDF:Krimi", "Arte:Krimi Doku", "Krimi Kanal:"], result.Hits.Select(hit => hit.Row.Channel.Name + ":" + hit.Programme?.Title));
        Assert.False(result.Truncated);
        var limited = TvGuide.Search(rows, "krimi", Now.AddHours(-3), Now.AddHours(3), CancellationToken.None, limit: 1);
        // A limit of 1 keeps one hit and sets Truncated.
        Assert.Equal((1, true), (limited.Hits.Length, limited.Truncated));
        // Without an EPG every row is built with no programmes.
        Assert.Empty(TvGuide.Build(channels, null, new Dictionary<string, string>(), CancellationToken.None).SelectMany(row => row.Programmes));
    }

    [Theory]
    [InlineData("2024-03-31", 23)]
    [InlineData("2024-10-27", 25)]
    [InlineData("2024-06-01", 24)]
    public void GuideDaysFollowClockChanges(string day, int hours)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");

        // Returns the start and stop of the local day. The spring change day lasts 23 h, the
        // autumn one 25 h and a summer day 24 h, and the start falls on midnight.
        var (start, stop) = TvGuide.DayBounds(DateOnly.Parse(day, CultureInfo.InvariantCulture), zone);

        Assert.Equal(TimeSpan.FromHours(hours), stop - start);
        Assert.Equal(TimeSpan.Zero, start.TimeOfDay);
    }

    /// <summary>
    /// The programme ran from 3 h 30 s ago to 1.5 h ago, so it lasts 5430 s. That is 90.5 minutes,
    /// rounded up to 91 in the addresses below.
    /// </summary>
    private static readonly EpgProgramme Past = new("a", Now.AddHours(-3).AddSeconds(-30), Now.AddHours(-1.5), "Film", null!);

    /// <summary>
    /// The channel URL has the base/live/user/pass/7.m3u8 shape that the xc mode rewrites. The
    /// template is null-forgiven for modes that do not use one.
    /// </summary>
    private static Channel Archive(string mode, string? template, int days = 2, double correction = 0)
        => new("Sender", "Misc", "http://127.0.0.1:9/base/live/user/pass/7.m3u8") { Catchup = new CatchupSource(mode, template!, days, correction) };

    [Fact]
    public void ArchiveAddressesFollowTheProviderMode()
    {
        var start = Past.Start.ToUniversalTime().AddHours(1);
        var end = Past.Stop.ToUniversalTime().AddHours(1);
        var minutes = (long)Math.Ceiling(Math.Ceiling((end - start).TotalSeconds) / 60);

        // Playable is called on a source with a correction of 1 but a channel without one. The
        // expected start and end above are shifted by one hour, so the correction comes from the
        // source.
        var xc = Archive("xc", null, correction: 1).Catchup!.Playable(Archive("xc", null), Past, Now);
        var shift = Archive("shift", null).Catchup!.Playable(Archive("shift", null), Past, Now);
        var append = Archive("append", "?s={start}&e=${end}").Catchup!.Playable(Archive("append", null), Past, Now);
        var template = Archive("default", "http://127.0.0.1:9/a/{Y}/{m}/{d}/{H}-{M}?d={duration:60}&o={offset:3600}").Catchup!.Playable(Archive("default", null), Past, Now);

        // The live segment becomes timeshift, followed by the duration in minutes (91 here) and
        // the corrected start as yyyy-MM-dd:HH-mm.
        Assert.Equal($"http://127.0.0.1:9/base/timeshift/user/pass/{minutes}/{start.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture)}/7.m3u8", xc.Url);
        // The name joins channel and programme title, and the returned playback carries no
        // Catchup.
        Assert.Equal(("Sender · Film", null), (xc.Name, xc.Catchup));
        Assert.Equal($"http://127.0.0.1:9/base/live/user/pass/7.m3u8?utc={Past.Start.ToUnixTimeSeconds()}&lutc={Now.ToUnixTimeSeconds()}", shift.Url);
        Assert.Equal($"http://127.0.0.1:9/base/live/user/pass/7.m3u8?s={Past.Start.ToUnixTimeSeconds()}&e={Past.Stop.ToUnixTimeSeconds()}", append.Url);
        var utc = Past.Start.ToUniversalTime();
        var duration = (long)Math.Ceiling(Math.Ceiling((Past.Stop - Past.Start).TotalSeconds) / 60);
        // {duration:60} counts 60-second units rounded up (91). {offset:3600} counts hours since
        // the start rounded up: 3 h 30 s gives 4.
        var offset = (long)Math.Ceiling((Now - Past.Start).TotalSeconds / 3600);
        Assert.Equal($"http://127.0.0.1:9/a/{utc:yyyy}/{utc:MM}/{utc:dd}/{utc:HH}-{utc:mm}?d={duration}&o={offset}", template.Url);
    }

    [Theory]
    [InlineData("default", "http://127.0.0.1:9/a?x={unknown}", "Zeitplatzhalter")]
    [InlineData("default", "rtmp://127.0.0.1:9/a?x={utc}", "Ungültige Archivadresse")]
    [InlineData("flussonic", "http://127.0.0.1:9/a", "außerhalb")]
    public void ArchiveAddressesRejectUnsupportedTemplates(string mode, string template, string message)
    {
        // Each case throws InvalidDataException: an unknown placeholder, a non-http scheme, and
        // the flussonic mode with this address.
        var channel = Archive(mode, template);

        var error = Assert.Throws<InvalidDataException>(() => channel.Catchup!.Playable(channel, Past, Now));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void ArchiveAvailabilityNeedsAFinishedProgrammeInsideTheDays()
    {
        var source = new CatchupSource("xc", null!, 1);

        // Available needs a programme that has ended, has positive length and started within Days,
        // with Days above zero and a finite correction. Each assertion below breaks one of these.
        Assert.True(source.Available(Past, Now));
        Assert.False(source.Available(Past with { Stop = Now.AddMinutes(1) }, Now));
        Assert.False(source.Available(Past with { Start = Now.AddDays(-1).AddMinutes(-1) }, Now));
        Assert.False(source.Available(Past with { Stop = Past.Start }, Now));
        Assert.False((source with { Days = 0 }).Available(Past, Now));
        Assert.False((source with { CorrectionHours = double.NaN }).Available(Past, Now));
        var odd = new Channel("Sender", "Misc", "http://127.0.0.1:9/a/b.ts") { Catchup = source };
        // An address without the live/user/pass shape cannot be rewritten by xc, so Playable
        // throws.
        Assert.Throws<InvalidDataException>(() => source.Playable(odd, Past, Now));
    }

    [Fact]
    public void CatchupRequestsAreClampedToTheWindowAndWholeMinutes()
    {
        var channel = Archive("xc", null, days: 7);

        // The window here is 24 h although the archive holds 7 days, so a target 30 h back is
        // clamped to 24 h back. The start is then floored to a whole minute.
        var request = CatchupNavigation.Request(channel, Now.AddHours(-30), Now);
        var recent = CatchupNavigation.Request(channel, Now.AddMinutes(-30), Now);
        var oneDay = CatchupNavigation.Request(Archive("xc", null, days: 1), Now.AddHours(-30), Now);

        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(Now.AddHours(-24).ToUnixTimeSeconds() / 60 * 60), request.Start);
        // Stop lies two hours after Start, and Target keeps the clamped, unrounded time.
        Assert.Equal((request.Start.AddHours(2), Now.AddHours(-24)), (request.Stop, request.Target));
        // The two-hour request appears as 120 minutes in the xc address.
        Assert.StartsWith("http://127.0.0.1:9/base/timeshift/user/pass/120/", request.Playback.Url);
        // A request 30 minutes back stops at the current time instead of two hours later.
        Assert.Equal(Now, recent.Stop);
        Assert.Equal(0, recent.Start.Second);
        Assert.Same(channel, recent.Source);
        // With one archive day, rounding down would leave the archive, so the start moves a minute on.
        Assert.True(oneDay.Start >= Now.AddDays(-1) && oneDay.Start.Second == 0);
        // A target in the future and an append template of only whitespace are both rejected.
        Assert.Throws<InvalidDataException>(() => CatchupNavigation.Request(channel, Now.AddSeconds(1), Now));
        Assert.Throws<InvalidDataException>(() => CatchupNavigation.Request(Archive("append", " "), Now.AddHours(-1), Now));
    }

    [Fact]
    public void CatchupSupportAndTooltipCoverEveryVariant()
    {
        var plain = new Channel("ZDF SD", "Misc", "http://127.0.0.1:9/sd");
        var bundle = new Channel("ZDF", "Misc", "http://127.0.0.1:9/hd")
        {
            Variants = [plain, Archive("shift", null, days: 3) with { Name = "ZDF HD" }, Archive("default", "http://127.0.0.1:9/a?{utc}", days: 5) with { Name = "ZDF 4K" }],
        };

        // A shift variant with 3 days still gets a 24 h window, and a channel without catch-up
        // gets zero.
        Assert.Equal(TimeSpan.FromHours(24), CatchupNavigation.Window(bundle.Variants[1]));
        Assert.Equal(TimeSpan.Zero, CatchupNavigation.Window(plain));
        Assert.False(CatchupNavigation.Supports(Archive("vod", null)));
        // Only variants with catch-up are listed, numbered by their position in Variants, with a
        // quality label and their archive days.
        Assert.Equal("Stream 2 · HD · bis zu 3 Tage\nStream 3 · UHD / 4K · bis zu 5 Tage", CatchupNavigation.Tooltip(bundle));
    }
}
