/*
 * Fetches movie or series lists from the Cinemeta catalog, optionally narrowed by a search query,
 * a current-year genre and a skip offset, and maps each JSON entry to an OnDemandTitle. ReadAsync
 * builds a relative catalog path that doubles as the key of a small in-memory cache whose pages
 * expire after thirty minutes. Cache misses pass a semaphore that limits concurrent requests.
 * Titles whose name matches every query word come first, followed by titles matched only through
 * cast, director or writer credits, and the page records how many lead. Clear empties the cache.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace Galvato.Core;

/// <summary>
/// Retrieves discovery lists from the public Cinemeta Catalog.
/// </summary>
public sealed class DiscoveryCatalogReader
{
    /// <summary>
    /// Used by every reader constructed without a client, so all of them share one connection pool.
    /// </summary>
    private static readonly HttpClient Shared = new(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private readonly HttpClient http;
    /// <summary>
    /// Keyed by the relative catalog path, with each page stored beside its expiry time; every
    /// access locks the dictionary itself.
    /// </summary>
    private readonly Dictionary<string, (DiscoveryPage Page, DateTimeOffset Until)> cache = [];
    /// <summary>
    /// Lets at most four requests per reader run at once; the cache check happens before waiting
    /// here.
    /// </summary>
    private readonly SemaphoreSlim gate = new(4);

    /// <summary>Initializes the reader.</summary>
    /// <param name="client">Optional client used by tests.</param>
    public DiscoveryCatalogReader(HttpClient? client = null) => http = client ?? Shared;
    /// <summary>Gets the shared client for logos.</summary>
    public HttpClient Http => http;

    /// <summary>Searches titles in a discovery catalog.</summary>
    /// <param name="kind">Movies or series.</param>
    /// <param name="recent">Prefers titles released in the current year.</param>
    /// <param name="query">Title and optional person search.</param>
    /// <param name="skip">Number of lower-ranked entries to skip.</param>
    /// <param name="token">Token for request cancellation.</param>
    /// <returns>A cacheable catalog page.</returns>
    public async Task<DiscoveryPage> ReadAsync(OnDemandKind kind, bool recent = false, string? query = null, int skip = 0, CancellationToken token = default)
    {
        var type = kind == OnDemandKind.Movie ? "movie" : "series";
        var extras = new List<string>();
        if (!string.IsNullOrWhiteSpace(query))
            extras.Add("search=" + Uri.EscapeDataString(query.Trim()));
        else if (recent)
            extras.Add("genre=" + DateTime.UtcNow.Year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (skip > 0)
            extras.Add("skip=" + skip.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Example: series, query "alien", skip 100 gives
        // "catalog/series/top/search=alien&skip=100.json"; recent without a query uses "year"
        // instead of "top".
        var path = "catalog/" + type + "/" + (recent && string.IsNullOrWhiteSpace(query) ? "year" : "top") + (extras.Count > 0 ? "/" + string.Join("&", extras) : "") + ".json";
        // Expired entries stay in place until a later successful read of the same path overwrites
        // them.
        lock (cache)
            if (cache.TryGetValue(path, out var cached) && cached.Until > DateTimeOffset.UtcNow)
                return cached.Page;
        // Concurrent misses on one path can each fetch, and the last to finish wins the cache
        // slot.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Caps this request at twelve seconds while still honouring the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            using var response = await http.GetAsync("https://v3-cinemeta.strem.io/" + path, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var content = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
            await using var input = new LimitedReadStream(content, 8 * 1024 * 1024);
            using var document = await JsonDocument.ParseAsync(input, cancellationToken: timeout.Token).ConfigureAwait(false);
            // A body without a "metas" array throws with a German user-facing message, and nothing
            // is cached.
            if (!document.RootElement.TryGetProperty("metas", out var metas) || metas.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Die Empfehlungen sind derzeit nicht verfügbar.");
            var named = new List<OnDemandTitle>();
            var credited = new List<OnDemandTitle>();
            // Every one of these words must be found for a match, because Mentions uses All.
            var words = string.IsNullOrWhiteSpace(query) ? [] : query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var meta in metas.EnumerateArray().Take(100))
            {
                var imdb = TitleMetadataReader.ImdbId(Text(meta, "id"));
                var name = Text(meta, "name");
                if (imdb is null || name.Length == 0 || Text(meta, "type") != type)
                    continue;
                // With a query, an entry survives only when its name, or at least one credited
                // person, mentions every word.
                if (words.Length > 0 && !Mentions(name, words) && !new[] { "cast", "director", "writer" }.SelectMany(field => People(meta, field)).Any(person => Mentions(person, words)))
                    continue;
                var year = Text(meta, "releaseInfo");
                if (year.Length == 0)
                    year = Text(meta, "year");
                // Example: "2019–2021" becomes "2019", while "TBA" becomes empty.
                year = year.Length >= 4 && year[..4].All(char.IsAsciiDigit) ? year[..4] : "";
                double parsedRating;
                // Unparsable ratings and ratings outside (0, 10] become null, which also clears
                // the rated flag passed below.
                double? rating = double.TryParse(Text(meta, "imdbRating"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsedRating) && parsedRating is > 0 and <= 10 ? parsedRating : null;
                (words.Length > 0 && !Mentions(name, words) ? credited : named).Add(new OnDemandTitle(imdb, kind, name, "", Image(meta, "poster"), year, Names(meta, "genres"), rating, Text(meta, "description"), null, imdb, rating is not null, null, Image(meta, "background"), Names(meta, "cast"), Names(meta, "director"), 0, Image(meta, "logo")) { ReleasedAtUtc = ReleaseDates.Parse(Text(meta, "released")) });
            }
            // Cinemeta's broad person/title search is useful but noisy: without a
            // title match, keep only catalogue entries credited to the requested person.
            var namedResults = named.DistinctBy(t => t.Id).ToArray();
            // Credited titles already among the name matches are dropped, so TitleMatches counts
            // exactly the leading entries. Example: skip 0 and 120 metas give HasMore true and
            // NextOffset 100, since at most 100 entries are read.
            var page = new DiscoveryPage(
                namedResults.Concat(credited.Where(t => namedResults.All(n => n.Id != t.Id))).DistinctBy(t => t.Id).ToArray(),
                metas.GetArrayLength() >= 50,
                skip + Math.Min(100, metas.GetArrayLength()),
                namedResults.Length);
            lock (cache)
            {
                // Keeps the cache at 48 entries or fewer by dropping whichever key the dictionary
                // enumerates first, even when the path is already present.
                if (cache.Count >= 48) cache.Remove(cache.Keys.First());
                cache[path] = (page, DateTimeOffset.UtcNow.AddMinutes(30));
            }
            return page;
        }
        finally { gate.Release(); }
    }

    /// <summary>Empties the discovery cache.</summary>
    public void Clear()
    {
        lock (cache) cache.Clear();
    }

    /// <summary>
    /// A word counts when it appears in the text ignoring case and diacritics, or when its
    /// compacted form occurs in the compacted text. Example: "Spider-Man" matches "spiderman" only
    /// through the compacted comparison.
    /// </summary>
    private static bool Mentions(string text, string[] words)
    {
        var compact = Compact(text);
        return words.All(word => CultureInfo.InvariantCulture.CompareInfo.IndexOf(text, word, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0 || (Compact(word) is { Length: > 0 } wanted && compact.Contains(wanted, StringComparison.Ordinal)));
    }
    /// <summary>
    /// Decomposes accents, keeps only letters and digits, and lowercases, so "Amélie!" becomes
    /// "amelie".
    /// </summary>
    private static string Compact(string text) => new(text.Normalize(System.Text.NormalizationForm.FormD).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    private static IEnumerable<string> People(JsonElement item, string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString() ?? "") : [];
    /// <summary>
    /// Strings come back unchanged, numbers as their raw JSON text, and anything else or a missing
    /// property as empty.
    /// </summary>
    private static string Text(JsonElement item, string name) => item.TryGetProperty(name, out var value) ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : "" : "";
    /// <summary>
    /// Arrays are joined with ", " keeping only string items; any other value falls back to Text.
    /// </summary>
    private static string Names(JsonElement item, string name) => !item.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array ? Text(item, name) : string.Join(", ", value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!));
    /// <summary>
    /// Only absolute http or https URLs are kept; anything else yields null.
    /// </summary>
    private static string? Image(JsonElement item, string name) => Uri.TryCreate(Text(item, name), UriKind.Absolute, out var url) && url.Scheme is "https" or "http" ? url.AbsoluteUri : null;
}
