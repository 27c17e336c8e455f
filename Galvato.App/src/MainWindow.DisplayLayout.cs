using System.Net.Sockets;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.IO;
using Galvato.Core;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using Velopack;
using Velopack.Sources;

namespace Galvato.App;

public partial class MainWindow
{
    async void StopForSleep()
    {
        SetSleepTimer(0, false);
        CancelNextEpisode();
        await ClosePlaybackSessionsAsync(true);
        Status.Text = Loc.T("Wiedergabe durch Einschlaftimer beendet.");
    }

    async Task ApplyPreferredTracksAsync()
    {
        // Track selection only applies to on-demand media, runs at most about
        // once per second and only while the current generation is unconfirmed.
        var media = currentOnDemand;
        if (selectingTracks || playback is null || media is null ||
            trackGeneration == switchGeneration ||
            Environment.TickCount64 - lastTrackCheck < 1000)
            return;
        selectingTracks = true;
        lastTrackCheck = Environment.TickCount64;
        var generation = switchGeneration;
        var selection = trackSelectionRevision;
        // A generation is only checked for a bounded period.
        if (checkingTrackGeneration != generation)
        {
            checkingTrackGeneration = generation;
            trackCheckStarted = Environment.TickCount64;
        }
        try
        {
            MediaTrackChoices tracks = await GetMediaTracksAsync();
            // The await may have overlapped a channel switch, a user track change or shutdown;
            // applying stale choices then would override the newer state.
            if (generation != switchGeneration || selection != trackSelectionRevision ||
                closing || !expectingPlayback)
                return;

            if (tracks.Audio.Length == 0) return;

            // A per-title preference saved for this playlist overrides the global defaults field
            // by field, so a saved audio language alone still keeps the global subtitle settings.
            var saved = trackPreferences.GetValueOrDefault(
                $"{media.PlaylistId}/{MediaLibrary.Key(media.Title)}");
            var audioLanguage = saved?.AudioLanguage ?? Experience.AudioLanguage;
            var subtitleLanguage = saved?.SubtitleLanguage ?? Experience.SubtitleLanguage;
            var subtitlesEnabled = saved?.SubtitlesEnabled ?? Experience.SubtitlesEnabled;
            MediaTrackChoice? audio = tracks.Audio.FirstOrDefault(t =>
                LanguageSelection.Matches(audioLanguage, t.Language, t.Name));
            if (audio is not null)
                await playback.SetTrackAsync(audio.Id, subtitle: false);
            // The same check is repeated after setting audio, because that await can also overlap
            // a switch or a user choice.
            if (generation != switchGeneration || selection != trackSelectionRevision ||
                closing || !expectingPlayback)
                return;
            if (!subtitlesEnabled)
            {
                await playback.SetTrackAsync(-1, subtitle: true);
            }
            else
            {
                MediaTrackChoice? subtitle = tracks.Subtitles.FirstOrDefault(t =>
                    LanguageSelection.Matches(subtitleLanguage, t.Language, t.Name));
                if (subtitle is not null)
                    await playback.SetTrackAsync(subtitle.Id, subtitle: true);
                else if (!string.IsNullOrEmpty(subtitleLanguage))
                {
                    // Subtitles are switched off while the preferred language is missing, rather
                    // than leaving a track in another language visible.
                    await playback.SetTrackAsync(-1, subtitle: true);
                    // Without a matching subtitle the check is repeated for up
                    // to 15 s in case the track appears later.
                    if (Environment.TickCount64 - trackCheckStarted < 15_000)
                        return;
                }
            }

            // Confirming the generation stops further checks for it; a switch during the last
            // await leaves it unconfirmed so the new media is checked.
            if (generation == switchGeneration)
                trackGeneration = generation;
        }
        catch (InvalidOperationException) { }
        finally { selectingTracks = false; }
    }

