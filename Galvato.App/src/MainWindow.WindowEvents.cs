/*
 * Handles the main window's user events and its shutdown: toggling a channel's favorite state,
 * reacting to volume changes, debounced saving of the library state, fullscreen switching,
 * keyboard shortcuts, file drops and a staged close sequence. The favorite and volume handlers
 * update the UI and then call QueueSave, which restarts saveTimer. SaveAsync builds a LibraryState
 * snapshot and chains each write after the one before it. Window_Closing cancels the first close
 * request, tears down timers, cancellations and playback in order, saves once more, and then sets
 * closed and calls Close again so the second request goes through. It also provides cached
 * multi-view EPG lookups per playlist and pin queries for list items.
 */
using System.Collections.Concurrent;
using Velopack;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Data;
using ComboBox = System.Windows.Controls.ComboBox;
using Binding = System.Windows.Data.Binding;
using MessageBox = System.Windows.MessageBox;
using Galvato.Core;
using LibVLCSharp.Shared;

namespace Galvato.App;

public partial class MainWindow
{
    /// <summary>
    /// Looks up the active playlist by Id on every access, so it sees entries replaced through
    /// with-copies. It is null when activeId is null or when no entry matches.
    /// </summary>
    public PlaylistEntry? ActiveEntry => activeId is null
        ? null
        : libraries.FirstOrDefault(entry => entry.Id == activeId);

    async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        // The click does nothing unless there is both a channel and the playlist it was started
        // from.
        if (FavoriteChannel is not { } channel
            || FavoritePlaylist is not { } entry)
            return;

        // FavoritePlaylist is the playlist the playing channel was started from, which need not
        // be the active one; the copy-and-replace path handles entries that are not active.
        bool activePlaylist = entry.Id == activeId;
        // For the active playlist the live favorites set is edited in place. For any other
        // playlist an ordinal copy of its stored list is edited, and the entry is then replaced
        // with a new record.
        var targetFavorites = activePlaylist
            ? favorites
            : new HashSet<string>(entry.Favorites, StringComparer.Ordinal);

        // Add returns false when the URL is already present, so this one step toggles the
        // channel's favorite state by its URL.
        if (!targetFavorites.Add(channel.Url))
            targetFavorites.Remove(channel.Url);

        if (!activePlaylist)
        {
            // The updated copy takes the old entry's slot, so the order of libraries is unchanged.
            libraries[libraries.IndexOf(entry)] = entry with
            {
                Favorites = [.. targetFavorites]
            };
        }

        UpdateFavorite();
        QueueSave();

        // Only the active playlist shows favorite indicators. With favoritesOnly set, the filter
        // runs again so the visible list matches the new set.
        if (activePlaylist)
            RefreshFavoriteIndicators(true);

