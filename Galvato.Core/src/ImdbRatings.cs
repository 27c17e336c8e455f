/*
 * Caches IMDb ids, ratings and posters for on-demand titles in a private JSON store and applies
 * them to titles. Entries are keyed by kind, normalized name and year. FillAsync loads the store
 * once and selects titles whose entry is absent or stale. It searches a catalog for each of them,
 * at most six at a time, and saves a snapshot every 25 new entries and again at the end. Apply and
 * NeedsLookup read the same dictionary under the sync lock. Version rises on each load and each
 * stored result.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galvato.Core;

public sealed class ImdbRatings
{
	/// <summary>
	/// One parsed search hit; Read keeps Rating and Poster only when ImdbId is present.
	/// </summary>
	private sealed record Candidate(string? Type, string Name, string? Year, string? ImdbId, double? Rating, string? Poster);
	/// <summary>
	/// Used when no client is injected; each search also cancels itself after 8 seconds.
	/// </summary>
	private static readonly HttpClient Shared = new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(15) };
	/// <summary>
	/// Entries with a rating are rechecked after 14 days, entries without one after 3 days.
	/// </summary>
	private static readonly TimeSpan FoundLifetime = TimeSpan.FromDays(14), MissingLifetime = TimeSpan.FromDays(3);
	private readonly HttpClient http;
	private readonly TimeProvider clock;
	private readonly PrivateJsonStore<Dictionary<string, ImdbRatingEntry>> store;
	private readonly SemaphoreSlim loadGate = new(1, 1);
	private readonly object sync = new();
	private Dictionary<string, ImdbRatingEntry> entries = new(StringComparer.Ordinal);
	/// <summary>
	/// Keys whose lookup returned null twice in FillAsync; held in memory only, so they are retried
	/// by a new instance.
	/// </summary>
	private readonly HashSet<string> failed = new(StringComparer.Ordinal);
	private bool loaded;
	/// <summary>
	/// Stamped on new entries; an id-less entry with a lower value counts as needing a lookup
	/// whatever its age.
	/// </summary>
	private const int CurrentLookup = 2;
	public int Version { get; private set; }

	public ImdbRatings(string path, HttpClient? client = null, TimeProvider? timeProvider = null)
	{
		http = client ?? Shared; clock = timeProvider ?? TimeProvider.System;
		store = new(path, false);
	}

	/// <summary>
	/// Example: a movie with NameKey "matrix" and year 1999 gives "Movie/matrix/1999", and with no
	/// year "Movie/matrix/". Every non-movie kind is filed under Series.
	/// </summary>
	public static string Key(OnDemandTitle title) => (title.Kind is OnDemandKind.Movie ? "Movie/" : "Series/") + title.NameKey + "/" + (DiscoveryMatchIndex.Year(title) ?? "");

	public async Task LoadAsync(CancellationToken token = default)
	{
		if (loaded) return;
		await loadGate.WaitAsync(token).ConfigureAwait(false);
		try
		{
			// Checked again after waiting so a concurrent caller does not reload the store.
			if (loaded) return;
			Dictionary<string, ImdbRatingEntry>? saved = null;
			// An unreadable, corrupt or undecryptable store is treated as empty, and lookups
			// rebuild it.
			try { saved = await store.LoadAsync(token).ConfigureAwait(false); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { }
			lock (sync)
			{
				entries = new(saved ?? [], StringComparer.Ordinal);
				Version++;
			}
			loaded = true;
		}
		finally { loadGate.Release(); }
	}

	public OnDemandTitle Apply(OnDemandTitle title)
	{
		// A title already carrying an IMDb rating is returned unchanged.
		if (title.IsImdbRating) return title;
		ImdbRatingEntry entry;
		lock (sync) entries.TryGetValue(Key(title), out entry!);
		if (entry is null) return title;
		// Values already on the title win; cached ones only fill gaps.
		var imdbId = title.ImdbId ?? entry.ImdbId;
		var poster = title.FallbackCover ?? entry.Poster;
		// Without a rating, the same instance is returned when neither id nor cover changed.
		return entry.Rating.HasValue ? title with { Rating = entry.Rating.Value, IsImdbRating = true, ImdbId = imdbId, FallbackCover = poster }
			: imdbId == title.ImdbId && poster == title.FallbackCover ? title : title with { ImdbId = imdbId, FallbackCover = poster };
	}

	public bool NeedsLookup(OnDemandTitle title)
	{
		// Name keys shorter than two characters are never looked up.
		if (title.IsImdbRating || title.NameKey.Length is < 2) return false;
		ImdbRatingEntry? entry;
		lock (sync)
		{
			if (failed.Contains(Key(title))) return false;
			entries.TryGetValue(Key(title), out entry);
		}
		// Example: an entry without a rating checked 4 days ago exceeds the 3-day lifetime and
		// returns true; with a rating it returns false until 14 days pass.
		if (entry is not null && (entry.ImdbId is not null || entry.Lookup >= CurrentLookup)) return clock.GetUtcNow() - entry.CheckedAtUtc > (entry.Rating is null ? MissingLifetime : FoundLifetime);
		return true;
	}

	public async Task FillAsync(IReadOnlyList<OnDemandTitle> titles, IProgress<(int Done, int Total)>? progress, CancellationToken token)
	{
		await LoadAsync(token).ConfigureAwait(false);
		// Titles sharing a key cause one request.
		var pending = titles.Where(NeedsLookup).DistinctBy(Key).ToArray();
		if (pending.Length is 0) return;
		var done = 0;
		var unsaved = 0;
		progress?.Report((0, pending.Length));
		using var gate = new SemaphoreSlim(6);
		async Task ProcessTitleAsync(OnDemandTitle title)
		{
			await gate.WaitAsync(token).ConfigureAwait(false);
			try
			{
				// Null means the request failed or timed out, while "no match" is an entry with a
				// null id, so one immediate retry is made before marking the key failed.
				var next = await LookupAsync(title, token).ConfigureAwait(false); next ??= await LookupAsync(title, token).ConfigureAwait(false);
				lock (sync)
					if (next is null) failed.Add(Key(title));
					else { entries[Key(title)] = next; Version++; unsaved++; }
			}
			finally { gate.Release(); }
			// Completions run concurrently, so the counter is incremented atomically.
			progress?.Report((Interlocked.Increment(ref done), pending.Length));
			// After 25 unsaved results a snapshot is written, and SaveBatchAsync resets the
			// counter under the lock.
			if (Volatile.Read(ref unsaved) >= 25) await SaveBatchAsync().ConfigureAwait(false);
		}
		async Task SaveBatchAsync()
		{
			Dictionary<string, ImdbRatingEntry> snapshot;
			lock (sync)
			{
				// Copied under the lock so saving never enumerates a dictionary other tasks are
				// writing.
				snapshot = new(entries, StringComparer.Ordinal);
				unsaved = 0;
			}
			// Uses no token, so the final save in the finally block still runs after cancellation.
			await store.SaveAsync(snapshot, CancellationToken.None).ConfigureAwait(false);
		}
		// Whatever was gathered is saved even when a lookup throws or the fill is cancelled.
		try { await Task.WhenAll(pending.Select(ProcessTitleAsync)).ConfigureAwait(false); }
		finally { await SaveBatchAsync().ConfigureAwait(false); }
	}

	public async Task<ImdbRatingEntry?> LookupAsync(OnDemandTitle title, CancellationToken token)
	{
		var (query, name, year) = LookupName(title);
		// A query that is too short yields a stamped miss, which NeedsLookup then skips for three
		// days.
		if (query.Length is < 2) return new(null, null, clock.GetUtcNow(), null, CurrentLookup);
		var type = title.Kind is OnDemandKind.Movie ? "movie" : "series";
		var languages = new List<string>();
		// Example: a hint of "fr" searches "fr" first, then "de-DE". A "de" hint, or one that is
		// not two letters, searches only "de-DE".
		var hint = MediaLanguages.Language(title.CountryCode); if (hint is { Length: 2 } and not "de") languages.Add(hint);
		languages.Add("de-DE");
		ImdbRatingEntry? retry = null;
		foreach (var language in languages)
		{
			// A failed request ends the lookup with null. The first hit with an id wins. An
			// id-less result is kept as the fallback.
			var found = await SearchAsync(language, type, query, name, year, token).ConfigureAwait(false); if (found is null) return null; if (found.ImdbId is not null) return found; retry = found;
		}
		return retry;
	}

	private async Task<ImdbRatingEntry?> SearchAsync(string language, string type, string query, string name, string? year, CancellationToken token)
	{
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(8));
		// The catches below turn timeouts (but not caller cancellation), HTTP errors and malformed
		// or oversized bodies into null.
		try
		{
			var baseUrl = $"https://tmdb.elfhosted.com/{Uri.EscapeDataString("{\"language\":\"" + language + "\"}")}/catalog/";
			using var response = await http.GetAsync(baseUrl + type + "/tmdb.search/search=" + Uri.EscapeDataString(query) + ".json", HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
			// Not found is recorded as a checked miss, not a failure.
			if (response.StatusCode is HttpStatusCode.NotFound) return new(null, null, clock.GetUtcNow(), null, CurrentLookup);
			response.EnsureSuccessStatusCode();
			var raw = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false); await using var stream = new LimitedReadStream(raw, 4 * 1024 * 1024);
			using var document = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token).ConfigureAwait(false);
			// Only the first 10 metas count, and only those whose type is missing or equals the
			// requested one.
			var values = document.RootElement.TryGetProperty("metas", out var metas) && metas.ValueKind is JsonValueKind.Array ? metas.EnumerateArray().Take(10).Select(Read).Where(c => c.Type is null || c.Type == type).ToArray() : [];
			var chosen = Choose(values, name, year);
			return new(chosen?.ImdbId, chosen?.Rating, clock.GetUtcNow(), chosen?.Poster, CurrentLookup);
		}
		catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
		catch (HttpRequestException) { return null; }
		catch (JsonException) { return null; }
		catch (InvalidDataException) { return null; }
	}

	internal static (string Query, string Name, string? Year) LookupName(OnDemandTitle title)
	{
		// Provider titles can differ from TMDB's visible name by year, provider tags or an Arabic prefix; strip
		// those for the lookup only.
		var text = title.PosterTitle.Trim(); var year = DiscoveryMatchIndex.Year(title);
		// Example: "Dune (2021)" gives name "Dune" and year "2021" unless the title already had a
		// year. The second pattern handles "Dune - 2021" only at the end.
		var match = Regex.Match(text, @"^(?<name>.+?)\s*[\[(](?<year>(?:19|20)\d{2})[\])]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
		if (!match.Success) match = Regex.Match(text, @"^(?<name>.+?)\s+[-–]\s+(?<year>(?:19|20)\d{2})$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
		if (match.Success) { text = match.Groups["name"].Value; year ??= match.Groups["year"].Value; }
		// Drops a trailing two-capital tag such as "(FR)".
		text = Regex.Replace(text, @"\s*[\[(][A-Z]{2}[\])]$", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
		text = Regex.Replace(text, @"^(?:مسلسل|فيلم)\s+", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Trim();
		// The query keeps its casing; Choose compares the normalized Name.
		return (text, DiscoveryMatchIndex.Name(text), year);
	}

	private static Candidate Read(JsonElement item)
	{
		// Numbers come back as raw text so a numeric year or rating still parses.
		string? Text(string property) => item.TryGetProperty(property, out var value) ? value.ValueKind switch { JsonValueKind.String => value.GetString(), JsonValueKind.Number => value.GetRawText(), _ => null } : null;
		// Example: "2019–2021" gives "2019", and "TBA" gives null.
		var year = Text("year") ?? Text("releaseInfo"); year = year is { Length: >= 4 } && year[..4].All(char.IsAsciiDigit) ? year[..4] : null;
		var imdb = TitleMetadataReader.ImdbId(Text("imdb_id")) ?? TitleMetadataReader.ImdbId(Text("id"));
		// Ratings outside (0, 10] are discarded.
		var rating = double.TryParse(Text("imdbRating"), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value is > 0 and <= 10 ? value : (double?)null;
		var poster = Uri.TryCreate(Text("poster"), UriKind.Absolute, out var uri) && uri.Scheme is "https" ? uri.AbsoluteUri : null;
		return new(Text("type"), Text("name") ?? "", year, imdb, imdb is null ? null : rating, imdb is null ? null : poster);
	}

	private static Candidate? Choose(Candidate[] candidates, string name, string? year)
	{
		// A candidate without an IMDb id is never chosen, so the original metadata is kept.
		var exact = candidates.Where(c => c.ImdbId is not null && DiscoveryMatchIndex.Name(c.Name) == name).ToArray();
		// The year tolerance is ±1: 2020 accepts 2019 to 2021.
		var narrowed = year is null ? exact : exact.Where(c => year is not null && int.TryParse(c.Year, out var left) && int.TryParse(year, out var right) && Math.Abs(left - right) is <= 1).ToArray();
		// Several near matches are narrowed to the exact year, which may leave none.
		if (narrowed.Length > 1) narrowed = narrowed.Where(c => c.Year == year).ToArray();
		// If no name match survives and the year is known, the fallback succeeds only when exactly
		// one candidate has that exact year and it has an id. Two such candidates give null.
		return narrowed.Length == 1 ? narrowed[0] : narrowed.Length > 1 || year is null ? null : candidates.Where(c => c.Year == year).Take(2).ToArray() is [{ ImdbId: not null } one] ? one : null;
	}
}