    public string PlaybackDiagnosticText
    {
        get
        {
            var snapshot = playback?.Snapshot;
            return $"Version: {typeof(MainWindow).Assembly.GetName().Version.ToString(3)}\n" +
                   $"Status: {snapshot?.State.ToString() ?? "Keine Wiedergabe"}\n" +
                   $"Erste dekodierte Medienframes: {(recovery.FirstFrameMs is { } first ? first + " ms" : "Noch nicht gemessen")}\n" +
                   $"Wiederverbindungen in Folge: {recovery.Attempts:N0} / 3\n" +
                   $"Pufferphasen: {diagnostics.BufferingCount:N0} · {diagnostics.BufferingMilliseconds / 1000:0.0} s\n" +
                   $"Dekodierte Audio-/Videoframes: {snapshot?.DecodedFrames ?? 0:N0}\n" +
                   $"Video: {snapshot?.Video?.Label ?? "Keine Daten"}\n" +
                   $"Audio: {snapshot?.Audio?.Label ?? "Keine Daten"}\n" +
                   $"Ausgabe: {AudioOutputLabel}\n" +
                   $"Netzwerkpuffer: {(currentOnDemand is null ? cacheMs : 500):N0} ms\n\n" +
                   "Lange Startzeiten und Wiederverbindungen zeigen Probleme beim Laden. Diese Werte allein unterscheiden Anbieter- und Netzwerkprobleme nicht sicher.";
        }
    }

    /// <summary>Raised only when the collection of visible favourite
    /// indicators changes rather than once for every grid response.</summary>
    internal event Action? FavoriteIndicatorsChanged;

    internal bool IsItemFavorite(object? item)
    {
        if (favorites.Count == 0) return false;
        // A bundled channel is shown as favourite when any channel it expands to is a favourite.
        if (item is Channel channel)
            return ChannelBundles.Expand(channel).Any(c => favorites.Contains(c.Url));

        // Channel categories can be recreated for responses, so compare their
        // display names rather than using reference identity. Ignore separators
        // when combining a mixed category's channel results.
        if (item is not ChannelCategory category || playlist is null) return false;

        // The cached names are rebuilt whenever the channel list, the favourite
        // groups, the favourite set or the grouping mode change.
        var groups = favoritesOnly ? ActiveEntry?.FavoriteGroups : null;
        // The cache is keyed by reference to the channel list, group set and favourite set, so
        // replacing any of these objects invalidates it, while mutating one in place does not.
        if (favoriteCategoryNames is null || favoriteIndicatorSource != playlist.Channels ||
            favoriteIndicatorGroups != groups || favoriteIndicatorSet != favorites ||
            favoriteIndicatorMode != favoritesOnly)
        {
            favoriteIndicatorSource = playlist.Channels;
            favoriteIndicatorGroups = groups;
            favoriteIndicatorSet = favorites;
            favoriteIndicatorMode = favoritesOnly;
            var names = new HashSet<string>(StringComparer.Ordinal);
            var nonFavoriteGroups = new HashSet<string>(StringComparer.Ordinal);
            foreach (var listed in playlist.Channels)
            {
                if (PlaylistSeparators.IsSeparator(listed)) continue;
                var group = favoritesOnly
                    ? FavoriteGroups.Name(listed, groups)
                    : listed.Group;
                if (favorites.Contains(listed.Url)) names.Add(group);
                else nonFavoriteGroups.Add(group);
            }
            // A category counts as favourite only when every non-separator channel in it is a
            // favourite. For example, a group with two favourites and one other channel is
            // excluded.
            names.ExceptWith(nonFavoriteGroups);
            favoriteCategoryNames = names;
        }
        return favoriteCategoryNames.Contains(category.Name);
    }

    void RefreshFavoriteIndicators(bool changed = false)
    {
        // Dropping the cached names forces a rebuild on the next lookup, which catches in-place
        // changes the reference checks cannot see.
        if (changed) favoriteCategoryNames = null;
        FavoriteIndicatorsChanged?.Invoke();
    }

