/*
 * Runs the playlist popup, the live-delay indicator, background logo preloading, on-demand
 * bookmark and watch state, the next-episode countdown, mini-player placement and the switch into
 * multi-view. The playlist menu is held in playlistMenu, and every open goes through
 * OpenPlaylistMenu and every close through ClosePlaylistMenu, so its handlers are added and
 * removed in pairs. Bookmark and progress records live in mediaBookmarks and vodProgress under
 * keys of the form "playlistId/key". Each public bookmark method first awaits vodReady, then
 * changes those maps, bumps MediaRevision and saves through SaveOnDemandPreferencesAsync.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Galvato.Core;
using LibVLCSharp.Shared;

namespace Galvato.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only items whose Tag is a string are treated as playlists. The one whose Tag equals activeId
    /// is checked and gets the "current" help text. Nothing happens when no menu is held.
    /// </summary>
    private void UpdatePlaylistMenuSelection()
    {
        var menu = playlistMenu;
        if (menu == null) return;
        var items = menu.Items.OfType<MenuItem>().Where(item => item.Tag is string).ToArray();
        foreach (var item in items) item.IsChecked = false;
        foreach (var item in items)
        {
            item.IsChecked = Equals(item.Tag, activeId);
            AutomationProperties.SetHelpText(item, item.IsChecked ? "Aktuelle Playlist" : "Zu dieser Playlist wechseln");
        }
    }

    private void Library_Click(object sender, RoutedEventArgs e)
    {
        // A second click while the menu is open closes it instead of rebuilding it.
        if (playlistMenu is { IsOpen: true }) { ClosePlaylistMenu(); return; }
        OpenPlaylistMenu(BuildMultiViewSourceMenu());
    }

    private void OpenPlaylistMenu(ContextMenu menu)
    {
        // Closing first means at most one menu and one set of handlers are registered at a time.
        ClosePlaylistMenu();
        playlistMenu = menu;
        // The open-state notification lets a menu closed by any other route still run the same
        // cleanup.
        PlaylistMenuOpenState.AddValueChanged(menu, PlaylistMenuOpenChanged);
        InputManager.Current.PreProcessInput += PlaylistMenuInput;
        try { menu.IsOpen = true; }
        catch
        {
            // If opening throws, the handlers just added are removed before the exception
            // continues.
            ClosePlaylistMenu();
            throw;
        }
    }

    private void PlaylistMenuOpenChanged(object? sender, EventArgs e)
    {
        // Notifications from a menu that has already been replaced or cleared are ignored.
        if (sender is ContextMenu menu && !menu.IsOpen && ReferenceEquals(playlistMenu, menu))
            ClosePlaylistMenu();
    }

    private void PlaylistMenuInput(object sender, PreProcessInputEventArgs e)
    {
        // Only a left-button preview mouse-down is considered, before normal routing delivers it.
        if (e.StagingItem.Input is not MouseButtonEventArgs { ChangedButton: MouseButton.Left, RoutedEvent: var routed } mouse || routed != Mouse.PreviewMouseDownEvent)
            return;
        if (!ClosePlaylistMenuAt(mouse.GetPosition(PlaylistSelector))) return;
        // Marking the press handled and cancelling it keeps it from reaching the selector, so the
        // same click that closes the menu cannot reopen it.
        mouse.Handled = true;
        e.Cancel();
    }

    private bool ClosePlaylistMenuAt(Point position)
    {
        var menu = playlistMenu;
        // The position is relative to PlaylistSelector, so the hit test uses a rect at the origin.
        // For example, (10, 5) inside a 120×32 selector closes the menu, while (-3, 5) does not.
        if (menu is not { IsOpen: true } || !new Rect(PlaylistSelector.RenderSize).Contains(position)) return false;
        ClosePlaylistMenu();
        return true;
    }

    private void ClosePlaylistMenu()
    {
        // The input hook is removed even when no menu is held, so an earlier failure cannot leave
        // it attached.
        InputManager.Current.PreProcessInput -= PlaylistMenuInput;
        var menu = playlistMenu;
        playlistMenu = null;
        if (menu == null) return;
        // The open-state handler is detached before IsOpen is set to false, so this close does not
        // call back into ClosePlaylistMenu.
        PlaylistMenuOpenState.RemoveValueChanged(menu, PlaylistMenuOpenChanged);
        menu.IsOpen = false;
    }

    private void PlaylistManager_Click(object sender, RoutedEventArgs e)
    {
        StoreActiveEntry();
        var dialog = new LibraryWindow(this, false, null) { Owner = this };
        dialog.ShowDialog();
    }

    private void ResetLiveDelay()
    {
        livePauseDelay.Reset();
        // The null checks let this run when these elements are not set. Top padding 44 is the
        // layout without the delay row.
        if (LiveDelayControls != null) LiveDelayControls.Visibility = Visibility.Collapsed;
        if (FullscreenControls != null) FullscreenControls.Padding = new Thickness(16, 44, 16, 12);
    }

    private void UpdateLiveDelay(VLCState state)
    {
        if (CatchupControls.Visibility == Visibility.Visible)
        {
            // In catch-up mode the delay row stays hidden, but the tighter top padding of 8 is
            // still used.
            LiveDelayControls.Visibility = Visibility.Collapsed;
            FullscreenControls.Padding = new Thickness(16, 8, 16, 12);
            return;
        }
        // This is true when there is no delay to show: on-demand content without time shift,
        // playback not expected, nothing playing, or a stopped, ended or failed player.
        bool live = (VodControls.IsOnDemand && timeShift == null) || currentOnDemand != null ||
            !expectingPlayback || playing == null || state is VLCState.Stopped or VLCState.Ended
                or VLCState.Error;
        if (live) { ResetLiveDelay(); return; }
        // The pause-based delay is tracked against the monotonic tick count, so wall-clock changes
        // do not affect it.
        long delay = livePauseDelay.Observe(Environment.TickCount64, state == VLCState.Paused);
        if (timeShift is { } buffer && playback?.Snapshot is { Length: > 0, Seekable: true } snapshot)
            delay = Math.Max(0, snapshot.Length - snapshot.Position);
        LiveDelayControls.Visibility = livePauseDelay.HasPaused || timeShift is not null ? Visibility.Visible : Visibility.Collapsed;
        FullscreenControls.Padding = new Thickness(16, LiveDelayControls.Visibility == Visibility.Visible ? 8 : 44, 16, 12);
        SizePlaybackFeedback(VideoOverlay.ActualHeight);
        // For example, 3725400 ms gives 3725 s and the label "−01:02:05", while 125000 ms gives
        // "−02:05".
        long seconds = Math.Max(0, (long)Math.Floor(delay / 1000d));
        LiveDelayLabel.Text = Loc.T(seconds >= 3600
            ? $"−{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}"
            : $"−{seconds / 60:00}:{seconds % 60:00}");
    }

    private async void ReturnLive_Click(object sender, RoutedEventArgs e)
    {
        // The guards stop overlapping requests and skip the request during a channel switch or
        // on-demand playback.
        if (returningLive || switching || currentOnDemand != null) return;
        returningLive = true;
        ReturnLiveButton.IsEnabled = false;
        try { await ReturnToLiveAsync(); }
        catch
        {
            PlaybackStatus.Text = Loc.T("Die Live-Position konnte nicht geladen werden.");
            ShowPlaybackStatus(true);
        }
        finally
        {
            returningLive = false;
            // The finally block re-enables the button and clears the flag whether the return
            // succeeded or failed.
            ReturnLiveButton.IsEnabled = true;
        }
    }

    private void CancelLogoPreloading()
    {
        // The field is cleared before cancelling, so a repeated call finds null and never cancels
        // or disposes the same source twice.
        var cancellation = logoPreloadCancellation;
        logoPreloadCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
    }

    private void StartLogoPreloading()
    {
        CancelLogoPreloading();
        // When closing, not yet loaded or without a playlist, any earlier run is only cancelled.
        if (closing || !IsLoaded || playlist == null) return;
        var channels = playlist.Channels;
        // Inputs are captured on the calling thread, and the EPG mappings are copied, so the
        // background task works from a fixed set of values.
        var visits = history.Snapshot()
            .Where(entry => entry.Channel.LogoUrl?.StartsWith("http") == true)
            .ToArray();
        var preferred = favorites.ToHashSet(StringComparer.Ordinal);
        var countries = CountrySelection.Codes(selectedCountry);
        // The EPG index is used only when it was loaded for the active profile; otherwise EPG logo
        // lookups yield null.
        var index = loadedEpgProfile == activeId ? epg : null;
        var mappings = ActiveEntry?.EpgMappings is { } saved ? new Dictionary<string, string>(saved) : null;
        var previous = logoPreloading;
        var cancellation = new CancellationTokenSource();
        var token = cancellation.Token;
        logoPreloadCancellation = cancellation;
        logoPreloading = Task.Run(async () =>
        {
            // Each run waits for the previous one and ignores its failure or cancellation, so
            // preloading runs never overlap.
            try { if (previous != null) await previous; }
            catch { }
            // The EPG logo of a channel is the one of the station it matches.
            await LogoPreloader.RunAsync(LogoPreloader.Prioritize(channels, visits, preferred, countries, token),
                channel => index?.Match(channel, mappings)?.LogoUrl, token);
        });
    }

    public MediaExperience Experience
    {
        get => experience;
        private set
        {
            // The skip interval and volume overlay placement are normalized before the value is
            // stored and pushed to the controls.
            experience = value with
            {
                SkipButtonSeconds = MediaExperience.SkipInterval(value.SkipButtonSeconds),
                VolumeOverlayPlacement = (int)OverlayPlacements.Volume(value.VolumeOverlayPlacement, value.OverlayPlacement)
            };
            VodControls?.SetSkipSeconds(experience.SkipButtonSeconds);
            ApplyOverlaySettings();
            ApplySidebarSide();
            if (VideoOverlay is { } playbackSurface)
            {
                // A click still pending on the surface is cancelled before the toggle rule is
                // recomputed for the current player state.
                playbackSurface.CancelPendingClick();
                playbackSurface.CanTogglePlayback = CanToggleVideoPlayback(playback?.Snapshot.State ?? VLCState.NothingSpecial);
            }
        }
    }
    /// <summary>
    /// This is incremented after every bookmark, progress or experience change made here.
    /// </summary>
    public int MediaRevision { get; private set; }
    /// <summary>
    /// A new MediaLibrary is built on each call from the current bookmark and progress values.
    /// </summary>
    public MediaLibrary GetMediaLibrary(string playlistId) => new(playlistId, mediaBookmarks.Values, vodProgress.Values);
    public async Task SetExperienceAsync(MediaExperience value)
    {
        await vodReady;
        // Values are clamped before they are stored. For example, cover width 500 becomes 300 and
        // seek 0 becomes 1.
        Experience = value with
        {
            CoverWidth = Math.Clamp(value.CoverWidth, 150, 300),
            SeekSeconds = Math.Clamp(value.SeekSeconds, 1, 120),
            ShiftSeekSeconds = Math.Clamp(value.ShiftSeekSeconds, 1, 120),
            NextEpisodeDelaySeconds = Math.Clamp(value.NextEpisodeDelaySeconds, 0, 60)
        };
        // Turning off AutoNext also stops a countdown that is already running.
        if (!Experience.AutoNext) CancelNextEpisode();
        MediaRevision++;
        await SaveOnDemandPreferencesAsync(true);
        await VodLibrary.RefreshPersonalAsync();
    }
    public async Task RememberDetailsAsync(string playlistId, OnDemandDetails value)
    {
        await vodReady;
        string key = playlistId + "/" + MediaLibrary.Key(value.Title);
        MediaBookmark? current = mediaBookmarks.GetValueOrDefault(key);
        // Episodes of all seasons are flattened in season order. Non-series titles store no
        // episode list.
        var episodes = value.Title.Kind == OnDemandKind.Series
            ? value.Seasons.SelectMany(s => s.Episodes).ToArray() : null;
        // When the title and the episode list are unchanged, nothing is saved and MediaRevision
        // stays the same.
        if (current?.Title == value.Title && (current.Episodes ?? []).SequenceEqual(episodes ?? [])) return;
        current ??= new MediaBookmark(playlistId, value.Title, false);
        mediaBookmarks[key] = current with { Title = value.Title, Episodes = episodes };
        // Once the episode list is known, an existing series-level watched flag is expanded into
        // per-episode progress.
        PreserveSeriesWatchState(playlistId, value.Title);
        MediaRevision++;
        await SaveOnDemandPreferencesAsync(false);
    }
    public async Task SetMediaBookmarkAsync(string playlistId, OnDemandTitle title, bool? watchlisted = null, bool? watched = null)
    {
        await vodReady;
        // This runs before the bookmark is rewritten, so it acts on the previously stored flag.
        if (watched == true) PreserveSeriesWatchState(playlistId, title);
        string key = playlistId + "/" + MediaLibrary.Key(title);
        MediaBookmark current = mediaBookmarks.GetValueOrDefault(key) ?? new MediaBookmark(playlistId, title, false);
        mediaBookmarks[key] = current with { Title = title,
            Watchlisted = watchlisted ?? current.Watchlisted, Watched = watched ?? current.Watched };
        MediaRevision++;
        await SaveOnDemandPreferencesAsync(true);
    }
    public async Task SetEpisodeWatchedAsync(string playlistId, OnDemandTitle title, OnDemandEpisode episode, bool watched)
    {
        await vodReady;
        // A series-level watched flag is first expanded into per-episode records. The bookmark
        // update below then clears the series flag, so per-episode state alone decides from here on.
        PreserveSeriesWatchState(playlistId, title);
        string id = $"{OnDemandKind.Series}/{episode.Id}", key = playlistId + "/" + id;
        var current = vodProgress.GetValueOrDefault(playlistId + "/" + id);
        // Position is reset to 0, duration is converted to long milliseconds, and the play count
        // is kept. WatchedSinceUtc survives only when marking watched; otherwise it is cleared.
        vodProgress[key] = new OnDemandProgress(playlistId, id, title.Kind, episode.Name, 0,
            episode.DurationSeconds * 1000L, DateTimeOffset.UtcNow, title.Id, watched, episode, current?.PlayCount ?? 0, watched ? current?.WatchedSinceUtc : null);
        if (mediaBookmarks.TryGetValue(playlistId + "/" + MediaLibrary.Key(title), out var bookmark))
            mediaBookmarks[playlistId + "/" + MediaLibrary.Key(title)] = bookmark with { Watched = null, ContinueHidden = false };
        MediaRevision++;
        await SaveOnDemandPreferencesAsync(true);
    }
    public async Task RemoveFromContinueAsync(string playlistId, OnDemandTitle title)
    {
        await vodReady;
        string key = playlistId + "/" + MediaLibrary.Key(title);
        // A bookmark is created when none exists, so a title can be hidden without having been
        // bookmarked.
        MediaBookmark current = mediaBookmarks.GetValueOrDefault(key) ?? new MediaBookmark(playlistId, title, false);
        mediaBookmarks[key] = current with { ContinueHidden = true };
        MediaRevision++;
        await SaveOnDemandPreferencesAsync(true);
    }
    private void PreserveSeriesWatchState(string playlistId, OnDemandTitle title)
    {
        // This acts only for a series whose bookmark is marked watched and already holds an
        // episode list.
        if (title.Kind != OnDemandKind.Series
            || !mediaBookmarks.TryGetValue(playlistId + "/" + MediaLibrary.Key(title), out var bookmark)
            || bookmark?.Watched != true || bookmark.Episodes is not { } episodes) return;
        foreach (var episode in episodes)
        {
            string id = $"{OnDemandKind.Series}/{episode.Id}", key = playlistId + "/" + id;
            // Existing records become completed at position 0. Missing ones are created as
            // completed with the full duration and no plays.
            vodProgress[key] = vodProgress.TryGetValue(key, out var progress)
                ? progress with { Completed = true, PositionMs = 0 }
                : new OnDemandProgress(playlistId, id, title.Kind, episode.Name, 0,
                    episode.DurationSeconds * 1000L, DateTimeOffset.UtcNow, title.Id, true, episode, 0, null);
        }
    }
    private void CancelNextEpisode()
    {
        // The source is only cancelled here. StartNextEpisodeAsync owns disposing it and clearing
        // the field.
        nextEpisodeCancellation?.Cancel();
        NextEpisodeNotice.Visibility = Visibility.Collapsed;
    }
    private void ObserveEpisodeEnd(PlaybackSnapshot snapshot)
    {
        // Comparing endedGeneration with switchGeneration handles each media switch's end only
        // once, even when Ended is reported repeatedly.
        if (!expectingPlayback || snapshot.State != VLCState.Ended || endedGeneration == switchGeneration
            || currentOnDemand is not { } media) return;
        endedGeneration = switchGeneration;
        CaptureOnDemandPosition();
        // A pending sleep-after-media stop takes precedence over advancing. Films end here because
        // they have no episode.
        if (sleepAfterMedia) { StopForSleep(); return; }
        if (media.Episode == null) return;
        if (GetMediaLibrary(media.PlaylistId).Following(media.Title, media.Episode.Id) is { } episode && Experience.AutoNext)
            _ = StartNextEpisodeAsync(media, episode, switchGeneration);
    }
    private async Task StartNextEpisodeAsync(OnDemandPlayback media, OnDemandEpisode episode, int generation)
    {
        CancelNextEpisode();
        using var cancellation = new CancellationTokenSource();
        nextEpisodeCancellation = cancellation;
        NextEpisodeNotice.Visibility = Visibility.Visible;
        try
        {
            // With a delay of 5, the label shows 5 down to 1, one second apart, before playing. A
            // delay of 0 skips the loop and plays at once.
            for (int seconds = Experience.NextEpisodeDelaySeconds; seconds > 0; seconds--)
            {
                NextEpisodeText.Text = Loc.T($"Nächste Folge in {seconds} s · S{episode.Season:00}E{episode.Number:00}");
                await Task.Delay(1000, cancellation.Token);
            }
            // If another media switch happened during the countdown, the queued episode is
            // dropped.
            if (generation != switchGeneration || closing) return;
            await PlayEpisodeAsync(media, episode);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the countdown that still owns the field clears it. An older run replaced by a
            // newer one leaves the newer notice visible.
            if (ReferenceEquals(nextEpisodeCancellation, cancellation))
            {
                nextEpisodeCancellation = null;
                NextEpisodeNotice.Visibility = Visibility.Collapsed;
            }
        }
    }
    private void CancelNext_Click(object sender, RoutedEventArgs e) => CancelNextEpisode();
    internal void DragMultiView(RoutedEventArgs e) => Video_Drag(this, e);
    internal void MoveMiniPlayerAwayFrom(FrameworkElement preview)
    {
        if (!miniPlayer || !preview.IsVisible) return;
        // Layout is forced so the positions compared below are current.
        Root.UpdateLayout();
        var location = preview.TranslatePoint(new Point(), Root);
        var previewArea = new Rect(location, preview.RenderSize);
        var player = new Rect(ContentGrid.TranslatePoint(new Point(), Root), ContentGrid.RenderSize);
        if (!previewArea.IntersectsWith(player)) return;
        // The right margin is set to the largest value minus 14, which moves the player toward the
        // left. MoveMiniPlayer then clamps it.
        miniRight = Math.Max(0, Root.ActualWidth - ContentGrid.Width - 14);
        MoveMiniPlayer(default);
    }
    private void MoveMiniPlayer(Vector delta)
    {
        if (!miniPlayer) return;
        // The player's position is stored as right and bottom margins, so dragging right by 20
        // lowers miniRight by 20. It is clamped between 0 and the free width, or the height of row
        // 2.
        miniRight = Math.Clamp(miniRight - delta.X, 0, Math.Max(0, Root.ActualWidth - ContentGrid.Width));
        miniBottom = Math.Clamp(miniBottom - delta.Y, 0, Math.Max(0, Root.RowDefinitions[2].ActualHeight - ContentGrid.Height));
        // Video layout is deferred while the margin changes. The tile deferrals are disposed in
        // the finally block, and the single view's deferral by using.
        using var deferSingle = Video.DeferLayout();
        var deferTiles = multiView?.Tiles.Select(t => t.Video.DeferLayout()).ToArray() ?? [];
        try
        {
            ContentGrid.Margin = new Thickness(0, 0, miniRight, miniBottom);
            Root.UpdateLayout();
        }
        finally
        {
            foreach (var deferTile in deferTiles) deferTile.Dispose();
        }
    }

    public MultiViewPreferences MultiViewSettings { get; private set; } = new();
    internal IEnumerable<PlaylistEntry> RecordingConnections => RecordingConnectionsAt(null);
    /// <summary>
    /// This lists the entries whose connections are held by owned active programmes, by recordings
    /// using a provider connection, and by connections still opening. With a start time, only
    /// manual programmes or those ending after it count. An entry appears once per holder.
    /// </summary>
    private IEnumerable<PlaylistEntry> RecordingConnectionsAt(DateTimeOffset? programmeStart)
        => programmeSchedule.Snapshot()
            .Where(p => p.ExecutionOwner != null && p.State == ProgrammeState.Active
                || recordings.TryGetValue(p.Id, out var c) && c.UsesProviderConnection)
            .Where(p => !programmeStart.HasValue || p.Manual || p.Programme.Stop > programmeStart)
            .Select(p => libraries.FirstOrDefault(e => e.Id == p.PlaylistId)).OfType<PlaylistEntry>()
            .Concat(openingRecordingConnections.Values);
    /// <summary>
    /// Visible sources, recording holders and parked playback are passed together with the settings
    /// to MultiViewSources.Validate, which returns a nullable string.
    /// </summary>
    internal string? ValidateMultiViewConnection(PlaylistEntry source, IEnumerable<PlaylistEntry> active,
        DateTimeOffset? programmeStart = null)
        => MultiViewSources.Validate(source, active.Concat(RecordingConnectionsAt(programmeStart))
            .Concat(ParkedPlaybackConnections), MultiViewSettings);
    public void SetMultiViewPreferences(MultiViewPreferences preferences)
    {
        MultiViewSettings = preferences;
        // The preferences are persisted through the regular queued save.
        QueueSave();
    }

    private async void MultiView_Click(object sender, RoutedEventArgs e)
    {
        // Any failure becomes a status message instead of escaping the async void handler.
        try { await OpenMultiViewAsync(); }
        catch { Status.Text = Loc.T("Multi-View konnte nicht geöffnet werden."); }
    }

    internal async Task OpenMultiViewAsync()
    {
        // Re-entry guard: never stack a second surface; bring the open one to the picker instead.
        if (changingMultiView || closing) return;
        if (multiView != null) { multiView.BeginChoose(); return; }
        // Multi-view starts only from live playback: not on-demand and not time-shifted.
        if (playback == null || playing == null || currentOnDemand != null || TimeShiftActive) return;
        var source = libraries.FirstOrDefault(p => p.Id == (playingProfileId ?? activeId));
        if (source == null) return;
        // The engine and channel are captured so the checks after each await can detect that
        // playback changed meanwhile.
        var engine = playback;
        var channel = playing;
        changingMultiView = true;
        try
        {
            ShowPlayerView(false);
            // Never rebind a bundled session while a recording connection is being adopted.
            while (togglingRecording && !closing) await Task.Delay(10);
            await engine.EnableIndependentAudioAsync((int)Volume.Value);
            // If anything changed during the waits, the method gives up before touching the single
            // video.
            if (closing || playback != engine || playing != channel || currentOnDemand != null) return;
            playbackTimer.Stop();
            overlayTimer.Stop();
            ResetVideoFeedback();
            // The single video view moves into the first tile, and a hidden black view takes its
            // place.
            var single = Video;
            single.SuspendOverlay();
            single.Content = null;
            ReplaceSingleVideo(new BlackVideoView { Background = Brushes.Black, Visibility = Visibility.Collapsed });
            var tile = new MultiViewTile(source, channel, engine, (int)Volume.Value, single,
                ExperimentalVolumeBoost ? 600 : 200) { RecordingId = ManualRecording?.Id };
            multiView = new(this, tile);
            multiView.PreferredSizeChanged += () => { if (miniPlayer) UpdateMiniPlayer(); };
            multiView.ExitRequested += async () => await CloseMultiViewAsync(true);
            multiView.CinemaRequested += () =>
            {
                cinema = !cinema && !vodPlayerWide;
                vodPlayerWide = false;
                ApplyDisplayLayout(fullscreen, cinema);
            };
            multiView.PopoutRequested += async () =>
            {
                if (floatingPlayer is null) await OpenFloatingPlayerAsync(true);
                else await DockFloatingPlayerAsync();
            };
            multiView.FullscreenRequested += ToggleFullscreen;
            ((Panel)PlayerSurface.Child).Children.Add(multiView);
            ConfigureFloatingMultiView();
            ApplyDisplayLayout(fullscreen, cinema);
            // Yielding at Loaded priority lets the surface get a layout before tiles are arranged.
            // The Render yield lets them draw before the picker opens.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            multiView.ArrangeTiles(false);
            multiView.ResumeVideos();
            await Dispatcher.Yield(DispatcherPriority.Render);
            multiView.BeginChoose();
        }
        catch
        {
            // On failure, the surface is finished, its tile's engine and video are taken back, and
            // the single player is rebound and its timer restarted before rethrowing.
            if (multiView is { } failed)
            {
                ReleaseFloatingMultiView(failed);
                var tile = await failed.FinishAsync(true);
                ((Panel)PlayerSurface.Child).Children.Remove(failed);
                multiView = null;
                playback = tile?.Engine ?? playback;
                if (tile != null) RestoreSingleVideo(tile.Video);
            }
            if (!closing && playback != null)
            {
                Video.MediaPlayer = playback.Player;
                Video.Visibility = Visibility.Visible;
                ApplyDisplayLayout(fullscreen, cinema);
                Video.ResumeOverlay();
                playbackTimer.Start();
            }
            throw;
        }
        finally { changingMultiView = false; }
    }
}
