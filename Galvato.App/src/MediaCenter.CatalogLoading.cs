/*
 * Loads the on-demand catalogs for the active playlist and keeps the combined title index, filter
 * state and rating lookups in step with them. Opening continues only for an Xtream source. It
 * resets the view state, then either restores a remembered session or starts one catalog load per
 * kind. It then rebuilds a merged index off the UI thread and refilters. The catalogVersion and
 * rebuildVersion counters let stale loads and rebuilds drop their results, and indexGate lets only
 * one rebuild publish at a time. Catalog change events are debounced through a timer into a
 * rebuild, and rating lookups run as one cancellable background fill that reports progress into
 * the status line.
 */
using System.IO;
using System.Net.Http;
using Galvato.Core;
using System.Security.Cryptography;
using LibVLCSharp.Shared;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Velopack;

namespace Galvato.App;

public partial class MediaCenter
{
    /// <summary>
    /// Keyed by playlist id and source together, so the same id with a changed source finds no
    /// session.
    /// </summary>
    readonly Dictionary<(string PlaylistId, PlaylistSource Source), CatalogSession> catalogSessions = [];
    private string ratingFillKey = "";
    string stateBase = "";
    string resultCount = "";
    (string? Kind, int[]? Years, string? Country) otherFilters = (null, [], null);
    OnDemandCatalogLoad[] loads = [];
    OnDemandCatalog?[] indexedCatalogs = [];
    /// <summary>
    /// all is the merged title list that RebuildCoreAsync publishes; shown is what the current page
    /// displays.
    /// </summary>
    OnDemandTitle[] all = [], shown = [], personalAll = [];
    /// <summary>
    /// Keyed by kind and the recent flag; cleared on every load and teardown.
    /// </summary>
    readonly Dictionary<(OnDemandKind Kind, bool Recent), OnDemandTitle[]> rankings = [];
    string page = "board";
    string submittedQuery = "";
    string personalOrder = "Zuletzt angesehen";
    OnDemandKind? selectedKind = OnDemandKind.Movie;
    int recentLimit = DiscoveryPageSize;
    /// <summary>
    /// Stays -1 until the first index is published, so the first rebuild is not skipped by the
    /// alias comparison.
    /// </summary>
    int indexedAliases = -1;
    readonly SortedSet<int> years = [];
    /// <summary>
    /// Cleared together with exhausted on every real load, so paging starts again from the
    /// beginning.
    /// </summary>
    readonly Dictionary<(OnDemandKind Kind, bool Recent), int> pageOffsets = [];
    readonly HashSet<(OnDemandKind Kind, bool Recent)> exhausted = [];
    internal Task CoverResolution { get; private set; } = Task.CompletedTask;
    public Task PreviewReady { get; private set; } = Task.CompletedTask;
    readonly HashSet<string> missingCovers = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> resolvedCovers = new(StringComparer.Ordinal);
    readonly Dictionary<string, List<WeakReference<ArtworkImage>>> waitingCovers = new(StringComparer.Ordinal);
    readonly List<OnDemandTitle> missingQueue = [];
    readonly Dictionary<ItemsControl, object?> shelfContexts = [];
    string[] availableGenres = [], matchingCountries = [];
    Dictionary<OnDemandKind, Dictionary<string, int>> countryCounts = [];
    /// <summary>
    /// CatalogChanged restarts this timer, so a burst of changes produces one rebuild 200 ms after
    /// the last change.
    /// </summary>
    readonly DispatcherTimer catalogTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    Task homeSaving = Task.CompletedTask;
    DiscoveryCatalogReader discoveryReader = new(null!);
    public Task Ready { get; private set; } = Task.CompletedTask;
    readonly SemaphoreSlim rankingGate = new(1, 1);
    readonly SemaphoreSlim indexGate = new(1, 1);
    /// <summary>
    /// Holds the latest rebuild task so LoadAsync can wait for it to finish.
    /// </summary>
    Task rebuilding = Task.CompletedTask;

    public MediaCenter()
    {
        InitializeComponent();
        InitializeCoverFallbacks();
        BrowseArea.Children.Remove(More);
        // The timer stops before rebuilding, so each restart produces exactly one tick.
        catalogTimer.Tick += async (_, _) =>
        {
            catalogTimer.Stop();
            await RebuildAsync();
        };
        UpdateNavigation();
        UpdateChoices();
    }

