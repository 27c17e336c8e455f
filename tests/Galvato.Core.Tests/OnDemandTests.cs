/*
 * Tests the on-demand layer against a local server that fakes a provider for sources of type
 * "xtream". It picks categories, movie list or series info by a substring of the request target.
 * It covers catalogue parsing, playable URLs, caching of series details, provider errors, and the
 * disk-backed catalogue cache. It also covers the filter index, discovery shelves, watch-progress
 * logic of MediaLibrary, and MediaHomeCache limits.
 */
using System.Text;

namespace Galvato.Core.Tests;

public class OnDemandTests
{
    /// <summary>
    /// The second entry repeats id 1 as a string and is dropped, and the non-numeric id "x" is
    /// dropped as well. A 5-based rating of 4.2 becomes 8.4, imdb_rating 7.5 wins over "rating",
    /// and "02:50:00" gives 10200 seconds.
    /// </summary>
    private const string Movies = """
        [{"stream_id":1,"name":"Dune (2021)","category_id":"5","rating_5based":"4.2","added":"1700000000","container_extension":"mkv","stream_icon":"http://127.0.0.1:9/d.jpg"},
         {"stream_id":"1","name":"Duplicate"},
         {"stream_id":"x","name":"Bad id"},
         {"stream_id":2,"name":"Heat","category_id":"6","imdb_rating":7.5,"rating":"9","releasedate":"1995-12-15","duration":"02:50:00","genre":"Krimi, Drama"}]
        """;
    /// <summary>
    /// Season "0" becomes "Extras" and is listed first. The "Dark - S01E02 - " prefix is cut from
    /// the title, both duration forms give 3000 s, and the repeated id 11 is dropped.
    /// </summary>
    private const string Series = """
        {"info":{"name":"Dark","plot":"Zeitreisen","cover":"http://127.0.0.1:9/dark.jpg"},
         "seasons":[{"season_number":1,"cover_big":"http://127.0.0.1:9/s1.jpg"}],
         "episodes":{"1":[{"id":"12","episode_num":2,"title":"Dark - S01E02 - Lügen","container_extension":"mp4","info":{"duration_secs":3000}},
                          {"id":"11","episode_num":1,"title":"Geheimnisse","info":{"duration":"00:50:00"}},
                          {"id":"11","episode_num":1,"title":"Duplicate"}],
                     "0":[{"id":"20","title":"Making of"}]}}
        """;

    /// <summary>
    /// Every answer uses the same status. Unknown actions get an empty JSON array.
    /// </summary>
    private static LocalServer Provider(int status = 200) => LocalServer.Replying(request => (status, Encoding.UTF8.GetBytes(
        request.Target.Contains("get_vod_categories") ? """[{"category_id":"5","category_name":"Sci-Fi"},{"category_id":6,"category_name":"Action"}]""" :
        request.Target.Contains("get_vod_streams") ? Movies :
        request.Target.Contains("get_series_info") ? Series : "[]"), "application/json"));

    /// <summary>
    /// The password holds a space to show it is percent-encoded as p%20w in the URLs.
    /// </summary>
    private static PlaylistSource Source(LocalServer server) => new("xtream", server.Url, "user", "p w");

    [Fact]
    public async Task CatalogueReadsTitlesWithRatingsAndBuildsPlayableAddresses()
    {
        using var server = Provider();
        var source = Source(server);

        var catalog = await new OnDemandReader().CatalogAsync(source, OnDemandKind.Movie, CancellationToken.None);

        Assert.Equal(["Dune (2021)", "Heat"], catalog.Titles.Select(title => title.Name));
        var (dune, heat) = (catalog.Titles[0], catalog.Titles[1]);
        Assert.Equal(("Sci-Fi", 8.4, false, "mkv", DateTimeOffset.FromUnixTimeSeconds(1700000000)), (dune.Category, dune.Rating, dune.IsImdbRating, dune.Extension, dune.AddedAtUtc));
        Assert.Equal(("Action", 7.5, true, "1995", 10200, "Krimi, Drama"), (heat.Category, heat.Rating, heat.IsImdbRating, heat.Year, heat.DurationSeconds, heat.Genre));
        // Movie URLs have the form movie/user/password/id.extension.
        Assert.Equal(server.Url + "movie/user/p%20w/1.mkv", OnDemandReader.Playable(source, dune).Url);
        // An extension like "../x" falls back to mp4.
        Assert.Equal("mp4", OnDemandReader.Extension("../x"));
        // A source that is not xtream cannot build the URL, and neither can an id containing path
        // parts.
        Assert.Throws<InvalidDataException>(() => OnDemandReader.Playable(new PlaylistSource("url", server.Url), dune));
        Assert.Throws<InvalidDataException>(() => OnDemandReader.Playable(source, dune with { Id = "1/../2" }));
    }

