/*
 * Loads and caches on-demand catalogs per account and kind, and publishes each stage of a load as
 * an immutable state snapshot. OnDemandCatalogCache hands out one OnDemandCatalogLoad per key. It
 * reuses a load while it is still running, or while it holds a complete, error-free catalog under
 * 24 hours old; otherwise it starts a new load seeded with the previous complete catalog. Each
 * load first shows the seed or the stored file and stops there if that data is fresh and no
 * refresh is forced. Otherwise it reads from the server, reports partial catalogs until the full
 * one arrives, then saves it. Dropped loads are cancelled and kept as Ready tasks so disposal can
 * await them.
 */
using System.Security.Cryptography;
using System.Text;

namespace Galvato.Core;

/// <summary>
/// WatchedSinceUtc is null unless Completed; a completed entry uses CompletedAtUtc, else
/// UpdatedAtUtc only at PositionMs 0, so Completed with PositionMs 5000 and no CompletedAtUtc
/// yields null.
/// </summary>
public sealed record OnDemandProgress(
    string PlaylistId,
    string MediaId,
    OnDemandKind Kind,
    string Name,
    long PositionMs,
    long DurationMs,
    DateTimeOffset UpdatedAtUtc,
    string? TitleId = null,
    bool Completed = false,
    OnDemandEpisode? Episode = null,
    int PlayCount = 0,
    DateTimeOffset? CompletedAtUtc = null)
{
    /// <summary>Legacy data stores only the date of viewing, not when playback began.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DateTimeOffset? WatchedSinceUtc => Completed ? CompletedAtUtc ?? (PositionMs > 0 ? null : UpdatedAtUtc) : null;
}

/// <summary>
/// Partial marks a catalog taken from progress reports; Error can sit beside a complete catalog
/// when only saving failed.
/// </summary>
public sealed record CatalogLoadState(
    OnDemandCatalog? Catalog,
    bool Loading,
    bool Partial = false,
    string? Error = null);

/// <summary>Single account/kind catalog load shared by every page and backpage instance.</summary>
public sealed class OnDemandCatalogLoad
{
    public string Key { get; }
    /// <summary>
    /// Pairs with the Volatile.Write in Publish so readers on other threads see the latest whole
    /// snapshot.
    /// </summary>
    public CatalogLoadState State => Volatile.Read(ref state);
    /// <summary>Completes after local data, if any, has been published.</summary>
    public Task Available => available.Task;
    /// <summary>Completes when the server refresh ends and any save has been attempted.</summary>
    public Task Ready { get; }
    public event Action? Changed;
    private CatalogLoadState state;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Asynchronous continuations keep awaiters of Available from running inline inside the loading
    /// thread's TrySetResult call.
    /// </summary>
    private readonly TaskCompletionSource available = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal OnDemandCatalogLoad(string key, string directory, PlaylistSource source, OnDemandKind kind,
        OnDemandReader reader, OnDemandCatalog? seed, bool force)
    {
        Key = key;
        // Loading starts true even with a seed, and a seed completes Available at once because it
        // is already in state.
        state = new CatalogLoadState(seed, true);
        if (seed is not null)
        {
            available.TrySetResult();
        }

        // The finally completes Available even when loading fails or is cancelled, so awaiters
        // never wait forever; repeated TrySetResult calls are harmless.
        Ready = Task.Run(async () =>
        {
            try
            {
                await StartAsync(directory, key, source, kind, reader, seed, force).ConfigureAwait(false);
            }
            finally
            {
                available.TrySetResult();
            }
        });
    }

    internal void Cancel()
    {
        // Only signals; StartAsync swallows the cancellation without publishing, so State keeps
        // its last value, possibly still Loading.
        cancellation.Cancel();
    }

    /// <summary>
    /// Copies the title array lazily on the first changed title and returns the same catalog
    /// instance when no SourceCountry differs or no display code is found.
    /// </summary>
    internal static OnDemandCatalog WithCurrentCountries(OnDemandCatalog catalog)
    {
        OnDemandTitle[] titles = catalog.Titles;
        OnDemandTitle[]? changed = null;
        for (var i = 0; i < titles.Length; i++)
        {
            if (!OnDemandCountries.HasWordPrefix(titles[i].Name))
            {
                continue;
            }

            var display = OnDemandCountries.Display(titles[i].Name, titles[i].Category);
            if (display.Code.Length == 0 || titles[i].SourceCountry == display.Code)
            {
                continue;
            }

            changed ??= (OnDemandTitle[])titles.Clone();
            changed[i] = titles[i] with { SourceCountry = display.Code };
        }

        return changed is null ? catalog : catalog with { Titles = changed };
    }