    // First shell opening and ordinary UI navigation. False visits are reused while the
    // active playlist is unchanged; explicit maintenance refreshes always load again.
    public Task OpenAsync(bool force = false)
    {
        openedView = true;
        // LoadAsync runs until its first await before Ready is replaced, so an await of Ready
        // inside it still sees the previous load's task.
        Ready = LoadAsync(force);
        ResumePreview();
        return Ready;
    }

    public void RefreshPlaylistDetails()
    {
        var current = Host?.ActiveEntry;
        // The entry is swapped to the host's instance only when both id and source still match, so
        // details refresh without looking like a playlist change.
        if (current != null
            && entry?.Id == current.Id
            && entry.Playlist.Source == current.Playlist.Source)
            entry = current;
        var name = current?.Name ?? Loc.T("Playlist wählen");
        // Only writes that changed something.
        if (Playlist.Content is not TextBlock header
            || !string.Equals(header.Text, name, StringComparison.Ordinal)
            || UiLocalizer.GetIgnore(header) != (current != null))
            Playlist.Content = UiText.O(PlaylistLabel(current));
    }

    // Loads the selected Xtream playlist's Film and Serie catalogs.
    async Task LoadAsync(bool force)
    {
        // With no active entry or a non-Xtream source, all catalog state is torn down and a hint
        // replaces the view.
        if (Host?.ActiveEntry is not { } selected || selected.Playlist.Source is not { Kind: "xtream" } source)
        {
            loading?.Cancel();
            filtering?.Cancel();
            // Bumping the version makes any in-flight rebuild discard its result when it checks
            // again.
            catalogVersion++;
            ClosePreview();
            // Handlers are detached before loads is dropped, so the old catalogs can no longer
            // schedule rebuilds.
            foreach (var load in loads) load.Changed -= CatalogChanged;
            showingHomeSnapshot = false;
            entry = null;
            loads = [];
            all = shown = [];
            DiscoverList.Reset();
            LibraryList.Reset();
            matchIndex = null;
            rankings.Clear();
            Shelves.ItemsSource = null;
            SearchShelves.ItemsSource = null;
            shelfContexts.Clear();
            LoadingIndicator.Visibility = Visibility.Collapsed;
            matchingCountries = [];
            availableGenres = [];
            countryCounts = [];
            Playlist.Content = UiText.O(PlaylistLabel(Host?.ActiveEntry));
            State.Text = Loc.T("Für die Mediathek eine Xtream-Playlist auswählen.");
            return;
        }
        RefreshPlaylistDetails();
        // The current state is reused only when the playlist and source are unchanged, both loads
        // exist, no refresh is forced, and either a load is running or each catalog is current or
        // still pending.
        if (entry?.Id == selected.Id
            && entry.Playlist.Source == source
            && loads.Length == 2
            && !force
            && (loading != null || loads.All(load => IsCurrentCatalog(load) || !load.Ready.IsCompleted)))
        {
            // This awaits the load that is already running, not the one being started.
            if (loading != null) await Ready;
            else await RefreshPersonalAsync();
            return;
        }
        showingHomeSnapshot = false;
        // The session is remembered before the state below is cleared, while it still describes
        // the previous playlist.
        RememberCatalogSession();
        loading?.Cancel();
        filtering?.Cancel();
        catalogTimer.Stop();
        ClosePreview();
        catalogVersion++;
        indexedCatalogs = [];
        var cancellation = new CancellationTokenSource();
        try
        {
            // loading is set before anything else, so CatalogChanged ignores events fired during
            // the load.
            loading = cancellation;
            foreach (var item in loads) item.Changed -= CatalogChanged;
            entry = selected;
            Playlist.Content = UiText.O(PlaylistLabel(selected));
            all = shown = [];
            DiscoverList.Reset();
            LibraryList.Reset();
            matchIndex = null;
            rankings.Clear();
            pageOffsets.Clear();
            exhausted.Clear();
            recentLimit = DiscoveryPageSize;
            Shelves.ItemsSource = null;
            SearchShelves.ItemsSource = null;
            shelfContexts.Clear();
            availableGenres = [];
            matchingCountries = [];
            countryCounts = [];
            try
            {
                if (force)
                {
                    // A forced refresh clears the discovery cache and refreshes the detail cache
                    // before anything is read.
                    DiscoveryReader.Clear();
                    await Owner.RefreshDetailCacheAsync();
                }
                cancellation.Token.ThrowIfCancellationRequested();
                // A startup view's country takes precedence over the country saved for this
                // playlist.
                var savedCountry = startupView?.Country ?? Host.SavedCountryFilter(entry.Id, "Mediathek");
                if (page == "personal")
                {
                    otherFilters.Country = savedCountry;
                    genre = null;
                    years.Clear();
                    country = null;
                }
                else
                {
                    otherFilters = (null, [], null);
                    country = savedCountry;
                }
                if (startupView is { } startupState)
                {
                    country = startupState.Country;
                    genre = startupState.Genre;
                    years.Clear();
                    // Only years from 1800 to 2200 survive; for example, [1799, 2001] leaves just
                    // 2001.
                    years.UnionWith((startupState.Years ?? []).Where(year => year >= 1800 && year <= 2200));
                }
                personalAll = [];
                // The cache is created once under the data directory and keeps only sources that
                // some playlist still uses.
                catalogCache ??= new(Path.Combine(Host.DataDirectory, "vod"));
                catalogCache.RetainSources(Host.Playlists.Select(item => item.Playlist.Source).OfType<PlaylistSource>());
                // A restored session skips loading entirely and goes straight to filtering.
                if (RestoreCatalogSession(selected, force))
                {
                    loading = null;
                    LoadingIndicator.Visibility = Visibility.Collapsed;
                    await FilterAsync();
                    return;
                }

                // One load per OnDemandKind value, in enum order; later code compares loads and
                // indexedCatalogs by position.
                loads = Enum.GetValues<OnDemandKind>()
                    .Select(kind => catalogCache.Get(source, kind, Owner!.Reader, force))
                    .ToArray();
                foreach (var load in loads) load.Changed += CatalogChanged;
                State.Text = Loc.T("Mediathek wird geladen …");
                LoadingIndicator.Visibility = Visibility.Visible;
                // The store and token are captured in locals, so the background task keeps using
                // them even if the fields change.
                var ratingStore = Ratings;
                var ratingToken = cancellation.Token;
                _ = Task.Run(() => ratingStore.LoadAsync(ratingToken));
                // Ranking feeds start before the saved home is shown, so both run at the same
                // time.
                var feeds = LoadRankingsAsync(cancellation.Token);
                if (!force) await ShowSavedHomeAsync(cancellation.Token);
                // WaitAsync lets cancellation end this wait even while the loads are still
                // running.
                await Task.WhenAll(loads.Select(load => load.Available)).WaitAsync(cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                await RebuildAsync();
                await feeds;
                await rebuilding;
                await Task.WhenAll(Enum.GetValues<OnDemandKind>()
                    .Select(kind => EnsureTitlesAsync(kind, newest: true, country, genre, 3, cancellation.Token)));
                cancellation.Token.ThrowIfCancellationRequested();
                loading = null;
                await FilterAsync();
                // Only a later change of either slice needs another pass.
                if (loads.Length != indexedCatalogs.Length
                    || loads.Where((_, i) => !ReferenceEquals(loads[i].State.Catalog, indexedCatalogs[i])).Any())
                    CatalogChanged();
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Other failures show the fallback message, but only if this load was not
                // superseded.
                if (!cancellation.IsCancellationRequested)
                    State.Text = Loc.T("Empfehlungen sind derzeit nicht verfügbar. Die Bibliothek und Titelsuche bleiben verfügbar.");
            }
            finally
            {
                // A newer load may have replaced loading, so only our own token is cleared.
                if (loading == cancellation) loading = null;
                if (loading == null) LoadingIndicator.Visibility = Visibility.Collapsed;
            }
        }
        finally { cancellation.Dispose(); }
    }

    async Task LoadRankingsAsync(CancellationToken token)
    {
        // Two unfiltered requests per kind, one with recent false and one with recent true.
        await Task.WhenAll(Enum.GetValues<OnDemandKind>()
            .SelectMany(k => new[] { false, true }.Select(recent => EnsureTitlesAsync(k, recent, null, null, 1, token))));
    }

    /// <summary>
    /// Posted to the dispatcher at background priority; changes are ignored while closed or while a
    /// load owns the state.
    /// </summary>
    void CatalogChanged() => Dispatcher.BeginInvoke(() =>
    {
        if (closed || loading != null) return;
        catalogTimer.Stop();
        catalogTimer.Start();
    }, DispatcherPriority.Background);

    Task RebuildAsync() => rebuilding = RebuildCoreAsync();
    /// <summary>
    /// Snapshots the entry id and versions, and incrementing rebuildVersion makes every earlier
    /// rebuild stale.
    /// </summary>
    async Task RebuildCoreAsync()
    {
        if (entry is not { } current || Host is not { } host) return;
        var identity = entry.Id;
        var version = catalogVersion;
        var rebuild = ++rebuildVersion;
        var alias = ChannelCountries.AliasVersion;
        var catalogs = loads.Select(load => load.State.Catalog).ToArray();
        // With the same alias version and the same catalog references there is nothing to reindex,
        // and FilterAsync is skipped as well.
        if (indexedAliases == alias && indexedCatalogs.Length == catalogs.Length
            && indexedCatalogs.Zip(catalogs).All(pair => ReferenceEquals(pair.First, pair.Second))) return;
        await indexGate.WaitAsync();
        try
        {
            // Checked again after acquiring the gate, because a newer load or rebuild may have
            // started while this one waited.
            if (closed || version != catalogVersion || rebuild != rebuildVersion) return;
            var prepared = await Task.Run(async () =>
            {
                OnDemandTitle[] next = [];
                foreach (var catalog in catalogs)
                {
                    // Null catalogs are skipped, and the merge yields between catalogs to keep the
                    // work cooperative.
                    if (catalog == null) continue;
                    next = [.. next, .. catalog.Titles];
                    await Task.Yield();
                }
                return (next, index: new DiscoveryMatchIndex(next), Genres: MediaGenres.Available(next),
                    CountryCounts: next.GroupBy(t => t.Kind).ToDictionary(kind => kind.Key, kind => kind.Where(t => t.CountryCode.Length > 0)
                        .GroupBy(t => t.CountryCode).ToDictionary(code => code.Key, code => code.Count())));
            });
            // Checked again after the background work, and the entry id is included because the
            // playlist may have changed.
            if (closed || entry?.Id != identity || version != catalogVersion || rebuild != rebuildVersion) return;
            all = prepared.next;
            matchIndex = prepared.index;
            availableGenres = prepared.Genres;
            indexedCatalogs = catalogs;
            indexedAliases = alias;
            _ = Task.Run(TitlesByKey);
            countryCounts = prepared.CountryCounts;
        }
        finally { indexGate.Release(); }
        // Filtering runs after the gate is released, so it cannot block the next rebuild.
        await FilterAsync();
    }

    public async Task RefreshPersonalAsync()
    {
        if (entry != null)
        {
            // A missing index or a changed alias version needs a full rebuild; otherwise
            // refiltering is enough.
            if (matchIndex is null || indexedAliases != ChannelCountries.AliasVersion)
                await RebuildAsync();
            else
                await FilterAsync();
        }
        UpdatePreviewActions();
        Host?.MoveMiniPlayerAwayFrom(Preview);
    }

    void ShowState()
    {
        State.Text = stateBase;
        // The result count appears only on the discover and personal pages, and rating progress
        // only on discover.
        ResultCount.Text = page is "discover" or "personal" ? resultCount : "";
        RatingState.Text = page == "discover" && ratingProgress is { } progress
            ? Loc.F("IMDb-Bewertungen werden geladen ({0}/{1})",
                progress.Item1.ToString("N0", Loc.Culture), progress.Item2.ToString("N0", Loc.Culture))
            : "";
    }

    void ShowCachedPage()
    {
        if (page is not ("discover" or "personal")) return;
        var list = ListFor(page);
        // The cache counts only if its key matches the current view and, on discover, the
        // submitted query matches too.
        if (list.Result is not { } cached
            || cached.Item1 != ViewKey(page)
            || page == "discover" && submittedQuery != cached.Item2) return;
        hasMore = cached.Item3;
        // Layout is forced when the box has no width yet, so rows are built against a real width.
        if (list.Box.ActualWidth <= 0) UpdateLayout();
        if (!RowsCurrent(list)) BuildRows(list, true);
        shown = list.Shown;
        resultCount = shown.Length == 0 ? "" : Loc.T($"{shown.Length:N0} Titel");
        stateBase = "";
        ShowState();
    }

    void StartRatingFill(OnDemandTitle[] titles, string key)
    {
        // A running fill for the same key is left alone rather than restarted.
        if (ratingFill != null && ratingFillKey == key) return;
        // Only the first RatingLookupLimit titles are considered, and only those the store still
        // needs to look up.
        var pending = titles.Take(RatingLookupLimit).Where(Ratings.NeedsLookup).ToArray();
        // The previous fill is cancelled even when nothing new is pending.
        ratingFill?.Cancel();
        ratingFill = null;
        ratingProgress = null;
        if (pending.Length == 0 || closed) return;
        var cancellation = ratingFill = new CancellationTokenSource();
        ratingFillKey = key;
        var lastRefresh = DateTime.UtcNow;
        var progress = new Progress<(int, int)>(value =>
        {
            // Progress from a superseded fill is ignored.
            if (ratingFill != cancellation) return;
            ratingProgress = value;
            ShowState();
            // While a rating sort is active, results refresh at most once every three seconds, and
            // only after some lookups finish.
            if (ratingOrder != 0 && value.Item1 > 0 && DateTime.UtcNow - lastRefresh > TimeSpan.FromSeconds(3))
            {
                lastRefresh = DateTime.UtcNow;
                _ = RefreshRatingsAsync();
            }
        });
        var ratingStore = Ratings;
        // The continuation runs however the fill ends and posts its cleanup back to the
        // dispatcher.
        _ = Task.Run(() => ratingStore.FillAsync(pending, progress, cancellation.Token))
            .ContinueWith(_ => Dispatcher.BeginInvoke(async () =>
            {
                // Only the fill that is still current clears the shared state and refreshes.
                if (ratingFill != cancellation) return;
                ratingFill = null;
                ratingFillKey = "";
                ratingProgress = null;
                cancellation.Dispose();
                if (!closed) await RefreshRatingsAsync();
            }, DispatcherPriority.Background), TaskScheduler.Default);
    }

    public async Task PreloadAsync()
    {
        await OpenAsync();
        if (closed || matchIndex is not { } index || ratingFill != null) return;
        // Preloading rates the non-recent movie ranking, using an empty list when none is loaded
        // yet.
        var ranked = rankings.GetValueOrDefault((OnDemandKind.Movie, false)) ?? [];
        var selected = country;
        var titles = await Task.Run(() => index.Match(ranked, selected));
        // Checked again after the await, since the view may have closed or a fill may have
        // started.
        if (!closed && ratingFill == null) StartRatingFill(titles, "preload");
    }

    async Task RefreshRatingsAsync()
    {
        // Outside discover, or while a filter or refresh is running, only the status text is
        // updated.
        if (closed || page != "discover" || filtering != null || refreshing)
        {
            ShowState();
            return;
        }
        refreshKeepsPosition = true;
        await FilterAsync();
    }

    /// <summary>
    /// Order of precedence: loading, then the first load error, then the empty-catalog message.
    /// </summary>
    string CatalogState() => loading != null || loads.Any(load => load.State.Loading) ? "Kataloge werden geladen …"
        : loads.FirstOrDefault(load => load.State.Error != null)?.State.Error ?? "Keine Filme oder Serien in dieser Playlist.";

    async Task<DiscoveryPage> SearchPublicAsync(OnDemandKind kind, string query, CancellationToken token)
    {
        try
        {
            // Reads page 0 of the public discovery results for the query.
            return await DiscoveryReader.ReadAsync(kind, false, query, 0, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { return new([], false, 0, null); }
    }
}