    [Fact]
    public async Task SeriesDetailsGroupEpisodesBySeasonAndAreFetchedOnce()
    {
        using var server = Provider();
        var source = Source(server);
        var reader = new OnDemandReader();
        var dark = new OnDemandTitle("7", OnDemandKind.Series, "Dark", "Serien");

        var details = await reader.DetailsAsync(source, dark, CancellationToken.None);
        var again = await reader.DetailsAsync(source, dark, CancellationToken.None);

        // The second call returns the same object, and the server saw one request.
        Assert.Same(details, again);
        Assert.Single(server.Requests);
        Assert.Equal(("Zeitreisen", "http://127.0.0.1:9/dark.jpg"), (details.Title.Plot, details.Title.Cover));
        Assert.Equal(["Extras", "Staffel 1"], details.Seasons.Select(season => season.Name));
        var first = details.Seasons[1];
        Assert.Equal("http://127.0.0.1:9/s1.jpg", first.Cover);
        // Episodes are ordered by episode number, not by their order in the JSON.
        Assert.Equal(["11:Geheimnisse:3000", "12:Lügen:3000"], first.Episodes.Select(e => $"{e.Id}:{e.Name}:{e.DurationSeconds}"));
        var play = OnDemandReader.Playable(source, dark, first.Episodes[1]);
        // Series URLs use series/user/password/episodeId.extension. The name joins show, SxxEyy
        // and episode title.
        Assert.Equal((server.Url + "series/user/p%20w/12.mp4", "Dark · S01E02 · Lügen"), (play.Url, play.Name));
        Assert.Throws<InvalidDataException>(() => OnDemandReader.Playable(source, dark));
        Assert.True(reader.TryGetDetails(source, dark, out _));
        // The cached details are not found for the same id under another name.
        Assert.False(reader.TryGetDetails(source, dark with { Name = "Dark (2017)" }, out _));
        reader.ClearDetails();
        Assert.False(reader.TryGetDetails(source, dark, out _));
    }

    [Theory]
    [InlineData(401, "abgelehnt")]
    [InlineData(404, "HTTP 404")]
    public async Task CatalogueErrorsReachTheUser(int status, string message)
    {
        using var server = Provider(status);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new OnDemandReader().CatalogAsync(Source(server), OnDemandKind.Movie, CancellationToken.None));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task CachedCatalogueLoadsFromDiskUntilForcedOrBroken()
    {
        using var dir = new TempDir();
        using var server = Provider();
        var source = Source(server);
        var reader = new OnDemandReader();

        // The first cache fetches from the provider and writes a .dat file under Key(source,
        // kind). Get returns the same load while one exists.
        await using (var cache = new OnDemandCatalogCache(dir.Path))
        {
            var load = cache.Get(source, OnDemandKind.Movie, reader);
            await load.Ready;
            Assert.Equal((false, null, 2), (load.State.Loading, load.State.Error, load.State.Catalog?.Titles.Length));
            Assert.Same(load, cache.Get(source, OnDemandKind.Movie, reader));
        }
        // The number of requests one full catalogue load takes, used as the unit below.
        var requests = server.Requests.Count;
        var path = Path.Combine(dir.Path, OnDemandCatalogCache.Key(source, OnDemandKind.Movie) + ".dat");
        Assert.True(File.Exists(path));

        await using (var cache = new OnDemandCatalogCache(dir.Path))
        {
            var load = cache.Get(source, OnDemandKind.Movie, reader);
            // Reopened, the catalogue comes from disk without new requests, until force creates a
            // new load that fetches again.
            await load.Available;
            await load.Ready;
            Assert.Equal(2, load.State.Catalog!.Titles.Length);
            Assert.Equal(requests, server.Requests.Count);

            var forced = cache.Get(source, OnDemandKind.Movie, reader, force: true);
            Assert.NotSame(load, forced);
            await forced.Ready;
            Assert.Equal(requests * 2, server.Requests.Count);
        }

        // A corrupt cache file is not used, so this load fetches a third time.
        await File.WriteAllBytesAsync(path, [1, 2, 3]);
        await using (var cache = new OnDemandCatalogCache(dir.Path))
        {
            var load = cache.Get(source, OnDemandKind.Movie, reader);
            await load.Ready;
            Assert.Equal(2, load.State.Catalog!.Titles.Length);
        }
        Assert.Equal(requests * 3, server.Requests.Count);
    }

