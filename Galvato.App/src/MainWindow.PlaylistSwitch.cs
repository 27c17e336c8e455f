/*
 * Manages the main window's per-playlist state: watch history, interface language, media-language
 * discovery, playlist import and switching, EPG loading and the programme summary.
 * SwitchPlaylistAsync serializes switches through the playlistChanges semaphore and drops stale
 * ones with a request counter. It prepares the country and browser indexes, then commits the new
 * active playlist and starts LoadEpgAsync. LoadEpgAsync uses its own epgRequest counter, so a load
 * that finishes after another playlist was chosen is discarded. StoreActiveEntry copies the live
 * playlist and favorites back into the libraries list, and must run before that list entry is
 * replaced or edited. Changes are persisted through QueueSave or SaveAsync.
 */
using System.Net.Http;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Velopack;
using Galvato.Core;

namespace Galvato.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new array holding only the visits whose PlaylistId equals the active playlist id.
    /// </summary>
    public WatchHistoryEntry[] GetActiveHistory() => GetHistory().Where(visit => visit.PlaylistId == activeId).ToArray();
    /// <summary>
    /// Writes only while the history pane is visible; N0 adds group separators, so 1234 of 5000
    /// shows as "1,234 / 5,000" under an English culture.
    /// </summary>
    public void SetHistoryCount(int count, int total) { if (historyVisible) CountText.Text = Loc.T($"{count:N0} / {total:N0}"); }
    public void ShowHistoryError(string error) => Status.Text = Loc.T(error);
    /// <summary>
    /// Prunes at most once per calendar day, where the day comes from WatchHistory.InBerlin. The
    /// date is stored before Prune runs, so later calls that day return early even if Prune found
    /// nothing. Saving and the pane refresh happen only when Prune reports a change.
    /// </summary>
    private void ExpireHistory() { var utc = DateTimeOffset.UtcNow; var date = DateOnly.FromDateTime(WatchHistory.InBerlin(utc).DateTime); if (historyPrunedDate == date) return; historyPrunedDate = date; if (history.Prune(utc)) { QueueSave(); if (historyVisible) _ = HistoryPane.RefreshAsync(); } }
    public async Task ClearHistoryAsync()
    {
        if (ActiveEntry?.Id is not { } id) return;
        // Clears only the active playlist's visits, then notifies listeners and repaints before
        // the awaited save.
        history.Clear(id);
        HistoryChanged?.Invoke();
        await HistoryPane.RefreshAsync();
        await SaveAsync();
    }
    private void ObserveHistory(PlaybackSnapshot snapshot, DateTimeOffset utc)
    {
        // Records a visit only while a real playback is expected and actually playing, outside a
        // switch, and at most once per switchGeneration.
        if (!expectingPlayback || switching || playing is null || playingProfileId is null
            || snapshot.State != LibVLCSharp.Shared.VLCState.Playing || recordedHistoryGeneration == switchGeneration) return;
        // The generation is consumed before the profile lookup and Record. If the profile is
        // missing or Record returns false, nothing is retried until switchGeneration changes.
        recordedHistoryGeneration = switchGeneration;
        if (libraries.FirstOrDefault(item => item.Id == playingProfileId) is not { } profile
            || !history.Record(profile.Id, profile.Name, playing, utc)) return;
        // Saves and notifies only when Record reports that history changed.
        QueueSave();
        HistoryChanged?.Invoke();
        if (historyVisible) _ = HistoryPane.RefreshAsync();
    }
    private async void History_Click(object sender, RoutedEventArgs e)
    {
        // The finally block reveals the sidebar even when the refresh throws, so the transition
        // never stays half-finished.
        var transition = BeginSidebarTransition(3);
        try { ShowHistory(); await HistoryPane.RefreshAsync(); }
        finally { SidebarAnimation.Reveal(transition); }
    }
    private void ShowHistory()
    {
        // Cancels the pending category transition and search first, so neither can repaint the
        // channel list this method is about to hide.
        CancelCategoryTransition();
        searchCancellation?.Cancel();
        historyVisible = true;
        countriesVisible = false;
        // A chained assignment collapses all four elements at once.
        ListEmpty.Visibility = ToggleCategoriesButton.Visibility = CountryPane.Visibility = ChannelList.Visibility = Visibility.Collapsed;
        CountrySelectionBar.Visibility = Visibility.Collapsed;
        HistoryPane.Visibility = Visibility.Visible;
        SelectionHint.Text = Loc.T("Kanal per Doppelklick oder Enter abspielen");
        UpdateTabs();
    }
    /// <summary>
    /// Returns null on success, otherwise a German message for the caller to show. Checks run in
    /// order: busy loading, engine missing, playlist gone, channel not uniquely resolvable, switch
    /// failed.
    /// </summary>
    public async Task<string?> PlayHistoryAsync(WatchHistoryEntry visit)
    {
        if (closing || restoring || importCancellation is not null) return "Playlist wird gerade geladen. Danach erneut versuchen.";
        if (playback is null) return "Die Videoengine ist noch nicht bereit.";
        if (libraries.FirstOrDefault(item => item.Id == visit.PlaylistId) is not { } entry) return "Die zugehörige Playlist ist nicht mehr vorhanden.";
        if (WatchHistory.Resolve(visit, entry) is not { } channel) return "Der Kanal ist in dieser Playlist nicht mehr eindeutig verfügbar.";
        // SwitchPlaylistAsync can return without switching (import running, newer request, entry
        // removed, closing), so activeId is checked again afterwards.
        if (activeId != entry.Id) await SwitchPlaylistAsync(entry.Id);
        if (activeId != entry.Id) return "Die Playlist konnte nicht gewechselt werden.";
        await PlayChannelAsync(channel);
        return null;
    }
    public string UiLanguage => Loc.Language;
    public void SetUiLanguage(string language)
    {
        // An unchanged language skips saving and the full UI refresh.
        if (language == Loc.Language) return;
        Loc.SetLanguage(language);
        // Persists Loc.Language as read after SetLanguage, not the raw argument, so whatever value
        // Loc accepted is stored.
        UiLocalizer.SaveLanguage(DataDirectory, Loc.Language);
        QueueSave();
        _ = RefreshLanguageAsync();
    }
    private async Task RefreshLanguageAsync()
    {
        if (closing) return;
        UpdateTabs(); UpdateFavorite(); UpdateProgrammeSummary(); RefreshHeader();
        await FilterAsync();
        // Checked again after the awaited filter, because the window may have started closing
        // meanwhile.
        if (closing) return;
        await VodLibrary.RefreshPersonalAsync();
        settingsPane?.Refresh(); UiLocalizer.Apply(this); UpdateChannelSearchLabel(); UpdateLayout(); LayoutSidebarTabs();
    }
    public Task<MediaLanguage[]> MediaLanguagesAsync()
    {
        // Loaded hub country codes take precedence and are recomputed on every call. Otherwise a
        // non-empty cached array is returned. Otherwise all concurrent callers share one scan
        // task.
        if (VodLibrary.Hub.CountryCodes is { Length: > 0 } loaded) return Task.FromResult(mediaLanguages = MediaLanguages.FromCountries(loaded));
        if (mediaLanguages is { Length: > 0 }) return Task.FromResult(mediaLanguages);
        return mediaLanguageScan ?? (mediaLanguageScan = ScanMediaLanguagesAsync());
    }
    private async Task<MediaLanguage[]> ScanMediaLanguagesAsync()
    {
        // Only sources of kind "xtream" have on-demand catalog caches to scan.
        var sources = libraries.Select(entry => entry.Playlist.Source).OfType<PlaylistSource>().Where(source => source.Kind == "xtream").ToArray();
        var directory = Path.Combine(DataDirectory, "vod");
        // File reads and decoding run on the thread pool, keeping the UI thread free.
        var codes = await Task.Run(async () =>
        {
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources) foreach (var kind in Enum.GetValues<OnDemandKind>())
                {
                    // Each xtream source is paired with each OnDemandKind to name one cache file,
                    // so two sources give twice as many file loads as there are kinds. Non-empty
                    // country codes are collected case-insensitively, so "de" and "DE" count once.
                    try { var catalog = await new PrivateJsonStore<OnDemandCatalog>(Path.Combine(directory, OnDemandCatalogCache.Key(source, kind) + ".dat"), typeInfo: CoreJsonContext.Default.OnDemandCatalog).LoadAsync().ConfigureAwait(false); foreach (var title in catalog?.Titles ?? []) if (title.CountryCode.Length > 0) codes.Add(title.CountryCode); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or JsonException) { }
                }
            return codes.ToArray();
        });
        // The task is cleared once finished. If no codes were found the cached array is empty, and
        // the next call scans again.
        mediaLanguageScan = null;
        return mediaLanguages = MediaLanguages.FromCountries(codes);
    }
    public string EpgDetails { get; private set; } = "EPG nicht eingerichtet";

    public IReadOnlyList<PlaylistEntry> Playlists => libraries;
    public EpgIndex? Epg => epg;
    /// <summary>
    /// The list selection wins. Otherwise the playing channel is used only when it belongs to the
    /// active playlist.
    /// </summary>
    public Channel? SelectedChannel => ChannelList.SelectedItem as Channel ?? (playingProfileId == activeId ? playing : null);
    public string OperationStatus => Status.Text;
    public void CancelPlaylistImport() => importCancellation?.Cancel();
    public event Action<string>? ImportStatusChanged;
    /// <summary>
    /// The status bar shows the localized text, while listeners receive the untranslated value.
    /// </summary>
    private void SetImportStatus(string value) { Status.Text = Loc.T(value); ImportStatusChanged?.Invoke(value); }
    public void OpenImport()
    {
        // Writes back live favorites and playlist first, so the dialog sees the current state.
        StoreActiveEntry();
        new LibraryWindow(this, addWizard: true) { Owner = this }.ShowDialog();
    }

    public Task<bool> AddPlaylistAsync(PlaylistSource source, string name, string epgSources, bool autoRefresh,
        bool germanEpgSupplement = true)
    {
        var validated = source.Edit(source.Location, source.Username, source.Password);
        var epgUrls = EpgSources.Parse(epgSources);
        // The load delegate captures the copy returned by Edit, not the original source.
        return ImportAsync((progress, token) => validated.LoadAsync(progress, token), name: name, epgUrls: epgUrls,
            autoRefresh: autoRefresh, germanEpgSupplement: germanEpgSupplement);
    }

    /// <summary>
    /// Library entries are stored by value, so the active playlist and favorites are copied back
    /// with a `with` expression. Skipping this before a switch or edit loses unsaved favorite
    /// changes. It does nothing when there is no active entry or playlist.
    /// </summary>
    private void StoreActiveEntry()
    {
        var current = ActiveEntry;
        if (current is not null && playlist is not null)
        {
            var index = libraries.IndexOf(current);
            libraries[index] = current with { Playlist = playlist, Favorites = [.. favorites] };
        }
    }

    public async Task SwitchPlaylistAsync(string id)
    {
        // Switching is refused while an import runs. The user must finish or cancel the import
        // first.
        if (importCancellation is not null)
        {
            Status.Text = Loc.T("Zuerst den laufenden Import beenden oder abbrechen.");
            return;
        }
        // A newer sidebar/playlist-window request wins; this generation makes older requests no-ops.
        playlistMenuRequest++;
        // Cancelling the previous switch's token makes an older call still waiting on the
        // semaphore or on vodReady leave through OperationCanceledException.
        var request = ++playlistSwitchRequest;
        playlistSwitchCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        playlistSwitchCancellation = cancellation;
        var token = cancellation.Token;
        var acquired = false;
        try
        {
            // The semaphore allows only one switch at a time. `acquired` ensures the finally
            // releases only what was actually taken.
            await playlistChanges.WaitAsync(token);
            acquired = true;
            // A newer request may have arrived while this call waited for the semaphore.
            if (request != playlistSwitchRequest || closing) return;
            preparingPlaylist = true;
            searchCancellation?.Cancel();
            await vodReady.WaitAsync(token);
            // Preparation repeats when the entry value, view version or history mode changed
            // during the awaits. Every successful or stale path leaves through return.
            while (request == playlistSwitchRequest && !closing)
            {
                var entry = libraries.FirstOrDefault(x => x.Id == id);
                if (entry is null) return;
                var version = playlistViewVersion;
                // Snapshotted so the prepared result can be checked against the mode at commit
                // time.
                var historyOnly = historyVisible;
                var country = SavedCountryFilter(id, "Live");
                // For the active playlist, the live favorites set is used because it may hold
                // edits not yet stored. Other playlists use their stored favorites.
                HashSet<string>? selectedFavorites =
                    favoritesOnly ? new(id == activeId ? favorites : entry.Favorites, StringComparer.Ordinal) : null;
                var customGroups = favoritesOnly ? entry.FavoriteGroups : null;
                var byCountry = await GetCountryIndex(entry.Playlist.Channels).Groups.WaitAsync(token);
                if (request != playlistSwitchRequest || closing) return;
                var countries = await PrepareCountryEntriesAsync(byCountry, hidePlaylistSeparators).WaitAsync(token);
                var selectedChannels = await FilterCountryChannelsAsync(entry.Playlist.Channels, country).WaitAsync(token);
                if (request != playlistSwitchRequest || closing) return;
                // In history mode no browser index or rows are built; both stay null and the list
                // is cleared instead.
                var prepared = historyOnly ? null : await PrepareBrowserIndex(
                    selectedChannels, hidePlaylistSeparators, bundleChannels, selectedFavorites, customGroups, entry.Playlist.Channels).WaitAsync(token);
                if (request != playlistSwitchRequest || closing) return;
                var rows = prepared is null ? null : await PrepareCollapsedRows(
                    prepared, selectedFavorites is not null, customGroups, entry.PinnedCategories, entry.PinnedChannels).WaitAsync(token);
                // Lets pending input run before committing, so a click that starts another switch
                // bumps playlistSwitchRequest and the next check drops this one.
                await Dispatcher.Yield(DispatcherPriority.Input);
                if (request != playlistSwitchRequest || closing) return;
                var current = libraries.FirstOrDefault(x => x.Id == id);
                if (current is null) return;
                // A reordering edits the store by value, while the prewarm decorates
                // the old value, whose pins and logos it kept. Rebuild from the
                // current value rather than activating stale pins and bundling.
                if (ReferenceEquals(entry, current) && version == playlistViewVersion
                    && historyOnly == historyVisible)
                {
                    // Animates only when history is showing and the playlist actually changes.
                    var historyTransition = historyVisible && activeId != id
                        ? SidebarAnimation.Begin(SystemParameters.ClientAreaAnimation) : (int?)null;
                    // Must run while activeId still names the outgoing playlist, so its state is
                    // written to the old entry.
                    StoreActiveEntry();
                    CancelLogoPreloading();
                    CancelCategoryTransition();
                    activeId = id;
                    UpdatePlaylistMenuSelection();
                    playlist = entry.Playlist;
                    // ActiveEntry now resolves to the new id, so favorites come from the incoming
                    // playlist.
                    favorites = new HashSet<string>(ActiveEntry!.Favorites, StringComparer.Ordinal);
                    ActivePlaylistName.Text = Loc.T(entry.Name);
                    ShowPlaylistStatus();
                    SearchInput.Clear();
                    countryChannels = byCountry;
                    selectedCountry = country;
                    // Category expansion state and its exceptions reset for every switch.
                    allCategoriesExpanded = false;
                    favoriteCategoriesExpanded = true;
                    allCategoryExceptions.Clear();
                    favoriteCategoryExceptions.Clear();
                    ApplyCountryEntries(countries);
                    UpdateCountryFilterLabel();
                    if (prepared is not null && rows is not null)
                        ApplyBrowserRows(prepared, prepared.Channels, rows, "");
                    else
                    {
                        // History replaces this content afterwards. Do not retain a
                        // large-playlist browser index merely to clear the visible list.
                        restoringSelection = true;
                        // restoringSelection brackets the clear and is reset even if ReplaceRows
                        // throws.
                        try { ChannelList.ReplaceRows([]); }
                        finally { restoringSelection = false; }
                        displayedBrowserIndex = null;
                        displayedBrowserPlaylistId = null;
                    }
                    if (historyVisible) ShowHistory(); else ShowChannels();
                    SidebarScrollbarTransition.FindScrollViewer(ChannelList)?.ScrollToTop();
                    StartLogoPreloading();
                    QueueSave();
                    // EPG loads in the background; its own request counter discards it if another
                    // switch follows.
                    _ = LoadEpgAsync(false);
                    // The sidebar is revealed even when the history refresh fails.
                    try { if (historyVisible) await HistoryPane.RefreshAsync(); }
                    finally { if (historyTransition is int transition) SidebarAnimation.Reveal(transition); }
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        finally
        {
            // Releasing without having acquired would raise the semaphore count and let two
            // switches overlap.
            if (acquired) { preparingPlaylist = false; playlistChanges.Release(); }
            // A newer call may have installed its own source; only this call's source is cleared.
            if (ReferenceEquals(playlistSwitchCancellation, cancellation)) playlistSwitchCancellation = null;
        }
    }

    public void UpdatePlaylistDetails(string id, string name, string? epgUrl, bool? autoRefresh = null,
        bool? germanEpgSupplement = null)
    {
        // A null EPG value is treated as an empty list, which clears the EPG URLs.
        var epgUrls = EpgSources.Parse(epgUrl ?? "");
        automaticRefreshCancellation?.Cancel();
        StoreActiveEntry();

        // Looked up after StoreActiveEntry, so p already includes the live favorites.
        if (libraries.FirstOrDefault(x => x.Id == id) is not { } p) return;
        var index = libraries.IndexOf(p);
        // A blank name keeps the old one; otherwise it is trimmed, so "  News  " becomes "News".
        // EpgUrl holds the first parsed URL, or null when none.
        libraries[index] = p with { Name = string.IsNullOrWhiteSpace(name) ? p.Name : name.Trim(),
            EpgUrl = epgUrls.FirstOrDefault(),
            EpgUrls = epgUrls,
            AutoRefresh = autoRefresh ?? p.AutoRefresh,
            GermanEpgSupplement = germanEpgSupplement ?? p.GermanEpgSupplement };

        if (activeId == id)
        {
            ActivePlaylistName.Text = Loc.T(ActiveEntry!.Name);
            VodLibrary.Hub.RefreshPlaylistDetails();
            ShowPlaylistStatus();
        }
        // History listeners are notified only when the name actually changed, comparing the stored
        // name with the pre-edit value.
        if (libraries.First(x => x.Id == id).Name != p.Name)
        {
            HistoryChanged?.Invoke();
            if (historyVisible) _ = HistoryPane.RefreshAsync();
        }
        QueueSave();
    }

    /// <summary>
    /// An edited source overrides the stored one. The refresh re-imports into the same id and
    /// forces auto-refresh and the German supplement on.
    /// </summary>
    public async Task<bool> RefreshActivePlaylistAsync(PlaylistSource? editedSource = null)
    {
        var current = ActiveEntry;
        var source = editedSource ?? current?.Playlist.Source;
        if (source is null || current is null)
        {
            Status.Text = Loc.T("Keine gespeicherte Quelle. Playlist erneut importieren.");
            return false;
        }
        return await ImportAsync((p, t) => source.LoadAsync(p, t), replaceId: current.Id,
            autoRefresh: true, germanEpgSupplement: true);
    }

    public async Task LoadEpgAsync(bool refresh, Action<string>? report = null)
    {
        // Each call takes a new generation; every later await checks it, so only the newest load
        // updates state.
        var request = ++epgRequest;
        epgCancellation?.Cancel();
        var entry = ActiveEntry;
        var sources = entry?.GetEpgSources() ?? [];
        // The supplement applies only when the entry enables it and its channels include a "DE"
        // country group.
        var supplement = entry is not null && entry.GermanEpgSupplement
            && (await GetCountryIndex(entry.Playlist.Channels).Groups).ContainsKey("DE");
        if (request != epgRequest || entry?.Id != activeId || closing) return;
        var effectiveSources = EpgSources.Resolve(sources, supplement);
        var sourceKey = string.Join("\n", effectiveSources);
        // The cached index is dropped when it belongs to another playlist, another source set, or
        // there are no sources. It is kept otherwise, so the old guide stays visible while
        // reloading.
        if (loadedEpgProfile != entry?.Id || loadedEpgUrl != sourceKey || effectiveSources.Length == 0)
            { epg = null; loadedEpgProfile = loadedEpgUrl = null; }
        // Presentation and search update immediately, possibly with a null index, before the
        // download starts.
        ChannelPresentation.Set(epg, entry?.EpgMappings);
        await RefreshProgrammeSearchAsync(force: true);
        if (request != epgRequest || entry?.Id != activeId || closing) return;
        UpdateProgrammeSummary();
        if (entry is null || effectiveSources.Length == 0)
        {
            EpgDetails = EpgStatus.Text = Loc.T("EPG nicht eingerichtet");
            report?.Invoke(EpgStatus.Text);
            return;
        }
        using var cancellation = new CancellationTokenSource();
        try
        {
            epgCancellation = cancellation;
            EpgStatus.Text = Loc.T("EPG wird geladen …");
            var progress = new Progress<EpgProgress>(progress =>
            {
                // Progress reports are posted asynchronously, so stale or cancelled loads must not
                // overwrite the status.
                if (request != epgRequest || cancellation.IsCancellationRequested || activeId != entry.Id) return;
                EpgStatus.Text = Loc.T(progress.Stage);
                report?.Invoke(Loc.T(progress.Stage));
            });
            // The token only abandons this wait; stopping the loader itself goes through
            // CancelSessionEpg.
            var loadedEpg = await LoadSessionEpg(sources, supplement, refresh, progress).WaitAsync(cancellation.Token);
            var result = loadedEpg.Index;
            // A user may select another playlist, cancel, or close while XMLTV is loading.
            if (request != epgRequest || cancellation.IsCancellationRequested || activeId != entry.Id || closing) return;
            epg = result;
            // The same app instance can retain `epg` after an unrelated failure on
            // another playlist. Remember which successful source/entry this index belongs to.
            loadedEpgProfile = entry.Id; loadedEpgUrl = sourceKey;
            // Keep the channel's local programme snapshot with its history entry, allowing
            // History to show the same details after switching back to another playlist.
            historyEpg[entry.Id] = (sourceKey, result);
            ChannelPresentation.Set(epg, ActiveEntry?.EpgMappings);
            await RefreshProgrammeSearchAsync(force: true);
            if (request != epgRequest || cancellation.IsCancellationRequested || activeId != entry.Id || closing) return;
            StartLogoPreloading();
            // Keep this off the UI thread. A preparation failure must not be reported as
            // a failed XMLTV download.
            var coverage = await PrepareEpgCoverage(entry, result).WaitAsync(cancellation.Token);
            if (request != epgRequest || cancellation.IsCancellationRequested || activeId != entry.Id) return;
            // Counts sources whose fetch failed. Partial success still installs the index.
            var failed = loadedEpg.Sources.Count(s => s.Error is not null);
            // With 830 of 1,000 channels covered and one failing source, the status reads "EPG:
            // 830 / 1,000 Sender mit Programm · 1 Quellen mit Abruffehler".
            EpgStatus.Text = Loc.T($"EPG: {coverage.Programmed:N0} / {coverage.Total:N0} Sender mit Programm" + (failed > 0 ? $" · {failed} Quellen mit Abruffehler" : ""));
            // One line per source, marked ✓ or ✗. A failed source also states whether a previous
            // cache was used.
            EpgDetails = $"{coverage.Matches:N0} Zuordnungen · {coverage.Programmed:N0} / {coverage.Total:N0} Sender mit Programm\n" + string.Join("\n", loadedEpg.Sources.Select(s => $"{(s.Error is null ? "✓" : "✗")} {s.Source}: {s.Stations:N0} Sender, {s.Programs:N0} Sendungen{(s.Error is null ? "" : " · " + (s.Cached ? "Vorheriger Cache verwendet" : "Noch kein Cache") + " · " + s.Error)}"));
            report?.Invoke(EpgDetails); UpdateProgrammeSummary();
            PrewarmGuide(entry);
        }
        catch (OperationCanceledException)
        {
            // Only the call that still owns epgCancellation reports. A superseded load stays
            // silent.
            if (ReferenceEquals(epgCancellation, cancellation))
            { EpgStatus.Text = Loc.T("EPG-Abruf abgebrochen"); report?.Invoke(EpgStatus.Text); }
        }
        catch (Exception ex)
        { if (ReferenceEquals(epgCancellation, cancellation)) { EpgDetails = EpgStatus.Text = Loc.T(ex is InvalidDataException ? ex.Message : "EPG konnte nicht geladen werden"); report?.Invoke(EpgStatus.Text); } }
        finally
        { if (ReferenceEquals(epgCancellation, cancellation)) epgCancellation = null; }
    }
    public void CancelEpg()
    {
        // Invalidate before cancelling the loader so that already queued progress
        // items no longer repaint the status.
        ++epgRequest; epgCancellation?.Cancel();
        // Also stops the session loader, which the WaitAsync token alone would leave running.
        CancelSessionEpg();
    }

    public void SetEpgMapping(Channel channel, string? stationId)
    {
        var current = ActiveEntry;
        if (current is null) return;
        // Mappings are keyed by channel URL and copied, so the stored entry is replaced rather
        // than mutated. A null stationId removes the manual link.
        var mappings = new Dictionary<string, string>(current.EpgMappings ?? new Dictionary<string, string>());
        if (stationId is null)
            mappings.Remove(channel.Url);
        else
            mappings[channel.Url] = stationId;
        libraries[libraries.IndexOf(current)] = current with { EpgMappings = mappings };
        // A manual link applies immediately, without reloading or re-parsing
        // XMLTV. The recompile also clears the session match cache.
        ChannelPresentation.Set(epg, mappings);
        // Keep the sealed projection's manual mapping in agreement with the compiled
        // snapshot without reparsing XML. Until it completes, exact matching remains correct.
        _ = RefreshProgrammeSearchAsync(force: true);
        UpdateProgrammeSummary();
        QueueSave();
    }

    private void UpdateProgrammeSummary()
    {
        UpdateProgrammeVisibility(false);
        // During on-demand playback no live programme is shown; only visibility is updated.
        if (currentOnDemand is not null) return;
        // The player and the channel list can differ while browsing. The player's
        // actual current programme takes precedence over the current browser selection.
        var channel = playing is not null ? (playingProfileId == activeId ? playing : null) : SelectedChannel;
        var station = channel is null ? null : epg?.Match(channel, ActiveEntry?.EpgMappings);
        var now = DateTimeOffset.UtcNow;
        var current = station is null ? null : epg?.Current(station.Id, now);
        // With no matched station or no index, the schedule is empty and current is null.
        var schedule = station is null ? [] : epg?.Schedule(station.Id) ?? [];
        // The overview object is created on first use and reused afterwards.
        programmeOverview ??= new(this, ProgrammeDetails_Click);
        programmeOverview.Update(current, schedule, now);
    }
}
