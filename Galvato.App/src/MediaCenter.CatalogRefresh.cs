/*
 * Rebuilds what the media catalog pages show from the current selection, and handles opening a
 * kind and shutting the control down. RefreshCatalogAsync is the central path. It copies every
 * selection field, cancels any earlier run through the shared filtering source, then builds either
 * shelves (board and search, through ShelvesFor and MatchingTitles) or one filtered list (discover
 * and personal). After showing results it may extend the rankings through EnsureTitlesAsync and,
 * when a ranking array was replaced, run again through FilterAsync. A superseded or cancelled run
 * returns without touching the view.
 */
using System.Windows;
using System.Windows.Controls;
using Galvato.Core;

namespace Galvato.App;

public partial class MediaCenter : UserControl
{
    // ---- Mediathek ---------------------------------------------------------------------

    /// <summary>Titles per board or search shelf.</summary>
    private const int ShelfLength = 60;

    /// <summary>
    /// Only reruns the refresh; the follow-up refreshes at the end of RefreshCatalogAsync go
    /// through here.
    /// </summary>
    private Task FilterAsync() => RefreshCatalogAsync();

    /// <summary>Opens the discover page on one kind, loading the playlist's catalogs first.</summary>
    internal async Task OpenKindAsync(OnDemandKind kind, bool refresh)
    {
        // The genre is cleared together with the kind so a genre chosen for another kind does not
        // carry over; navigation waits until OpenAsync has finished.
        selectedKind = kind;
        genre = null;
        await OpenAsync(refresh);
        await NavigateAsync("discover");
    }

    /// <summary>Stops every load and waits until the catalog cache has saved.</summary>
    internal async Task CloseAsync()
    {
        // Cancels and stops everything first, then awaits homeSaving before disposing the cache,
        // so a pending home save is not cut off by the disposal.
        closed = true;
        loading?.Cancel();
        filtering?.Cancel();
        ratingFill?.Cancel();
        CancelPreview();
        catalogTimer.Stop();
        missingTimer?.Stop();
        await homeSaving;
        if (catalogCache is not null) await catalogCache.DisposeAsync();
    }

    /// <summary>
    /// Only reorders the arguments for ExtendRankingAsync.
    /// </summary>
    private Task EnsureTitlesAsync(OnDemandKind kind, bool newest, string? selectedCountry, string? selectedGenre, int count, CancellationToken token) =>
        ExtendRankingAsync(selectedCountry, selectedGenre, kind, newest, count, token);

    /// <summary>
    /// A genre narrows the ranking, so a further page may be needed before matching; search
    /// results are not the ranking and stay as they are.
    /// </summary>
    private Task EnsureRankingsAsync(OnDemandTitle[] titles, OnDemandKind kind, string? selectedGenre, bool newest, CancellationToken token) =>
        selectedGenre is null || titles != rankings.GetValueOrDefault((kind, newest))
            ? Task.CompletedTask
            : EnsureTitlesAsync(kind, newest, null, selectedGenre, DiscoveryPageSize, token);

    /// <summary>
    /// The ranked titles (or the search results) that the playlist offers, in ranking order,
    /// narrowed to the kind and genre.
    /// </summary>
    private OnDemandTitle[] MatchingTitles(OnDemandTitle[] titles, DiscoveryPage? found, DiscoveryMatchIndex? index, OnDemandKind? kind, string? selectedCountry, string? selectedGenre, string? query = null)
    {
        // With neither an index nor search results there is nothing to match against.
        if (index is null && found is null) return [];
        // Without search results the ranking is matched against the index for the country; with
        // results, MergeSearch combines them with the index, using submittedQuery when no query is
        // passed.
        var matched = found is null ? index!.Match(titles, selectedCountry) : MergeSearch(index!, found, kind.GetValueOrDefault(), query ?? submittedQuery, selectedCountry!);
        // A null kind keeps titles of every kind; the genre test is applied in either case.
        return matched.Where(t => (kind == null || t.Kind == kind) && MediaGenres.Matches(t, selectedGenre)).ToArray();
    }

