// A channel hub: a library of playlists, live playback on libvlc, and an on-demand
// library (Movies / Series) browsed directly on a playlist's Xtream server.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Galvato.Core;
using Velopack;
using Binding = System.Windows.Data.Binding;
using BindingOperations = System.Windows.Data.BindingOperations;

namespace Galvato.App;

public partial class MainWindow : Window
{
    void ScheduleLibraryPreload()
    {
        // A null LibraryPreloadDelay turns background preloading off entirely, so no timer is
        // created.
        if (LibraryPreloadDelay is not { } delay) return;
        // Only one timer is ever created; once it exists, later calls return here even after it
        // has fired and stopped.
        if (libraryPreloadTimer is not null) return;
        libraryPreloadTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = delay };
        // The handler's conditions are checked when the timer fires, not when it is scheduled,
        // because the playlist, settings or closing state can change during the delay.
        libraryPreloadTimer.Tick += async (_, _) =>
        {
            libraryPreloadTimer.Stop();
            // Preloading applies only to an active playlist whose source kind is "xtream".
            if (closing || !Experience.PreloadLibrary || ActiveEntry?.Playlist.Source is not { Kind: "xtream" }) return;
            await vodReady;
            // Checked again because the window can start closing or the setting can be turned off
            // while vodReady is awaited.
            if (closing || !Experience.PreloadLibrary) return;
            // Preloading is best effort: any failure except OutOfMemoryException is swallowed and
            // nothing is reported.
            try { await VodLibrary.Hub.PreloadAsync(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        };
        libraryPreloadTimer.Start();
    }

    async void MediaCenter_Click(object sender, RoutedEventArgs e) => await NavigateAsync(MoviesNav, _ => ShowVodLibrariesAsync(), false);

    async void MovieLibrary_Click(object sender, RoutedEventArgs e) => await OpenOnDemandAsync(OnDemandKind.Movie);

    async void SeriesLibrary_Click(object sender, RoutedEventArgs e) => await OpenOnDemandAsync(OnDemandKind.Series);

    /// <summary>
    /// Switches the UI to the library pane at once and loads the requested kind only after vodReady
    /// completes, so the pane is visible before its data arrives.
    /// </summary>
    public async Task OpenOnDemandAsync(OnDemandKind kind)
    {
        if (fullscreen) ToggleFullscreen();
        // Read before CollapsePanes, so the mini player is re-laid out only when the user comes
        // from outside the library, not when moving between library panes.
        bool enteringLibrary = !browsingLibrary;
        CollapsePanes(VodLibrary);
        VodLibrary.Visibility = Visibility.Visible;
        if (enteringLibrary) UpdateMiniPlayer();
        MarkNavigation(MoviesNav);
        await vodReady;
        await VodLibrary.LoadAsync(kind, refresh: false);
    }

    async void Downloads_Click(object sender, RoutedEventArgs e) => await NavigateAsync(DownloadsNav, async _ =>
        {
            if (fullscreen) ToggleFullscreen();
            VodLibrary.Cancel();
            bool enteringLibrary = !browsingLibrary;
            CollapsePanes(DownloadPane);
            DownloadPane.Visibility = Visibility.Visible;
            if (enteringLibrary) UpdateMiniPlayer();
            MarkNavigation(DownloadsNav);
            await vodReady;
            DownloadPane.Refresh();
        }, false);

    async void LiveTv_Click(object sender, RoutedEventArgs e) => await NavigateAsync(
        LiveTvNav,
        request => SelectNavigatedPlaybackSessionAsync(vod: false, request));

    async void PlayerView_Click(object sender, RoutedEventArgs e) => await NavigateAsync(
        PlayerNav,
        request => SelectNavigatedPlaybackSessionAsync(vod: true, request));

    /// <summary>
    /// Returns to the on-demand player when a movie or episode is loaded, otherwise to the live
    /// session.
    /// </summary>
    async void MiniExpand_Click(object sender, RoutedEventArgs e)
        => await SelectPlaybackSessionAsync(vod: currentOnDemand is not null);

    void ShowPlayerView(bool dedicated = true)
    {
        // A dedicated view needs an on-demand title and no multi-view. For example,
        // ShowPlayerView(true) during live TV gives dedicated false, so LiveTvNav is marked and
        // fullscreen is left.
        dedicated &= currentOnDemand is not null && multiView is null;
        // The player tab is shown only while on-demand playback exists.
        PlayerNav.Visibility = HasVodPlayback ? Visibility.Visible : Visibility.Collapsed;
        RefreshHeader();
        if (fullscreen && !dedicated) ToggleFullscreen();
        vodPlayerWide = dedicated;
        VodLibrary.Cancel();
        CollapsePanes(null);
        MarkNavigation(dedicated ? PlayerNav : LiveTvNav);
        UpdateMiniPlayer();
    }

    void UpdateMiniPlayer()
    {
        string expandLabel = Loc.T(currentOnDemand is null ? "Zurück zu Live-TV" : "Zurück zur Wiedergabe");
        MiniExpandButton.Content = expandLabel;
        MiniExpandButton.ToolTip = currentOnDemand is null ? null : expandLabel;
        AutomationProperties.SetName(MiniExpandButton, expandLabel);
        // The mini player is used only while browsing a library, with something playing and
        // expected to play, and no floating player.
        miniPlayer = floatingPlayer is null && browsingLibrary && playing is not null && expectingPlayback;
        // The channel area is hidden only while browsing without a mini player; otherwise it has
        // to stay visible to host the video.
        ContentGrid.Visibility = browsingLibrary && !miniPlayer ? Visibility.Collapsed : Visibility.Visible;
        using (Video.DeferLayout()) // resize the video once, after the new layout
        {
            ApplyDisplayLayout(fullscreen, cinema);
            // Forces a synchronous layout pass, so the overlay, multi-view and mini-player steps
            // below work with the new sizes.
            Root.UpdateLayout();
            Video.ResumeOverlay();
            multiView?.ResumeVideos();
            if (miniPlayer) MoveMiniPlayer(new Vector());
            if (!miniPlayer) ShowFullscreenControls();
        }
    }

    // Mark which area the header buttons navigate to.
    void MarkNavigation(Button active)
    {
        // The live TV group is accented when either of its two buttons is active.
        LiveTvGroup.SetResourceReference(Border.BorderBrushProperty,
            active == LiveTvNav || active == LiveTvMenuButton ? "Accent" : "Outline");
        // Every header button is reset on each call: Tag is true and the accent brush is used only
        // for the active one, and the others return to Outline.
        foreach (Button item in (Button[])[LiveTvNav, LiveTvMenuButton, MoviesNav, DownloadsNav, RecordingsNav, PlayerNav, SettingsButton])
        {
            item.Tag = item == active;
            item.SetResourceReference(Control.BorderBrushProperty, item == active ? "Accent" : "Outline");
        }
    }

    Task ReturnFromPlayerAsync()
    {
        // The origin is reset to Library before dispatching, so a later return defaults to the
        // library unless a new origin is recorded.
        var origin = playerOrigin;
        playerOrigin = PlayerOrigin.Library;
        // The click handlers are async void and cannot be awaited, so these branches return an
        // already completed task while that navigation runs on its own.
        if (origin == PlayerOrigin.Recordings) { LiveTools_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }
        if (origin == PlayerOrigin.Downloads) { Downloads_Click(this, new RoutedEventArgs()); return Task.CompletedTask; }
        return ShowVodLibrariesAsync();
    }

    public async Task PlayOnDemandAsync(
        PlaylistEntry entry,
        OnDemandTitle title,
        OnDemandEpisode? episode,
        bool keepOrigin = false)
    {
        await vodReady;
        // Without a source there is nothing to resolve, and the call returns silently.
        if (entry.Playlist.Source is not { } source) return;
        try
        {
            var channel = OnDemandReader.Playable(source, title, episode);
            // keepOrigin leaves playerOrigin as it is, so a caller that already set where "back"
            // leads keeps that target.
            if (!keepOrigin) playerOrigin = PlayerOrigin.Library;
            await PlayChannelAsync(channel, new OnDemandPlayback(entry.Id, title, episode));
        }
        catch (InvalidDataException ex) { Status.Text = Loc.T(ex.Message); }
    }

    public async Task PlayDownloadAsync(MediaDownload download, bool keepOrigin = false)
    {
        await vodReady;
        // A missing local file stops playback with a status message instead of passing a dead path
        // to the player.
        if (!File.Exists(download.Path))
        {
            Status.Text = Loc.T("Die heruntergeladene Datei wurde nicht gefunden.");
            return;
        }
        // The downloadPane field is checked, not the DownloadPane property, so checking visibility
        // never creates the pane.
        if (!keepOrigin) playerOrigin = PaneVisible(downloadPane) ? PlayerOrigin.Downloads : PlayerOrigin.Library;
        var channel = download.Channel with { Url = new Uri(download.Path).AbsoluteUri };
        // The download record carries the exact title and episode being played back.
        await PlayChannelAsync(channel, new OnDemandPlayback(download.PlaylistId, download.Title, download.Episode));
    }

    public async Task QueueDownloadAsync(
        PlaylistEntry entry,
        OnDemandTitle title,
        OnDemandEpisode? episode)
    {
        await vodReady;
        // Unlike PlayOnDemandAsync, a missing source is reported to the caller by throwing, not
        // ignored.
        if (entry.Playlist.Source is not { } source)
            throw new InvalidDataException("Die Playlist hat keine Xtream-Quelle.");
        await Downloads.QueueAsync(
            DownloadDirectory,
            entry.Id,
            title,
            episode,
            OnDemandReader.Playable(source, title, episode));
    }

    void RecordMediaStart(OnDemandPlayback media)
    {
        // Bookmarks are keyed per title as playlist id, "/", and the MediaLibrary key, while
        // progress below is keyed per movie or episode by media id.
        var titleKey = media.PlaylistId + "/" + MediaLibrary.Key(media.Title);
        if (mediaBookmarks.TryGetValue(titleKey, out var bookmark))
            mediaBookmarks[titleKey] = bookmark with { ContinueHidden = false };

        var key = media.PlaylistId + "/" + media.MediaId;
        var current = vodProgress.GetValueOrDefault(key);
        // A first start creates an entry with zero position and length and PlayCount 1. A later
        // start increments PlayCount and copies WatchedSinceUtc into CompletedAtUtc.
        vodProgress[key] = current is null
            ? new OnDemandProgress(
                media.PlaylistId,
                media.MediaId,
                media.Title.Kind,
                media.Title.Name,
                0,
                0,
                DateTimeOffset.UtcNow,
                media.Title.Id,
                false,
                media.Episode,
                1)
            : current with
            {
                PlayCount = current.PlayCount + 1,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                CompletedAtUtc = current.WatchedSinceUtc,
            };
        // MediaRevision is incremented after every change to the stored progress, and the save is
        // started without being awaited.
        MediaRevision++;
        SaveOnDemandPreferencesAsync();
    }

    // Store resume progress for the movie or episode that is about to be replaced.
    void CaptureOnDemandPosition()
    {
        // Nothing is captured while switching or restoring, or when the current item is not
        // on-demand media.
        if (switching || restoring || currentOnDemand is null) return;
        // A snapshot with no known length has nothing to record.
        if (playback?.Snapshot is not { } value || value.Length <= 0) return;
        CaptureOnDemandPosition(currentOnDemand, playing!, value);
    }

    void CaptureOnDemandPosition(OnDemandPlayback media, Channel channel, PlaybackSnapshot value)
    {
        if (restoring || value.Length <= 0) return;
        // A zero position is recorded only when playback has ended, so an item that never started
        // does not overwrite saved progress.
        if (value.Position <= 0 && value.State != VLCState.Ended) return;
        PreserveSeriesWatchState(media.PlaylistId, media.Title);
        var titleKey = media.PlaylistId + "/" + MediaLibrary.Key(media.Title);
        if (mediaBookmarks.TryGetValue(titleKey, out var bookmark))
            mediaBookmarks[titleKey] = bookmark with { Watched = null };

        var key = media.PlaylistId + "/" + media.MediaId;
        var previous = vodProgress.GetValueOrDefault(key);
        bool ended = value.State == VLCState.Ended;
        bool threshold = ended || MediaExperience.CountsAsWatched(
            value.Position,
            value.Length,
            Experience.WatchedThresholdSeconds);
        // A completion is confirmed only when the earlier entry was completed and is not the exact
        // instance stored as provisional.
        bool confirmed = previous?.Completed == true && !ReferenceEquals(previous, provisionalCompletions.GetValueOrDefault(key));
        // Once the item counts as watched, the resume point goes back to zero so the next play
        // starts from the beginning.
        long resume = threshold ? 0 : value.Position;
        var now = DateTimeOffset.UtcNow;
        // WatchedSinceUtc keeps its earlier value for a confirmed completion, is set to now when
        // the threshold is newly reached, and is null otherwise.
        vodProgress[key] = new OnDemandProgress(
            media.PlaylistId,
            media.MediaId,
            media.Title.Kind,
            channel?.Name ?? media.Title.Name,
            resume,
            value.Length,
            now,
            media.Title.Id,
            threshold || confirmed,
            media.Episode,
            previous?.PlayCount ?? 0,
            confirmed ? previous?.WatchedSinceUtc : threshold ? now : null);
        if (threshold && !ended && !confirmed) provisionalCompletions[key] = vodProgress[key];
        else provisionalCompletions.Remove(key);
        MediaRevision++;
        SaveOnDemandPreferencesAsync();
    }

    void UpdateOnDemandPlayback(PlaybackSnapshot snapshot)
    {
        VodControls.Update(snapshot);
        if (currentOnDemand is null) return;
        ObserveEpisodeEnd(snapshot);

        // A pending resume point is applied once, and only after the stream is seekable, has a
        // length and is actually playing.
        if (resumePosition is { } position
            && snapshot.Seekable && snapshot.Length > 0
            && snapshot.State == VLCState.Playing)
        {
            // Cleared before seeking, so an invalid position is dropped instead of being retried
            // on every update.
            resumePosition = null;
            // Only positions strictly inside the stream are used; 0 and positions at or past the
            // end are discarded.
            if (position > 0 && position < snapshot.Length) _ = SeekOnDemandAsync(position);
        }

        // Progress is saved at most every 10 seconds of TickCount64 time while playing or paused.
        if (snapshot.State is VLCState.Playing or VLCState.Paused
            && Environment.TickCount64 - lastProgressSave > 10_000)
        {
            lastProgressSave = Environment.TickCount64;
            CaptureOnDemandPosition();
        }
    }

    public Task SeekOnDemandAsync(long position) => SeekOnDemandWithResultAsync(position);

    internal async Task<PlaybackSnapshot?> SeekOnDemandWithResultAsync(long position)
    {
        if ((currentOnDemand is null && timeShift is null) || playback is not { } player) return null;
        var result = await player.SeekWithResultAsync(position);
        // A snapshot is returned only if the same player is still current and is paused
        // afterwards; a switch during the seek or continued playback gives null.
        return ReferenceEquals(playback, player) && player.Snapshot.State == VLCState.Paused
            ? result : null;
    }

    internal void ShowSeekNotice(long offset)
    {
        long now = Environment.TickCount64;
        // Seeks in the same direction within 700 ms are added together: two +10000 steps show
        // 20000. HideSeekNotice resets the offset to 0, whose sign matches neither direction, so
        // the next seek starts fresh.
        seekNoticeOffset = now - seekNoticeAt < 700 && Math.Sign(offset) == Math.Sign(seekNoticeOffset)
            ? seekNoticeOffset + offset
            : offset;
        seekNoticeAt = now;
        Grid.SetColumn(SeekNotice, offset < 0 ? 0 : 1);
        SeekNoticeIcon.Kind = offset < 0 ? "Back" : "Forward";
        // The label divides the accumulated offset by 1000 and truncates, so 20000 shows "20".
        SeekNoticeIcon.Label = (Math.Abs(seekNoticeOffset) / 1000).ToString(CultureInfo.InvariantCulture);
        SeekNotice.HorizontalAlignment = offset < 0
            ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        // The side margin is a quarter of the overlay width minus 50, limited to 0 to 110. A width
        // of 400 gives 50, 800 gives 110, and 100 gives 0.
        double clear = Math.Min(110, Math.Max(0, VideoOverlay.ActualWidth / 4 - 50));
        SeekNotice.Margin = offset < 0
            ? new Thickness(clear, 0, 0, 0)
            : new Thickness(0, 0, clear, 0);

        // Opacity jumps to 1 and eases to 0 over 650 ms; starting a new animation replaces one
        // already running.
        var fade = new DoubleAnimationUsingKeyFrames();
        fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(650)),
            new KeySpline(0, 0, .58, 1)));
        SeekNotice.BeginAnimation(OpacityProperty, fade);

        SeekFeedback.Visibility = Visibility.Visible;
        // Restarting the timer pushes the hide back after each seek.
        seekNoticeTimer.Stop();
        seekNoticeTimer.Start();
    }

    void HideSeekNotice()
    {
        seekNoticeTimer.Stop();
        SeekFeedback.Visibility = Visibility.Collapsed;
        // Zeroing both values stops the next notice from being added to this one.
        seekNoticeOffset = seekNoticeAt = 0;
    }

    public async Task SetOnDemandRateAsync(float rate)
    {
        if ((currentOnDemand is null && timeShift is null) || playback is not { } engine) return;
        // The switch generation and a request revision are captured so that, after the await, only
        // the latest request on the same engine shows the rate notice.
        var generation = switchGeneration;
        int request = rateSelectionRevision + 1;
        rateSelectionRevision = request;
        try
        {
            await engine.SetRateAsync(rate);
            if (request == rateSelectionRevision && generation == switchGeneration && ReferenceEquals(engine, playback))
                ShowRateNotice(engine.Snapshot.Rate);
        }
        catch (InvalidOperationException ex) when (request == rateSelectionRevision) { Status.Text = Loc.T(ex.Message); }
    }

    public Task<MediaTrackChoices> GetMediaTracksAsync()
        => playback?.GetTracksAsync() ?? Task.FromResult(new MediaTrackChoices([], [], -1, -1));

    public async Task AddSubtitleAsync(string path)
    {
        if (playback is null) return;
        // Any failure, whatever its type, becomes the same status message.
        try { await playback.AddSubtitleAsync(path); }
        catch { Status.Text = Loc.T("Die Untertiteldatei konnte nicht geladen werden."); }
    }

    internal async Task ShowProgressStatusAsync(string text, Task work)
    {
        string previous = Status.Text;
        string message = Loc.T(text);
        Status.Text = message;
        // Exceptions from the work are swallowed; callers get only the status text.
        try { await work; }
        catch { }
        // The earlier text is restored only if nothing else replaced the message in the meantime.
        if (Status.Text == message) Status.Text = previous;
    }

    static ScaleTransform CreateLargeOverlay()
    {
        var transform = new ScaleTransform(LargeOverlayScale, LargeOverlayScale);
        // Freezing makes the transform read-only, so one instance can be shared by several
        // elements.
        transform.Freeze();
        return transform;
    }

    Visibility FavoriteVisibility(bool onDemand) => onDemand || !Experience.OverlayFavorite
        ? Visibility.Collapsed : Visibility.Visible;

    void ApplyOverlaySettings()
    {
        // The method exits while the overlay elements do not exist yet, and calls from other
        // threads are re-posted to the dispatcher.
        if (FullscreenTitle is null) return;
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(ApplyOverlaySettings); return; }
        FavoriteButton.Visibility = FavoriteVisibility(currentOnDemand is not null);
        // While enabled, the overlay flag's visibility follows NowPlayingFlag through a binding
        // made only once. Disabling removes the binding and collapses the flag.
        if (Experience.OverlayFlag && !overlayFlagBound)
        {
            OverlayCountryFlag.SetBinding(UIElement.VisibilityProperty,
                new Binding(nameof(UIElement.Visibility)) { Source = NowPlayingFlag });
            overlayFlagBound = true;
        }
        else if (!Experience.OverlayFlag && overlayFlagBound)
        {
            BindingOperations.ClearBinding(OverlayCountryFlag, UIElement.VisibilityProperty);
            OverlayCountryFlag.Visibility = Visibility.Collapsed;
            overlayFlagBound = false;
        }
        OverlayStreamInfo.Visibility = Experience.OverlayStreamInfo
            ? Visibility.Visible : Visibility.Collapsed;
        FullscreenTitle.LayoutTransform = Experience.OverlayLarge
            ? LargeOverlay : Transform.Identity;

        var placement = OverlayPlacements.From(Experience.OverlayPlacement);
        var horizontal = OverlayPlacements.Horizontal(placement);
        var vertical = OverlayPlacements.Vertical(placement);
        FullscreenTitle.HorizontalAlignment = horizontal;
        FullscreenTitle.VerticalAlignment = vertical;
        bool titleTopRight = horizontal == HorizontalAlignment.Right && vertical == VerticalAlignment.Top;
        // When the title sits at the top right, the next-episode notice moves to the left so the
        // two do not overlap.
        NextEpisodeNotice.HorizontalAlignment = titleTopRight
            ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        var volume = OverlayPlacements.Volume(
            Experience.VolumeOverlayPlacement,
            Experience.OverlayPlacement);
        VolumeNotice.HorizontalAlignment = OverlayPlacements.Horizontal(volume);
        VolumeNotice.VerticalAlignment = OverlayPlacements.Vertical(volume);
        RecordingBadge.HorizontalAlignment = horizontal == HorizontalAlignment.Right
            ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        LayoutVideoControls(VideoOverlay.ActualWidth);
    }

    void KeepOverlayTitleClear()
    {
        if (FullscreenTitle.Visibility == Visibility.Collapsed) return;
        // Hidden rather than Collapsed keeps the title arranged with its size, so the overlap
        // check can run again and show it once the space is clear. A title that was already
        // collapsed is left alone.
        var visibility = OverlayTitleBlocked() ? Visibility.Hidden : Visibility.Visible;
        if (FullscreenTitle.Visibility != visibility) FullscreenTitle.Visibility = visibility;
    }

    bool OverlayTitleBlocked()
    {
        if (!ArrangedOnOverlay(FullscreenTitle)) return false;
        if (OverlayTitleCut()) return true;
        var title = OverlayBounds(FullscreenTitle);
        // The list of obstacles is built on first use and reused afterwards.
        overlayTitleObstacles ??= [
            FeedbackGlyphBackground, FeedbackCaptionBackground, SeekNotice, VolumeNotice,
            NextEpisodeNotice, RecordingBadge, CloseVodPlayer, CatchupControls,
            LiveDelayControls, VodControls,
        ];
        foreach (var element in overlayTitleObstacles)
        {
            if (element.Visibility != Visibility.Visible || !ArrangedOnOverlay(element)) continue;
            var overlap = Rect.Intersect(title, OverlayBounds(element));
            // Rectangles that only touch along an edge give a zero-width or zero-height
            // intersection and do not count as blocking.
            if (!overlap.IsEmpty && overlap.Width > 0 && overlap.Height > 0) return true;
        }
        return false;
    }

    // After switching away from the title's own side, Grid's hidden column can keep its
    // earlier width and MeasureOverride can hand the title that stale width before ClipToBounds
    // cuts it.
    bool OverlayTitleCut()
    {
        // A half-pixel tolerance keeps layout rounding from being read as a cut.
        if (((Decorator)FullscreenTitle).Child is FrameworkElement title
            && LayoutInformation.GetLayoutClip(title)?.Bounds is { } clip
            && (clip.Width + .5 < title.RenderSize.Width || clip.Height + .5 < title.RenderSize.Height))
            return true;
        return false;
    }

    /// <summary>
    /// An element counts only if it has a nonzero size and every ancestor up to VideoOverlay is
    /// visible; ancestors above VideoOverlay are not checked.
    /// </summary>
    bool ArrangedOnOverlay(FrameworkElement element)
    {
        var size = element.RenderSize;
        if (!(size.Width > 0 && size.Height > 0)) return false;
        // Measured child sizes and translated visuals are not arrangement: inspect every real parent.
        for (DependencyObject? visual = VisualTreeHelper.GetParent(element); visual is not null;
             visual = VisualTreeHelper.GetParent(visual))
        {
            if (ReferenceEquals(visual, VideoOverlay)) return true;
            if (visual is UIElement { Visibility: not Visibility.Visible }) return false;
        }
        return false;
    }

    /// <summary>
    /// Returns the element's bounds in VideoOverlay coordinates; callers check ArrangedOnOverlay
    /// first, so the overlay is an ancestor.
    /// </summary>
    Rect OverlayBounds(FrameworkElement element)
        => element.TransformToAncestor(VideoOverlay).TransformBounds(new Rect(element.RenderSize));

    void LayoutOverlayTitle(double outerWidth)
    {
        var placement = OverlayPlacements.From(Experience.OverlayPlacement);
        var horizontal = OverlayPlacements.Horizontal(placement);
        var vertical = OverlayPlacements.Vertical(placement);
        double scale = Experience.OverlayLarge ? LargeOverlayScale : 1;
        // Below 640 px the title may use the whole width minus 32, less 56 when on-demand controls
        // are shown; otherwise 340 px are reserved. For example, 500 gives 412, and 1000 gives
        // 660, or 410 when centred vertically. The result is never below 80 and is divided by the
        // scale factor.
        double reserved = outerWidth < 640
            ? Math.Max(0, outerWidth - 32) - (VodControls.IsOnDemand ? 56 : 0)
            : outerWidth - 340;
        if (vertical == VerticalAlignment.Center && outerWidth >= 640)
            reserved = Math.Min(reserved, outerWidth / 2 - 90);
        FullscreenTitle.MaxWidth = Math.Max(80, reserved) / scale;
        bool leftControl = VodControls.IsOnDemand && !miniPlayer && multiView is null;
        // With a floating player, the title starts lower at 68 instead of 16.
        double top = floatingPlayer is null ? 16 : 68;
        double right = horizontal == HorizontalAlignment.Right && vertical == VerticalAlignment.Top
            && (leftControl || floatingPlayer is not null) ? 68 : 16;
        FullscreenTitle.Margin = new Thickness(
            leftControl && horizontal == HorizontalAlignment.Left && vertical == VerticalAlignment.Top ? 80 : 16,
            top, right, OverlayTitleBottom(vertical, top, scale));
    }

    /// <summary>
    /// For bottom placement the title clears the controls' height, with a minimum of 16. For
    /// vertical centring the bottom margin grows only when the title and twice the controls' height
    /// would overflow the overlay: top 16, controls 60, height 50 and overlay 300 give a negative
    /// value, so 16.
    /// </summary>
    double OverlayTitleBottom(VerticalAlignment vertical, double top, double scale)
    {
        double controls = FullscreenControls.ActualHeight;
        if (vertical == VerticalAlignment.Bottom) return Math.Max(16, controls);
        if (vertical != VerticalAlignment.Center
            || ((Decorator)FullscreenTitle).Child is not FrameworkElement title) return 16;
        double height = (title.RenderSize.Height + FullscreenTitle.Padding.Top
            + FullscreenTitle.Padding.Bottom) * scale;
        return Math.Max(16, top + 2 * controls + height - VideoOverlay.ActualHeight);
    }

    /// <summary>
    /// Each pane is created on first access, added with its property name, and reused afterwards.
    /// </summary>
    public DownloadsView DownloadPane => downloadPane
        ??= AddPane(new DownloadsView { Host = this }, nameof(DownloadPane));

    public RecordingsView RecordingPane => recordingPane
        ??= AddPane(new RecordingsView { Host = this }, nameof(RecordingPane));

    public SettingsView SettingsPane
    {
        get
        {
            // Host is set after creation and only while it is null, so a host assigned elsewhere
            // is kept.
            settingsPane ??= AddPane(new SettingsView(), nameof(SettingsPane));
            settingsPane.Host ??= this;
            return settingsPane;
        }
    }

    /// <summary>
    /// A pane that was never created counts as not visible.
    /// </summary>
    bool PaneVisible(FrameworkElement? pane) => pane is not null && pane.Visibility == Visibility.Visible;
}
