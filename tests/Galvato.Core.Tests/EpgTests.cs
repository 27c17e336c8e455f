/*
 * Tests for the electronic programme guide: loading XMLTV sources over HTTP through a local test
 * server, with a protected on-disk cache, parsing and filtering, the binary cache format, matching
 * playlist channels to stations, merging several guides and selecting stations from a supplement
 * feed. Small helpers build XMLTV text around one fixed instant, gzip it and serve it from fixed
 * paths. Most tests give each `EpgService` its own temporary cache directory. Later loads in a
 * test can then be checked against files and last-write times left by earlier ones. `CachePath`
 * rebuilds a cache file name so tests can age or corrupt that file directly.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Galvato.Core.Tests;

public class EpgTests
{
    /// <summary>
    /// Read once, so every generated programme time and every `Current(..., Now)` check in the
    /// class refer to the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// Formats as the XMLTV `yyyyMMddHHmmss +0000` form. Sub-second parts are lost, which is why
    /// some checks compare Unix seconds instead of whole values.
    /// </summary>
    private static string At(TimeSpan offset) => Now.Add(offset).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + " +0000";

    /// <summary>
    /// The `extra` markup goes inside `&lt;programme&gt;` after the title, which is how tests add a
    /// `&lt;desc&gt;` or `&lt;icon&gt;`.
    /// </summary>
    private static string Programme(string channel, int fromMinutes, int toMinutes, string title, string extra = "")
        => $"""<programme channel="{channel}" start="{At(TimeSpan.FromMinutes(fromMinutes))}" stop="{At(TimeSpan.FromMinutes(toMinutes))}"><title>{title}</title>{extra}</programme>""";

    private static string Xmltv(params string[] items) => "<?xml version=\"1.0\"?><tv>" + string.Concat(items) + "</tv>";

    /// <summary>
    /// Each display name goes on its own line in its own element. Station icons point at port 9 on
    /// loopback, so nothing is served there.
    /// </summary>
    private static string Station(string id, params string[] names)
        => $"<channel id=\"{id}\">{string.Concat(names.Select(name => $"\n  <display-name>{name}</display-name>"))}<icon src=\"http://127.0.0.1:9/{id}.png\"/></channel>";

    /// <summary>
    /// The first source has one ZDF station with a programme running now (-30 to +30 minutes, with
    /// a description) and one following it (+30 to +90).
    /// </summary>
    private static readonly string Plain = Xmltv(Station("zdf.de", "ZDF"), Programme("zdf.de", -30, 30, "heute", "<desc>Nachrichten</desc>"), Programme("zdf.de", 30, 90, "Krimi"));
    /// <summary>
    /// The second source adds Arte and a second ZDF name. Its "Overlap" (0 to 60) collides with
    /// "heute" and "Krimi" from `Plain`, while "Spätfilm" (90 to 120) falls after "Krimi" ends.
    /// </summary>
    private static readonly string Other = Xmltv(Station("arte.fr", "Arte"), Station("zdf.de", "ZDF HD"),
        Programme("arte.fr", -10, 50, "Doku"), Programme("zdf.de", 0, 60, "Overlap"), Programme("zdf.de", 90, 120, "Spätfilm"));

    private static byte[] Gzip(string text)
    {
        using var buffer = new MemoryStream();
        // The gzip stream is disposed in its own block before `ToArray`, so the compressed data
        // and trailer are flushed into the buffer first.
        using (var gzip = new GZipStream(buffer, CompressionLevel.Fastest)) gzip.Write(Encoding.UTF8.GetBytes(text));
        return buffer.ToArray();
    }

    /// <summary>
    /// `/broken.xml` returns a truncated document for the parse-failure case, and any other path
    /// gets a 404 with an empty body.
    /// </summary>
    private static LocalServer Guide() => LocalServer.Replying(request => request.Path switch
    {
        "/plain.xml" => (200, Encoding.UTF8.GetBytes(Plain), "application/xml"),
        "/other.xml.gz" => (200, Gzip(Other), "application/octet-stream"),
        "/broken.xml" => (200, "<tv><channel"u8.ToArray(), "application/xml"),
        _ => (404, [], "text/plain"),
    });

    /// <summary>
    /// Rebuilds the cache file name the tests expect: the SHA-256 of the URL normalised through
    /// `Uri.AbsoluteUri`, as upper-case hex, with a `.dat` extension.
    /// </summary>
    private static string CachePath(string directory, string source)
        => Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(new Uri(source).AbsoluteUri))) + ".dat");

    [Fact]
    public async Task SourcesLoadMergeAndComeBackFromTheCache()
    {
        using var dir = new TempDir();
        string[] sources;
        EpgLoadResult loaded;
        using (var server = Guide())
        {
            sources = [server.Url + "plain.xml", server.Url + "other.xml.gz"];
            loaded = await new EpgService(dir.Path).LoadSourcesAsync(sources, false, null, CancellationToken.None);
            // One request per source on the first load, since the cache directory starts empty.
            Assert.Equal(2, server.Requests.Count);
        }

        // The server is gone: the second load must come from the protected cache alone.
        var cached = await new EpgService(dir.Path).LoadSourcesAsync(sources, false, null, CancellationToken.None);

        // Both the network result and the cache-only result must produce identical indexes.
        foreach (var result in new[] { loaded, cached })
        {
            Assert.All(result.Sources, status => Assert.True(status.Available));
            var index = result.Index;
            // The playlist name "ZDF HD" appears only in the second source, yet the match resolves
            // to the first source's station id with both names folded in.
            var zdf = index.Match(new Channel("ZDF HD", "Misc", "http://127.0.0.1:9/zdf"));
            Assert.Equal("zdf.de ZDF/ZDF HD", zdf!.Id + " " + string.Join("/", zdf.Names));
            // The first source wins where schedules overlap; the later one only fills the gap.
            Assert.Equal(["heute", "Krimi", "Spätfilm"], index.Schedule("zdf.de").Select(p => p.Title));
            Assert.Equal("heute", index.Current("zdf.de", Now)!.Title);
            Assert.Equal("Nachrichten", index.Current("zdf.de", Now)!.Description);
            Assert.Equal("Doku", index.Current("arte.fr", Now)!.Title);
        }
        // One cache file per source URL.
        Assert.Equal(2, Directory.GetFiles(dir.Path, "*.dat").Length);
    }

    [Fact]
    public async Task OnlyACacheOlderThanTheRefreshIntervalIsDownloadedAgain()
    {
        using var dir = new TempDir();
        using var server = Guide();
        string source = server.Url + "plain.xml";
        var service = new EpgService(dir.Path);
        await service.LoadSourcesAsync([source], false, null, CancellationToken.None);

        // Five minutes short of the refresh interval, the cache still counts as fresh, so the
        // second load sends no request.
        File.SetLastWriteTimeUtc(CachePath(dir.Path, source), DateTime.UtcNow - EpgService.RefreshInterval + TimeSpan.FromMinutes(5));
        await service.LoadSourcesAsync([source], false, null, CancellationToken.None);
        Assert.Single(server.Requests);

        // Five minutes past the interval, the next load must download again.
        File.SetLastWriteTimeUtc(CachePath(dir.Path, source), DateTime.UtcNow - EpgService.RefreshInterval - TimeSpan.FromMinutes(5));
        var result = await service.LoadSourcesAsync([source], false, null, CancellationToken.None);
        Assert.Equal(2, server.Requests.Count);
        Assert.True(result.Sources[0].Available);
    }

    [Fact]
    public async Task FailedSourcesAreReportedWhileOthersLoad()
    {
        using var dir = new TempDir();
        using var server = Guide();
        // The list holds `missing.xml` twice and a padded `broken.xml`. It expects three statuses,
        // so the repeated URL is reported only once.
        string[] sources = [server.Url + "missing.xml", server.Url + "missing.xml", server.Url + "plain.xml", " " + server.Url + "broken.xml "];

        // Each `EpgService` call in this test gets `true` as its second argument, and here it
        // still returns a result as long as at least one source loads.
        var result = await new EpgService(dir.Path).LoadSourcesAsync(sources, true, null, CancellationToken.None);

        // Status order follows the first occurrence in the caller's list: missing, plain, broken.
        Assert.Equal([false, true, false], result.Sources.Select(status => status.Available));
        Assert.Contains("HTTP 404", result.Sources[0].Error);
        Assert.Contains("kein gültiges XMLTV", result.Sources[2].Error);
        // Positions point into the caller's list, for loaded and failed sources alike, also for a
        // line with surrounding spaces.
        Assert.Equal([0, 2, 3], result.Sources.Select(status => status.Position));
        // Only the ZDF station from the one good source remains.
        Assert.Single(result.Index.Data.Stations);

        // When every source fails, the call throws instead of returning an empty index. An empty
        // source list throws as well.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new EpgService(dir.Path).LoadSourcesAsync([server.Url + "missing.xml"], true, null, CancellationToken.None));
        Assert.Contains("Keine EPG-Quelle erreichbar", error.Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => new EpgService(dir.Path).LoadSourcesAsync([], false, null, CancellationToken.None));
    }

    [Fact]
    public async Task AFailedRefreshReportsTheOlderCache()
    {
        using var dir = new TempDir();
        var failing = false;
        // Before `failing` is set, every path serves `Plain`. Afterwards, every path except
        // `/ok.xml` answers 500.
        using var server = LocalServer.Replying(request => failing && request.Path != "/ok.xml" ? (500, [], "text/plain") : (200, Encoding.UTF8.GetBytes(Plain), "application/xml"));
        var service = new EpgService(dir.Path);
        await service.LoadSourcesAsync([server.Url + "plain.xml"], false, null, CancellationToken.None);

        failing = true;
        var result = await service.LoadSourcesAsync([server.Url + "plain.xml", server.Url + "new.xml", server.Url + "ok.xml"], true, null, CancellationToken.None);

        // The expected tuples are `(Available, Cached)`. The refreshed `plain.xml` fails but still
        // has its earlier cache, `new.xml` fails with nothing cached, and `ok.xml` loads.
        Assert.Equal([(false, true), (false, false), (true, true)], result.Sources.Select(status => (status.Available, status.Cached)));
        // The stale cache's timestamp is still reported, so the caller can show how old the data
        // is.
        Assert.NotNull(result.Sources[0].UpdatedUtc);
        Assert.Contains("HTTP 500", result.Sources[1].Error);
    }

    [Fact]
    public async Task CorruptOrLegacyCachesAreReplacedOrConverted()
    {
        using var dir = new TempDir();
        using var server = Guide();
        var service = new EpgService(dir.Path);
        var plain = server.Url + "plain.xml";
        var other = server.Url + "other.xml.gz";
        Directory.CreateDirectory(dir.Path);
        // Unprotected junk bytes stand in the place of the plain source's cache. The expected
        // outcome is a fresh download that replaces them.
        await File.WriteAllBytesAsync(CachePath(dir.Path, plain), [0x53, 0x54, 0x56, 0x32, 1, 0, 9, 9, 9]);
        // An older cache held the gzip XMLTV document itself; it is read and rewritten as binary.
        await File.WriteAllBytesAsync(CachePath(dir.Path, other), ProtectedPayload.Protect(Gzip(Other), false));
        var written = DateTime.UtcNow.AddHours(-1);
        // The legacy file is back-dated by one hour, inside the refresh interval, so it is read
        // instead of fetched.
        File.SetLastWriteTimeUtc(CachePath(dir.Path, other), written);

        var fromCorrupt = await service.LoadAsync(plain, false, null, CancellationToken.None);
        var fromLegacy = await service.LoadAsync(other, false, null, CancellationToken.None);

        Assert.Equal("heute", fromCorrupt.Current("zdf.de", Now)!.Title);
        Assert.Equal("Doku", fromLegacy.Current("arte.fr", Now)!.Title);
        // Only the corrupt entry caused a request. The legacy cache was used as it stood.
        Assert.Equal(["/plain.xml"], server.Requests.Select(request => request.Path));
        Assert.True(EpgBinary.IsBinary(ProtectedPayload.Unprotect(await File.ReadAllBytesAsync(CachePath(dir.Path, other)))));
        // Converting the legacy file keeps its original last-write time, so its age toward the
        // refresh interval is unchanged.
        Assert.Equal(written, File.GetLastWriteTimeUtc(CachePath(dir.Path, other)));
    }

    [Fact]
    public async Task DownloadsAboveTheSizeLimitAreRefused()
    {
        using var dir = new TempDir();
        // The server sends only a response head announcing a body one byte over 256 MiB, and no
        // body.
        using var server = new LocalServer((_, stream) => LocalServer.SendHead(stream, 200, 256L * 1024 * 1024 + 1));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new EpgService(dir.Path).LoadAsync(server.Url + "big.xml", true, null, CancellationToken.None));

        // The size check has to reject the download from the announced length alone.
        Assert.Contains("256 MB", error.Message);
    }

    [Fact]
    public async Task ReaderKeepsTheWindowAndDropsUnusableProgrammes()
    {
        // A channel without an `id` is dropped. Of the six programmes, only "Kept" is usable. The
        // others are 20 days old, 10 days ahead, blank after trimming, stopping before they start,
        // or carrying unparseable dates.
        var text = Xmltv(Station("a.de", "A"), "<channel><display-name>No id</display-name></channel>",
            Programme("a.de", -20 * 24 * 60, -20 * 24 * 60 + 60, "Too old"),
            Programme("a.de", 10 * 24 * 60, 10 * 24 * 60 + 60, "Too far"),
            Programme("a.de", 0, 60, "   "),
            Programme("a.de", 60, 30, "Backwards"),
            """<programme channel="a.de" start="yesterday" stop="today"><title>Bad date</title></programme>""",
            Programme("a.de", 0, 60, "Kept", $"<desc>{new string('d', 5000)}</desc><icon src=\"http://127.0.0.1:9/i.png\"/>"));
        // The document is gzipped, and `true` is passed to `ReadAsync` as its second argument. The
        // final check passes `false` and plain bytes.
        using var input = new MemoryStream(Gzip(text));

        var data = await EpgReader.ReadAsync(input, true, Now, null, CancellationToken.None);

        Assert.Equal("A", Assert.Single(data.Stations).Name);
        var kept = Assert.Single(data.Programmes);
        // The 5000-character description is cut to 4000 characters, and the programme icon URL is
        // kept.
        Assert.Equal(("Kept", 4000, "http://127.0.0.1:9/i.png"), (kept.Title, kept.Description.Length, kept.IconUrl));
        // `TotalProgrammes` counts all six programme elements read, not only the one kept.
        Assert.Equal(6, data.TotalProgrammes);
        // `LatestStop` comes from the dropped "Too far" programme (+10 days +1 hour). The
        // comparison is in whole seconds because `At` drops fractions.
        Assert.Equal(Now.AddDays(10).AddHours(1).ToUnixTimeSeconds(), data.LatestStop!.Value.ToUnixTimeSeconds());
        // A document whose programme refers to a channel with no `<channel>` element is rejected
        // outright.
        await Assert.ThrowsAsync<InvalidDataException>(() => EpgReader.ReadAsync(new MemoryStream(Encoding.UTF8.GetBytes(Xmltv(Programme("a", 0, 60, "x")))), false, Now, null, CancellationToken.None));
    }

    /// <summary>
    /// Rejected forms: an offset of +15:00 (beyond the ±14 hours `DateTimeOffset` allows), an
    /// offset without a sign, a 13-digit time, month 13, and year 1 at +01:00, whose UTC instant
    /// would fall before `DateTimeOffset.MinValue`. Shorter forms with no offset are read as UTC.
    /// </summary>
    [Theory]
    [InlineData("20240102030405 +0130", "2024-01-02T03:04:05+01:30")]
    [InlineData("20240102030405 -0500", "2024-01-02T03:04:05-05:00")]
    [InlineData("202401020304 UTC", "2024-01-02T03:04:00+00:00")]
    [InlineData("2024010203", "2024-01-02T03:00:00+00:00")]
    [InlineData("20240102", "2024-01-02T00:00:00+00:00")]
    [InlineData("20240102030405 +1500", null)]
    [InlineData("20240102030405 0100", null)]
    [InlineData("2024010203040", null)]
    [InlineData("20241302030405", null)]
    [InlineData("00010101000000 +0100", null)]
    public void XmltvDatesParseOrFail(string text, string? expected)
    {
        Assert.Equal(expected is not null, EpgReader.TryDate(text, out var value));
        if (expected is not null) Assert.Equal(DateTimeOffset.Parse(expected, CultureInfo.InvariantCulture), value);
        // Equality of `DateTimeOffset` compares only instants, so the offset is checked separately
        // to make sure it is preserved.
        if (expected is not null) Assert.Equal(DateTimeOffset.Parse(expected, CultureInfo.InvariantCulture).Offset, value.Offset);
    }

    [Fact]
    public void BinaryCacheRoundTripsAndRejectsDamage()
    {
        // The start carries a +02:00 offset, so the round trip must keep offsets and not just
        // instants.
        var start = new DateTimeOffset(Now.Year, Now.Month, Now.Day, 20, 15, 0, TimeSpan.FromHours(2));
        // Null logo and description values are stored and read back. The third programme ended 20
        // days before `Now`.
        var data = new EpgData([new EpgStation("a.de", ["A", "A HD"], null!), new EpgStation("b.de", [], "http://127.0.0.1:9/b.png")],
            [new EpgProgramme("a.de", start, start.AddHours(1), "Film", "Text") { IconUrl = "http://127.0.0.1:9/f.png" },
             new EpgProgramme("b.de", start, start.AddHours(1), "Film", null!),
             new EpgProgramme("b.de", Now.AddDays(-20), Now.AddDays(-20).AddHours(1), "Old", null!)], 5, start.AddHours(1));

        var bytes = EpgBinary.Write(data);
        var read = EpgBinary.Read(bytes, Now);

        Assert.True(EpgBinary.IsBinary(bytes));
        Assert.Equal((5, data.LatestStop), (read.TotalProgrammes, read.LatestStop));
        Assert.Equal(data.Stations.Select(s => (s.Id, string.Join("/", s.Names), s.LogoUrl)), read.Stations.Select(s => (s.Id, string.Join("/", s.Names), s.LogoUrl)));
        // `Read` drops the programme that is 20 days old, judged against the `Now` it is given, so
        // only the first two come back.
        Assert.Equal(data.Programmes[..2], read.Programmes);
        Assert.Equal(TimeSpan.FromHours(2), read.Programmes[0].Start.Offset);
        // Input cut short by three bytes ends in `EndOfStreamException`, not a partial result.
        Assert.Throws<EndOfStreamException>(() => EpgBinary.Read(bytes[..^3], Now));
        var version = (byte[])bytes.Clone();
        // Changing byte 4 must be rejected with `InvalidDataException`.
        version[4] = 9;
        Assert.Throws<InvalidDataException>(() => EpgBinary.Read(version, Now));
        var count = (byte[])bytes.Clone();
        // Writes -1 into the four bytes at offset 23 (4+4+4+1+10). The reader must refuse the
        // result.
        BitConverter.GetBytes(-1).CopyTo(count, 4 + 4 + 4 + 1 + 10);
        Assert.Throws<InvalidDataException>(() => EpgBinary.Read(count, Now));
    }

    [Fact]
    public void StationsMatchByMappingGermanKeyIdAndName()
    {
        var index = new EpgIndex(new EpgData(
        [
            new EpgStation("ARD.de", ["ARD"], null!), new EpgStation("ProSieben.de", ["Pro7"], null!),
            new EpgStation("bbc1.uk", ["BBC One"], null!), new EpgStation("news.fr", ["News"], null!), new EpgStation("news.it", ["News"], null!),
            new EpgStation("zdf.de", ["ZDF"], null!), new EpgStation("wdr.de", ["WDR"], null!),
        ], [], 0, null));
        Channel C(string name, string group, string? id = null, string? tvgName = null) => new(name, group, "http://127.0.0.1:9/" + Uri.EscapeDataString(name + group), null, null, null, id, tvgName);

        // Group prefixes such as "DE |" and quality suffixes such as "HD" or "FHD" must not
        // prevent a match with the German station.
        Assert.Equal("ARD.de", index.Match(C("DE | Das Erste HD", "DE | Vollprogramm"))?.Id);
        Assert.Equal("ProSieben.de", index.Match(C("ProSieben FHD", "DE | Privat"))?.Id);
        // A German channel's tvg-id is trusted only when that station carries the same name.
        Assert.Equal("ARD.de", index.Match(C("Das Erste", "DE | Vollprogramm", "zdf.de"))?.Id);
        // Outside a German group, a tvg-id matches the station id without regard to case.
        Assert.Equal("zdf.de", index.Match(C("Sender X", "UK | Misc", "ZDF.DE"))?.Id);
        // The tvg-name is matched when the channel name itself is meaningless.
        Assert.Equal("bbc1.uk", index.Match(C("Misc", "UK | General", tvgName: "BBC One HD"))?.Id);
        // Regional splits never fall back to the general station, and shared names stay unmatched.
        Assert.Null(index.Match(C("WDR Köln", "DE | Regional")));
        // "News" belongs to two stations, so the match is ambiguous and yields null.
        Assert.Null(index.Match(C("News", "Misc")));
        // A German-group channel does not match the UK station of the same name.
        Assert.Null(index.Match(C("BBC One", "DE | Misc")));
        var mapped = C("Anything", "Misc");
        // A URL mapping overrides name matching completely.
        Assert.Equal("bbc1.uk", index.Match(mapped, new Dictionary<string, string> { [mapped.Url] = "bbc1.uk" })?.Id);
        // The mapping key equals `C("ZDF", "DE | x").Url`. Mapping it to an unknown id yields
        // null, not a fallback to the "ZDF" name match.
        Assert.Null(index.Match(C("ZDF", "DE | x"), new Dictionary<string, string> { ["http://127.0.0.1:9/ZDFDE%20%7C%20x"] = "gone" }));
    }

    [Fact]
    public void MergeFoldsGermanDuplicatesAndSharesArtwork()
    {
        var start = Now.AddMinutes(-30);
        // The first guide has a gap between 30 and 90 minutes after `start`.
        var first = new EpgIndex(new EpgData([new EpgStation("ZDF.de", ["ZDF"], null!)],
            [new EpgProgramme("ZDF.de", start, start.AddHours(1), "heute", null!), new EpgProgramme("ZDF.de", start.AddHours(2), start.AddHours(3), "Film", null!)], 2, start.AddHours(3)));
        // The second guide's station has a different id and a prefixed "HD" name but is treated as
        // the same German station. It fills that gap and repeats "Film" with different case and
        // spacing.
        var second = new EpgIndex(new EpgData([new EpgStation("zdf.hd.de", ["DE | ZDF HD"], "http://127.0.0.1:9/z.png")],
            [new EpgProgramme("zdf.hd.de", start.AddHours(1), start.AddHours(2), "Gap", null!),
             new EpgProgramme("zdf.hd.de", start.AddHours(2), start.AddHours(3), " FILM ", null!) { IconUrl = "http://127.0.0.1:9/f.png" },
             new EpgProgramme("zdf.hd.de", start.AddHours(2.5), start.AddHours(3.5), "Overlap", null!)], 3, start.AddHours(3.5)));

        var merged = EpgIndex.Merge([first, second]);

        // "Gap" fills the hole, the repeated "Film" is not duplicated, and "Overlap" collides with
        // the first guide's "Film" and is dropped.
        Assert.Equal(["heute", "Gap", "Film"], merged.Schedule("ZDF.de").Select(p => p.Title));
        // The first guide's "Film" had no icon and takes the one from the second guide's matching
        // " FILM ".
        Assert.Equal("http://127.0.0.1:9/f.png", merged.Schedule("ZDF.de")[2].IconUrl);
        Assert.Equal("ZDF.de", merged.Match(new Channel("ZDF HD", "DE | Vollprogramm", "http://127.0.0.1:9/z"))!.Id);
        Assert.Equal(start.AddHours(3.5), merged.Data.LatestStop);
        // After merging, `TotalProgrammes` is recounted to match the merged list rather than
        // summed from the inputs.
        Assert.Equal(merged.Data.Programmes.Length, merged.Data.TotalProgrammes);
    }

    [Fact]
    public void GermanSupplementKeepsOnlyListedStationsUnderTheirOwnIds()
    {
        var feed = new EpgIndex(new EpgData([new EpgStation("Servus TV.de", ["Servus"], "http://127.0.0.1:9/s.png"), new EpgStation("Other.de", ["Other"], null!)],
            [new EpgProgramme("Servus TV.de", Now, Now.AddHours(1), "Bergdoktor", null!), new EpgProgramme("Other.de", Now, Now.AddHours(1), "x", null!)], 2, null));

        // The supplement source keeps only the stations it lists, and renames "Servus TV.de" to
        // its own id "ServusTV.de".
        var selected = GermanEpgSupplement.Select(EpgSources.GermanServusSupplement, feed);

        Assert.True(GermanEpgSupplement.IsSelective(EpgSources.GermanServusSupplement));
        Assert.Equal("ServusTV.de", Assert.Single(selected.Data.Stations).Id);
        Assert.Equal("Bergdoktor", Assert.Single(selected.Schedule("ServusTV.de")).Title);
        Assert.Equal("ServusTV.de", selected.Match(new Channel("Servus TV Deutschland", "DE | Privat", "http://127.0.0.1:9/s"))?.Id);
        // Any other source URL passes through as the very same index instance.
        Assert.Same(feed, GermanEpgSupplement.Select("http://127.0.0.1:9/other.xml", feed));
        Assert.False(GermanEpgSupplement.IsSelective(EpgSources.GermanSupplement));
    }
}
