/*
 * Checks playlist import from M3U text read off a stream or fetched from a local test server. It
 * also covers stored PlaylistSource values, which are edited, validated and reloaded. The shared
 * M3u sample packs relative addresses, catch-up attributes, player options, a duplicate and
 * unusable lines into one list, so a single import covers all of them. Further tests cover xtream
 * credential round trips, refresh timing and guide-source choice on entries, and EPG source
 * parsing with the German supplements.
 */
using System.Text;

namespace Galvato.Core.Tests;

public class PlaylistTests
{
    /// <summary>
    /// Each entry exercises one rule. The first has relative paths and an over-long catch-up
    /// window, and the second has no name. The third repeats the second address and the next two
    /// carry unusable addresses. The last takes its group from the #EXTGRP line.
    /// </summary>
    private const string M3u = """
        #EXTM3U x-tvg-url="http://127.0.0.1:9/a.xml.gz, http://127.0.0.1:9/b.xml"
        #EXTINF:-1 tvg-id="zdf.de" tvg-name="ZDF" tvg-logo="logos/zdf.png" group-title="DE | Vollprogramm" catchup="default" catchup-source="?utc={utc}" catchup-days="400" catchup-correction="1.5",ZDF, HD
        #EXTVLCOPT:http-user-agent=Agent/1.0
        #EXTVLCOPT:http-referrer=http://127.0.0.1:9/
        live/zdf.ts
        #EXTINF:-1 group-title="DE | Vollprogramm" timeshift="3",
        http://127.0.0.1:9/live/arte.ts
        #EXTINF:-1 tvg-name="Copy",Duplicate
        http://127.0.0.1:9/live/arte.ts
        #EXTINF:-1,Local file
        file:///etc/passwd
        #EXTINF:-1,No address
        not a url
        #EXTINF:-1 tvg-name="Radio One",
        #EXTGRP:Radio
        rtsp://127.0.0.1:9/radio
        """;

    [Fact]
    public async Task UrlImportResolvesRelativeAddressesAndReadsCatchupAndGuide()
    {
        using var server = LocalServer.Text(_ => M3u);

        // The list is served under lists/, so its relative entries resolve against that directory.
        var playlist = await PlaylistReader.FromUrlAsync(server.Url + "lists/main.m3u", null, CancellationToken.None);

        Assert.Equal(new PlaylistSource("url", server.Url + "lists/main.m3u"), playlist.Source);
        // Only the first address of the comma-separated x-tvg-url header becomes the EPG URL.
        Assert.Equal("http://127.0.0.1:9/a.xml.gz", playlist.EpgUrl);
        // The name is everything after the first comma, so ZDF, HD keeps its own comma. The
        // unnamed second channel gets the fallback name Sender 2, and the rtsp radio entry is
        // accepted.
        Assert.Equal(["ZDF, HD", "Sender 2", "Radio One"], playlist.Channels.Select(channel => channel.Name));
        var zdf = playlist.Channels[0];
        Assert.Equal(server.Url + "lists/live/zdf.ts", zdf.Url);
        Assert.Equal(server.Url + "lists/logos/zdf.png", zdf.LogoUrl);
        Assert.Equal(("zdf.de", "ZDF", "DE | Vollprogramm"), (zdf.EpgId, zdf.TvgName, zdf.Group));
        Assert.Equal(("Agent/1.0", "http://127.0.0.1:9/"), (zdf.UserAgent, zdf.Referrer));
        // catchup-days 400 is capped at 365, while the template and the 1.5 correction pass
        // through unchanged.
        Assert.Equal(new CatchupSource("default", "?utc={utc}", 365, 1.5), zdf.Catchup);
        // The timeshift attribute means catch-up in shift mode; attributes never leak to the next entry.
        Assert.Equal(new CatchupSource("shift", null!, 3), playlist.Channels[1].Catchup);
        Assert.Null(playlist.Channels[1].UserAgent);
        Assert.Equal("Radio", playlist.Channels[2].Group);
        // The file address and the junk line are skipped; the duplicate address is dropped silently.
        Assert.Equal(2, playlist.Skipped);
    }

