/*
 * Drives the main window's country filter for live channels, the loading of download details and
 * EPG data, previous and next episode navigation, the rebuild of the player when the subtitle
 * style changes, and the sleep timer. Country entries are built off the UI thread and cached per
 * channel dictionary, and they are applied only if no newer refresh has started. The
 * updatingCountries flag keeps list changes made in code out of Country_Changed. EPG loads and
 * coverage counts are cached as tasks keyed by their inputs and tied to guideLoadingLifetime.
 * Every episode switch sets changingEpisode and goes through PlayEpisodeAsync, which prefers a
 * completed download over streaming.
 */
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Velopack;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using NAudio.CoreAudioApi;
using Brush = System.Windows.Media.Brush;
using Colors = System.Windows.Media.Colors;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Galvato.Core;

namespace Galvato.App
{
    public partial class MainWindow : Window
    {
    
    private async void Countries_Click(object sender, RoutedEventArgs e)
    {
        // The argument is 2 when the country pane is about to open, and 1 or 0 when it is about to
        // close, depending on favoritesOnly. The returned value goes to SidebarAnimation.Reveal in
        // the finally block, so the sidebar is revealed even if filtering throws.
        int transition = BeginSidebarTransition(countriesVisible ? favoritesOnly ? 1 : 0 : 2);
        try
        {
            // The toggled state is computed before ShowChannels and assigned after it, so the
            // toggle overwrites anything ShowChannels does to countriesVisible.
            bool visible = !countriesVisible;
            ShowChannels();
            countriesVisible = visible;
            UpdateCountryFilterLabel();
            CountryPane.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            ToggleCategoriesButton.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            if (visible)
            {
                SyncCountrySelection();
            }
            ChannelList.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
            // The empty hint shows only while the channel list is on screen and has no items. It
            // reads the count from before FilterAsync has run.
            ListEmpty.Visibility = !visible && ChannelList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateTabs();
            await FilterAsync();
        }
        finally
        {
            SidebarAnimation.Reveal(transition);
        }
    }