    public void ApplyDisplayLayout(bool full, bool theater)
    {
        Header.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        // A wide VOD player outside the library sits flush with the workspace.
        var flushVodContent = vodPlayerWide && !browsingLibrary && !miniPlayer;
        UpdateFooterVisibility();
        PlayerSurface.SetResourceReference(Border.BorderBrushProperty, "Outline");
        PlaybackControls.Visibility = full || miniPlayer || multiView is not null ||
            currentOnDemand is not null || playing is null ? Visibility.Collapsed : Visibility.Visible;
        MiniControls.Visibility = miniPlayer && multiView is null
            ? Visibility.Visible : Visibility.Collapsed;
        // With a multi view the mini player is 55 % of the window width within 360 to 640. For
        // example, a 1000-wide root gives 550.
        ContentGrid.Width = miniPlayer
            ? multiView is null
                ? 360
                : Math.Clamp(Root.ActualWidth * 0.55, 360, 640)
            : double.NaN;
        // The 2 added to the height and subtracted from the width account for the one-point border
        // on each side.
        ContentGrid.Height = miniPlayer
            ? multiView is null ? 300
            : multiView.MiniHeight(ContentGrid.Width - 2) + 2
            : double.NaN;
        // The shrink is skipped while the row is 200 or less, where the mini player cannot fit
        // anyway.
        if (miniPlayer && multiView is not null && Root.RowDefinitions[2].ActualHeight > 200)
        {
            var maxHeight = Root.RowDefinitions[2].ActualHeight - 28;
            if (ContentGrid.Height > maxHeight)
            {
                // Scales the width so the height fits the available row; 18 and 70 are treated as
                // fixed parts that do not scale, and the width never goes below 300. The height is
                // then recomputed from the new width.
                ContentGrid.Width = Math.Max(300,
                    18 + (ContentGrid.Width - 18) * (maxHeight - 70) / (ContentGrid.Height - 70));
                ContentGrid.Height = multiView.MiniHeight(ContentGrid.Width - 2) + 2;
            }
        }
        ContentGrid.HorizontalAlignment = miniPlayer
            ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        ContentGrid.VerticalAlignment = miniPlayer
            ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
        ContentGrid.Margin = miniPlayer ? new Thickness(0, 0, miniRight, miniBottom) : new Thickness(0);
        Panel.SetZIndex(ContentGrid, miniPlayer ? 5 : 0);
        // Every large or mini layout hides the sidebar; only the normal layout shows it.
        sidebarHidden = full || theater || vodPlayerWide || miniPlayer;
        ApplyCinemaPresentation(full, theater);
        ApplySidebarWidth();
        // Fullscreen provides its own black surround. Retain consistent outside space.
        Root.Margin = full ? new Thickness(0) : new Thickness(20, 20, 20, browsingLibrary ? 0 : 20);
        UpdateBackdrop.Margin = new Thickness(full ? 0 : -20);
        PopoutPlaceholder.Visibility = floatingPlayer is not null ? Visibility.Visible : Visibility.Collapsed;
        PlayerSurface.BorderThickness = new Thickness(
            full || cinemaActive || floatingPlayer is not null || flushVodContent ? 0 : 1);
        PlayerSurface.CornerRadius = new CornerRadius(
            full || cinemaActive || floatingPlayer is not null ? 0 : 10);
        // The drawn panel is one point larger than the video. Round that larger
        // rectangle rather than re-rounding an already-clipped video at both edges.
        Video.CornerRadius = full || cinemaActive || floatingPlayer is not null
            ? 0 : flushVodContent ? 10 : 9.5;
        Welcome.Visibility = full || playing is not null ? Visibility.Collapsed : Visibility.Visible;
        // The floating and mini players are moved by dragging the video.
        VideoOverlay.AllowDrag = floatingPlayer is not null || miniPlayer;
        if (multiView is not null)
        {
            HidePauseInformation();
            multiView.UpdateDisplayMode(full, theater || vodPlayerWide, miniPlayer,
                floatingPlayer is not null);
            FullscreenTitle.Visibility = FullscreenControls.Visibility = Visibility.Collapsed;
            // The multi view manages its own controls, so the single-player controls below are not
            // updated.
            return;
        }
        if (miniPlayer)
        {
            overlayTimer.Stop();
            VideoOverlay.Cursor = Cursors.Arrow;
        }
        FullscreenButton.IsEnabled = playing is not null;
        FullscreenIcon.Kind = full ? "ExitFullscreen" : "Fullscreen";
        FullscreenButton.ToolTip = UiText.O(full
            ? "Vollbild verlassen · Esc" : "Vollbild · F11");
        SizePlaybackFeedback(PlayerSurface.ActualHeight);
        LayoutVideoControls(VideoOverlay.ActualWidth);
        if (miniPlayer || playing is null)
        {
            HidePauseInformation();
            FullscreenTitle.Visibility = FullscreenControls.Visibility = Visibility.Collapsed;
        }
    }