    /// <summary>
    /// The whole catalog of the kind behind the ranked matches, so discover offers every title of
    /// the playlist even when no ranking could be loaded.
    /// </summary>
    private static OnDemandTitle[] RankedTitles(OnDemandTitle[] matched, DiscoveryMatchIndex? index, OnDemandKind? kind, string? selectedCountry, string? selectedGenre) =>
        index is null || kind is not { } selected ? matched
            : index.Browse(selected, matched, selectedCountry).Where(t => MediaGenres.Matches(t, selectedGenre)).ToArray();

    private IEnumerable<string> GenreChoices(OnDemandKind? kind, string? selectedCountry)
    {
        // An empty code set means no country restriction, so genre choices then come from all
        // titles of the kind.
        var codes = CountrySelection.Codes(selectedCountry);
        return MediaGenres.Available(all.Where(t => (kind == null || t.Kind == kind) && (codes.Count == 0 || codes.Contains(t.CountryCode))));
    }

    /// <summary>
    /// A run counts as superseded once a newer refresh has replaced filtering, or once its own
    /// source was cancelled, for example by CloseAsync.
    /// </summary>
    private Task<bool> IsSupersededAsync(CancellationTokenSource source) =>
        Task.FromResult(filtering != source || source.IsCancellationRequested);

    /// <summary>
    /// All four tests must hold; a null kind and an empty code set each mean no restriction on that
    /// field.
    /// </summary>
    private static bool MatchesFilters(OnDemandTitle title, ISet<string> codes, OnDemandKind? kind, string? selectedGenre, IReadOnlySet<int> selectedYears) =>
        (kind == null || title.Kind == kind)
        && (codes.Count == 0 || codes.Contains(title.CountryCode))
        && MediaGenres.Matches(title, selectedGenre)
        && DiscoveryMatchIndex.InYears(title, selectedYears);

    /// <summary>
    /// An empty year set returns the same array instead of a filtered copy.
    /// </summary>
    private static OnDemandTitle[] FilterYears(OnDemandTitle[] titles, IReadOnlySet<int> selectedYears) =>
        selectedYears.Count == 0 ? titles : titles.Where(t => DiscoveryMatchIndex.InYears(t, selectedYears)).ToArray();

    private static OnDemandTitle[] OrderByRating(OnDemandTitle[] titles, int rating) => DiscoveryMatchIndex.ByRating(titles, rating > 0);

    /// <summary>Carries the personal watch state (progress, watched, watchlist) into the shown titles.</summary>
    private static OnDemandTitle[] WithPersonalState(OnDemandTitle[] visible, MediaLibrary? personal) =>
        personal?.Select(visible, MediaShelf.All, MediaSort.Provider) ?? visible;

    /// <summary>How many titles of the ranking the playlist offers for the country and genre.</summary>
    private int LoadedCount(OnDemandTitle[]? ranked, string? selectedCountry, string? selectedGenre) =>
        matchIndex is { } index ? CountMatches(index, ranked ?? [], selectedCountry, selectedGenre) : 0;

    /// <summary>
    /// One shelf per kind: on the board the popular or the newest ranked titles the playlist
    /// offers, on the search page the matches of the submitted query.
    /// </summary>
    private IEnumerable<Task<HubShelf>> ShelvesFor(bool recentRow, string target, string? selectedCountry, string? selectedGenre, MediaLibrary? personal, CancellationToken token)
    {
        // The index and query are read once before the async lambdas, so every shelf of one call
        // uses the same values even if the fields change while searches are awaited.
        var index = matchIndex;
        string query = submittedQuery;
        // Select is lazy: one task per OnDemandKind value, started only when the caller enumerates
        // the result (ToArray in RefreshCatalogAsync).
        return Enum.GetValues<OnDemandKind>().Select(async kind =>
        {
            // Only the search page queries the public search per kind; the board works on the
            // ranking stored under (kind, recentRow).
            DiscoveryPage? found = target == "search" ? await SearchPublicAsync(kind, query, token) : null;
            var ranked = rankings.GetValueOrDefault((kind, recentRow)) ?? [];
            // Matching runs on the thread pool and keeps at most ShelfLength (60) titles per
            // shelf.
            var titles = await Task.Run(() => MatchingTitles(ranked, found, index, kind, selectedCountry, selectedGenre, query).Take(ShelfLength).ToArray(), token);
            string name = target == "search"
                ? kind == OnDemandKind.Movie ? "Filme" : "Serien"
                : kind == OnDemandKind.Movie ? recentRow ? "Neue Filme" : "Beliebte Filme" : recentRow ? "Neue Serien" : "Beliebte Serien";
            return new HubShelf(Loc.T(name), kind, recentRow, WithPersonalState(titles, personal));
        });
    }

