/*
 * Drives the main window's playback feedback and related side features: the stream-info tooltip,
 * starting and stopping a time-shift buffer, returning to live, checking for and installing
 * updates, and the video overlay's click, double-click, drag and pause-pulse behaviour. Time-shift
 * startup shares switchGeneration and the switching flag with channel switching. Each operation
 * captures the generation and applies its result only if no later switch has bumped it, so stale
 * completions are dropped. Update checks and the update dialog are guarded by the checkingUpdate,
 * openingUpdateDialog and closing flags. InitializeVideoControls hooks the timer that hides the
 * pause/play pulse, so it has to run before any pulse is shown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Galvato.Core;
using LibVLCSharp.Shared;

namespace Galvato.App;

public partial class MainWindow
{
    private void UpdateStreamTooltip(VideoInformation information)
    {
        // ActualWidth and ActualHeight are device-independent units, so they are multiplied by the
        // DPI scale to describe the video in physical pixels; for example, 960 units at 150% gives
        // 1440 px.
        var dpi = VisualTreeHelper.GetDpi(Video);
        var text = VideoDisplayInformation.Describe(information,
            Video.ActualWidth * dpi.DpiScaleX, Video.ActualHeight * dpi.DpiScaleY);
        StreamInfo.ToolTip = UiText.O(text);
        // The overlay copy has its tooltip cleared and disabled, so only StreamInfo shows the
        // description.
        OverlayStreamInfo.ToolTip = null;
        ToolTipService.SetIsEnabled(OverlayStreamInfo, false);
    }

    public bool TimeShiftActive => timeShift != null;
    /// <summary>
    /// Shows the buffer as minutes:seconds and whole megabytes of 1,048,576 bytes each; for
    /// example, 754 s and 157,286,400 bytes reads as 12:34 and 150 MB. A session error takes
    /// precedence. While a startup token exists but no session does yet, the building text is
    /// shown.
    /// </summary>
    public string TimeShiftStatus => Loc.T((timeShift is { } session
        ? session.Error ?? $"{TimeSpan.FromSeconds(session.BufferedSeconds):mm\\:ss} gepuffert · {session.BufferedBytes / 1_048_576d:N0} MB"
        : startingTimeShift != null ? "Puffer wird aufgebaut …" : "Aus"));

    /// <summary>
    /// Concurrent calls are coalesced: while a start is in flight its task is returned, and only a
    /// completed task is replaced. timeShiftStartup must therefore hold a task before the first
    /// call.
    /// </summary>
    public Task StartTimeShiftAsync() =>
        !timeShiftStartup.IsCompleted ? timeShiftStartup : timeShiftStartup = StartTimeShiftCoreAsync();

    private async Task StartTimeShiftCoreAsync()
    {
        // Only one buffer at a time: the method returns if live capture is impossible, nothing is
        // playing, or a session already exists or is starting.
        if (!CanCaptureLive || playing is null || playback is null || timeShift != null || startingTimeShift != null) return;
        var channel = playing;
        // Incrementing marks this as the newest switch. Any later increment makes the generation
        // checks below abandon this start.
        var generation = ++switchGeneration;
        using var cancellation = new CancellationTokenSource();
        // Publishing the token lets StopTimeShiftAsync cancel the startup. The using declaration
        // disposes it when the method exits.
        startingTimeShift = cancellation;
        switching = true;
        TransitionCover.Visibility = Visibility.Visible;
        TransitionText.Text = Loc.T("Timeshift-Puffer wird aufgebaut …");
        TimeShiftSession session = null;
        try
        {
            try
            {
                await playback.StopAsync();
                session = await TimeShiftSession.StartAsync(channel, Path.Combine(DataDirectory, "timeshift"), cancellation.Token);
                // Returning here leaves the session in the local, so the finally block disposes
                // it.
                if (generation != switchGeneration || closing) return;
                // Ownership moves to the field, and the local is cleared so the finally block
                // doesn't dispose the published session.
                timeShift = session;
                session = null;
                // Replays the same channel from the session's URL with a 500 ms cache, and
                // switches the transport to on-demand controls.
                await playback.PlayAsync(channel with { Url = timeShift.Url }, 500, false);
                VodControls.IsOnDemand = true;
                BeginPlaybackObservation();
                connectingSince = DateTime.UtcNow;
                Status.Text = Loc.T("Timeshift aktiv · Bis zu 30 Minuten und 2 GB werden zwischengespeichert.");
            }
            catch (OperationCanceledException) { }
            catch
            {
                // A session already published is handed back to the local so the finally block
                // disposes it.
                if (timeShift != null) (session, timeShift) = (timeShift, null);
                // Live playback with the normal cache is restored only if no newer switch or close
                // has happened meanwhile.
                if (generation == switchGeneration && !closing)
                {
                    Status.Text = Loc.T("Timeshift konnte nicht gestartet werden. Live-Wiedergabe wird fortgesetzt.");
                    await playback.PlayAsync(channel, cacheMs, true);
                }
            }
        }
        finally
        {
            if (session != null) await session.DisposeAsync();
            // The marker is cleared only if it still refers to this attempt's token, so a newer
            // attempt's token survives.
            if (ReferenceEquals(startingTimeShift, cancellation)) startingTimeShift = null;
            // Only the latest generation releases switching, because a newer switch owns the flag
            // otherwise.
            if (generation == switchGeneration) switching = false;
        }
    }

    private async Task StopTimeShiftAsync()
    {
        // Cancels a pending startup and awaits it, so a session created late is disposed by that
        // method's finally block. Only after that is the active session detached and disposed.
        startingTimeShift?.Cancel();
        await timeShiftStartup;
        var session = timeShift;
        timeShift = null;
        if (session != null) await session.DisposeAsync();
    }

    public async Task ReturnToLiveAsync()
    {
        // The channel, generation and session request are captured before awaiting the stop. Live
        // playback resumes only if none of them changed meanwhile, the window isn't closing and
        // playback is still expected.
        if (currentOnDemand != null || switching) return;
        var channel = playing;
        var generation = switchGeneration;
        var request = playbackSessionRequest;
        await StopTimeShiftAsync();
        if (channel != null && !closing && generation == switchGeneration && request == playbackSessionRequest && expectingPlayback)
        {
            await PlayChannelAsync(channel);
        }
    }

    /// <summary>
    /// A preview offer, when set, overrides the updater's own offer for both the badge and the
    /// dialog.
    /// </summary>
    private AppUpdateOffer CurrentUpdateOffer => previewUpdate ?? updater.Offer;
    public bool IsCheckingUpdate => checkingUpdate;
    public string UpdateMessage { get; private set; } = "Noch keine Update-Prüfung durchgeführt.";
    public event Action<string> UpdateStatusChanged;

    /// <summary>
    /// The property and the event always carry the same text, stored as given without passing
    /// through Loc.T.
    /// </summary>
    private void SetUpdateMessage(string message)
    {
        UpdateMessage = message;
        UpdateStatusChanged?.Invoke(message);
    }

    private void UpdateAvailability()
    {
        var offer = CurrentUpdateOffer;
        // Any running width animation is removed before zeroing, because an active animation would
        // keep overriding the local Width value. The header is laid out again since the badge no
        // longer takes space.
        if (offer is null)
        {
            UpdateBadge.BeginAnimation(WidthProperty, null);
            UpdateBadge.Width = 0;
            UpdateBadge.Visibility = Visibility.Collapsed;
            LayoutHeader(Header.ActualWidth);
            return;
        }

        var text = $"Update v{offer.Version} verfügbar. Klicken zum Installieren.";
        // The placement callback first tries centring the tooltip 10 px below the button, and
        // falls back to 10 px above when that doesn't fit. For example, a 176-wide button and a
        // 200-wide popup give x = -12.
        UpdateAvailableButton.ToolTip = new ToolTip
        {
            Content = new TextBlock { Text = Loc.T(text), TextWrapping = TextWrapping.Wrap, MaxWidth = 240 },
            Placement = PlacementMode.Custom,
            CustomPopupPlacementCallback = (popup, anchor, _) =>
            [
                new CustomPopupPlacement(new Point((anchor.Width - popup.Width) / 2, anchor.Height + 10), PopupPrimaryAxis.Horizontal),
                new CustomPopupPlacement(new Point((anchor.Width - popup.Width) / 2, -popup.Height - 10), PopupPrimaryAxis.Horizontal)
            ]
        };
        AutomationProperties.SetName(UpdateAvailableButton, Loc.T(text));
        // The badge animates only when it first becomes visible, so repeated checks don't replay
        // it. Width is set to 176 locally and the animations use FillBehavior.Stop, so the final
        // value remains once they end. When client-area animations are disabled, the badge simply
        // appears.
        if (UpdateBadge.Visibility != Visibility.Visible)
        {
            UpdateBadge.Visibility = Visibility.Visible;
            UpdateBadge.Width = 176;
            if (SystemParameters.ClientAreaAnimation)
            {
                UpdateBadge.BeginAnimation(WidthProperty, new DoubleAnimation(0, 176, TimeSpan.FromMilliseconds(280)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
                UpdateAvailableButton.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop });
            }
        }
        LayoutHeader(Header.ActualWidth);
    }

    public async Task CheckUpdatesAsync(bool showDialog = true, Window owner = null)
    {
        // Only one check runs at a time, and none while the update dialog is open or the window is
        // closing.
        if (checkingUpdate || openingUpdateDialog || closing) return;
        checkingUpdate = true;
        SetUpdateMessage("Updates werden geprüft …");
        // Progress<T> posts to the context it was created on, so text reported from the
        // thread-pool check reaches SetUpdateMessage on the UI thread when this runs there.
        var progress = new Progress<string>(text =>
        {
            if (!closing) SetUpdateMessage(text);
        });
        try
        {
            var message = await Task.Run(() => updater.CheckAsync(progress));
            if (closing) return;
            SetUpdateMessage(message);
            UpdateAvailability();
        }
        finally
        {
            checkingUpdate = false;
            // Raised again after the flag is cleared, so listeners reading IsCheckingUpdate
            // refresh. This also happens when the check throws.
            UpdateStatusChanged?.Invoke(UpdateMessage);
        }

        // Without an explicit owner, the dialog opens automatically only once per version; an
        // owner forces it open again.
        if (showDialog && updater.Offer is { } offer && (owner is not null || announcedUpdate != offer.Version))
        {
            await ShowUpdateDialogAsync(owner, refreshNotes: false);
        }
    }
    private async void PreviewUpdate_Loaded(object sender, RoutedEventArgs e)
    {
        await Task.CompletedTask;
    }

    private async void UpdateAvailable_Click(object sender, RoutedEventArgs e) =>
        await ShowUpdateDialogAsync();

    private async Task ShowUpdateDialogAsync(Window owner = null, bool refreshNotes = true)
    {
        if (closing || openingUpdateDialog || CurrentUpdateOffer is null) return;
        openingUpdateDialog = true;
        try
        {
            // Notes are refetched only for a real offer. The offer is then re-read, since it may
            // differ after the await.
            if (refreshNotes && previewUpdate is null) await updater.RefreshNotesAsync();
            if (closing || CurrentUpdateOffer is not { } offer) return;
            announcedUpdate = offer.Version;
            // The install callback downloads first and suspends the background recorder if
            // background recording is enabled. It then requests installation. If the request
            // fails, the recorder is resumed and an exception is thrown back to the dialog's
            // caller.
            var window = new UpdateWindow(offer, async (progress, token) =>
            {
                await updater.DownloadAsync(progress, token);
                token.ThrowIfCancellationRequested();
                if (BackgroundRecordingRuntime.Enabled)
                    await BackgroundRecorderClient.SuspendForUpdateAsync(DataDirectory, token);
                if (!updater.RequestInstall())
                {
                    BackgroundRecorderClient.Resume(DataDirectory);
                    throw new InvalidOperationException("Die Installation konnte nicht gestartet werden.");
                }
            }, previewUpdate is not null) { Owner = owner ?? this };
            // The backdrop stays visible while the modal dialog runs, and the finally block hides
            // it on every path.
            UpdateBackdrop.Visibility = Visibility.Visible;
            window.ShowDialog();
            if (window.InstallRequested)
            {
                SetUpdateMessage("Update wird installiert. Simple TV startet neu.");
                // A separate owner window is closed before the main window, so both go away for
                // the install.
                if (owner is not null && owner != this) owner.Close();
                Close();
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            SetUpdateMessage("Der Update-Dialog konnte nicht geöffnet werden. Bitte erneut versuchen.");
        }
        finally
        {
            UpdateBackdrop.Visibility = Visibility.Collapsed;
            openingUpdateDialog = false;
        }
    }
    internal bool IsClosing => closing;

    /// <summary>
    /// Moves the transport buttons out of the TransportParts holder into the VodControls panels,
    /// then drops the emptied holder from Root. Inserting Next and then Previous at index 0 leaves
    /// Previous first in the secondary row.
    /// </summary>
    private void InitializeVideoControls()
    {
        PauseStatusReveal.SetExpanded(false, false);
        InitializePauseInformation();
        TransportParts.Children.Clear();
        Root.Children.Remove(TransportParts);
        VodControls.PrimaryControls = TransportControls;
        VodControls.SecondaryControls = SecondaryTransportControls;
        VodControls.ArrangePlaybackButtons(TransportControls, PlayButton);
        TransportControls.Children.Remove(PreviousEpisodeButton);
        TransportControls.Children.Remove(NextEpisodeButton);
        SecondaryTransportControls.Children.Insert(0, NextEpisodeButton);
        SecondaryTransportControls.Children.Insert(0, PreviousEpisodeButton);
        VodControls.ControlLayoutChanged += () => LayoutVideoControls(VideoOverlay.ActualWidth);
        // One tick ends the pulse: the timer stops, the feedback collapses and the overlay heading
        // is restored.
        playbackFeedbackTimer.Tick += (_, _) =>
        {
            playbackFeedbackTimer.Stop();
            PlaybackFeedback.Visibility = Visibility.Collapsed;
            UpdateOverlayHeading();
        };
        // Any mouse press ends keyboard-navigation mode for the overlay.
        VideoOverlay.PreviewMouseDown += (_, _) => videoKeyboardNavigation = false;
        VideoOverlay.Unloaded += (_, _) => { VideoOverlay.CancelPendingClick(); HidePauseInformation(); };
        VideoOverlay.SizeChanged += (_, e) =>
        {
            SizePlaybackFeedback(e.NewSize.Height);
            LayoutVideoControls(e.NewSize.Width);
        };
        FullscreenTitle.LayoutUpdated += (_, _) => KeepOverlayTitleClear();
        ((FrameworkElement)FullscreenTitle.Child).SizeChanged += (_, e) =>
        {
            if (e.HeightChanged && VideoOverlay.ActualWidth > 0) LayoutOverlayTitle(VideoOverlay.ActualWidth);
        };
        FullscreenButton.IsEnabled = false;
        VodControls.IsOnDemand = false;
        UpdateProgrammeVisibility(false);
    }

    private void SizePlaybackFeedback(double height)
    {
        // The feedback circle is 28% of the overlay height, clamped to 56–100. For example, 300
        // gives 84, 150 gives 56 and 500 gives 100. Half that size as corner radius makes the
        // background round, and the glyph is 38% of it.
        PlaybackFeedback.Width = PlaybackFeedback.Height = Math.Min(100, Math.Max(56, height * .28));
        FeedbackGlyphBackground.Width = FeedbackGlyphBackground.Height = PlaybackFeedback.Height;
        FeedbackGlyphBackground.CornerRadius = new CornerRadius(PlaybackFeedback.Height / 2);
        FeedbackGlyphBackground.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(102, 0, 0, 0));
        FeedbackIcon.Width = FeedbackIcon.Height = PlaybackFeedback.Height * .38;
        FeedbackCaptionBackground.Visibility = Visibility.Collapsed;
        PlaybackFeedback.Margin = default;
    }

    private async void Video_Click(object sender, RoutedEventArgs e)
    {
        // On-demand content always toggles on a click; live playback toggles only when the
        // experience setting allows it.
        if (currentOnDemand != null || Experience.PauseLiveOnClick)
        {
            await ToggleCurrentPlaybackAsync();
        }
    }

    private void Video_DoubleClick(object sender, RoutedEventArgs e)
    {
        // In the mini player a double-click restores the full player view instead of toggling
        // fullscreen.
        if (miniPlayer)
        {
            ShowPlayerView(true);
            return;
        }
        ToggleFullscreen();
    }

    private void Video_Drag(object sender, RoutedEventArgs e)
    {
        // The delta is in physical pixels. A floating player takes it directly, while the mini
        // player divides by the DPI scale; for example, 30 px at 150% moves 20 units.
        if (e is not VideoDragEventArgs drag) return;
        if (floatingPlayer is not null)
        {
            floatingPlayer.MoveByScreenDelta(drag.ScreenDelta);
        }
        else if (miniPlayer)
        {
            var dpi = VisualTreeHelper.GetDpi(Root);
            MoveMiniPlayer(new Vector(drag.ScreenDelta.X / dpi.DpiScaleX, drag.ScreenDelta.Y / dpi.DpiScaleY));
        }
    }

    private async Task ToggleCurrentPlaybackAsync()
    {
        if (multiView is not null)
        {
            await multiView.ToggleSelectedPlaybackAsync();
            return;
        }
        if (closing || playback is null || playing is null || switching) return;
        // Stopped, ended or failed playback restarts the current channel or on-demand item.
        // Playing and Paused toggle only while playback is expected. Every other state is ignored.
        switch (playback.Snapshot.State)
        {
            case VLCState.Stopped:
            case VLCState.Ended:
            case VLCState.Error:
                await PlayChannelAsync(playing, currentOnDemand);
                return;
            case VLCState.Playing when expectingPlayback:
            case VLCState.Paused when expectingPlayback:
                break;
            default:
                return;
        }
        var generation = switchGeneration;
        // pendingPause holds the target of a toggle still in flight, so rapid clicks alternate
        // from that target rather than from the player's not-yet-updated state. A second click
        // while a pause is pending therefore resumes.
        var pause = !(pendingPause ?? playback.Snapshot.State == VLCState.Paused);
        if (pause) CancelPendingPlaybackRecovery();
        pendingPause = pause;
        // The transport shows the target state immediately, before the player confirms it.
        SetTransportState(pause ? VLCState.Paused : VLCState.Playing, false);
        transportOperations++;
        try
        {
            await playback.SetPausedAsync(pause);
        }
        catch
        {
            // A failure after a newer switch is ignored. Otherwise the pending target is dropped,
            // and the player's real state is shown along with an error message.
            if (generation != switchGeneration)
                return;
            pendingPause = null;
            SetTransportState(playback.Snapshot.State, true);
            PlaybackStatus.Text = Loc.T("Wiedergabestatus konnte nicht geändert werden.");
        }
        finally
        {
            transportOperations--;
        }
    }

    /// <summary>
    /// Clicking may pause or resume only while playback is expected. Restarting from Stopped, Ended
    /// or Error is offered only for on-demand content.
    /// </summary>
    private bool CanToggleVideoPlayback(VLCState state) =>
        (currentOnDemand is not null || Experience.PauseLiveOnClick)
        && ((expectingPlayback && state is VLCState.Playing or VLCState.Paused)
            || (currentOnDemand is not null && state is VLCState.Stopped or VLCState.Ended or VLCState.Error));

    private void UpdatePlaybackFeedback(VLCState state)
    {
        if (closing) return;
        if (state != VLCState.Paused) HidePauseInformation();
        VideoOverlay.CanTogglePlayback = CanToggleVideoPlayback(state);
        PauseStatusReveal.SetExpanded(state == VLCState.Paused, FullscreenTitle.IsVisible);
        // The steps above run on every call; the pulse below runs only when the state differs from
        // the last one recorded in feedbackState.
        if (state == feedbackState) return;
        var wasPaused = feedbackState == VLCState.Paused;
        feedbackState = state;
        playbackFeedbackTimer.Stop();
        // A pulse appears on entering Paused, or on Playing directly after Paused. Starting
        // playback from any other state shows none.
        if (state == VLCState.Paused)
        {
            FeedbackIcon.Kind = "Pause";
            FeedbackCaptionBackground.Visibility = Visibility.Collapsed;
            ShowPlaybackPulse();
            ShowFullscreenControls();
        }
        else if (state == VLCState.Playing && wasPaused)
        {
            FeedbackIcon.Kind = "Play";
            FeedbackCaptionBackground.Visibility = Visibility.Collapsed;
            ShowPlaybackPulse();
            ShowFullscreenControls();
        }
        else
        {
            PlaybackFeedback.Visibility = Visibility.Collapsed;
        }
        UpdateOverlayHeading();
    }

    private void ShowPlaybackPulse()
    {
        PlaybackFeedback.Visibility = Visibility.Visible;
        var animation = new DoubleAnimationUsingKeyFrames();
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(650)),
            new KeySpline(0, 0, .58, 1)));
        // Opacity jumps to 1 and eases to 0 over 650 ms. SnapshotAndReplace restarts a running
        // pulse from full opacity, and the timer then collapses the element.
        PlaybackFeedback.BeginAnimation(OpacityProperty, animation, HandoffBehavior.SnapshotAndReplace);
        playbackFeedbackTimer.Start();
    }

    private void ResetVideoFeedback()
    {
        HidePauseInformation();
        PauseStatusReveal.SetExpanded(false, false);
        PlaybackFeedback.BeginAnimation(OpacityProperty, null);
        ResetLiveDelay();
        VideoOverlay.CancelPendingClick();
        VideoOverlay.CanTogglePlayback = false;
        playbackFeedbackTimer.Stop();
        PlaybackFeedback.Visibility = Visibility.Collapsed;
        // Resetting to NothingSpecial makes the next state update count as a change.
        feedbackState = VLCState.NothingSpecial;
        if (videoMenu != null)
        {
            videoMenu.IsOpen = false;
        }
    }

    private void VideoControls_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The overlay's current size is used rather than the controls' size, matching the overlay
        // SizeChanged handler.
        LayoutVideoControls(VideoOverlay.ActualWidth);
        SizePlaybackFeedback(VideoOverlay.ActualHeight);
    }
}
