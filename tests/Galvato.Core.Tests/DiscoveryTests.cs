/*
 * Tests the discovery side of on-demand titles against stubbed HTTP: reading and caching catalogue
 * pages, matching ranked titles to the provider's own offers by IMDb id or by name and year,
 * filling gaps from a metadata lookup, and looking up, saving and reloading IMDb ratings. Each
 * reader gets an HttpClient over StubHandler, whose recorded Requests let the tests count network
 * calls to prove caching.
 */
using System.Net;

namespace Galvato.Core.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// Five entries: a title match, one matched only through a cast name, a series, an entry
    /// without a tt id and an unrelated film; the rating of 11 comes back as no rating.
    /// </summary>
    private const string Catalogue = """
        {"metas":[
          {"id":"tt0145487","type":"movie","name":"Spider-Man","releaseInfo":"2002","imdbRating":"7.4","genres":["Action","Abenteuer"],"poster":"https://127.0.0.1:9/p.jpg","released":"2002-05-03T00:00:00.000Z"},
          {"id":"tt0000001","type":"movie","name":"Homecoming Story","year":2017,"cast":["Tom Spiderman Holland"],"imdbRating":"11"},
          {"id":"tt0000002","type":"series","name":"Spider-Man Series"},
          {"id":"nope","type":"movie","name":"Spider-Man Fake"},
          {"id":"tt0000003","type":"movie","name":"Other Film","cast":["Someone"]}]}
        """;

    [Fact]
    public async Task CatalogueSearchPutsTitleMatchesFirstAndIsCached()
    {
        var handler = new StubHandler(_ => StubHandler.Json(Catalogue));
        var reader = new DiscoveryCatalogReader(new HttpClient(handler));

        // The query is trimmed before it goes into the path.
        var page = await reader.ReadAsync(OnDemandKind.Movie, query: " spiderman ");
        var again = await reader.ReadAsync(OnDemandKind.Movie, query: " spiderman ");

        // The second call is served from the cache: same object, one request.
        Assert.Same(page, again);
        Assert.Equal("/catalog/movie/top/search=spiderman.json", Assert.Single(handler.Requests).AbsolutePath);
        Assert.Equal(["Spider-Man"], page.Named.Select(t => t.Name));
        Assert.Equal(["Homecoming Story"], page.Credited.Select(t => t.Name));
        var spider = page.Titles[0];
        // Year from releaseInfo, rating parsed from text, genres joined with ", ".
        Assert.Equal(("tt0145487", "2002", 7.4, true, "Action, Abenteuer"), (spider.ImdbId, spider.Year, spider.Rating, spider.IsImdbRating, spider.Genre));
        // A numeric year field gives the year as well.
        Assert.Equal(("2017", null), (page.Titles[1].Year, page.Titles[1].Rating));
        Assert.Equal((false, 5), (page.HasMore, page.NextOffset));

        // Clear empties the cache so the next read goes out; recent series read the current year's
        // catalogue from offset 50.
        reader.Clear();
        await reader.ReadAsync(OnDemandKind.Series, recent: true, skip: 50);
        Assert.Equal($"/catalog/series/year/genre={DateTime.UtcNow.Year}&skip=50.json", Uri.UnescapeDataString(handler.Requests.Last().AbsolutePath));
    }

    [Fact]
    public async Task CatalogueErrorsAreReported()
    {
        var empty = new DiscoveryCatalogReader(new HttpClient(new StubHandler(_ => StubHandler.Json("{}"))));
        var failing = new DiscoveryCatalogReader(new HttpClient(new StubHandler(_ => StubHandler.Json("{}", HttpStatusCode.BadGateway))));

        // A body without entries is invalid data; an error status surfaces as
        // HttpRequestException.
        await Assert.ThrowsAsync<InvalidDataException>(() => empty.ReadAsync(OnDemandKind.Movie));
        await Assert.ThrowsAsync<HttpRequestException>(() => failing.ReadAsync(OnDemandKind.Movie));
    }

    private static OnDemandTitle Offer(string id, string name, string? imdb = null, string? year = null, OnDemandKind kind = OnDemandKind.Movie)
        => new(id, kind, name, "Filme", Year: year, ImdbId: imdb);

    [Fact]
    public void RankedTitlesMatchOffersByImdbIdOrByNameAndYear()
    {
        // Offers 1 and 2 are one film in two languages under one IMDb id; 3 and 4 are both Heat
        // 1995, only 4 with an id, and it differs from the ranked one.
        var offers = new[]
        {
            Offer("1", "DE | Spider-Man", "tt0145487"), Offer("2", "EN | Spider Man", "tt0145487"), Offer("3", "Heat", null, "1995"),
            Offer("4", "Heat", "tt9999999", "1995"), Offer("5", "Alien", null, "1979"), Offer("6", "Dune", null, "1984"),
        };
        var index = new DiscoveryMatchIndex(offers);
        var ranked = new[]
        {
            new OnDemandTitle("tt0145487", OnDemandKind.Movie, "Spider-Man", "", Rating: 7.4, IsImdbRating: true, ImdbId: "tt0145487", Year: "2002"),
            new OnDemandTitle("tt0113277", OnDemandKind.Movie, "Heat", "", ImdbId: "tt0113277", Year: "1995"),
            new OnDemandTitle("tt0087182", OnDemandKind.Movie, "Dune", "", ImdbId: "tt0087182", Year: "2021"),
            new OnDemandTitle("tt0145487", OnDemandKind.Series, "Spider-Man", "", ImdbId: "tt0145487"),
        };

        var matched = index.Match(ranked);

        // Spider-Man hits offer 1 by id; Heat falls back to name and year and gets offer 3, not 4
        // with its other id; Dune's year differs, and the Spider-Man series adds no match.
        Assert.Equal(["1", "3"], matched.Select(t => t.Id));
        // The match takes the ranked title's rating and year, and for Heat its IMDb id.
        Assert.Equal((7.4, true, "2002"), (matched[0].Rating, matched[0].IsImdbRating, matched[0].Year));
        Assert.Equal("tt0113277", matched[1].ImdbId);
        // With GB the English offer is chosen instead.
        Assert.Equal(["2"], index.Match(ranked, "GB").Select(t => t.Id));
        // Every title matched by name and year stays, though none of them has an IMDb id.
        Assert.Equal(["5", "6"], index.Match([new OnDemandTitle("a", OnDemandKind.Movie, "Alien", "", Year: "1979"), new OnDemandTitle("d", OnDemandKind.Movie, "Dune", "", Year: "1984")]).Select(t => t.Id));
        // Versions groups offers of one film by name and year, with or without an id.
        Assert.Equal(["3", "4"], index.Versions(offers[2]).Select(t => t.Id).Order());
        Assert.Equal("HEAT", DiscoveryMatchIndex.Name("Heat"));
    }

    private const string HeatMeta = """
        {"meta":{"id":"tt0113277","type":"movie","name":"Heat","releaseInfo":"1995","imdbRating":"8.3","runtime":"170 min",
                 "cast":["Al Pacino","Robert De Niro"],"director":["Michael Mann"],"genres":["Crime"],"description":"A group of thieves and a detective who hunts them.",
                 "logo":"https://127.0.0.1:9/logo.png","background":"ftp://127.0.0.1/b.jpg"}}
        """;

    [Fact]
    public async Task MetadataEnrichmentFillsGapsAndCachesTheLookup()
    {
        // Only Heat's meta path answers; every other request gets 404.
        var handler = new StubHandler(request => request.RequestUri!.AbsolutePath.EndsWith("/meta/movie/tt0113277.json")
            ? StubHandler.Json(HeatMeta) : StubHandler.Json("{}", HttpStatusCode.NotFound));
        var reader = new TitleMetadataReader(new HttpClient(handler));
        // ImdbId is an IMDb URL, and Genre and Plot are already set.
        var heat = new OnDemandTitle("3", OnDemandKind.Movie, "Heat", "Krimi", Year: "1995", ImdbId: "https://www.imdb.com/title/tt0113277/", Genre: "Krimi", Plot: "Ein Detektiv jagt eine Bande, die sich nicht fassen lässt und wieder zuschlägt.");

        var enriched = await reader.EnrichAsync(heat, CancellationToken.None);
        var again = await reader.EnrichAsync(heat, CancellationToken.None);

        Assert.Equal(enriched, again);
        Assert.Single(handler.Requests);
        // The tt id is taken from the URL, and 170 min becomes 10200 seconds (170 × 60).
        Assert.Equal(("tt0113277", 8.3, true, 10200), (enriched.ImdbId, enriched.Rating, enriched.IsImdbRating, enriched.DurationSeconds));
        // Cast names are joined, and the given Genre stays over the meta's Crime.
        Assert.Equal(("Al Pacino, Robert De Niro", "Michael Mann", "Krimi"), (enriched.Cast, enriched.Director, enriched.Genre));
        // The given Plot stays, and the ftp background is dropped, so Backdrop is null.
        Assert.Equal((heat.Plot, "https://127.0.0.1:9/logo.png", null), (enriched.Plot, enriched.Logo, enriched.Backdrop));
        var nameless = heat with { ImdbId = null, Year = null };
        // With neither id nor year the very same instance comes back.
        Assert.Same(nameless, await reader.EnrichAsync(nameless, CancellationToken.None));
        // Bare digits get the tt prefix after trimming; a URL on another host yields null.
        Assert.Equal(("tt0113277", null), (TitleMetadataReader.ImdbId(" 0113277 "), TitleMetadataReader.ImdbId("https://imdb.example.invalid.org/title/tt0113277/")));
    }

    [Fact]
    public async Task RatingsAreLookedUpOnceSavedAndAppliedLater()
    {
        using var dir = new TempDir();
        var path = dir.File("ratings.dat");
        // The Heat search returns two films; only the 1995 one carries imdb_id, rating and poster,
        // and the title's "(1995)" picks it.
        var handler = new StubHandler(request => request.RequestUri!.AbsoluteUri.Contains("search=Heat")
            ? StubHandler.Json("""{"metas":[{"type":"movie","name":"Heat","year":"1995","imdb_id":"tt0113277","imdbRating":"8.3","poster":"https://127.0.0.1:9/h.jpg"},{"type":"movie","name":"Heat","year":"1986","id":"tt0091183"}]}""")
            : StubHandler.Json("{}", HttpStatusCode.NotFound));
        var heat = new OnDemandTitle("3", OnDemandKind.Movie, "Heat (1995)", "Krimi");
        var unknown = new OnDemandTitle("4", OnDemandKind.Movie, "Nowhere Film", "Krimi", Year: "2001");
        var ratings = new ImdbRatings(path, new HttpClient(handler));

        await ratings.FillAsync([heat, unknown, heat with { Id = "5" }], null, CancellationToken.None);

        // One request per distinct name; the copy with Id 5 reuses Heat's result.
        Assert.Equal(2, handler.Requests.Count);
        var rated = ratings.Apply(heat);
        Assert.Equal((8.3, true, "tt0113277", "https://127.0.0.1:9/h.jpg"), (rated.Rating, rated.IsImdbRating, rated.ImdbId, rated.FallbackCover));
        // A miss leaves the title untouched but is remembered, so NeedsLookup is false for it too.
        Assert.Same(unknown, ratings.Apply(unknown));
        Assert.False(ratings.NeedsLookup(heat));
        Assert.False(ratings.NeedsLookup(unknown));
        Assert.False(ratings.NeedsLookup(rated));

        // Any request here would throw, so LoadAsync must serve everything from the file, misses
        // included.
        var reopened = new ImdbRatings(path, new HttpClient(new StubHandler(_ => throw new InvalidOperationException("no request expected"))));
        await reopened.LoadAsync();
        Assert.Equal(8.3, reopened.Apply(heat).Rating);
        Assert.False(reopened.NeedsLookup(unknown));

        await File.WriteAllBytesAsync(path, [1, 2, 3]);
        var broken = new ImdbRatings(path, new HttpClient(handler));
        await broken.LoadAsync();
        // The corrupt file loads as empty, so Heat needs a lookup again.
        Assert.True(broken.NeedsLookup(heat));
    }
}
