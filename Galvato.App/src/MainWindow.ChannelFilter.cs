/*
 * Restores the saved live-channel view, builds the main window, applies a loaded playlist, filters
 * channels into list rows and starts playback. A loaded playlist goes through ApplyPlaylistAsync
 * into FilterAsync. FilterAsync takes a snapshot of the UI state, prepares and searches the
 * channels with cancellable awaits, and hands the result to ApplyBrowserRows on the UI thread. A
 * newer search cancels the older one through the shared searchCancellation. Playback starts are
 * serialized by the playbackSessionChanges gate and the playbackSessionRequest counter, so only
 * the newest request goes on to PlayChannelCoreAsync.
 */
using Galvato.Core;
using NAudio.CoreAudioApi;
using System.Collections; using System.ComponentModel; using System.Diagnostics; using System.Globalization; using System.IO; using System.IO.Compression; using System.Runtime.InteropServices; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Interop; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Media.Effects; using System.Windows.Threading; using System.Net; using System.Net.Http; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Diagnostics.CodeAnalysis;
namespace Galvato.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Restores the flags, exception sets, tab, query, selection and scroll offset from a saved
    /// state, in that order; a null state leaves the view unchanged.
    /// </summary>
    async Task RestoreLiveViewAsync(LiveViewState? state, CancellationToken token)
    {
        if (state is null) return;
        allCategoriesExpanded = state.AllExpanded;
        favoriteCategoriesExpanded = state.FavoritesExpanded;
        allCategoryExceptions.Clear();
        // A null exception list counts as empty, and at most 2000 names are restored from each
        // list.
        allCategoryExceptions.UnionWith((state.AllExceptions ?? Enumerable.Empty<string>()).Take(2000));
        favoriteCategoryExceptions.Clear();
        favoriteCategoryExceptions.UnionWith((state.FavoriteExceptions ?? Enumerable.Empty<string>()).Take(2000));
        // Only the exact value "favorites" turns on favourites-only, so the history and countries
        // tabs restore with it off.
        favoritesOnly = state.Tab == "favorites";
        ShowChannels();
        // Caps the query at 512 characters: a 600-character saved query becomes its first 512, and
        // a null query becomes an empty string.
        SearchInput.Text = (state.Query ?? "").Substring(0, Math.Min(state.Query?.Length ?? 0, 512));
        if (state.Tab == "history") ShowHistory();
        else if (state.Tab == "countries")
        {
            // The countries tab shows the country pane and collapses the channel list, the toggle
            // button and the empty hint.
            countriesVisible = true;
            UpdateCountryFilterLabel();
            SyncCountrySelection();
            CountryPane.Visibility = Visibility.Visible;
            ChannelList.Visibility = ToggleCategoriesButton.Visibility = ListEmpty.Visibility = Visibility.Collapsed;
            UpdateTabs();
        }
        // The token only cancels this wait. The filter pass can still finish and apply its rows.
        await FilterAsync().WaitAsync(token);
        // Selection and scroll are not restored on the history or countries tabs.
        if (state.Tab is "history" or "countries") return;
        string? selected = state.SelectedUrl;
        // The saved URL is looked up among the rows now in the list, so a channel the restored
        // filter hides stays unselected.
        if (selected != null && ChannelList.Items.OfType<Channel>().FirstOrDefault(channel => channel.Url == selected) is { } match)
            ChannelList.SelectedItem = match;
        await ViewScroll.RestoreAsync(ChannelList, state.Offset, token);
    }

    public MainWindow()
    {
        // GALVATO_DATA_DIR, when set, overrides the default local application data folder.
        string dataDirectory = Environment.GetEnvironmentVariable("GALVATO_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvato IPTV");
        // Backup recovery starts first. The library load waits on it, so the store is not read
        // while recovery may still be changing files in the same directory.
        store = new(dataDirectory);
        backupRecovery = Task.Run(() => BackupRecovery.RecoverAsync(dataDirectory));
        libraryReady = Task.Run(async () =>
        {
            await backupRecovery;
            return await store.LoadAsync();
        });
        epgService = new(Path.Combine(dataDirectory, "epg"));
        NativeTheme.DeferReveal(this);
        InitializeComponent();
        // StatusTextChanged is subscribed to value changes of the Status element's text property.
        StatusTextProperty.AddValueChanged(Status, StatusTextChanged);
        PlaybackStatusReveal.SetExpanded(false, animate: false);
        // Each button's text is stored as its automation name before the content is replaced by an
        // icon label. Reversing the two steps would leave the name null, because the content would
        // no longer be a string.
        foreach ((Button item, MenuIcons.Kind icon) in new[] { (LiveTvNav, MenuIcons.Kind.Live), (MoviesNav, MenuIcons.Kind.Movie), (DownloadsNav, MenuIcons.Kind.Download), (RecordingsNav, MenuIcons.Kind.Record), (PlayerNav, MenuIcons.Kind.Play), (SettingsButton, MenuIcons.Kind.Settings) })
        {
            AutomationProperties.SetName(item, item.Content as string);
            item.Content = MenuIcons.Label(icon, item.Content as string ?? "");
        }
        InitializeSidebarTabs();
        InitializeCatchup();
        Root.SizeChanged += OnWindowSizeChanged;
        Version? version = GetType().Assembly.GetName().Version; Title = "Simple TV | v" + version?.ToString(version.Build == 0 ? 2 : 3) + (DevelopmentBuild.Active ? " | " + DevelopmentBuild.Label : "");
        // The overlay and mini-player texts are bound to NowPlaying, NowPlayingFlag and
        // StreamInfo, so they follow those elements without separate updates.
        OverlayChannelName.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = NowPlaying });
        OverlayChannelName.SetBinding(FrameworkElement.ToolTipProperty, new Binding("ToolTip") { Source = NowPlaying });
        OverlayCountryFlag.SetBinding(Image.SourceProperty, new Binding("Source") { Source = NowPlayingFlag });
        OverlayCountryFlag.SetBinding(UIElement.VisibilityProperty, new Binding("Visibility") { Source = NowPlayingFlag });
        OverlayStreamInfo.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = StreamInfo });
        MiniTitle.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = NowPlaying });
        MiniTitle.SetBinding(FrameworkElement.ToolTipProperty, new Binding("ToolTip") { Source = NowPlaying });
        HistoryPane.Host = this;
        InitializeOnDemand();
        InitializeViewState();
        InitializeConnectivityRecovery();
        InitializeVideoControls();
        InitializeCinema();
        InitializeExperience();
        InitializeProgrammeActions();
        updateTimer.Tick += OnUpdateTimerTick;
        SourceInitialized += OnSourceInitialized;
        playbackTimer.Tick += Playback_Tick;
        overlayTimer.Tick += OnFullscreenControlsTimerTick;
        volumeNoticeTimer.Tick += OnVolumeNoticeTimerTick;
        epgTimer.Tick += OnProgrammeTimerTick;
        // Only the programme, EPG refresh and playlist refresh timers start here. The playback
        // timer starts once the video engine exists, and the others only get handlers here.
        epgTimer.Start();
        epgRefreshTimer.Tick += OnEpgRefreshTimerTick;
        epgRefreshTimer.Start();
        playlistRefreshTimer.Tick += OnPlaylistRefreshTimerTick;
        playlistRefreshTimer.Start();
        saveTimer.Tick += OnSaveTimerTick;
        Loaded += InitializeAsync;
        Loaded += PreviewUpdate_Loaded;
    }
    /// <summary>
    /// Builds the video engine off the UI thread, then connects it to the video view, audio mode
    /// and volume slider.
    /// </summary>
    private async Task InitializePlaybackAsync()
    {
        PlaybackStatus.Text = Galvato.Core.Loc.T("Videoengine startet im Hintergrund …");
        try
        {
            // The controller is assigned even if the window starts closing meanwhile. In that case
            // the method returns before wiring the player and starting the playback timer.
            PlaybackController controller = await Task.Run(() => new PlaybackController(false));
            playback = controller;
            if (closing) return;
            playback.SetAudioMode(audioMode);
            Video.MediaPlayer = playback.Player;
            playback.SetVolume((int)Volume.Value);
            playbackTimer.Start();
            PlaybackStatus.Text = Galvato.Core.Loc.T("Sender auswählen und abspielen");
        }
        catch { PlaybackStatus.Text = Galvato.Core.Loc.T("Videoengine fehlt. Bitte den vollständigen Programmordner verwenden."); }
    }

    /// <summary>
    /// The country groups are computed before the playlist field is replaced. If the window starts
    /// closing during that work, the method returns without changing any state.
    /// </summary>
    async Task ApplyPlaylistAsync(Playlist loaded)
    {
        CancelLogoPreloading();
        Dictionary<string, Channel[]> prepared = await GetCountryIndex(loaded.Channels).Groups;
        if (closing) return;
        playlist = loaded;
        UpdateWelcomeState();
        UpdatePlaylistHeader();
        CountText.Text = Galvato.Core.Loc.T($"{loaded.Channels.Length:N0}");
        countryChannels = prepared;
        // Waits for vodReady before reading the saved country filter for the active playlist under
        // "Live".
        await vodReady;
        selectedCountry = SavedCountryFilter(activeId, "Live");
        UpdateCountryFilterLabel();
        await RefreshCountryEntriesAsync();
        // A new playlist resets the view: all-channel categories collapsed, favourite categories
        // expanded, and no per-category exceptions.
        allCategoriesExpanded = false;
        favoriteCategoriesExpanded = true;
        allCategoryExceptions.Clear();
        favoriteCategoryExceptions.Clear();
        ShowChannels();
        await FilterAsync();
        StartLogoPreloading();
    }
    /// <summary>
    /// Reruns the channel search. A later call cancels an earlier one, and only a run that is
    /// neither cancelled nor closing applies its rows.
    /// </summary>
    async Task FilterAsync(bool debounce = false, bool preserveTransition = false)
    {
        // While a playlist is being prepared the filter is skipped, and playlistViewVersion is
        // raised so the change is still counted.
        if (preparingPlaylist) { playlistViewVersion++; return; }
        if (historyVisible) { await HistoryPane.RefreshAsync(); return; }
        if (!preserveTransition) CancelCategoryTransition();
        CancellationTokenSource? cancellation = null;
        try
        {
        searchCancellation?.Cancel(); cancellation = new(); searchCancellation = cancellation;
        Channel[] sourceChannels = playlist?.Channels ?? Array.Empty<Channel>();
        string? country = selectedCountry;
        string query = SearchInput.Text;
        // Current programmes are searched only when the option is on, the query is not blank, and
        // the loaded EPG belongs to the active playlist.
        EpgIndex? programmeEpg = SearchCurrentProgrammes && !string.IsNullOrWhiteSpace(query) && loadedEpgProfile == activeId ? epg : null;
        Dictionary<string, string>? programmeMappings = ActiveEntry?.EpgMappings;
        if (programmeEpg == null) ResetProgrammeSearch();
        bool hideSeparators = hidePlaylistSeparators;
        bool expanded = categoriesExpanded;
        // UI-thread fields are copied into locals before the first await. The background search
        // then sees one consistent state, even if the user changes exceptions or favourites while
        // it runs.
        HashSet<string> exceptions = new(categoryExceptions, StringComparer.Ordinal);
        bool bundle = bundleChannels;
        Dictionary<string, string>? customGroups = favoritesOnly ? ActiveEntry?.FavoriteGroups : null;
        Dictionary<string, string>? categoryNames = ActiveEntry?.CategoryNames;
        string[]? pinnedCategories = ActiveEntry?.PinnedCategories;
        CategoryChannelPin[]? pinnedChannels = ActiveEntry?.PinnedChannels;
        HashSet<string>? selectedFavorites = favoritesOnly ? new(favorites, StringComparer.Ordinal) : null;
        try
        {
            Channel[] countryFiltered = await FilterCountryChannelsAsync(sourceChannels, country).WaitAsync(cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            var preparation = PrepareBrowserIndex(countryFiltered, hideSeparators, bundle, selectedFavorites, customGroups, sourceChannels);
            // The 45 ms debounce applies only to non-empty queries. It runs while index
            // preparation is already under way, and a newer keystroke cancels it.
            if (debounce && query.Length > 0)
                await Task.Delay(45, cancellation.Token);
            var prepared = await preparation.WaitAsync(cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            CurrentProgrammeSearchIndex? programmeIndex = programmeEpg == null ? null
                : await PrepareProgrammeSearch(prepared.Channels, programmeEpg, programmeMappings).WaitAsync(cancellation.Token);
            // The prepared channels are already without separators, bundled and limited to the
            // favourites; a channel also matches by its category's own name or the programme it is
            // airing now.
            var (filtered, rows) = await Task.Run(() => SearchBrowserIndex(prepared, programmeIndex, cancellation, query,
                customGroups, categoryNames, expanded, exceptions, selectedFavorites, pinnedCategories, pinnedChannels), cancellation.Token);
            // Checked again after the background search, because cancellation can arrive after
            // Task.Run has finished.
            if (closing || cancellation.IsCancellationRequested) return;
            ApplyBrowserRows(prepared, filtered, rows, query);
        }
        catch (OperationCanceledException) { return; }
        finally { if (searchCancellation == cancellation) searchCancellation = null; }
        }
        finally { cancellation?.Dispose(); }
    }
    /// <summary>
    /// Replaces the list rows on the UI thread and keeps the user's selection. Channels are matched
    /// by URL; when no selected channel survives, a category with the same name is selected
    /// instead.
    /// </summary>
    void ApplyBrowserRows(BrowserIndex prepared, Channel[] filtered, object[] rows, string query)
    {
        Dictionary<string, string>? names = ActiveEntry?.CategoryNames;
        // Categories are copied with their custom names filled in. Other rows are passed through
        // unchanged.
        if (names is { Count: > 0 }) rows = rows.Select(row => row is ChannelCategory category ? category with { CustomName = CategoryNames.Find(names, category.Name) } : row).ToArray();
        var selected = ChannelList.SelectedItems.OfType<Channel>().Select(c => c.Url).ToHashSet(StringComparer.Ordinal);
        var selectedCategory = ChannelList.SelectedItem as ChannelCategory;
        // restoringSelection is true only while rows are replaced and the selection restored, so
        // handlers can tell these programmatic changes apart.
        restoringSelection = true;
        try
        {
            displayedBrowserIndex = prepared;
            displayedBrowserPlaylistId = activeId;
            ChannelList.ReplaceRows(rows);
            object[] selectedRows = selected.Count == 0 ? Array.Empty<object>() : rows.OfType<Channel>().Where(c => selected.Contains(c.Url)).Cast<object>().ToArray();
            ChannelList.RestoreSelection(selectedRows);
            if (selectedRows.Length == 0 && selectedCategory != null)
                ChannelList.SelectedItem = rows.OfType<ChannelCategory>().FirstOrDefault(c => c.Name == selectedCategory.Name);
        }
        finally { restoringSelection = false; }
        RefreshFavoriteIndicators(false);
        UpdateSelectionHint();
        UpdateFavorite();
        UpdateProgrammeSummary();
        var groups = rows.OfType<ChannelCategory>().ToArray();
        // The toggle button offers "collapse" if any category is expanded and "expand" otherwise,
        // and it is disabled when the rows have no categories.
        anyCategoriesExpanded = groups.Any(g => g.IsExpanded);
        ToggleCategoriesButton.Content = UiText.O(anyCategoriesExpanded ? "Alle Kategorien einklappen" : "Alle Kategorien ausklappen");
        ToggleCategoriesButton.IsEnabled = groups.Length > 0;
        // Shows matches over the available count in the current culture's number format, for
        // example "12 / 3,400".
        CountText.Text = Galvato.Core.Loc.T($"{filtered.Length:N0} / {prepared.Available:N0}");
        // The empty hint stays hidden while the countries pane is showing, even with zero matches.
        ListEmpty.Visibility = filtered.Length == 0 && !countriesVisible ? Visibility.Visible : Visibility.Collapsed;
        // The first matching case wins, in this order: no playlist, empty playlist, favourites
        // with none set, an active query or country filter, favourites missing from this playlist,
        // then the generic text.
        ListEmpty.Text = Galvato.Core.Loc.T(playlist == null ? "Keine Playlist geladen" : playlist.Channels.Length == 0 ? "Die Playlist enthält keine Sender." : favoritesOnly && favorites.Count == 0 ? "Noch keine Favoriten hinzugefügt.\nMarkiere einen Sender über das Sternsymbol oder per Rechtsklick als Favorit." : !string.IsNullOrWhiteSpace(query) || selectedCountry != null ? "Keine passenden Sender zum Filter gefunden." : favoritesOnly ? "Keine Favoriten in dieser Playlist verfügbar." : "Keine Sender verfügbar.");
    }
    /// <summary>
    /// Recordings are on-demand items whose id starts with "recording-"; null media is not a
    /// recording.
    /// </summary>
    static bool IsRecordingMedia(OnDemandPlayback? media) => media?.Title.Id.StartsWith("recording-", StringComparison.Ordinal) == true;
    static string MediaLoadingText(OnDemandPlayback? media) => Galvato.Core.Loc.T(IsRecordingMedia(media) ? "Aufnahme wird geladen …" : media is { Title.Kind: OnDemandKind.Movie } ? "Film wird geladen …" : media != null ? "Serie wird geladen …" : "Sender wird geladen …");

    /// <summary>
    /// While on-demand media is current, the playing channel is restarted with that media;
    /// otherwise the selected channel is played.
    /// </summary>
    Task PlaySelectedAsync() => currentOnDemand is null ? PlayChannelAsync(SelectedChannel) : PlayChannelAsync(playing!, currentOnDemand);
    /// <summary>
    /// Playback happens only if the switch actually made the requested playlist active.
    /// </summary>
    public async Task PlayFromGuideAsync(string id, Channel channel) { if (activeId != id) await SwitchPlaylistAsync(id); if (activeId == id) await PlayChannelAsync(channel); }
    public async Task PlayInGuideAsync(string id, Channel channel)
    {
        if (activeId != id) await SwitchPlaylistAsync(id);
        if (activeId != id) return;
        // A floating player is docked first, and keepCurrentView keeps the current screen instead
        // of moving to the player view.
        if (floatingPlayer != null) await DockFloatingPlayerAsync();
        await StartChannelAsync(channel, null, keepCurrentView: true);
    }
    async Task PlayChannelAsync(Channel? channel, OnDemandPlayback? onDemand = null) =>
        await StartChannelAsync(channel, onDemand);

    async Task StartChannelAsync(Channel? channel, OnDemandPlayback? onDemand, bool keepCurrentView = false)
    {
        if (channel is null) { Status.Text = Galvato.Core.Loc.T("Bitte zuerst einen Sender auswählen."); return; }
        while (closingPlayer && !closing) await Task.Delay(10);
        CancelPendingPlaybackRecovery();
        channelStartCancellation?.Cancel();
        CancellationTokenSource cancellation = new(); channelStartCancellation = cancellation;
        // Each start gets a higher request number. A request that waited at the gate while a newer
        // one arrived finds a mismatch and returns without playing.
        int request = ++playbackSessionRequest; requestedPlaybackIsVod = onDemand != null;
        bool acquired = false;
        try
        {
            // Only one start passes this gate at a time. acquired records whether Release must run
            // in the finally block.
            await playbackSessionChanges.WaitAsync(cancellation.Token); acquired = true;
            if (closing || closingPlayer || request != playbackSessionRequest) return;
            // Stops when the capacity check refuses the stream.
            if (channel != null && !await EnsurePlaybackCapacityAsync(channel, onDemand)) return;
            if (channel != null) await SwitchMediaStyleAsync(onDemand != null);
            // On-demand playback mutes the live TV in the background before the core start.
            if (onDemand != null) await MuteBackgroundTvAsync();
            await PlayChannelCoreAsync(channel, onDemand, request, cancellation.Token, keepCurrentView);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
        catch { Status.Text = Galvato.Core.Loc.T("Die Wiedergabe konnte nicht gestartet werden."); }
        finally { if (request == playbackSessionRequest) requestedPlaybackIsVod = null; if (acquired) playbackSessionChanges.Release(); if (channelStartCancellation == cancellation) channelStartCancellation = null; cancellation.Dispose(); }
    }
}