    [Theory]
    [InlineData("#EXTM3U\n#EXT-X-TARGETDURATION:10\nhttp://127.0.0.1:9/seg1.ts", "HLS")]
    [InlineData("#EXTM3U\n#EXTINF:-1,Local\nfile:///tmp/a.ts", "Keine gültigen Sender")]
    [InlineData("", "Keine gültigen Sender")]
    public async Task ParseRejectsStreamsAndListsWithoutChannels(string text, string message)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(text));

        // An HLS media playlist is refused with a hint naming HLS. A list whose only entry is a
        // file address, and empty text, both fail as having no valid channels.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => PlaylistReader.ParseAsync(stream, "x", null, null, null, CancellationToken.None));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task ParseRejectsAnOverlongLine()
    {
        // A single 70,000-character title line makes the whole parse fail.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes("#EXTM3U\n#EXTINF:-1," + new string('x', 70_000) + "\nhttp://127.0.0.1:9/a"));

        await Assert.ThrowsAsync<InvalidDataException>(() => PlaylistReader.ParseAsync(stream, "x", null, null, null, CancellationToken.None));
    }

    [Fact]
    public async Task UrlImportRefusesFailedAndOversizedResponses()
    {
        using var missing = LocalServer.Replying(_ => (404, "no"u8.ToArray(), "text/plain"));
        // Only the announced length is sent; the import must refuse it before reading a body.
        using var huge = new LocalServer((_, stream) => LocalServer.SendHead(stream, 200, PlaylistReader.MaxBytes));

        // An HTTP 404 is refused as invalid data instead of being parsed.
        await Assert.ThrowsAsync<InvalidDataException>(() => PlaylistReader.FromUrlAsync(missing.Url + "a.m3u", null, CancellationToken.None));
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => PlaylistReader.FromUrlAsync(huge.Url + "a.m3u", null, CancellationToken.None));
        Assert.Contains("256 MB", error.Message);
    }

    [Fact]
    public void XtreamUrlCarriesCredentialsThatReadBack()
    {
        // Host and user are padded with spaces, and the password contains &, a space and +. All of
        // them must read back from the built address.
        var url = PlaylistReader.XtreamUrl(" http://127.0.0.1:9/iptv/ ", " user ", "p&ss word+");

        Assert.True(XtreamReader.TryReadM3uAccess(new Uri(url), out var host, out var user, out var password));
        Assert.Equal(("http://127.0.0.1:9/iptv/", "user", "p&ss word+"), (host, user, password));
        Assert.Throws<InvalidDataException>(() => PlaylistReader.XtreamUrl("ftp://127.0.0.1", "u", "p"));
    }

    [Fact]
    public async Task StoredSourcesReloadFromFileAndUrl()
    {
        using var dir = new TempDir();
        // Neither list starts with #EXTM3U, so loading does not require that header.
        await File.WriteAllTextAsync(dir.File("list.m3u"), "#EXTINF:-1,One\nhttp://127.0.0.1:9/1\n");
        using var server = LocalServer.Text(_ => "#EXTINF:-1,Two\nhttp://127.0.0.1:9/2\n");

        // The padded path still loads, and each loaded playlist carries the very source it came
        // from.
        var file = new PlaylistSource("file", "").Edit(" " + dir.File("list.m3u") + " ");
        var url = new PlaylistSource("url", "").Edit(server.Url + "x.m3u");
        var fromFile = await file.LoadAsync(new Progress<ImportProgress>(), CancellationToken.None);
        var fromUrl = await url.LoadAsync(new Progress<ImportProgress>(), CancellationToken.None);

        Assert.Equal(("One", file), (fromFile.Channels.Single().Name, fromFile.Source));
        Assert.Equal(("Two", url), (fromUrl.Channels.Single().Name, fromUrl.Source));
        // A source of an unknown kind cannot be loaded.
        await Assert.ThrowsAsync<InvalidDataException>(() => new PlaylistSource("legacy", "x").LoadAsync(new Progress<ImportProgress>(), CancellationToken.None));
    }

    /// <summary>
    /// Each row breaks one rule: a non-http list address, an unparsable address, a blank file path,
    /// a blank xtream user, an empty password, credentials inside the panel address, or an unknown
    /// kind.
    /// </summary>
    [Theory]
    [InlineData("url", "ftp://127.0.0.1/list.m3u", null, null)]
    [InlineData("url", "not an address", null, null)]
    [InlineData("file", "  ", null, null)]
    [InlineData("xtream", "http://127.0.0.1:9", " ", "secret")]
    [InlineData("xtream", "http://127.0.0.1:9", "user", "")]
    [InlineData("xtream", "http://user:pw@127.0.0.1:9", "user", "secret")]
    [InlineData("other", "http://127.0.0.1:9", null, null)]
    public void EditRejectsInvalidSources(string kind, string location, string? user, string? password)
    {
        Assert.Throws<InvalidDataException>(() => new PlaylistSource(kind, "").Edit(location, user, password));
    }

    [Fact]
    public void EditNormalisesAnXtreamAccount()
    {
        var source = new PlaylistSource("xtream", "").Edit(" http://127.0.0.1:9/panel/player_api.php?x=1 ", " user ", " pw ");

        // The player_api.php path and its query are cut back to the panel directory and the user
        // is trimmed. The password keeps its surrounding spaces.
        Assert.Equal(new PlaylistSource("xtream", "http://127.0.0.1:9/panel/", "user", " pw "), source);
    }

    [Fact]
    public void EntryRulesDecideRefreshAndGuideSources()
    {
        var now = DateTimeOffset.UtcNow;
        var german = new Playlist([new Channel("ZDF", "DE | Vollprogramm", "http://127.0.0.1:9/1")], "p", 0, new PlaylistSource("url", "http://127.0.0.1:9/p.m3u"));
        var entry = new PlaylistEntry("id", "p", german, [], EpgUrl: "http://127.0.0.1:9/legacy.xml");

        // An entry never refreshed is due at once. After a refresh, 23 hours is not yet due and 24
        // hours is.
        Assert.True(entry.RefreshDue(now));
        Assert.False((entry with { LastRefreshedUtc = now.AddHours(-23) }).RefreshDue(now));
        Assert.True((entry with { LastRefreshedUtc = now.AddHours(-24) }).RefreshDue(now));
        // Turning AutoRefresh off, or having no source, stops refreshes altogether.
        Assert.False((entry with { AutoRefresh = false }).RefreshDue(now));
        Assert.False((entry with { Playlist = german with { Source = null! } }).RefreshDue(now));

        // With EpgUrls unset, the legacy EpgUrl is the only guide source. An explicit empty list
        // overrides it.
        Assert.Equal(["http://127.0.0.1:9/legacy.xml"], entry.GetEpgSources());
        Assert.Empty((entry with { EpgUrls = [] }).GetEpgSources());
        // The German supplement is on by default for this DE-grouped list. It is off when switched
        // off, or when the only channel is grouped under UK.
        Assert.True(entry.UseGermanEpgSupplement);
        Assert.False((entry with { GermanEpgSupplement = false }).UseGermanEpgSupplement);
        Assert.False((entry with { Playlist = german with { Channels = [new Channel("BBC One", "UK | General", "http://127.0.0.1:9/2")] } }).UseGermanEpgSupplement);
    }

    [Fact]
    public void EpgSourcesAreValidatedDedupedAndSupplemented()
    {
        // Lines are trimmed, blank lines and both line endings are accepted, and an address
        // differing only in scheme case counts as a duplicate, so the first spelling is kept.
        Assert.Equal(["http://127.0.0.1:9/a.xml", "http://127.0.0.1:9/b.xml"], EpgSources.Parse(" http://127.0.0.1:9/a.xml \r\n\nHTTP://127.0.0.1:9/a.xml\nhttp://127.0.0.1:9/b.xml"));
        // One non-http address rejects the whole input, and seven addresses are too many.
        Assert.Throws<InvalidDataException>(() => EpgSources.Parse("http://127.0.0.1:9/a.xml\nfile:///tmp/b.xml"));
        Assert.Throws<InvalidDataException>(() => EpgSources.Parse(string.Join('\n', Enumerable.Range(1, 7).Select(i => $"http://127.0.0.1:9/{i}.xml"))));

        // With the flag set and the German supplement already listed, the result keeps it once and
        // follows it with the additional, regional and Servus sources.
        var resolved = EpgSources.Resolve(["http://127.0.0.1:9/a.xml", EpgSources.GermanSupplement], true);

        Assert.Equal(["http://127.0.0.1:9/a.xml", EpgSources.GermanSupplement, EpgSources.GermanAdditionalSupplement, EpgSources.GermanRegionalSupplement, EpgSources.GermanServusSupplement], resolved);
        // Without the flag only the given addresses remain, and the blank entry is dropped.
        Assert.Equal(["http://127.0.0.1:9/a.xml"], EpgSources.Resolve(["http://127.0.0.1:9/a.xml", " "], false));
    }
}