    void Cinema_Click(object sender, RoutedEventArgs e) { cinema = !cinema; ApplyDisplayLayout(fullscreen, cinema); }

    void Overlay_MouseMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(VideoOverlay);
        // Mouse move events can repeat without movement; only a real position change shows the
        // controls.
        if (previousPointer != point) ShowFullscreenControls();
        if (previousPointer != point && floatingPlayer is not null) ShowFloatingControls();
        previousPointer = point;
    }

    void Overlay_NativePointerMoved(object? sender, EventArgs e)
    {
        ShowFullscreenControls();
        if (floatingPlayer is not null) ShowFloatingControls();
    }

    void ShowFullscreenControls()
    {
        if (multiView is not null)
        {
            FullscreenTitle.Visibility = FullscreenControls.Visibility = Visibility.Collapsed;
            return;
        }
        if (miniPlayer)
        {
            // The mini player keeps its own controls and an arrow cursor.
            overlayTimer.Stop();
            VideoOverlay.Cursor = Cursors.Arrow;
            return;
        }
        if (closing || playing is null) return;
        HidePauseInformation();
        if (FullscreenControls.Visibility != Visibility.Visible || controlsHiding)
        {
            // Bumping the counter marks any running fade-out as stale, so it cannot collapse the
            // controls shown here.
            controlsAnimation++;
            controlsHiding = false;
            // A fade-in that interrupts a fade-out starts from the current opacity to avoid a
            // visible jump.
            var from = FullscreenControls.Visibility == Visibility.Visible
                ? FullscreenControls.Opacity : 0;
            FullscreenControls.Visibility = Visibility.Visible;
            FullscreenControls.IsHitTestVisible = true;
            FullscreenControls.BeginAnimation(OpacityProperty, new DoubleAnimation(
                from, 1, TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 140 : 0)));
            LayoutVideoControls(VideoOverlay.ActualWidth);
        }
        if (floatingPlayer is not null)
            FloatingTools.Visibility = FloatingDrag.Visibility = Visibility.Visible;
        VideoOverlay.Cursor = Cursors.Arrow;
        // Stop then Start restarts the hide countdown from zero on each pointer movement.
        overlayTimer.Stop();
        overlayTimer.Start();
    }

    void HideFullscreenControls()
    {
        if (closing) return;
        if (multiView is not null)
        {
            FullscreenControls.Visibility = Visibility.Collapsed;
            return;
        }
        if (miniPlayer)
        {
            // The mini player keeps its own controls and an arrow cursor.
            overlayTimer.Stop();
            VideoOverlay.Cursor = Cursors.Arrow;
            return;
        }
        // Keep the controls while the pointer, keyboard focus or an open menu
        // is on them.
        if (CloseVodPlayer.IsMouseOver || CloseVodPlayer.IsKeyboardFocusWithin ||
            VolumeEntry.IsKeyboardFocusWithin ||
            (videoKeyboardNavigation && (FullscreenControls.IsKeyboardFocusWithin ||
                FullscreenTitle.IsKeyboardFocusWithin)) ||
            FullscreenTitle.IsMouseOver || FullscreenTitle.IsMouseCaptureWithin ||
            FullscreenControls.IsMouseOver || FullscreenControls.IsMouseCaptureWithin ||
            VodControls.IsTimelineHovering || VodControls.HasOpenMenu ||
            (videoMenu?.IsOpen ?? false) || (sleepMenu?.IsOpen ?? false) || (floatingPlayer is not null &&
            (FloatingTools.IsMouseOver || FloatingDrag.IsMouseOver || FloatingDrag.IsMouseCaptureWithin)))
        {
            // The hide timer is restarted so the check repeats once the pointer or focus leaves.
            overlayTimer.Stop();
            overlayTimer.Start();
            return;
        }
        overlayTimer.Stop();
        if (controlsHiding || FullscreenControls.Visibility != Visibility.Visible) return;
        FadeVideoControls();
        SchedulePauseInformation();
        // The cursor is hidden over playing video only; without playback it stays visible.
        VideoOverlay.Cursor = playing is null ? Cursors.Arrow : Cursors.None;
    }

    void UpdateOverlayHeading()
    {
        // The title appears only when the window is large enough that it does not collide with the
        // playback feedback or volume notice.
        var visible = playing is not null && !miniPlayer && multiView is null &&
                      FullscreenControls.Visibility == Visibility.Visible &&
                      (PlaybackFeedback.Visibility != Visibility.Visible ||
                       VideoOverlay.ActualHeight >= (floatingPlayer is null ? 360 : 480)) &&
                      (VideoOverlay.ActualWidth >= 640 || VolumeNotice.Visibility != Visibility.Visible);
        FullscreenTitle.Visibility = visible
            ? OverlayTitleBlocked() ? Visibility.Hidden : Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One Guide response cache shared by this window and any popout.
    /// The cache serialises its work, so opening another window cannot restart
    /// downloads, and matching a pane's size does not rebuild anything.</summary>
    internal GuideDataCache GuideCache { get; } = new();

    /// <summary>Loads, or joins, the shared EPG for a playlist. Failed or
    /// cancelled loads are started again.</summary>
    internal Task<EpgIndex?> LoadGuideEpgAsync(PlaylistEntry entry, CancellationToken token)
    {
        // The key covers the EPG sources and the supplement setting.
        var sourceKey = string.Join("\n", entry.GetEpgSources()) + "\n" +
                        entry.GermanEpgSupplement.ToString(CultureInfo.InvariantCulture);
        // A load is restarted when the channel list object, the EPG sources or the supplement
        // setting change, or when the earlier load failed or was cancelled; otherwise callers
        // share it.
        if (!guideEpgLoads.TryGetValue(entry.Id, out var load) ||
            load.Channels != entry.Playlist.Channels || load.Sources != sourceKey ||
            load.Task.IsFaulted || load.Task.IsCanceled)
        {
            // The load runs under the guide lifetime token rather than the caller's, so one caller
            // cancelling does not cancel the shared load for others.
            load = (entry.Playlist.Channels, sourceKey, LoadMultiViewEpgAsync(entry,
                                                                               guideLoadingLifetime.Token));
            guideEpgLoads[entry.Id] = load;
            // Removed profiles and replaced playlists cannot keep finished EPG
            // graphs referenced for the process' entire lifetime.
            foreach (var id in guideEpgLoads.Keys.Where(id => !Playlists.Any(playlist => playlist.Id == id)).ToArray())
                guideEpgLoads.Remove(id);
        }
        // WaitAsync lets the caller stop waiting on its own token while the shared load continues.
        return load.Task.WaitAsync(token);
    }

    /// <summary>The visible Guide's country filter changed (from either view).</summary>
    public event Action? GuideFilterChanged;

    /// <summary>The effective country filter of the active playlist, language
    /// aliases included.</summary>
    internal string GuideCountryFilter => selectedCountry;

    /// <summary>The EPG for the active playlist, or <c>null</c> while it loads.</summary>
    internal EpgIndex? GuideEpg => loadedEpgProfile == activeId ? epg : null;

    /// <summary>Any profile's EPG — the active one from memory, the rest from
    /// the per-playlist cache the graph engine fills.</summary>
    internal EpgIndex? GuideEpgFor(PlaylistEntry entry) =>
        entry.Id == activeId ? GuideEpg : GetCachedMultiViewEpg(entry);

    /// <summary>The live favourites of this window's active profile.</summary>
    internal IReadOnlyCollection<string> GuideFavorites(PlaylistEntry entry) =>
        entry.Id == activeId ? favorites : entry.Favorites;

    /// <summary>The saved country selection of a playlist.</summary>
    internal string GuideCountryFilterFor(PlaylistEntry entry) =>
        entry.Id == activeId ? selectedCountry : SavedCountryFilter(entry.Id, "Live");

    /// <summary>Reacts only to a real change — programme refreshes re-enter this.</summary>
    void NotifyGuideFilterChanged()
    {
        var channels = ActiveEntry?.Playlist.Channels;
        // The channel list is compared by reference, so a replaced playlist counts as a change
        // even with the same country and profile.
        if (previousGuideCountry == selectedCountry && previousGuidePlaylist == activeId &&
            ReferenceEquals(previousGuideChannels, channels)) return;
        previousGuideCountry = selectedCountry;
        previousGuidePlaylist = activeId;
        previousGuideChannels = channels;
        GuideFilterChanged?.Invoke();
    }

    /// <summary>The EPG language menu's single source of truth. Applied and
    /// persisted here, so the embedded grid and a popped-out one always agree.</summary>
    internal async Task SetGuideCountriesAsync(string selection)
    {
        selectedCountry = selection;
        SyncCountrySelection();
        UpdateCountryFilterLabel();
        // Filtering runs before saving, so the view updates even when saving is slow.
        await FilterAsync(false, false);
        await SaveCountryFilterAsync(activeId, "Live", selectedCountry);
    }

    /// <summary>Starts the active profile's guide graph before the grid asks
    /// for it. The cache serialises the work, so a later <see cref="GuideCache"/>
    /// call joins this same build rather than starting another one.</summary>
    void PrewarmGuide(PlaylistEntry entry)
    {
        var guideEpg = GuideEpgFor(entry);
        if (guideEpg is null) return;
        GuideCache.Get(new(entry.Id, entry.Playlist.Channels, guideEpg, entry.EpgMappings,
            GuideCountryFilterFor(entry), null, BundleChannels, null, ChannelCountries.AliasVersion));
    }

    void LiveTvMenu_Click(object sender, RoutedEventArgs e)
    {
        // Toggle like the view-options menus: clicking the opening button closes it
        // instead of replacing it with an identical instance.
        if (liveTvMenu is { IsOpen: true }) { liveTvMenu.IsOpen = false; return; }
        var menu = new ContextMenu { MinWidth = 220 };
        ChoiceMenu.Style(menu);
        var guide = new MenuItem { Header = UiText.O("TV-Programm (EPG)"), Icon = MenuIcons.Create(MenuIcons.Kind.Guide) };
        guide.Click += (_, args) =>
        {
            args.Handled = true;
            menu.IsOpen = false;
            OpenGuide(null);
        };
        menu.Items.Add(guide);
        ChoiceMenu.Below(menu, LiveTvMenuButton, true);
        liveTvMenu = menu;
        // A late Closed event from an older menu must not clear the reference to a newer one.
        menu.Closed += (_, _) => { if (liveTvMenu == menu) liveTvMenu = null; };
        menu.IsOpen = true;
    }

    void LiveTvMenu_KeyDown(object sender, KeyEventArgs e)
    {
        // Down opens the menu; on the navigation rail it takes Alt+Down, since
        // plain Down moves focus there.
        if (e.Key != Key.Down || (sender == LiveTvNav && Keyboard.Modifiers != ModifierKeys.Alt)) return;
        LiveTvMenu_Click(sender, new());
        e.Handled = true;
    }

    async void OpenGuide(GuideCategoryScope? scope)
    {
        await NavigateAsync(LiveTvMenuButton, _ =>
        {
            if (fullscreen) ToggleFullscreen();
            VodLibrary.Cancel();
            // The guide pane replaces the library view, so a player that was outside the library
            // leaves the mini layout.
            var leavingMiniPlayer = !browsingLibrary;
            var reused = guidePane is not null;
            guidePane ??= AddPane(new GuideView(this, scope), "GuidePane");
            CollapsePanes(guidePane);
            guidePane.Visibility = Visibility.Visible;
            // An existing pane is resumed with the requested scope.
            if (reused) guidePane.Resume(scope);
            if (leavingMiniPlayer) UpdateMiniPlayer();
            MarkNavigation(LiveTvMenuButton);
            return Task.CompletedTask;
        });
    }

    /// <summary>Resolves the EPG station a history entry plays, and the EPG to
    /// read it from.</summary>
    EpgStation? GetHistoryStation(WatchHistoryEntry visit, out EpgIndex? index)
    {
        var entry = libraries.FirstOrDefault(p => p.Id == visit.PlaylistId);
        index = null;
        if (entry is null) return null;
        index = loadedEpgProfile == entry.Id ? epg : null;
        // Cached history EPG is used only when it was built from the entry's currently resolved
        // sources, so changed sources never show stale programmes.
        if (index is null && historyEpg.TryGetValue(entry.Id, out var cached) &&
            cached.Sources == string.Join("\n", EpgSources.Resolve(
                entry.GetEpgSources(), entry.UseGermanEpgSupplement)))
            index = cached.Epg;
        return index?.Match(visit.Channel, entry.EpgMappings);
    }

    /// <summary>What the History list shows for the channel's current programme.
    /// Looked up only for the selected row, and only from already-loaded EPG,
    /// so opening the tab can never start a download.</summary>
    internal EpgProgramme? GetHistoryProgramme(WatchHistoryEntry visit, DateTimeOffset now)
    {
        var station = GetHistoryStation(visit, out var index);
        return station is null ? null : index?.Current(station.Id, now);
    }

    /// <summary>The logo a history row shows: its snapshot's own, updated from
    /// the source's EPG station.</summary>
    internal (Channel Channel, string? EpgLogo) GetHistoryLogo(WatchHistoryEntry visit)
    {
        var entry = libraries.FirstOrDefault(p => p.Id == visit.PlaylistId);
        var channel = entry is null ? visit.Channel
                                    : WatchHistory.Resolve(visit, entry) ?? visit.Channel;
        // The station is matched with the resolved channel, so the logo follows the current
        // playlist entry rather than the stored snapshot.
        return (channel, GetHistoryStation(visit with { Channel = channel }, out _)?.LogoUrl);
    }

    // MARK: Watch history

    public event Action? HistoryChanged;

    public string HistoryQuery => SearchInput.Text;

    /// <returns>History rows. Profile names follow the current profile list, including edits made offline.</returns>
    public WatchHistoryEntry[] GetHistory()
    {
        // Expired visits are removed before the snapshot, so they never reach the list.
        ExpireHistory();
        var names = libraries.ToDictionary(entry => entry.Id, entry => entry.Name, StringComparer.Ordinal);
        // Only rows whose profile still exists and has a different name are copied; the others are
        // returned as stored.
        return history.Snapshot().Select(visit =>
            names.TryGetValue(visit.PlaylistId, out var name) &&
            visit.PlaylistName != name ? visit with { PlaylistName = name } : visit).ToArray();
    }
}