        if (activePlaylist && favoritesOnly)
            await FilterAsync(false, false);
    }

    void UpdateFavorite()
    {
        var channel = FavoriteChannel;
        PlaylistEntry? entry = FavoritePlaylist;

        // Checks the same two places Favorite_Click writes to: the live set for the active
        // playlist, and the entry's stored list (ordinal comparison) for any other playlist.
        var added = channel is { } selected
            && entry is not null
            && (entry.Id == activeId ? favorites.Contains(selected.Url) : entry.Favorites.Contains(selected.Url, StringComparer.Ordinal));

        FavoriteButton.IsEnabled = channel is not null && entry is not null;
        // A resource reference keeps the gold brush tied to the current resources. When the
        // channel is not a favorite, a white outline with a transparent fill is shown instead.
        if (added)
            FavoriteStar.SetResourceReference(Shape.StrokeProperty, "FavoriteGold");
        else
            FavoriteStar.Stroke = Brushes.White;
        if (added)
            FavoriteStar.SetResourceReference(Shape.FillProperty, "FavoriteGold");
        else
            FavoriteStar.Fill = Brushes.Transparent;
        var favoriteState = added
            ? "Aus Favoriten entfernen"
            : "Als Favorit markieren";
        // The tooltip names the action and the channel. The automation name carries only the
        // action text.
        FavoriteButton.ToolTip = UiText.O(channel is null ? "Kanal auswählen" : $"{favoriteState}: {channel.Name}");
        AutomationProperties.SetName(FavoriteButton, Loc.T(favoriteState));
    }

    void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Named elements can still be null if the slider raises this during initialization, which
        // is why each one is checked.
        if (VolumeEntry is not null)
            VolumeEntry.Text = e.NewValue.ToString("0", CultureInfo.CurrentCulture);
        // The on-screen notice appears only for changes made after initialization, never while
        // saved state or a session volume is being restored.
        if (IsInitialized && !restoring && !restoringSessionVolume)
            ShowVolumeNotice();
        if (VolumeNoticeValue is not null)
            VolumeNoticeValue.Text = Loc.T($"{e.NewValue:0}");
        // Keeps the last non-zero level for Mute_Click. For example, muting from 40 sets the value
        // to 0 but leaves previousAudibleVolume at 40.
        if (e.NewValue > 0)
            previousAudibleVolume = e.NewValue;

        if (VolumeSpeakerIcon is not null)
        {
            VolumeSpeakerIcon.IsMuted = e.NewValue == 0;
            if (MiniSpeakerIcon is not null)
                MiniSpeakerIcon.IsMuted = e.NewValue == 0;
            var muteLabel = e.NewValue == 0
                ? "Vorherige Lautstärke wiederherstellen"
                : "Ton stummschalten";
            MuteButton.ToolTip = UiText.O(muteLabel);
            AutomationProperties.SetName(MuteButton, Loc.T(muteLabel));
        }
        // During a session-volume restore the value is displayed but not sent to any player. In
        // multi-view, only the selected tile's volume changes.
        if (!restoringSessionVolume)
        {
            if (multiView is not null)
                multiView.SetSelectedVolume((int)e.NewValue);
            else if (playback is not null && !closing)
                playback.SetVolume((int)e.NewValue);
        }
        if (IsLoaded)
            QueueSave();
    }

    /// <summary>
    /// Sets the slider and lets Volume_Changed handle icons, the player and saving; muted simply
    /// means the value is 0.
    /// </summary>
    void Mute_Click(object sender, RoutedEventArgs e) =>
        Volume.Value = Volume.Value > 0 ? 0 : previousAudibleVolume;

    void UpdateBufferButtons()
    {
        UpdateTabs();
    }
    /// <summary>
    /// Stopping and then starting restarts the timer, so a burst of changes gives a single tick
    /// after the last one. Calls are ignored while restoring or closing.
    /// </summary>
    void QueueSave()
    {
        if (restoring || closing)
            return;
        saveTimer.Stop();
        saveTimer.Start();
    }

    async Task SaveAsync()
    {
        // Nothing is written after a failed library load, so the stored state stays untouched.
        if (libraryLoadFailed)
            return;
        StoreActiveEntry();
        // The libraries are copied into a new collection on the UI thread, so later edits to the
        // list do not reach this snapshot.
        var snapshot = new LibraryState(
            null,
            [],
            (int)Volume.Value,
            cacheMs,
            [.. libraries],
            activeId,
            (int)previousAudibleVolume,
            lightTheme,
            hidePlaylistSeparators,
            bundleChannels,
            automaticQuality,
            preferredQuality,
            countryAliases,
            sidebarWidth,
            audioMode,
            GetHistory(),
            experimentalVolumeBoost,
            MultiViewSettings,
            programmeInfoCollapsed,
            Loc.Language,
            shareCountryFilter,
            AudioOutputSelection.DeviceId,
            Appearance,
            SearchCurrentProgrammes);
        // Each save waits for the previous one through saving, so snapshots are written in call
        // order. No write starts before backupRecovery has finished.
        var prior = saving;
        saving = Task.Run(async () =>
        {
            await backupRecovery.ConfigureAwait(false);
            // A failed earlier save must not keep this newer snapshot from being written.
            try { await prior.ConfigureAwait(false); }
            catch { }
            await store.SaveAsync(snapshot);
        });
        try
        {
            await saving;
        }
        catch
        {
            // A failed write shows a disk-space hint and resets saving to a completed task for the
            // next call.
            Status.Text = Loc.T("Die Liste konnte nicht gespeichert werden. Prüfe den freien Speicherplatz.");
            saving = Task.CompletedTask;
        }
    }

    void Fullscreen_Click(object sender, RoutedEventArgs e) =>
        ToggleFullscreen();

    async void ToggleFullscreen()
    {
        // If a multi-view tile was fullscreen, leaving that tile is the whole action, unless the
        // window itself is also fullscreen.
        if (ExitMultiViewTileFullscreen() && !fullscreen)
            return;
        // A floating player is docked first, so the video is back in this window before the layout
        // changes.
        if (floatingPlayer is not null)
            await DockFloatingPlayerAsync();
        // Entering fullscreen needs something playing; leaving is always allowed.
        if (!fullscreen && playing is null)
            return;
        if (!fullscreen && (miniPlayer || ContentGrid.Visibility != Visibility.Visible))
            ShowPlayerView(true);
        fullscreen = !fullscreen;
        // Multi-view videos are suspended during the switch and resumed once the layout has been
        // applied.
        multiView?.SuspendVideos();
        NativeFullscreen.Update(this, Window.GetWindow(VideoOverlay), () =>
        {
            // The native fullscreen switch, layout, controls and focus all change inside one
            // deferred layout pass.
            using (Video.DeferLayout())
            {
                if (fullscreen)
                    nativeFullscreen.Enter(this);
                else
                    nativeFullscreen.Exit(this);
                ApplyDisplayLayout(fullscreen, cinema);
                if (fullscreen)
                    ShowFullscreenControls();
                else
                    HideFullscreenControls();
                VideoOverlay.Focus();
                Root.UpdateLayout();
            }
        });
        Video.ResumeOverlay();
        multiView?.ResumeVideos();
    }

    void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Checks run top to bottom and the first match returns, so earlier checks take priority.
        // Keys aimed at a ChannelQuality button are left to that button.
        if (e.OriginalSource is Button
            {
                Tag: "ChannelQuality"
            }
            && e.Key is Key.Enter or Key.Space or Key.Down)
            return;
        if (e.Key == Key.Escape
            && Keyboard.FocusedElement is TextBox { Tag: "VolumeInput" })
        {
            return;
        }
        // Escape or F11 first leaves a multi-view tile's fullscreen before any other meaning
        // applies.
        if (e.Key is Key.Escape or Key.F11
            && ExitMultiViewTileFullscreen())
        {
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && SelectingMultiViewStream)
        {
            CancelMultiViewSelection_Click(sender, e);
            e.Handled = true;
            return;
        }
        // Tab inside the video reveals the controls but does not return, so the later checks still
        // run.
        if (e.Key == Key.Tab && VideoOverlay.IsKeyboardFocusWithin)
        {
            videoKeyboardNavigation = true;
            ShowFullscreenControls();
        }
        // While the guide pane has focus, no window shortcut applies.
        if (guidePane?.IsKeyboardFocusWithin == true)
            return;
        if (e.Key == Key.Space && HistoryPane.IsKeyboardFocusWithin)
            return;
        if (e.Key == Key.Space && ChannelList.IsKeyboardFocusWithin && ChannelList.SelectedItem is ChannelCategory category)
        {
            ToggleCategoryAsync(category);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F11 || (e.Key == Key.Escape && fullscreen))
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }
        if (currentOnDemand is not null
            && !browsingLibrary
            && e.Key is Key.Left or Key.Right
            && Keyboard.FocusedElement is not TextBox
            && Keyboard.FocusedElement is not PasswordBox
            && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift)
        {
            // Shift chooses the longer step. For example, with a 10-second step, Left at a
            // position of 4000 ms seeks to max(0, 4000 - 10000) = 0.
            var seekSeconds = Keyboard.Modifiers == ModifierKeys.Shift
                ? Experience.ShiftSeekSeconds
                : Experience.SeekSeconds;
            var offset = (e.Key == Key.Left ? -1 : 1) * seekSeconds * 1000L;
            SeekOnDemandAsync(Math.Max(0L, (playback?.Snapshot.Position ?? 0L) + offset));
            ShowSeekNotice(offset);
            e.Handled = true;
            return;
        }
        if (currentOnDemand?.Episode is not null
            && !browsingLibrary
            && Keyboard.FocusedElement is not TextBox
            && Keyboard.FocusedElement is not PasswordBox
            && (e.Key is Key.MediaNextTrack or Key.MediaPreviousTrack
                || (Keyboard.Modifiers == ModifierKeys.Shift && e.Key is Key.N or Key.P)))
        {
            // N or Next Track moves to the following episode; P or Previous Track moves back.
            PlayAdjacentEpisodeAsync(e.Key is Key.N or Key.MediaNextTrack);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Fullscreen is left first so the search box can be seen.
            if (fullscreen)
                ToggleFullscreen();
            SearchInput.Focus();
            SearchInput.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Space
            && Keyboard.FocusedElement is not TextBox
            && Keyboard.FocusedElement is not PasswordBox
            && Keyboard.FocusedElement is not Button)
        {
            Play_Click(sender, e);
            e.Handled = true;
        }
    }

    async void Window_Drop(object sender, DragEventArgs e)
    {
        // Only the first dropped file is imported.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
            await ImportAsync((progress, token) => PlaylistReader.FromFileAsync(paths[0], progress, token),
                null, null, null, true, true);
    }

    async void Window_Closing(object sender, CancelEventArgs e)
    {
        // Once closed is set, the close request passes through. Until then every request is
        // cancelled, and closing keeps a repeated request from starting the shutdown twice.
        if (closed)
            return;
        e.Cancel = true;
        if (closing)
            return;
        var viewSaving = SaveViewStateAsync();
        viewRestoration?.Cancel();
        closing = true;
        CloseConnectivityRecovery();
        CancelFooterAccountRequest();
        guidePane?.Dispose();
        guidePane = null;
        channelStartCancellation?.Cancel();
        guideLoadingLifetime.Cancel();
        playlistSwitchCancellation?.Cancel();
        ClosePlaylistMenu();
        CancelLogoPreloading();
        experienceTimer.Stop();
        CancelNextEpisode();
        HideVideoPresentation();
        // This lock is held until playback has been disposed, so no playback session change can
        // run during teardown.
        await playbackSessionChanges.WaitAsync();
        ResetCatchup();
        CaptureOnDemandPosition();
        var parkedStop = DisposeParkedPlaybackAsync();
        // Polls every 10 ms until a multi-view change that is already running has finished.
        while (changingMultiView)
            await Task.Delay(10);
        await CloseMultiViewAsync(false);
        // These stops run at the same time and are awaited together further down.
        var programmeStop = CloseProgrammeActionsAsync();
        var timeshiftStop = StopTimeShiftAsync();
        var catalogStop = VodLibrary.CloseAsync();
        Downloads.Changed -= DownloadsChanged;
        var downloadStop = Downloads.DisposeAsync().AsTask();
        while (movingVideo)
            await Task.Delay(10);
        if (floatingPlayer is not null)
        {
            floatingPlayer.Hide();
            await DockFloatingPlayerAsync();
        }
        playback?.SetVolume(0);
        updater.Cancel();
        updateTimer.Stop();
        importCancellation?.Cancel();
        searchCancellation?.Cancel();
        automaticRefreshCancellation?.Cancel();
        playlistRefreshTimer.Stop();
        epgCancellation?.Cancel();
        epgTimer.Stop();
        epgRefreshTimer.Stop();
        overlayTimer.Stop();
        volumeNoticeTimer.Stop();
        HideSeekNotice();
        ResetVideoFeedback();
        playbackTimer.Stop();
        saveTimer.Stop();
        browserIndexCancellation?.Cancel();
        ResetProgrammeSearch();
        // The final save is skipped while restoring.
        await (restoring ? Task.CompletedTask : SaveAsync());
        try
        {
            await viewSaving;
        }
        catch
        {
            RecordPlaybackMetric("view_exit_save_failed");
        }
        // Failures here are only recorded as metrics, so shutdown always carries on.
        try
        {
            await vodReady;
            await vodSaving;
            await Task.WhenAll(downloadStop,
                catalogStop,
                programmeStop,
                timeshiftStop,
                parkedStop);
        }
        catch
        {
            RecordPlaybackMetric("vod_exit_save_failed");
        }
        await engineReady;
        await mediaStyleChanges.WaitAsync();
        var nativeStopped = true;
        try
        {
            Video.MediaPlayer = null;
            if (playback is not null)
            {
                try
                {
                    // Disposal may take at most 8 seconds. If it times out, Video is not disposed.
                    await playback.DisposeAsync().AsTask()
                        .WaitAsync(TimeSpan.FromSeconds(8));
                }
                catch (TimeoutException)
                {
                    nativeStopped = false;
                    RecordPlaybackMetric("native_shutdown_timeout");
                }
            }
        }
        finally
        {
            mediaStyleChanges.Release();
        }
        playbackSessionChanges.Release();
        if (nativeStopped)
            Video.Dispose();
        // Set before Close so the handler, when it runs again, returns at the top.
        closed = true;
        Close();
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new VisibleWindowAutomationPeer(this);

    internal EpgIndex? GetCachedMultiViewEpg(PlaylistEntry entry)
    {
        var countries = GetCountryIndex(entry.Playlist.Channels).Groups;
        // Returns only data that is already available, so the result is null while the country
        // index is still being built.
        if (!countries.IsCompletedSuccessfully)
            return null;
        // The German supplement counts only when the entry enables it and its channels include DE.
        // The key is the resolved sources joined by newlines.
        var sourceKey = string.Join("\n", EpgSources.Resolve(
            entry.GetEpgSources(), entry.GermanEpgSupplement
            && countries.Result.ContainsKey("DE")));
        // The main EPG is reused when it was loaded for the same profile and the same sources;
        // otherwise the historyEpg cache is checked against the key.
        if (loadedEpgProfile == entry.Id && loadedEpgUrl == sourceKey && epg is not null)
            return epg;
        return historyEpg.TryGetValue(entry.Id, out var cached)
            && cached.Sources == sourceKey
                ? cached.Epg
                : null;
    }

    internal async Task<EpgIndex?> LoadMultiViewEpgAsync(PlaylistEntry entry,
        CancellationToken token)
    {
        // WaitAsync only stops the waiting on cancellation; the work it waits on is not given the
        // token.
        var countries = await GetCountryIndex(entry.Playlist.Channels).Groups
            .WaitAsync(token);
        if (GetCachedMultiViewEpg(entry) is { } cached)
            return cached;
        var usesGermanSupplement = entry.GermanEpgSupplement
            && countries.ContainsKey("DE");
        var sources = entry.GetEpgSources();
        var sourceKey = string.Join("\n", EpgSources.Resolve(sources, usesGermanSupplement));
        // A playlist with no resolved sources has no EPG.
        if (sourceKey.Length == 0)
            return null;
        var loaded = await LoadSessionEpg(sources, usesGermanSupplement, false, null)
            .WaitAsync(token);
        token.ThrowIfCancellationRequested();
        // During shutdown the result is returned but not cached.
        if (!closing)
            historyEpg[entry.Id] = (sourceKey, loaded.Index);
        return loaded.Index;
    }

    /// <summary>
    /// Channels are decided by IsChannelKeptAtTop. Categories are pinned when their name is in the
    /// active entry's PinnedCategories (ordinal comparison); with no active entry, a category is
    /// not pinned.
    /// </summary>
    internal bool IsItemPinned(object? item) => item switch
    {
        Channel channel => IsChannelKeptAtTop(channel),
        ChannelCategory category => ActiveEntry?.PinnedCategories?
            .Contains(category.Name, StringComparer.Ordinal) == true,
        _ => false
    };

    /// <summary>
    /// The identity combines the active playlist Id (empty when there is none), the category and,
    /// for channels only, the URL.
    /// </summary>
    internal PinIndicator.PinIdentity? GetPinIdentity(object? item) => item switch
    {
        Channel channel => new PinIndicator.PinIdentity(
            ActiveEntry?.Id ?? "", ChannelPinCategory(channel), channel.Url),
        ChannelCategory { Name: var name } =>
            new PinIndicator.PinIdentity(ActiveEntry?.Id ?? "", name, null),
        _ => null
    };
}