    [Fact]
    public async Task AFailedCatalogueLoadReportsTheProviderError()
    {
        using var dir = new TempDir();
        using var server = Provider(403);
        await using var cache = new OnDemandCatalogCache(dir.Path);

        var load = cache.Get(Source(server), OnDemandKind.Movie, new OnDemandReader());
        await load.Ready;

        Assert.Equal((false, null), (load.State.Loading, load.State.Catalog));
        Assert.Contains("abgelehnt", load.State.Error);
        // A provider refusal shows up in State.Error, and Available completes without faulting.
        Assert.False(load.Available.IsFaulted);
    }

    /// <summary>
    /// addedDaysAgo is measured from the current time, so "new" order depends only on these
    /// offsets.
    /// </summary>
    private static OnDemandTitle T(string id, string name, string category, double? rating = null, int? addedDaysAgo = null, string? genre = null, OnDemandKind kind = OnDemandKind.Movie)
        => new(id, kind, name, category, Rating: rating, AddedAtUtc: addedDaysAgo is { } days ? DateTimeOffset.UtcNow.AddDays(-days) : null, Genre: genre);

    /// <summary>
    /// Names carry country prefixes; "Ohne Land" has none. Three titles are in Krimi, and Dark and
    /// Amélie are the only ones in their categories.
    /// </summary>
    private static readonly OnDemandTitle[] Titles =
    [
        T("1", "DE | Tatort", "Krimi", 6.5, 3, "Krimi"), T("2", "DE | Dark", "Serien", 8.8, 1), T("3", "EN | Heat", "Krimi", 8.3, null, "Crime"),
        T("4", "FR | Amélie", "Komödie"), T("5", "Ohne Land", "Krimi", null, 10),
    ];

    [Fact]
    public void IndexFiltersByCountryCategoryAndWords()
    {
        var index = OnDemandIndex.Build(Titles, CancellationToken.None);

        // The first entry, with a null name, counts all 5 titles; the categories follow by name.
        Assert.Equal([null, "Komödie", "Krimi", "Serien"], index.Categories(null).Select(c => c.Name));
        Assert.Equal([5, 1, 3, 1], index.Categories(null).Select(c => c.Count));
        // With "DE,GB" the DE and EN titles match (1, 2 and 3): total 3, Krimi 2 (1 and 3), Serien
        // 1. An unknown country leaves only the empty total.
        Assert.Equal(["/3", "Krimi/2", "Serien/1"], index.Categories("DE,GB").Select(c => c.Name + "/" + c.Count));
        Assert.Equal(["/0"], index.Categories("XX").Select(c => c.Name + "/" + c.Count));
        Assert.Equal(["1", "3", "5"], index.Filter("", null, "Krimi", CancellationToken.None).Select(t => t.Id));
        // Words also match the category, and every word must match, as "heat crime" finds only
        // title 3 through name and genre.
        Assert.Equal(["1"], index.Filter("krimi", "DE", null, CancellationToken.None).Select(t => t.Id));
        Assert.Equal(["1", "3"], index.Filter("", "DE,GB", "Krimi", CancellationToken.None).Select(t => t.Id));
        Assert.Equal(["3"], index.Filter("heat crime", null, null, CancellationToken.None).Select(t => t.Id));
        Assert.Empty(index.Filter("", "XX", null, CancellationToken.None));
    }

    [Fact]
    public void DiscoveryShelvesRankRatedNewAndLargestCategories()
    {
        var shelves = OnDemandDiscovery.Build(Titles, null!);

        // After top-rated and new, categories follow by size: Krimi (3) before the one-title
        // Komödie and Serien.
        Assert.Equal(["Top bewertet", "Neu hinzugefügt", "Krimi", "Komödie", "Serien"], shelves.Select(shelf => shelf.Name));
        // Rated titles come by rating (8.8, 8.3, 6.5), then the unrated ones in input order.
        Assert.Equal(["2", "3", "1", "4", "5"], shelves[0].Titles.Select(t => t.Id));
        // Newest added first: 1, 3 and 10 days ago.
        Assert.Equal(["2", "1", "5"], shelves[1].Titles.Take(3).Select(t => t.Id));
        Assert.Equal("Krimi", shelves[2].Category);
        // A single title with an empty category gives only the all-titles shelf, and no titles
        // give no shelves.
        Assert.Equal(["Alle Titel"], OnDemandDiscovery.Build([T("9", "X", "")], null!).Select(shelf => shelf.Name));
        Assert.Empty(OnDemandDiscovery.Build([], null!));

        var library = new MediaLibrary("p", [new MediaBookmark("p", Titles[3], Watchlisted: true)], []);
        var withLibrary = OnDemandDiscovery.Build(Titles, library);
        // A library with a watchlisted title adds that shelf before the others.
        Assert.Equal(["Merkliste", "Top bewertet"], withLibrary.Take(2).Select(shelf => shelf.Name));
    }