    private async Task StartAsync(string directory, string key, PlaylistSource source, OnDemandKind kind,
        OnDemandReader reader, OnDemandCatalog? seed, bool force)
    {
        CancellationToken token = cancellation.Token;
        var store = new PrivateJsonStore<OnDemandCatalog>(
            Path.Combine(directory, key + ".dat"), true, CoreJsonContext.Default.OnDemandCatalog);
        OnDemandCatalog? saved = seed;
        try
        {
            // A seed skips the disk read; any read failure other than cancellation counts as
            // having no local data.
            if (saved is null)
            {
                try
                {
                    saved = await store.LoadAsync(token).ConfigureAwait(false);
                    if (saved is not null)
                    {
                        saved = WithCurrentCountries(saved);
                    }
                }
                // Cancellation is intentionally cooperative, not a catalog load failure.
                catch (OperationCanceledException) { throw; }
                catch { }
            }

            token.ThrowIfCancellationRequested();
            if (saved is not null)
            {
                Publish(new CatalogLoadState(saved, true));
                available.TrySetResult();
            }

            // Catalogs can be large. Fresh local data is searchable without a full
            // round trip; a Lade-Button / pull refresh still forces one immediately.
            if (!force && saved is not null && DateTimeOffset.UtcNow - saved.LoadedAtUtc <= TimeSpan.FromHours(24))
            {
                Publish(new CatalogLoadState(saved, false));
                return;
            }

            var progress = new CatalogProgress(value =>
            {
                // Partial results are shown only when nothing was stored, so a smaller partial
                // catalog never replaces stored data on screen.
                if (saved is null && !token.IsCancellationRequested)
                {
                    // Surface the first titles while the complete catalog is
                    // still loading.
                    Publish(new CatalogLoadState(value, true, true));
                }
            });
            OnDemandCatalog catalog = await reader
                .CatalogAsync(source, kind, token, progress)
                .ConfigureAwait(false);
            // Checking again here stops a cancelled load from publishing over the state of a newer
            // load.
            token.ThrowIfCancellationRequested();
            Publish(new CatalogLoadState(catalog, false));
            // A failed save keeps the loaded catalog and only adds a message.
            try { await store.SaveAsync(catalog, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch { Publish(new CatalogLoadState(catalog, false, false, "Katalog geladen. Lokale Speicherung fehlgeschlagen.")); }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // InvalidDataException messages reach the user, other failures get a generic text; the
            // previous catalog is kept via the with copy.
            Publish(State with { Loading = false, Error = exception is InvalidDataException ? exception.Message : "Katalog konnte nicht geladen werden." });
        }
    }

    private void Publish(CatalogLoadState value)
    {
        Volatile.Write(ref state, value);
        // Handlers run on the publishing thread, usually a thread-pool thread.
        Changed?.Invoke();
    }

    private sealed class CatalogProgress(Action<OnDemandCatalog> report) : IProgress<OnDemandCatalog>
    {
        public void Report(OnDemandCatalog value) => report(value);
    }
}

/// <summary>Keeps account catalogs and otherwise follows active logins.</summary>
public sealed class OnDemandCatalogCache : IAsyncDisposable
{
    /// <summary>
    /// recent runs from least to most recently requested because Get moves reused loads to the end;
    /// retired holds Ready tasks of dropped loads.
    /// </summary>
    private readonly List<OnDemandCatalogLoad> recent = [];
    private readonly List<Task> retired = [];
    private string directory;
    public OnDemandCatalogCache(string directory) => this.directory = directory;

    public void RetainSources(IEnumerable<PlaylistSource> sources)
    {
        // Every kind of each kept source stays; loads for any other key are cancelled.
        HashSet<string> keys = sources
            .SelectMany(source => Enum.GetValues<OnDemandKind>().Select(kind => Key(source, kind)))
            .ToHashSet(StringComparer.Ordinal);
        foreach (OnDemandCatalogLoad load in recent.Where(load => !keys.Contains(load.Key)).ToArray())
        {
            recent.Remove(load);
            load.Cancel();
            retired.Add(load.Ready);
        }
        retired.RemoveAll(task => task.IsCompleted);
    }

    public static string Key(PlaylistSource source, OnDemandKind kind)
    {
        // Key is an uppercase hex SHA-256 of location, user, password and kind, so the password
        // never appears in the file name.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            source.Location + "\n" + source.Username + "\n" + source.Password + "\n" + kind.ToString()));
        return Convert.ToHexString(hash);
    }

    public OnDemandCatalogLoad Get(PlaylistSource source, OnDemandKind kind, OnDemandReader reader,
        bool force = false)
    {
        string key = Key(source, kind);
        OnDemandCatalogLoad? existing = recent.FirstOrDefault(item => item.Key == key);
        if (existing is not null)
        {
            // A running load is always reused, even when force is set; a finished one only if
            // complete, error-free, under 24 hours old and not forced.
            bool fresh = !existing.Ready.IsCompleted || (!force &&
                existing.State is { Catalog.LoadedAtUtc: var loaded, Partial: false, Error: null } &&
                DateTimeOffset.UtcNow - loaded <= TimeSpan.FromHours(24));
            if (fresh)
            {
                recent.Remove(existing);
                recent.Add(existing);
                return existing;
            }

            // Reaching here means Ready has completed, so the stale load needs no cancelling.
            recent.Remove(existing);
        }

        retired.RemoveAll(task => task.IsCompleted);
        var load = new OnDemandCatalogLoad(key, directory, source, kind, reader,
            existing?.State is { Partial: false, Catalog: { } catalog } ? catalog : null, force);
        recent.Add(load);
        return load;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (OnDemandCatalogLoad load in recent)
        {
            load.Cancel();
        }

        // Waits for every current and retired load to finish after cancelling the current ones.
        await Task.WhenAll(recent.Select(load => load.Ready).Concat(retired)).ConfigureAwait(false);
    }
}
