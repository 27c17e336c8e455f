/*
 * Keeps fetched movie details on disk, one file per source, kind and title id, so a title can be
 * reopened without a new request. One semaphore serializes loads, saves and clears, and the clear
 * timestamp is read lazily from its own file on first use. Clearing deletes no entries. It records
 * a time instead: loads reject entries saved at or before it, and saves reject fetches started at
 * or before it. Titles that are not movies, and details without a positive duration, are neither
 * stored nor returned.
 */
using System.Security.Cryptography;
using System.Text;

namespace Galvato.Core;

// Detail cache for movie titles. Every write checks the invalidation marker under its gate,
// so a refresh that starts before a clear cannot resurrect stale details.
public sealed class OnDemandMovieCache
{
	private readonly string directory;
	private readonly SemaphoreSlim gate = new(1, 1);
	private readonly PrivateJsonStore<DateTimeOffset?> invalidation;
	private DateTimeOffset invalidatedAt;
	private bool initialized;

	public OnDemandMovieCache(string directory)
	{
		this.directory = directory;
		invalidation = new(Path.Combine(directory, "invalidated.dat"));
	}

	/// <summary>
	/// The title must match by either the requested or the fetched name. An added time is compared
	/// only when the current title has one, and a year only when both sides have one.
	/// </summary>
	internal static bool Matches(OnDemandTitle requested, OnDemandDetails details, OnDemandTitle title)
	{
		if (requested.Name != title.Name && details.Title.Name != title.Name) return false;
		if (!Equals(requested.AddedAtUtc, title.AddedAtUtc)
			&& title.AddedAtUtc is not null) return false;
		if (title.Year is not null && requested.Year is not null && title.Year != requested.Year) return false;
		// A reused playlist ID can point at another release; only compare IMDb when both sides name one.
		var wanted = TitleMetadataReader.ImdbId(title.ImdbId);
		var actual = TitleMetadataReader.ImdbId(details.Title.ImdbId);
		return wanted is null || actual is null || wanted == actual;
	}

	/// <summary>
	/// Hashing gives a fixed-length file name containing only hex digits. The newline keeps the
	/// cache key and the id from running together.
	/// </summary>
	private string PathFor(PlaylistSource source, OnDemandTitle title) =>
		Path.Combine(directory, Convert.ToHexString(SHA256.HashData(
			Encoding.UTF8.GetBytes(OnDemandCatalogCache.Key(source, title.Kind) + "\n" + title.Id))) + ".dat");

	private async Task InitializeAsync()
	{
		// This must run while holding the gate. A missing or unreadable marker leaves the time at
		// its default, which keeps every entry.
		if (initialized) return;
		try { invalidatedAt = await invalidation.LoadAsync(default).ConfigureAwait(false) ?? default; }
		catch { /* Keeping entries is safer than an unnecessary provider request. */ }
		initialized = true;
	}

	public async Task<OnDemandDetails?> LoadAsync(PlaylistSource source, OnDemandTitle title, CancellationToken token)
	{
		if (title.Kind != OnDemandKind.Movie) return null;
		await gate.WaitAsync(token).ConfigureAwait(false);
		try
		{
			await InitializeAsync().ConfigureAwait(false);
			var entry = await new PrivateJsonStore<Entry>(PathFor(source, title)).LoadAsync(token).ConfigureAwait(false);
			// An entry saved at or before the last clear counts as missing, just like one for a
			// different release.
			return entry is null || entry.SavedAt <= invalidatedAt || entry.Details.Title.DurationSeconds <= 0
				|| !Matches(entry.Requested, entry.Details, title)
				? null : entry.Details;
		}
		catch (OperationCanceledException) { throw; }
		catch { return null; }
		finally { gate.Release(); }
	}

	/// <summary>
	/// startedAt is when the caller began fetching. For example, with a fetch at 10:00, a clear at
	/// 10:01 and a save at 10:02, the save is dropped.
	/// </summary>
	public async Task SaveAsync(PlaylistSource source, OnDemandTitle requested, OnDemandDetails details, DateTimeOffset startedAt)
	{
		if (requested.Kind != OnDemandKind.Movie || details.Title.DurationSeconds <= 0) return;
		await gate.WaitAsync().ConfigureAwait(false);
		try
		{
			await InitializeAsync().ConfigureAwait(false);
			if (startedAt <= invalidatedAt) return;
			await new PrivateJsonStore<Entry>(PathFor(source, requested)).SaveAsync(
				new Entry(requested, details, DateTimeOffset.UtcNow), default).ConfigureAwait(false);
		}
		catch { /* The caller already rendered the information the user saw. */ }
		finally { gate.Release(); }
	}

	public async Task ClearAsync()
	{
		await gate.WaitAsync().ConfigureAwait(false);
		try
		{
			invalidatedAt = DateTimeOffset.UtcNow;
			// Marking the cache initialized stops a later first use from reloading the marker over
			// this newer time. The time then applies in memory even if the write fails.
			initialized = true;
			await invalidation.SaveAsync(invalidatedAt, default).ConfigureAwait(false);
		}
		catch { }
		finally { gate.Release(); }
	}

	/// <summary>
	/// The requested title is stored so that later lookups can be checked with Matches.
	/// </summary>
	private sealed record Entry(OnDemandTitle Requested, OnDemandDetails Details, DateTimeOffset SavedAt);
}
