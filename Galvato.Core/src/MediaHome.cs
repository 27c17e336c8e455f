/*
 * Caches trimmed on-demand home screens on disk so a recent match for the same playlist, source,
 * country and language can be shown first. Snapshots load lazily from the store once and then stay
 * in memory, and a semaphore serializes every read and save.
 */
namespace Galvato.Core;

public sealed record MediaHomeRow(string Name, OnDemandKind Kind, bool Recent, bool Continue, OnDemandTitle[] Titles);

public sealed record MediaHomeSnapshot(
	string PlaylistId,
	string SourceKey,
	string Country,
	string Language,
	DateTimeOffset SavedAtUtc,
	MediaHomeRow[] Rows);

/// <summary>One cached home per playlist, source, country and language.</summary>
public sealed class MediaHomeCache
{
	private readonly PrivateJsonStore<MediaHomeSnapshot[]> store;
	private readonly SemaphoreSlim gate = new(1, 1);
	private MediaHomeSnapshot[]? snapshots;

	public MediaHomeCache(string path) => store = new(path, true, null, true);

	/// <summary>
	/// Call only while holding gate. A missing or unreadable file becomes an empty list, while
	/// cancellation still propagates.
	/// </summary>
	private async Task LoadAsync(CancellationToken token)
	{
		if (snapshots is not null) return;
		try { snapshots = await store.LoadAsync(token).ConfigureAwait(false) ?? []; }
		catch (Exception ex) when (ex is not OperationCanceledException) { snapshots = []; }
	}

	/// <summary>Only a recent snapshot for the exact list, country, and language can paint first.</summary>
	public async Task<MediaHomeSnapshot?> ReadAsync(
		string playlistId,
		string sourceKey,
		string country,
		string language,
		DateTimeOffset now,
		CancellationToken token = default)
	{
		await gate.WaitAsync(token).ConfigureAwait(false);
		try
		{
			await LoadAsync(token).ConfigureAwait(false);
			// Example: at noon, a snapshot saved 23 hours earlier matches, but one saved 25 hours
			// earlier or stamped 12:10 does not; homes with no titles in any row never match.
			return snapshots!.LastOrDefault(saved =>
				saved is not null &&
				saved.PlaylistId == playlistId &&
				saved.SourceKey == sourceKey &&
				saved.Country == country &&
				saved.Language == language &&
				now - saved.SavedAtUtc <= TimeSpan.FromHours(24) &&
				saved.SavedAtUtc <= now.AddMinutes(5) &&
				saved.Rows is { Length: > 0 } &&
				saved.Rows.Any(row => row is { Titles.Length: > 0 }));
		}
		finally { gate.Release(); }
	}

	/// <summary>Keeps the newest six source homes and only overview-sized metadata.</summary>
	public async Task SaveAsync(MediaHomeSnapshot snapshot, CancellationToken token = default)
	{
		// Null rows or titles count as empty, and dropping plot, cast and director keeps the
		// stored file small.
		var rows = (snapshot.Rows ?? [])
			.Take(6)
			.Select(row => row with
			{
				Titles = (row.Titles ?? [])
					.Take(25)
					.Select(title => title with { Plot = null, Cast = null, Director = null })
					.ToArray()
			})
			.ToArray();
		snapshot = snapshot with { Rows = rows };

		await gate.WaitAsync(token).ConfigureAwait(false);
		try
		{
			await LoadAsync(token).ConfigureAwait(false);
			// Replaces this key's entry, then keeps the six newest, so a save with an older
			// SavedAtUtc may itself be dropped.
			snapshots = snapshots!
				.Where(saved =>
					saved.PlaylistId != snapshot.PlaylistId ||
					saved.SourceKey != snapshot.SourceKey ||
					saved.Country != snapshot.Country ||
					saved.Language != snapshot.Language)
				.Append(snapshot)
				.OrderByDescending(saved => saved.SavedAtUtc)
				.Take(6)
				.ToArray();
			await store.SaveAsync(snapshots, token).ConfigureAwait(false);
		}
		finally { gate.Release(); }
	}
}