    private static readonly OnDemandTitle Show = T("50", "Dark", "Serien", kind: OnDemandKind.Series);
    /// <summary>
    /// Given out of season/episode order, so the next/following results below show that order is
    /// applied.
    /// </summary>
    private static readonly OnDemandEpisode[] Episodes =
        [new("e3", 2, 1, "S2E1", "mp4"), new("e1", 1, 1, "S1E1", "mp4"), new("e2", 1, 2, "S1E2", "mp4")];

    /// <summary>
    /// Duration is 60,000 and positions use the same unit; 10,000 shows as 00:00:10 below. Media
    /// keys take the form Kind/id.
    /// </summary>
    private static OnDemandProgress Progress(string media, long position, int minutesAgo, bool completed = false, string playlist = "p", string? titleId = "50", OnDemandKind kind = OnDemandKind.Series)
        => new(playlist, media, kind, "x", position, 60_000, DateTimeOffset.UtcNow.AddMinutes(-minutesAgo), titleId, completed);

    [Fact]
    public void LibraryFindsTheNextEpisodeAndWhatCanContinue()
    {
        var bookmark = new MediaBookmark("p", Show, Episodes: Episodes);
        var fresh = new MediaLibrary("p", [bookmark], []);
        // e1 is finished and e2 stands at 20,000 of 60,000. The e3 progress belongs to playlist
        // "other" and is ignored for "p".
        var partway = new MediaLibrary("p", [bookmark], [Progress("Series/e1", 0, 30, completed: true), Progress("Series/e2", 20_000, 10), Progress("Series/e3", 5_000, 5, playlist: "other")]);
        var finished = new MediaLibrary("p", [bookmark], [Progress("Series/e1", 0, 30, true), Progress("Series/e2", 0, 20, true), Progress("Series/e3", 0, 10, true)]);

        Assert.Equal("e1", fresh.Next(Show)!.Id);
        Assert.False(fresh.CanContinue(Show));
        Assert.Equal("e2", partway.Next(Show)!.Id);
        Assert.True(partway.CanContinue(Show));
        // The latest progress is e2: 20,000 / 60,000 = 33.33 %.
        Assert.Equal(33.33, Math.Round(MediaLibrary.Percent(partway.Latest(Show)), 2));
        Assert.True(partway.EpisodeWatched(Show, "e1"));
        Assert.False(partway.Watched(Show));
        Assert.True(finished.Watched(Show));
        Assert.Null(finished.Next(Show));
        Assert.False(finished.CanContinue(Show));
        // Following and Preceding step through season/episode order and give null past either end
        // or for an unknown id.
        Assert.Equal(("e2", "e3", null), (fresh.Following(Show, "e1")?.Id, fresh.Following(Show, "e2")?.Id, fresh.Following(Show, "e3")?.Id));
        Assert.Equal(("e1", null, null), (fresh.Preceding(Show, "e2")?.Id, fresh.Preceding(Show, "e1")?.Id, fresh.Preceding(Show, "zz")?.Id));
        // ContinueHidden suppresses continuing, and Watched = false overrides all episodes being
        // completed.
        var hidden = new MediaLibrary("p", [bookmark with { ContinueHidden = true }], [Progress("Series/e2", 20_000, 10)]);
        Assert.False(hidden.CanContinue(Show));
        var unwatched = new MediaLibrary("p", [bookmark with { Watched = false }], [Progress("Series/e1", 0, 30, true), Progress("Series/e2", 0, 20, true), Progress("Series/e3", 0, 10, true)]);
        Assert.False(unwatched.Watched(Show));
    }