    private void UpdateMoreVisibility() =>
        More.Visibility = page == "discover" && hasMore ? Visibility.Visible : Visibility.Collapsed;

    private void UpdateMoreLabel() =>
        MoreLabel.Text = Loc.T(refreshing ? "Titel werden geladen …" : "Weitere Titel laden");

    /// <summary>
    /// Reloads the titles of the current page. A failed or superseded request leaves the
    /// previous view in place.
    /// </summary>
    private async Task RefreshCatalogAsync()
    {
        // The keep-position flag is read and reset at once, so it applies to this one refresh
        // only.
        bool keepPosition = refreshKeepsPosition;
        refreshKeepsPosition = false;
        // The new source becomes the owner of filtering; IsSupersededAsync and the finally block
        // compare against it.
        filtering?.Cancel();
        using var source = new CancellationTokenSource();
        filtering = source;
        var token = source.Token;
        // Every selection field is copied before the first await, so the whole run works on one
        // consistent selection even when the user changes it meanwhile.
        var index = matchIndex;
        string query = submittedQuery;
        string currentPage = page;
        var kind = selectedKind;
        string? selectedGenre = genre;
        string? selectedCountry = country;
        string order = personalOrder;
        bool newest = recent;
        int rating = ratingOrder;
        HashSet<int> selectedYears = new(years);
        (OnDemandKind?, string?, string?, bool, int, string) selectedView =
            (kind, selectedCountry, selectedGenre, newest, rating, string.Join(",", selectedYears.Order()));
        string viewKey = ViewKey(currentPage);
        // When the view changes, the discover limit falls back to one page. Years are joined in
        // sorted order, so {2021, 2019} and {2019, 2021} both give "2019,2021" and count as the
        // same view.
        if (recentSelection != selectedView)
        {
            recentSelection = selectedView;
            recentLimit = DiscoveryPageSize;
        }
        UpdatePosterMetrics();
        var personal = Host?.GetMediaLibrary(entry?.Id ?? "");
        var choices = new HashSet<string>();
        try
        {
            // The settings page shows no titles; returning here still runs the finally block.
            if (currentPage == "settings")
                return;
            await Ratings.LoadAsync(token);
            if (currentPage == "board" || currentPage == "search")
            {
                var shelves = new List<HubShelf>();
                // The continue shelf exists only on the board with a personal library; it is drawn
                // from all titles and added first, so it precedes the kind shelves.
                if (currentPage == "board" && personal != null)
                {
                    var candidates = all;
                    var watchNext = await Task.Run(() => personal.Select(candidates, MediaShelf.Continue, MediaSort.Provider), token);
                    if (watchNext.Length > 0)
                        shelves.Add(new HubShelf(Loc.T("Fortsetzen"), OnDemandKind.Movie, false, watchNext, true));
                }
                // Search builds one shelf per kind; the board builds two per kind, popular and
                // newest.
                var tasks = (currentPage == "search" ? [false] : new[] { false, true })
                    .SelectMany(recentRow => ShelvesFor(recentRow, currentPage, selectedCountry, selectedGenre, personal, token))
                    .ToArray();
                shelves.AddRange(await Task.WhenAll(tasks));
                if (await IsSupersededAsync(source))
                    return;
                token.ThrowIfCancellationRequested();
                // While a saved home snapshot is showing, an all-empty result during a load or
                // after a failed load keeps the snapshot and only changes the status text.
                if (currentPage == "board" && showingHomeSnapshot && shelves.All(row => row.Titles.Length == 0)
                    && (loading != null || loads.Any(load => load.State.Error != null)))
                {
                    State.Text = Loc.T(loading == null
                        ? "Gespeicherte Übersicht · Aktualisierung derzeit nicht möglich."
                        : "Gespeicherte Übersicht · Inhalte werden aktualisiert …");
                    return;
                }
                showingHomeSnapshot = false;
                UpdateShelves(shelves, currentPage);
                if (currentPage == "board")
                    RememberHome(shelves);
                // Precedence: an empty catalog reports CatalogState, all-empty shelves report
                // loading or no matches, otherwise the text is cleared.
                State.Text = Loc.T(all.Length == 0
                    ? CatalogState()
                    : shelves.All(r => r.Titles.Length == 0)
                        ? loading != null
                            ? "Empfehlungen werden geladen …"
                            : currentPage == "search"
                                ? "Keine passenden Titel in dieser Playlist."
                                : "Keine passenden Empfehlungen verfügbar. Über Entdecken oder die Suche stehen die Titel deiner Playlist zur Verfügung."
                        : "");
            }
            else
            {
                OnDemandTitle[] values;
                if (currentPage == "personal")
                {
                    // The personal page shows its whole list, so there is never a further page;
                    // personalAll keeps the unfiltered titles.
                    var owned = await Task.Run(() => PersonalTitles(personal!, null, order), token);
                    hasMore = false;
                    personalAll = owned;
                    var codes = CountrySelection.Codes(selectedCountry);
                    values = owned.Where(t => MatchesFilters(t, codes, kind, selectedGenre, selectedYears)).ToArray();
                    // Country choices come from the owned titles with a non-empty code, without
                    // duplicates, sorted by country name.
                    matchingCountries = owned
                        .Select(t => t.CountryCode)
                        .Where(c => c.Length > 0)
                        .Distinct()
                        .OrderBy(OnDemandCountries.Name)
                        .ToArray();
                }
                else
                {
                    token.ThrowIfCancellationRequested();
                    // A query replaces the ranking with public search results; without one the
                    // ranking for (kind, newest) is used, or an empty array.
                    DiscoveryPage? found = query.Length > 0
                        ? await SearchPublicAsync(kind.GetValueOrDefault(), query, token)
                        : null;
                    var publicTitles = found?.Titles
                        ?? rankings.GetValueOrDefault((kind.GetValueOrDefault(), newest))
                        ?? Array.Empty<OnDemandTitle>();
                    // The newest flag is passed only for plain browsing; EnsureRankingsAsync does
                    // nothing for search results or when no genre is set.
                    await EnsureRankingsAsync(publicTitles, kind.GetValueOrDefault(), selectedGenre, newest && query.Length == 0, token);
                    values = await Task.Run(() => MatchingTitles(publicTitles, found, index, kind, selectedCountry, selectedGenre), token);
                    // Popular discover without a query widens the matches to the whole catalog of
                    // the kind and collects the genre choices.
                    if (!newest && query.Length == 0)
                    {
                        var matched = values;
                        values = await Task.Run(() => RankedTitles(matched, index, kind, selectedCountry, selectedGenre), token);
                        choices.UnionWith(await Task.Run(() => GenreChoices(kind, selectedCountry), token));
                    }
                    // Further titles are offered only when browsing without a query, with a
                    // ranking that is neither marked exhausted nor empty.
                    hasMore = query.Length == 0
                        && !exhausted.Contains((kind.GetValueOrDefault(), newest))
                        && publicTitles.Length != 0;
                }
                if (currentPage != "personal" && await IsSupersededAsync(source))
                    return;
                var selected = values;
                // The year filter runs after matching on every list page.
                values = await Task.Run(() => FilterYears(selected, selectedYears), token);
                token.ThrowIfCancellationRequested();
                // Rating order applies only to discover without a query and a non-zero rating.
                if (currentPage == "discover" && query.Length == 0 && rating != 0)
                {
                    var unrated = values;
                    values = await Task.Run(() => OrderByRating(unrated, rating), token);
                }
                if (currentPage == "discover" && query.Length == 0)
                    StartRatingFill(values, selectedView.ToString());
                // A total of -1 means no pool. With recentLimit at 100 and ColumnReserve at 10,
                // 500 matches keep the first 110 titles while total stays 500.
                int total = -1;
                if (currentPage == "discover" && query.Length == 0)
                {
                    total = values.Length;
                    values = values.Take(recentLimit + ColumnReserve).ToArray();
                }
                if (currentPage != "personal")
                {
                    var visible = values;
                    // Titles on the personal page already come from the library, so only other
                    // pages get the watch state merged in.
                    values = await Task.Run(() => WithPersonalState(visible, personal), token);
                }
                token.ThrowIfCancellationRequested();
                var list = ListFor(currentPage);
                if (currentPage == "discover")
                {
                    // The pool is kept only when a total was recorded; SliceDiscover then cuts it
                    // to the column count for the current box width.
                    list.Pool = total >= 0 ? values : null;
                    list.PoolTotal = total;
                    if (list.Pool != null)
                        values = SliceDiscover(list, ColumnsFor(list.Box.ActualWidth));
                }
                // Existing rows are updated in place when they are current and TryUpdate accepts
                // the values; otherwise rows are rebuilt, keeping the position only on discover.
                if (RowsCurrent(list) && list.Box.ItemsSource is CoverRows rows && rows.TryUpdate(values))
                {
                    list.Shown = values;
                    UpdatePosterMetrics();
                    UpdateMoreVisibility();
                    UpdateMoreLabel();
                }
                else
                {
                    list.Shown = values;
                    BuildRows(list, keepPosition && currentPage == "discover");
                }
                shown = values;
                // Records the view key, query and hasMore the shown list was built for.
                list.Result = (viewKey, query, hasMore);
                // With no titles the count is blank, and the status explains why: an empty
                // catalog, a running load, or no match.
                resultCount = values.Length == 0 ? "" : Loc.T($"{values.Length:N0} Titel");
                stateBase = values.Length == 0
                    ? Loc.T(all.Length == 0
                        ? CatalogState()
                        : loading != null ? "Mediathek wird geladen …" : "Keine Titel für diese Auswahl.")
                    : "";
                ShowState();
                UpdateMoreVisibility();
            }
            UpdateChoices();
            // After the board is shown and no load runs, each kind's ranking is extended; a
            // replaced ranking array (compared by reference, in the same enum order) triggers
            // another refresh.
            if (currentPage == "board" && loading == null)
            {
                var before = Enum.GetValues<OnDemandKind>().Select(k => rankings.GetValueOrDefault((k, newest))).ToArray();
                await Task.WhenAll(Enum.GetValues<OnDemandKind>().Select(k => EnsureTitlesAsync(k, newest, selectedCountry, selectedGenre, DiscoveryPageSize, token)));
                token.ThrowIfCancellationRequested();
                if (Enum.GetValues<OnDemandKind>().Where((k, i) => before[i] != rankings.GetValueOrDefault((k, newest))).Any())
                    await FilterAsync();
            }
            // Popular discover keeps loading until the matches reach the target. With country
            // counts of 300 and 50 and no country chosen, the target is 350, capped at
            // DiscoveryLimit.
            if (currentPage == "discover" && !newest && query.Length == 0 && loading == null)
            {
                var selectedKindValue = kind.GetValueOrDefault();
                var counts = countryCounts.GetValueOrDefault(selectedKindValue);
                int target = Math.Min(DiscoveryLimit, selectedCountry == null
                    ? counts?.Values.Sum() ?? 0
                    : counts?.GetValueOrDefault(selectedCountry) ?? 0);
                var before = rankings.GetValueOrDefault((selectedKindValue, newest));
                if (!exhausted.Contains((selectedKindValue, newest))
                    && await Task.Run(() => LoadedCount(before, selectedCountry, selectedGenre), token) < target)
                {
                    // The label shows loading at once; the finally block resets it through
                    // UpdateMoreLabel.
                    MoreLabel.Text = Loc.T("Titel werden geladen …");
                    await EnsureTitlesAsync(selectedKindValue, newest, selectedCountry, selectedGenre, target, token);
                    token.ThrowIfCancellationRequested();
                    if (before != rankings.GetValueOrDefault((selectedKindValue, newest)))
                        await FilterAsync();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Other failures show a message only when the run was not cancelled; the previous view
            // stays in place.
            if (!token.IsCancellationRequested)
                State.Text = Loc.T("Die Auswahl konnte nicht geladen werden. Bitte erneut versuchen.");
        }
        finally
        {
            // Only the run that still owns filtering clears it and hides the indicator, so a newer
            // run's state is left alone.
            if (filtering == source)
            {
                filtering = null;
                UpdateMoreLabel();
                if (loading == null)
                    LoadingIndicator.Visibility = Visibility.Collapsed;
            }
        }
    }
}
