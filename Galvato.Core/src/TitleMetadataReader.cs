/*
 * Enriches on-demand titles and their episode lists with metadata fetched over HTTP, matching each
 * title by IMDb id or, failing that, by name, year and credits. EnrichCoreAsync resolves and
 * caches a Metadata record, Apply merges it into the title, and EnrichDetailsAsync additionally
 * fills episode stills by season and number or by episode name. German descriptions and name-keyed
 * stills come from a second endpoint in follow-up requests, and flags on Metadata record that
 * these were attempted so cached entries are not re-fetched. The cache is shared across calls and
 * guarded by one lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galvato.Core;

/// <summary>
/// Instances hold a 128-entry in-memory cache, so one instance should be reused to benefit from it;
/// all network failures degrade to returning the input unchanged.
/// </summary>
public sealed class TitleMetadataReader
{
    HttpClient http;
    /// <summary>
    /// Keyed by media type plus IMDb id or a name/year/credits fingerprint; a null Value is a
    /// cached "not found".
    /// </summary>
    readonly Dictionary<string, (Metadata? Value, DateTimeOffset Expires)> cache = new();
    readonly object sync = new();
    /// <summary>
    /// German-language endpoint queried as a second step, for descriptions and for episode stills
    /// keyed by name.
    /// </summary>
    const string GermanMetadata = "https://tmdb.elfhosted.com/%7B%22language%22%3A%22de-DE%22%7D/meta/";

    public TitleMetadataReader(HttpClient http) => this.http = http;

    /// <summary>
    /// Discards the metadata and cache key, keeping only the merged title.
    /// </summary>
    public async Task<OnDemandTitle> EnrichAsync(OnDemandTitle title, CancellationToken token)
        => (await EnrichCoreAsync(title, token).ConfigureAwait(false)).Title;

    public async Task<OnDemandDetails> EnrichDetailsAsync(OnDemandDetails details, CancellationToken token)
    {
        var result = await EnrichCoreAsync(details.Title, token).ConfigureAwait(false);
        // Movies and unmatched titles only get the title merge; episode stills apply to series
        // with metadata.
        if (result.Title.Kind != OnDemandKind.Series || result.Metadata is null) return details with { Title = result.Title };
        var stills = result.Metadata.Stills ?? new Dictionary<(int Season, int Number), string>();
        // True when every episode's (season, number) pair has a numbered still; an empty season
        // counts as covered.
        bool HasAllNumberedStills(OnDemandSeason season) => season.Episodes.All(episode => stills.ContainsKey((EpisodeSeason(episode, season), episode.Number)));
        bool NeedsStillFallback(OnDemandSeason season) => !HasAllNumberedStills(season) && season.Episodes.Any(episode => episode.Still is null);
        // The name-keyed request runs at most once per cached entry, and only when some season can
        // neither be covered by number nor already has stills on every episode.
        if (details.Seasons.Any(season => NeedsStillFallback(season)) && !result.Metadata.NamesChecked && result.Key is not null)
        {
            result.Metadata = await WithNamedStillsAsync(result.Metadata, token).ConfigureAwait(false);
            // Persisting sets NamesChecked in the cache so later calls skip the request even if it
            // failed.
            Save(result.Key, result.Metadata);
        }

        var named = result.Metadata.NamedStills ?? new Dictionary<string, string>();
        var changed = false;
        var seasons = details.Seasons.Select(season =>
        {
            var numbered = HasAllNumberedStills(season);
            var episodes = season.Episodes.Select(episode =>
            {
                // Full numbered coverage overrides an existing still; otherwise an existing still
                // is kept and only blanks fall back to a name match.
                var still = numbered ? stills[(EpisodeSeason(episode, season), episode.Number)] : episode.Still ?? NamedStill(named, episode.Name);
                // No change when nothing was found, or the still is already set and a cover
                // exists.
                if (still is null || episode.Still == still && !string.IsNullOrWhiteSpace(episode.Cover)) return episode;
                changed = true;
                // A blank cover is filled with the still as well, so an episode with neither gets
                // the same image for both.
                return episode with { Still = still, Cover = string.IsNullOrWhiteSpace(episode.Cover) ? still : episode.Cover };
            }).ToArray();
            // Unchanged episodes are returned as the same instances, so SequenceEqual lets
            // untouched seasons keep their original object.
            return episodes.SequenceEqual(season.Episodes) ? season : season with { Episodes = episodes };
        }).ToArray();
        // New seasons are only used when at least one episode changed; the enriched title is
        // applied either way.
        return changed ? new OnDemandDetails(result.Title, seasons) : details with { Title = result.Title };
    }

    /// <summary>
    /// Looks up the exact key first, then retries with leading digits removed, e.g. "3dieflucht"
    /// becomes "dieflucht"; the retry is skipped when nothing was stripped.
    /// </summary>
    static string? NamedStill(IReadOnlyDictionary<string, string> named, string name)
    {
        var key = EpisodeKey(name);
        if (named.TryGetValue(key, out var still)) return still;
        var stripped = key.TrimStart("0123456789".ToCharArray());
        return stripped.Length != key.Length && named.TryGetValue(stripped, out still) ? still : null;
    }

    /// <summary>
    /// Decomposes accents and keeps only lowercased letters and digits, so "Die Flucht!" and "die
    /// flucht" both give "dieflucht".
    /// </summary>
    static string EpisodeKey(string name) => new(name.Normalize(NormalizationForm.FormD).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    /// <summary>
    /// Keys under four characters or like "folge3" or "episode12" are treated as non-identifying
    /// and never used for matching.
    /// </summary>
    static bool GenericEpisodeName(string key) => key.Length < 4 || Regex.IsMatch(key, @"^(?:folge|episode|teil|part|kapitel)\d*$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Builds a name-to-thumbnail map; a name that would map to two thumbnails is removed entirely,
    /// since it cannot pick one episode.
    /// </summary>
    static Dictionary<string, string>? NamedStills(JsonElement meta)
    {
        var videos = Property(meta, "videos");
        if (videos.ValueKind != JsonValueKind.Array) return null;
        var stills = new Dictionary<string, string>(StringComparer.Ordinal);
        var duplicates = new HashSet<string>(StringComparer.Ordinal);
        foreach (var video in videos.EnumerateArray())
        {
            var key = EpisodeKey(Text(video, "name"));
            if (GenericEpisodeName(key)) continue;
            var still = Image(video, "thumbnail");
            if (still is not null && !stills.TryAdd(key, still)) duplicates.Add(key);
        }
        foreach (var key in duplicates) stills.Remove(key);
        return stills.Count > 0 ? stills : null;
    }

    /// <summary>
    /// Has its own five-second limit linked to the caller's token; any failure still sets
    /// NamesChecked so the request is not repeated while the entry is cached.
    /// </summary>
    async Task<Metadata> WithNamedStillsAsync(Metadata metadata, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            using var response = await http.GetAsync(GermanMetadata + "series/" + metadata.Id + ".json", HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var limited = new LimitedReadStream(await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false), 2 * 1024 * 1024);
            using var document = await JsonDocument.ParseAsync(limited, cancellationToken: timeout.Token).ConfigureAwait(false);
            var meta = Property(document.RootElement, "meta");
            // Names are only taken when the response's imdb_id matches the metadata, guarding
            // against the endpoint returning another title.
            return metadata with { NamedStills = ImdbId(Text(meta, "imdb_id")) == metadata.Id ? NamedStills(meta) : null, NamesChecked = true };
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return metadata with { NamesChecked = true }; }
        catch (HttpRequestException) { return metadata with { NamesChecked = true }; }
        catch (JsonException) { return metadata with { NamesChecked = true }; }
        catch (InvalidDataException) { return metadata with { NamesChecked = true }; }
    }

    /// <summary>
    /// Episodes without a positive season number inherit the number of the season that contains
    /// them.
    /// </summary>
    static int EpisodeSeason(OnDemandEpisode episode, OnDemandSeason season) => episode.Season > 0 ? episode.Season : season.Number;

    /// <summary>
    /// Returns the merged title, the metadata, and the cache key; Key is null when no lookup was
    /// possible or it failed, which stops EnrichDetailsAsync from saving follow-up results.
    /// </summary>
    async Task<(OnDemandTitle Title, Metadata? Metadata, string? Key)> EnrichCoreAsync(OnDemandTitle title, CancellationToken token)
    {
        var imdb = ImdbId(title.ImdbId);
        var name = SearchName(title.PosterTitle);
        var year = title.Year;
        // Without an id, a name of 2 to 160 characters and a four-digit ASCII year are required,
        // since name search would otherwise be too ambiguous.
        if (imdb is null && (name.Length is < 2 or > 160 || year is null || year.Length != 4 || !year.All(char.IsAsciiDigit))) return (title, null, null);
        var type = title.Kind == OnDemandKind.Movie ? "movie" : "series";
        // For example "movie/tt1234567", or "series/NAME/2019/CASTFINGERPRINT/DIRECTOR" with
        // normalized credits when no id is known.
        var key = type + "/" + (imdb ?? name + "/" + year + "/" + Normalize(title.Cast ?? "") + "/" + Normalize(title.Director ?? ""));
        bool hit;
        Metadata? metadata;
        lock (sync)
        {
            hit = cache.TryGetValue(key, out var entry) && entry.Expires > DateTimeOffset.UtcNow;
            metadata = hit ? entry.Value : null;
        }
        // A fresh hit is used directly unless it lacks a German check that the current plot needs;
        // cached misses are returned as-is.
        if (hit && (metadata is null || metadata.GermanChecked || !DescriptionLanguage.NeedsGerman(title.Plot))) return (Apply(title, metadata), metadata, key);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            if (!hit)
            {
                metadata = imdb is null ? await FindAsync(title, name, type, timeout.Token).ConfigureAwait(false) : await FetchAsync(type, imdb, timeout.Token).ConfigureAwait(false);
                // A result that arrives after the timeout fired is thrown away rather than cached,
                // landing in the catch below.
                timeout.Token.ThrowIfCancellationRequested();
                Save(key, metadata);
            }
            if (metadata is not null && !metadata.GermanChecked && DescriptionLanguage.NeedsGerman(title.Plot))
            {
                // Uses the caller's token, because WithGermanAsync applies its own five-second
                // limit.
                metadata = await WithGermanAsync(type, metadata, token).ConfigureAwait(false);
                Save(key, metadata);
            }
            return (Apply(title, metadata), metadata, key);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return (title, null, null); }
        catch (HttpRequestException) { return (title, null, null); }
        catch (JsonException) { return (title, null, null); }
        catch (InvalidDataException) { return (title, null, null); }
    }

    /// <summary>
    /// Searches by the cleaned name and, when cast is known, also by the part before a separator,
    /// e.g. "Foo: Bar" also tries "Foo".
    /// </summary>
    async Task<Metadata?> FindAsync(OnDemandTitle title, string name, string type, CancellationToken token)
    {
        var queries = new List<string> { name };
        var separator = Regex.Match(name, @"\s+[-–—]\s+|:\s+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        if (separator.Success && separator.Index >= 2 && title.CastMembers.Length > 0) queries.Add(name[..separator.Index].Trim());
        foreach (var query in queries)
        {
            using var search = await ReadAsync($"catalog/{type}/top/search={Uri.EscapeDataString(query)}.json", token).ConfigureAwait(false);
            var rows = Property(search.RootElement, "metas");
            if (rows.ValueKind != JsonValueKind.Array) continue;
            // Keeps at most five distinct candidates whose normalized name equals the query, whose
            // type matches and whose year is within one.
            var candidates = rows.EnumerateArray().Where(item => Normalize(Text(item, "name")) == Normalize(query) && NearbyYear(Year(item), title.Year) && Text(item, "type") == type).Select(item => new Candidate(ImdbId(Text(item, "id")) ?? "", Text(item, "name"), Year(item))).Where(item => item.Id.Length > 0).DistinctBy(item => item.Id).Take(5).ToArray();
            // Five matches means the name is too common; the whole search gives up instead of
            // trying the next query.
            if (candidates.Length > 4) return null;
            var exactResults = (await Task.WhenAll(candidates.Select(async candidate =>
            {
                var metadata = await FetchAsync(type, candidate.Id, token).ConfigureAwait(false);
                if (metadata is null) return null;
                var directorMatches = Overlap(title.Directors, SplitNames(metadata.Director));
                var castMatches = Overlap(title.CastMembers, SplitNames(metadata.Cast));
                var confirmed = castMatches >= 2 || (directorMatches >= 1 && castMatches >= 1);
                // A known director that matches none of the candidate's directors rules it out, as
                // does no shared cast when both sides list two or more.
                if (title.Directors.Length > 0 && !string.IsNullOrWhiteSpace(metadata.Director) && directorMatches == 0) return null;
                if (title.CastMembers.Length >= 2 && SplitNames(metadata.Cast).Length >= 2 && castMatches == 0) return null;
                // Accepted when the name equals the full search name and the year is exact, or the
                // year is within one and credits confirm it; e.g. 2019 versus 2020 passes with two
                // shared cast members but fails with only one.
                var matchedYear = metadata.Year ?? candidate.Year; return Normalize(candidate.Name) == Normalize(name) && matchedYear == title.Year || NearbyYear(matchedYear, title.Year) && confirmed ? metadata : null;
            })).ConfigureAwait(false)).Where(item => item is not null).Cast<Metadata>().ToArray();
            // Exactly one accepted candidate wins; several are ambiguous and yield null.
            if (exactResults.Length != 0) return exactResults.Length == 1 ? exactResults[0] : null;
            var translated = await FindTranslatedAsync(title, query, type, rows, candidates.Select(item => item.Id).ToHashSet(StringComparer.Ordinal), token).ConfigureAwait(false);
            if (translated is not null) return translated;
        }
        return null;
    }

    /// <summary>
    /// Fallback for localized titles: considers search rows whose names differ but carry the same
    /// numbers, skipping ids already tried, and relies on credits alone.
    /// </summary>
    async Task<Metadata?> FindTranslatedAsync(OnDemandTitle title, string query, string type, JsonElement rows, HashSet<string> tried, CancellationToken token)
    {
        if (title.CastMembers.Length == 0) return null;
        var numbers = Numbers(query);
        // Number sets must be equal with leading zeros ignored, so "Part 07" pairs with "Teil 7"
        // but not with "Teil 8"; at most three candidates are fetched.
        var results = (await Task.WhenAll(rows.EnumerateArray().Where(item => Text(item, "type") == type && NearbyYear(Year(item), title.Year) && Numbers(Text(item, "name")).SetEquals(numbers)).Select(item => ImdbId(Text(item, "id")) ?? "").Where(item => item.Length > 0 && !tried.Contains(item)).Distinct(StringComparer.Ordinal).Take(3).Select(async candidate =>
        {
            var metadata = await FetchAsync(type, candidate, token).ConfigureAwait(false);
            if (metadata is null || !NearbyYear(metadata.Year, title.Year)) return null;
            var directorMatches = Overlap(title.Directors, SplitNames(metadata.Director));
            var castMatches = Overlap(title.CastMembers, SplitNames(metadata.Cast));
            if (title.Directors.Length > 0 && !string.IsNullOrWhiteSpace(metadata.Director) && directorMatches == 0) return null;
            // Needs two shared cast members plus a director match where one can be checked, or one
            // director and one cast match together.
            return castMatches >= 2 && (directorMatches >= 1 || title.Directors.Length == 0 || string.IsNullOrWhiteSpace(metadata.Director)) || directorMatches >= 1 && castMatches >= 1 ? metadata : null;
        })).ConfigureAwait(false)).Where(item => item is not null).Cast<Metadata>().ToArray();
        return results.Length == 1 ? results[0] : null;
    }

    sealed record Candidate(string Id, string Name, string? Year);

    /// <summary>
    /// Records GermanChecked even on failure so the German request happens once per cached entry.
    /// </summary>
    async Task<Metadata> WithGermanAsync(string type, Metadata metadata, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            using var response = await http.GetAsync(GermanMetadata + type + "/" + metadata.Id + ".json", HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var limited = new LimitedReadStream(await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false), 2 * 1024 * 1024);
            using var document = await JsonDocument.ParseAsync(limited, cancellationToken: timeout.Token).ConfigureAwait(false);
            var meta = Property(document.RootElement, "meta");
            var description = Text(meta, "description").Trim();
            var matches = ImdbId(Text(meta, "imdb_id")) == metadata.Id && Text(meta, "type") == type;
            // For series the response's episode list also refreshes NamedStills and sets
            // NamesChecked, sparing EnrichDetailsAsync a second request.
            return metadata with { GermanDescription = matches && DescriptionLanguage.IsGerman(description) ? description : null, GermanChecked = true, NamedStills = matches && type == "series" ? NamedStills(meta) : metadata.NamedStills, NamesChecked = metadata.NamesChecked || type == "series" };
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return metadata with { GermanChecked = true }; }
        catch (HttpRequestException) { return metadata with { GermanChecked = true }; }
        catch (JsonException) { return metadata with { GermanChecked = true }; }
        catch (InvalidDataException) { return metadata with { GermanChecked = true }; }
    }

    /// <summary>
    /// Returns null when the service answers with a different id or type than requested.
    /// </summary>
    async Task<Metadata?> FetchAsync(string type, string id, CancellationToken token)
    {
        using var document = await ReadAsync($"meta/{type}/{id}.json", token).ConfigureAwait(false);
        var item = Property(document.RootElement, "meta");
        if (Text(item, "id") != id || Text(item, "type") != type) return null;
        // Ratings outside the range above zero up to ten are dropped.
        var rating = double.TryParse(Text(item, "imdbRating"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 && value <= 10 ? value : (double?)null;
        var runtime = Text(item, "runtime").Trim();
        // "142 min" and "142m" both give 142; other formats such as "2h" give an empty string and
        // thus no duration.
        var runtimeText = runtime.EndsWith("min", StringComparison.OrdinalIgnoreCase) ? runtime[..^3].Trim() : runtime.EndsWith("m", StringComparison.OrdinalIgnoreCase) ? runtime[..^1].Trim() : "";
        // Minutes from 1 to 1439 are accepted and stored as seconds, e.g. 142 becomes 8520.
        var duration = int.TryParse(runtimeText, out var minutes) && minutes is > 0 and < 1440 ? minutes : 0;
        return new Metadata(id, Image(item, "logo"), Image(item, "background"), Names(item, "cast"), Names(item, "director"), Names(item, "genres"), Text(item, "description"), Year(item), rating, duration * 60, Stills: type == "series" ? Stills(item) : null);
    }

    static Dictionary<(int Season, int Number), string>? Stills(JsonElement meta)
    {
        var videos = Property(meta, "videos");
        if (videos.ValueKind != JsonValueKind.Array) return null;
        Dictionary<(int, int), string> stills = [];
        // The episode number comes from "episode", or from "number" when that is empty; season 0
        // is allowed, and the first thumbnail per pair is kept.
        foreach (var video in videos.EnumerateArray()) if (int.TryParse(Text(video, "season"), out var season) && int.TryParse(Text(video, "episode") is { Length: > 0 } episode ? episode : Text(video, "number"), out var number) && season >= 0 && number > 0 && Image(video, "thumbnail") is { } thumbnail) stills.TryAdd((season, number), thumbnail);
        return stills.Count > 0 ? stills : null;
    }

    /// <summary>
    /// Strips trailing bracketed years or two-capital-letter tags, repeatedly, so "Dark (2017)
    /// [DE]" becomes "Dark".
    /// </summary>
    static string SearchName(string name) => Regex.Replace(name.Trim(), @"(?:\s+[\[(](?:(?:19|20)\d{2}|[A-Z]{2})[\])])+$", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Trim();
    static HashSet<string> Numbers(string name) => Regex.Matches(name, @"\d+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Select(match => match.Value.TrimStart('0')).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// False when either year is missing or not an integer; otherwise a difference of at most one
    /// passes.
    /// </summary>
    static bool NearbyYear(string? candidate, string year) => int.TryParse(candidate, out var first) && int.TryParse(year, out var second) && Math.Abs(first - second) <= 1;
    static string[] SplitNames(string? value) => (value ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Counts distinct names shared after normalization, so repeated names count once.
    /// </summary>
    static int Overlap(IEnumerable<string> first, IEnumerable<string> second) => first.Select(Normalize).Intersect(second.Select(Normalize), StringComparer.Ordinal).Count();

    /// <summary>
    /// Misses expire after five minutes and hits after sixty; replacing an existing key never
    /// evicts.
    /// </summary>
    void Save(string key, Metadata? value)
    {
        lock (sync)
        {
            // At capacity, the entry yielded by Keys.First() is removed to make room.
            if (cache.Count >= 128 && !cache.ContainsKey(key)) cache.Remove(cache.Keys.First());
            cache[key] = (value, DateTimeOffset.UtcNow.AddMinutes(value is null ? 5 : 60));
        }
    }

    /// <summary>
    /// The id and a found rating always replace the title's; other text fields and duration are
    /// only filled where blank or zero.
    /// </summary>
    static OnDemandTitle Apply(OnDemandTitle title, Metadata? value)
    {
        if (value is null) return title;
        return title with
        {
            ImdbId = value.Id,
            Logo = Fill(title.Logo, value.Logo),
            Backdrop = Fill(title.Backdrop, value.Background),
            Cast = Fill(title.Cast, value.Cast),
            Director = Fill(title.Director, value.Director),
            Genre = Fill(title.Genre, value.Genres),
            Plot = DescriptionLanguage.Choose(title.Plot, value.GermanDescription, value.Description),
            Year = Fill(title.Year, value.Year),
            DurationSeconds = title.DurationSeconds > 0 ? title.DurationSeconds : value.Duration,
            Rating = value.Rating ?? title.Rating,
            IsImdbRating = value.Rating is not null || title.IsImdbRating
        };
    }

    /// <summary>
    /// No timeout of its own; the caller's token bounds it, and the caller disposes the returned
    /// document.
    /// </summary>
    async Task<JsonDocument> ReadAsync(string path, CancellationToken token)
    {
        using var response = await http.GetAsync("https://v3-cinemeta.strem.io/" + path, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var limited = new LimitedReadStream(await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false), 2 * 1024 * 1024);
        return await JsonDocument.ParseAsync(limited, cancellationToken: token).ConfigureAwait(false);
    }

    /// <summary>
    /// GermanChecked and NamesChecked mean the follow-up request was attempted, not that it
    /// returned data.
    /// </summary>
    sealed record Metadata(string Id, string? Logo, string? Background, string? Cast, string? Director, string? Genres, string? Description, string? Year, double? Rating, int Duration, string? GermanDescription = null, bool GermanChecked = false, IReadOnlyDictionary<(int Season, int Number), string>? Stills = null, IReadOnlyDictionary<string, string>? NamedStills = null, bool NamesChecked = false);

    static string? Fill(string? original, string? fallback) => string.IsNullOrWhiteSpace(original) ? fallback : original;
    /// <summary>
    /// Missing properties or non-object inputs give an Undefined element, so chained lookups yield
    /// empty results instead of throwing.
    /// </summary>
    static JsonElement Property(JsonElement item, string name) => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) ? value : default;
    /// <summary>
    /// Numbers come back as their raw JSON text, e.g. 7.5 as "7.5"; other kinds give an empty
    /// string.
    /// </summary>
    static string Text(JsonElement item, string name) { var value = Property(item, name); return value.ValueKind switch { JsonValueKind.String => value.GetString() ?? "", JsonValueKind.Number => value.GetRawText(), _ => "" }; }
    /// <summary>
    /// Only absolute http or https URLs are kept, in normalized form.
    /// </summary>
    static string? Image(JsonElement item, string name) => Uri.TryCreate(Text(item, name), UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" ? uri.AbsoluteUri : null;
    /// <summary>
    /// Arrays join up to twenty non-blank strings with ", "; a plain string value is returned as
    /// is.
    /// </summary>
    static string? Names(JsonElement item, string name) { var value = Property(item, name); return value.ValueKind != JsonValueKind.Array ? Text(item, name) : string.Join(", ", value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()).Where(v => !string.IsNullOrWhiteSpace(v)).Take(20)); }
    /// <summary>
    /// Prefers releaseInfo over year and keeps the first four digits, so "2019–2022" gives "2019".
    /// </summary>
    static string? Year(JsonElement item) { var value = Text(item, "releaseInfo"); if (value.Length == 0) value = Text(item, "year"); return value.Length >= 4 && value[..4].All(char.IsAsciiDigit) ? value[..4] : null; }
    /// <summary>
    /// Uppercase form used for all name and credit comparisons; accents and punctuation are removed
    /// like in EpisodeKey.
    /// </summary>
    internal static string Normalize(string value) => new(value.Normalize(NormalizationForm.FormD).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    /// <summary>
    /// Accepts a bare id, an imdb.com URL whose path contains "title/ttNNNNNNN", or 7 to 10 plain
    /// digits, which get a "tt" prefix; anything else gives null.
    /// </summary>
    public static string? ImdbId(string? value)
    {
        if (value is null || IsImdbId(value)) return value;
        value = value.Trim();
        if (value.Contains("imdb", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Host == "imdb.com" || uri.Host.EndsWith(".imdb.com", StringComparison.OrdinalIgnoreCase)))
            value = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).SkipWhile(part => part != "title").Skip(1).FirstOrDefault();
        if (value is { Length: >= 7 and <= 10 } && value.All(char.IsAsciiDigit)) value = "tt" + value;
        return value is not null && IsImdbId(value) ? value : null;
    }
    /// <summary>
    /// Valid ids are "tt" followed by 7 to 10 ASCII digits.
    /// </summary>
    static bool IsImdbId(string value) => value.Length is >= 9 and <= 12 && value.StartsWith("tt", StringComparison.Ordinal) && value[2..].All(char.IsAsciiDigit);
}