    [Fact]
    public void LibraryShelvesMarkProgressWatchedAndWatchlist()
    {
        var movie = T("60", "Heat", "Krimi");
        var other = T("61", "Alien", "Sci-Fi");
        var library = new MediaLibrary("p",
            [new MediaBookmark("p", other, Watchlisted: true), new MediaBookmark("p", Show, Episodes: Episodes)],
            [Progress("Movie/60", 30_000, 5, titleId: null, kind: OnDemandKind.Movie), Progress("Series/e2", 10_000, 1)]);
        OnDemandTitle[] titles = [movie, other, Show];

        var cont = library.Select(titles, MediaShelf.Continue, MediaSort.Name);
        var listed = library.Select(titles, MediaShelf.Watchlist, MediaSort.Provider);
        var byName = library.Select(titles, MediaShelf.All, MediaSort.Name);

        Assert.Equal(["Dark", "Heat"], cont.Select(t => t.Name));
        Assert.Equal(("Fortsetzen · 00:00:10", "e2", true), (cont[0].WatchLabel, cont[0].ResumeEpisode?.Id, cont[0].HasPlaybackProgress));
        // The movie stands at 30,000 of 60,000, hence 50 %.
        Assert.Equal((50d, "Fortsetzen · 00:00:30"), (cont[1].ProgressPercent, cont[1].WatchLabel));
        Assert.Equal(["Alien"], listed.Select(t => t.Name));
        Assert.Equal(("Merkliste", true), (listed[0].WatchLabel, listed[0].IsWatchlisted));
        Assert.Equal(["Alien", "Dark", "Heat"], byName.Select(t => t.Name));
        // The watched and unwatched shelves together hold three titles.
        Assert.Equal(1, library.Select(titles, MediaShelf.Watched, MediaSort.Provider).Length + library.Select(titles, MediaShelf.Unwatched, MediaSort.Provider).Length - 2);
        var empty = new MediaLibrary("p", [], []);
        // An empty library with provider order returns the very same array.
        Assert.Same(titles, empty.Select(titles, MediaShelf.All, MediaSort.Provider));
    }

    [Fact]
    public async Task HomeCacheServesOnlyRecentSnapshotsOfTheSameView()
    {
        using var dir = new TempDir();
        var path = dir.File("home.dat");
        var now = DateTimeOffset.UtcNow;
        MediaHomeSnapshot Snapshot(string playlist, DateTimeOffset saved, params OnDemandTitle[] titles)
            => new(playlist, "src", "DE", "de", saved, [new MediaHomeRow("Neu", OnDemandKind.Movie, true, false, titles)]);
        var cache = new MediaHomeCache(path);
        // Saves a home one hour old, one 25 h old, one with no titles, then six newer ones n0 to
        // n5.
        await cache.SaveAsync(Snapshot("p", now.AddHours(-1), T("1", "A", "x") with { Plot = "long", Cast = "c" }));
        await cache.SaveAsync(Snapshot("old", now.AddHours(-25), T("2", "B", "x")));
        await cache.SaveAsync(Snapshot("empty", now));
        for (var i = 0; i < 6; i++) await cache.SaveAsync(Snapshot("n" + i, now.AddMinutes(-i), T("3", "C", "x")));

        var reopened = new MediaHomeCache(path);
        // The six newer saves pushed p out.
        Assert.Null(await reopened.ReadAsync("p", "src", "DE", "de", now));
        // Only the newest six homes are kept, so an older save is dropped at once.
        await reopened.SaveAsync(Snapshot("p", now.AddHours(-1), T("1", "A", "x")));
        Assert.Null(await reopened.ReadAsync("p", "src", "DE", "de", now));
        // Thirty titles with plots, to show how much of a row is stored.
        await reopened.SaveAsync(Snapshot("p", now, [.. Enumerable.Range(0, 30).Select(i => T(i.ToString(), "A", "x") with { Plot = "long" })]));
        var read = await new MediaHomeCache(path).ReadAsync("p", "src", "DE", "de", now);

        // A stored row keeps 25 titles and drops their Plot.
        Assert.Equal(25, read!.Rows[0].Titles.Length);
        Assert.All(read.Rows[0].Titles, title => Assert.Null(title.Plot));
        // A different language, an age above 24 h, or a snapshot saved after the given time each
        // yield null.
        Assert.Null(await new MediaHomeCache(path).ReadAsync("p", "src", "DE", "en", now));
        Assert.Null(await new MediaHomeCache(path).ReadAsync("p", "src", "DE", "de", now.AddHours(24).AddSeconds(1)));
        Assert.Null(await new MediaHomeCache(path).ReadAsync("n0", "src", "DE", "de", now.AddMinutes(-6)));

        // Garbage in the file reads as no snapshot. The next save writes a fresh file and leaves
        // exactly one home.dat.corrupt-* copy.
        await File.WriteAllBytesAsync(path, [9, 9, 9]);
        var broken = new MediaHomeCache(path);
        Assert.Null(await broken.ReadAsync("p", "src", "DE", "de", now));
        await broken.SaveAsync(Snapshot("p", now, T("1", "A", "x")));
        Assert.NotNull(await new MediaHomeCache(path).ReadAsync("p", "src", "DE", "de", now));
        Assert.Single(Directory.GetFiles(dir.Path, "home.dat.corrupt-*"));
    }
}