    private async void Country_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The ItemsSource swaps in CountrySearch_Changed and ApplyCountryEntries set this flag, so
        // the selection changes they cause return here instead of rewriting the saved filter.
        if (updatingCountries)
            return;
        // Picking the row with a null code clears the whole selection. Otherwise the event's
        // changes are applied to the decoded code set. Example: with {DE, AT} selected, removing
        // AT and adding FR gives {DE, FR}.
        var selected = CountrySelection.Codes(selectedCountry);
        if (e.AddedItems.OfType<CountryEntry>().Any(item => item.Code == null))
        {
            selected.Clear();
        }
        else
        {
            foreach (var item in e.RemovedItems.OfType<CountryEntry>())
                if (item.Code != null)
                    selected.Remove(item.Code);
            foreach (var item in e.AddedItems.OfType<CountryEntry>())
                if (item.Code != null)
                    selected.Add(item.Code);
        }
        selectedCountry = CountrySelection.Encode(selected);
        SyncCountrySelection();
        // Any change to the country selection resets the favorites-only view, collapses the
        // categories and drops the per-category exceptions.
        favoritesOnly = false;
        UpdateCountryFilterLabel();
        categoriesExpanded = false;
        categoryExceptions.Clear();
        // The save starts before filtering and is awaited after it, so saving and refiltering
        // overlap. A failed save throws only after the filter has finished.
        var save = SaveCountryFilterAsync(activeId, "Live", selectedCountry);
        await FilterAsync();
        await save;
    }
    private async void ClearCountry_Click(object sender, RoutedEventArgs e)
    {
        // Null means no country filter, and null is also what gets persisted for the Live section.
        selectedCountry = null;
        SyncCountrySelection();
        UpdateCountryFilterLabel();
        var save = SaveCountryFilterAsync(activeId, "Live", null);
        await FilterAsync();
        await save;
    }
    private void CountrySearch_Changed(object sender, TextChangedEventArgs e)
    {
        // Returns while CountryList is still null, so an early text change does nothing.
        if (CountryList is null)
            return;
        updatingCountries = true;
        // Matches the search text against the label or the code, ignoring case. The null-code row
        // can match only through its label. Example: "de" matches code "DE" and any label that
        // contains "de".
        CountryList.ItemsSource = allCountries.Where(c => c.Label.Contains(CountrySearch.Text, StringComparison.OrdinalIgnoreCase) || c.Code?.Contains(CountrySearch.Text, StringComparison.OrdinalIgnoreCase) == true).ToArray();
        updatingCountries = false;
        // Replacing ItemsSource drops the visible selection, so it is restored from
        // selectedCountry.
        SyncCountrySelection();
    }
    private async Task RefreshCountryEntriesAsync()
    {
        // Each refresh takes a new version, and its inputs are captured before the await. If
        // another refresh or ApplyCountryEntries bumps the counter in the meantime, this result is
        // discarded, so a slower, older preparation cannot overwrite newer entries.
        int version = ++countryEntriesVersion;
        var source = countryChannels;
        bool hide = hidePlaylistSeparators;
        var countries = await PrepareCountryEntriesAsync(source, hide);
        if (version != countryEntriesVersion || closing)
            return;
        ApplyCountryEntries(countries);
    }
    private static Task<CountryEntry[]> PrepareCountryEntriesAsync(Dictionary<string, Channel[]> source, bool hide)
    {
        // Results are cached per channel dictionary instance and per hide flag. A task that is
        // still running or has completed is shared, while a faulted or cancelled task is replaced
        // by a new run.
        var cache = countryEntryCache.GetOrCreateValue(source);
        if (cache.TryGetValue(hide, out var prepared) && !prepared.IsFaulted && !prepared.IsCanceled)
            return prepared;
        return cache[hide] = Task.Run(() =>
        {
            // With hide set, separator entries are left out of each country's count, and a country
            // whose count drops to zero gets no row.
            var groups = source
                .Select(group => (group.Key, Count: hide
                    ? group.Value.Count(channel => !PlaylistSeparators.IsSeparator(channel))
                    : group.Value.Length))
                .Where(group => group.Count > 0)
                .ToArray();
            // Groups with an empty code sort last, and the rest sort by label under the current
            // culture, ignoring case. The prepended null-code row carries the total. Example: DE
            // 40, FR 10 and "" 5 give 55 first, then DE and FR by label, then the empty-code
            // group.
            return groups
                .Select(group => new CountryEntry(group.Key, ChannelCountries.Name(group.Key), group.Count))
                .OrderBy(country => country.Code == "")
                .ThenBy(country => country.Label, StringComparer.CurrentCultureIgnoreCase)
                .Prepend(new CountryEntry(null, "Alle Länder", groups.Sum(group => group.Count)))
                .ToArray();
        });
    }
    private void ApplyCountryEntries(CountryEntry[] countries)
    {
        // Bumping the version makes any refresh that is still in flight discard its result instead
        // of replacing these entries.
        countryEntriesVersion++;
        allCountries = countries;
        updatingCountries = true;
        CountryList.ItemsSource = allCountries.Where(c => c.Label.Contains(CountrySearch.Text, StringComparison.OrdinalIgnoreCase) || c.Code?.Contains(CountrySearch.Text, StringComparison.OrdinalIgnoreCase) == true).ToArray();
        updatingCountries = false;
        SyncCountrySelection();
    }
        /// <summary>
        /// Creates the theme on first use, then applies it to the download pane's detail image, or
        /// to the library's detail image when there is no download pane.
        /// </summary>
        internal void RefreshArtworkTheme() => (detailTheme ??= new ArtworkShellTheme(this)).Apply(
            downloadPane?.DetailImage ?? VodLibrary?.DetailImage);
        /// <summary>The languages a download offers, as the download hub or the catalogue knows them.</summary>
        internal Task<string> DownloadLanguagesAsync(string playlistId, OnDemandTitle title)
            => DownloadLanguageSummaryAsync(playlistId, title);
        /// <summary>
        /// Builds details only from the bookmarked episodes, grouped by season in ascending order,
        /// with each season sorted by episode number. Without a bookmark, the given title comes
        /// back with no seasons.
        /// </summary>
        internal OnDemandDetails SavedDownloadDetails(string playlistId, OnDemandTitle title)
        {
            var bookmark = GetMediaLibrary(playlistId).Bookmark(title);
            var episodes = bookmark?.Episodes ?? [];
            return new OnDemandDetails(bookmark?.Title ?? title, episodes.GroupBy(e => e.Season)
                .OrderBy(g => g.Key)
                .Select(g => new OnDemandSeason(g.Key, Loc.T($"Staffel {g.Key:N0}"), null,
                    g.OrderBy(e => e.Number).ToArray()))
                .ToArray());
        }
        /// <summary>
        /// Returns null when the playlist id is unknown. The plain details are remembered before
        /// enrichment, so they are kept even if enrichment fails. Any enrichment failure other than
        /// cancellation returns the unenriched details.
        /// </summary>
        internal async Task<OnDemandDetails?> LoadDownloadDetailsAsync(
            string playlistId,
            OnDemandTitle title,
            CancellationToken token)
        {
            var source = Playlists.FirstOrDefault(p => p.Id == playlistId)?.Playlist.Source;
            if (source is null)
                return null;
            var loaded = await VodLibrary.Reader.DetailsAsync(source, title, token);
            // Checks the token after each await, so a cancelled request neither records nor
            // returns details.
            token.ThrowIfCancellationRequested();
            await RememberDetailsAsync(playlistId, loaded);
            try
            {
                loaded = await VodLibrary.Reader.EnrichAsync(loaded, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown here so that the catch-all below does not turn it into
                // a plain result.
                throw;
            }
            catch
            {
                return loaded;
            }
            token.ThrowIfCancellationRequested();
            await RememberDetailsAsync(playlistId, loaded);
            return loaded;
        }
        private Task<EpgLoadResult> LoadSessionEpg(
            string[] sources,
            bool supplement,
            bool refresh,
            IProgress<EpgProgress>? progress)
        {
            // The cache key is the resolved URL list joined by newlines, so different inputs that
            // resolve to the same URLs share one load.
            string[] urls = EpgSources.Resolve(sources, supplement);
            string key = string.Join("\n", urls);
            var now = DateTimeOffset.UtcNow;
            // Before the lookup, entries are dropped and cancelled if they are at least six hours
            // old, already cancelled, or finished as cancelled or faulted.
            foreach (var stale in sessionEpgLoads.Where(p => now - p.Value.Created >= TimeSpan.FromHours(6)
                    || p.Value.Cancellation.IsCancellationRequested || p.Value.Task.IsCanceled || p.Value.Task.IsFaulted)
                .Select(p => p.Key).ToArray())
            {
                sessionEpgLoads[stale].Cancellation.Cancel();
                sessionEpgLoads[stale].Cancellation.Dispose();
                sessionEpgLoads.Remove(stale);
            }
            // Without refresh, a running or completed load for the same URL set is returned as is.
            if (!refresh && sessionEpgLoads.TryGetValue(key, out var existing))
                return existing.Task;
            if (refresh)
                guideEpgLoads.Clear();
            // A refresh cancels and disposes any earlier load under the same key before the new
            // one replaces it.
            if (sessionEpgLoads.Remove(key, out var replaced))
            {
                replaced.Cancellation.Cancel();
                replaced.Cancellation.Dispose();
            }
            // Linking to guideLoadingLifetime means that ending that lifetime cancels every
            // session load. Passing the token to Task.Run also cancels a load that has not started
            // yet.
            var source = CancellationTokenSource.CreateLinkedTokenSource(guideLoadingLifetime.Token);
            var token = source.Token;
            var task = Task.Run(
                () => epgService.LoadSourcesAsync(
                    sources,
                    refresh,
                    progress,
                    token,
                    supplement),
                token);
            sessionEpgLoads[key] = new EpgLoad(now, task, source);
            return task;
        }
        /// <summary>
        /// Recomputes the key the way LoadSessionEpg builds it, with the supplement included only
        /// when the country index has a DE group. While the index is still loading, the key cannot
        /// be built, so nothing is cancelled.
        /// </summary>
        private void CancelSessionEpg()
        {
            var entry = ActiveEntry;
            if (entry is null)
                return;
            var indexTask = GetCountryIndex(entry.Playlist.Channels).Groups;
            if (!indexTask.IsCompletedSuccessfully)
                return;
            string key = string.Join("\n", EpgSources.Resolve(
                entry.GetEpgSources(),
                entry.GermanEpgSupplement && indexTask.Result.ContainsKey("DE")));
            if (sessionEpgLoads.TryGetValue(key, out var load) && !load.Task.IsCompleted)
                load.Cancellation.Cancel();
        }
        private Task<(int Matches, int Programmed, int Total)> PrepareEpgCoverage(
            PlaylistEntry entry,
            EpgIndex index)
        {
            // A cached count is reused only if the same channel array, index and mappings
            // instances are in use, the task has not failed or been cancelled, and it is less than
            // five minutes old.
            if (epgCoverage.TryGetValue(entry.Id, out var cached) && ReferenceEquals(cached.Channels, entry.Playlist.Channels)
                && ReferenceEquals(cached.Index, index) && ReferenceEquals(cached.Mappings, entry.EpgMappings)
                && !cached.Task.IsFaulted && !cached.Task.IsCanceled && DateTimeOffset.UtcNow - cached.Created < TimeSpan.FromMinutes(5))
                return cached.Task;
            var task = Task.Run(() =>
            {
                // Separators are left out of the total. A channel counts as programmed when a
                // programme in its schedule ends after now. Example: 10 channels including 2
                // separators, 6 matched and 4 with upcoming programmes give (6, 4, 8).
                int matched = 0;
                int programmed = 0;
                int channels = 0;
                var now = DateTimeOffset.UtcNow;
                foreach (var channel in entry.Playlist.Channels)
                {
                    guideLoadingLifetime.Token.ThrowIfCancellationRequested();
                    if (PlaylistSeparators.IsSeparator(channel))
                        continue;
                    channels++;
                    var station = index.Match(channel, entry.EpgMappings);
                    if (station is null)
                        continue;
                    matched++;
                    if (index.Schedule(station.Id).Any(p => p.Stop > now))
                        programmed++;
                }
                return (matched, programmed, channels);
            }, guideLoadingLifetime.Token);
            epgCoverage[entry.Id] = new Coverage(entry.Playlist.Channels, index, entry.EpgMappings, DateTimeOffset.UtcNow, task);
            // Removes coverage entries for playlists that are no longer in libraries.
            foreach (var stale in epgCoverage.Keys.Where(id => !libraries.Any(p => p.Id == id)).ToArray())
                epgCoverage.Remove(stale);
            return task;
        }
        /// <summary>
        /// Navigation exists only during on-demand episode playback outside multi-view.
        /// </summary>
        private bool EpisodeNavigationAvailable =>
            VodControls.IsOnDemand && currentOnDemand?.Episode is not null && multiView is null;
        public OnDemandEpisode? PreviousEpisode => EpisodeNavigationAvailable ? episodeNavigation.Previous : null;
        public OnDemandEpisode? NextEpisode => EpisodeNavigationAvailable ? episodeNavigation.Next : null;
        private void UpdateEpisodeNavigation()
        {
            var media = EpisodeNavigationAvailable ? currentOnDemand : null;
            // Neighbours are recomputed only when the media instance or MediaRevision changes.
            // Otherwise the cached tuple is reused, but the button state is still refreshed below.
            if (!ReferenceEquals(episodeNavigation.Media, media) || episodeNavigation.Revision != MediaRevision)
            {
                OnDemandEpisode? previous = null;
                OnDemandEpisode? next = null;
                if (media?.Episode is { } current)
                {
                    var library = GetMediaLibrary(media.PlaylistId);
                    previous = library.Preceding(media.Title, current.Id);
                    next = library.Following(media.Title, current.Id);
                    // When the bookmark has no episode list yet, it is fetched in the background.
                    // LoadEpisodeListAsync calls this method again once the details are
                    // remembered.
                    if (library.Bookmark(media.Title)?.Episodes is not { Length: > 0 })
                        _ = LoadEpisodeListAsync(media);
                }
                episodeNavigation = (media, MediaRevision, previous, next);
            }
            PreviousEpisodeButton.IsEnabled = episodeNavigation.Previous is not null && media is not null;
            NextEpisodeButton.IsEnabled = episodeNavigation.Next is not null && media is not null;
            PreviousEpisodeButton.ToolTip = UiText.O(Loc.F("{0} · Umschalt+{1}",
                EpisodeLabel("Vorherige Folge", episodeNavigation.Previous, "Keine vorherige Folge"), "P"));
            NextEpisodeButton.ToolTip = UiText.O(Loc.F("{0} · Umschalt+{1}",
                EpisodeLabel("Nächste Folge", episodeNavigation.Next, "Keine weitere Folge"), "N"));
        }
        /// <summary>
        /// Season and episode are zero-padded to two digits. Example: season 2, episode 5 shows
        /// S02E05.
        /// </summary>
        private static string EpisodeLabel(string action, OnDemandEpisode? episode, string missing) =>
            episode is null ? Loc.T(missing) :
            Loc.F("{0} · S{1}E{2}", Loc.T(action),
                episode.Season.ToString("00"), episode.Number.ToString("00"));
        private async Task LoadEpisodeListAsync(OnDemandPlayback media)
        {
            // The key marks this title as being fetched, so concurrent calls for the same title
            // return at once. It is removed in the finally block so that a later attempt can run.
            string key = $"{media.PlaylistId}/{MediaLibrary.Key(media.Title)}";
            if (!loadingEpisodeLists.Add(key))
                return;
            // Failures other than cancellation are swallowed, which leaves the navigation as it
            // was.
            try
            {
                var source = libraries.FirstOrDefault(entry => entry.Id == media.PlaylistId)?.Playlist.Source;
                if (source is null)
                    return;
                // The fetch cannot be cancelled, so closing is checked once it returns.
                var details = await VodLibrary.Reader.DetailsAsync(source, media.Title, CancellationToken.None);
                if (closing || details.Seasons.Length == 0)
                    return;
                await RememberDetailsAsync(media.PlaylistId, details);
                UpdateEpisodeNavigation();
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            finally { loadingEpisodeLists.Remove(key); }
        }
        internal async Task PlayAdjacentEpisodeAsync(bool next)
        {
            // Ignores the request during closing, a switch, or another episode change, or when no
            // episode is playing.
            if (closing || switching || changingEpisode || currentOnDemand is not { Episode: not null } media)
                return;
            var target = next ? NextEpisode : PreviousEpisode;
            if (target is null)
                return;
            changingEpisode = true;
            // The order matters: a pending next-episode action is cancelled, the current position
            // is saved before playback moves on, and both buttons are disabled so that repeated
            // clicks cannot start a second switch.
            CancelNextEpisode();
            CaptureOnDemandPosition();
            PreviousEpisodeButton.IsEnabled = NextEpisodeButton.IsEnabled = false;
            try
            {
                await PlayEpisodeAsync(media, target);
            }
            finally
            {
                // Resetting and recomputing in finally re-enables the buttons even when playback
                // fails.
                changingEpisode = false;
                UpdateEpisodeNavigation();
            }
        }
        private async Task PlayEpisodeAsync(OnDemandPlayback media, OnDemandEpisode episode)
        {
            // A download counts only if it is completed, belongs to the same playlist, title key
            // and episode id, and its file still exists. If there is no download and no library,
            // nothing is played.
            var local = Downloads.Snapshot().FirstOrDefault(item => item.State == DownloadState.Completed
                && item.PlaylistId == media.PlaylistId
                && item.Episode?.Id == episode.Id
                && MediaLibrary.Key(item.Title) == MediaLibrary.Key(media.Title)
                && File.Exists(item.Path));
            if (local is not null)
                await PlayDownloadAsync(local, true);
            else if (libraries.FirstOrDefault(entry => entry.Id == media.PlaylistId) is { } library)
                await PlayOnDemandAsync(library, media.Title, episode, true);
        }
        private async void PreviousEpisode_Click(object sender, RoutedEventArgs e)
            => await PlayAdjacentEpisodeAsync(false);
        private async void NextEpisode_Click(object sender, RoutedEventArgs e)
            => await PlayAdjacentEpisodeAsync(true);

        // Empty without VOD episode playback, or before the season is known.
        internal OnDemandEpisode[] PlayerEpisodes() => currentOnDemand is { Episode: not null } media
            ? GetMediaLibrary(media.PlaylistId).Bookmark(media.Title)?.Episodes ?? []
            : [];
        internal bool IsCurrentEpisode(string id) => currentOnDemand?.Episode?.Id == id;
        internal async Task PlaySelectedEpisodeAsync(OnDemandEpisode episode)
        {
            // Only an episode from the current bookmarked list can be played. This also makes the
            // method a no-op before that list is known.
            if (closing || switching || changingEpisode || currentOnDemand is not { Episode: not null } media
                || !PlayerEpisodes().Any(item => item.Id == episode.Id))
                return;
            changingEpisode = true;
            CancelNextEpisode();
            CaptureOnDemandPosition();
            try { await PlayEpisodeAsync(media, episode); }
            finally
            {
                changingEpisode = false;
                UpdateEpisodeNavigation();
            }
        }
        private async Task EnsureSubtitleStyleAsync(MediaExperience experience, int generation)
        {
            var appearance = SubtitleAppearance.From(experience);
            // The semaphore serialises rebuilds. Inside it, a call returns early if the window is
            // closing, a newer switch generation has begun, or the style already matches.
            await mediaStyleChanges.WaitAsync();
            try
            {
                if (closing || generation != switchGeneration || playback?.SubtitleStyle == appearance)
                    return;
                bool headless = playback?.Headless == true;
                // The view is detached from the old player before that player is disposed.
                Video.MediaPlayer = null;
                if (playback is not null)
                    await playback.DisposeAsync();
                // The new controller is built on a pool thread. If the window closes meanwhile, it
                // is disposed instead of being installed.
                var replacement = await Task.Run(
                    () => new PlaybackController(headless, subtitles: appearance));
                if (closing)
                {
                    await replacement.DisposeAsync();
                    return;
                }
                playback = replacement;
                // The new controller has none of the old one's settings, so the audio mode and
                // volume are applied again before it is attached to the view.
                playback.SetAudioMode(audioMode);
                playback.SetVolume((int)Volume.Value);
                Video.MediaPlayer = playback.Player;
            }
            finally { mediaStyleChanges.Release(); }
        }
    /// <summary>
    /// Precedence runs from after-media, to programme end, to deadline, to off. Remaining minutes
    /// round up and never go below zero. Example: 60,001 ms left gives (60,001 + 59,999) / 60,000 =
    /// 2.
    /// </summary>
    public string SleepStatus => sleepAfterMedia
        ? Loc.T("Stopp nach Film- oder Folgenende")
        : sleepProgrammeEnd is { } programmeEnd
            ? Loc.F("Stopp nach Sendungsende · {0}", programmeEnd.ToLocalTime().ToString("HH:mm", Loc.Culture))
            : sleepDeadline is { } deadline ? Loc.T($"Stopp in {Math.Max(0L, (deadline - Environment.TickCount64 + 59_999) / 60_000)} Min.") : Loc.T("Aus");

    public void SetSleepTimer(int minutes, bool afterMedia = false)
    {
        // A value of zero or less clears the deadline. Other values are clamped to between 1 and
        // 1440 minutes on the monotonic tick count. Example: 90 gives now + 5,400,000 ms. The raw
        // value is kept in sleepChoiceMinutes, and any programme-end stop is cleared.
        sleepDeadline = minutes <= 0 ? null : Environment.TickCount64 + Math.Clamp(minutes, 1, 1440) * 60_000L;
        sleepAfterMedia = afterMedia;
        sleepChoiceMinutes = minutes;
        sleepProgrammeEnd = null;
        UpdateSleepButton();
    }
private void InitializeExperience()
    {
        // The tick handler is attached before the timer starts, so the first tick is handled.
        experienceTimer.Tick += OnExperienceTimerTick;
        experienceTimer.Start();
    }
    }
}
