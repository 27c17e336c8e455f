/*
 * Drives catch-up playback over a 24-hour timeline for live channels. Timeline values are seconds
 * relative to CatchupTimeline.Maximum, which stands for the live edge, and catchupAnchor is the
 * moment the value was last synced. UpdateCatchup runs with each playback snapshot: it shows or
 * hides the controls, moves the slider, performs the deferred initial seek and handles archive end
 * or failure.
 */
using Galvato.Core;
using LibVLCSharp.Shared;
using System.Windows;

namespace Galvato.App;

public partial class MainWindow : Window
{
    void InitializeCatchup()
    {
        if (!PlaybackFeatures.CatchupEnabled) return;
        // Within 3 s of Maximum the preview reads "Live"; otherwise it is anchor plus (v −
        // Maximum) seconds, so Maximum − 3600 shows one hour before the anchor.
        CatchupTimeline.PreviewFormatter = v => v >= CatchupTimeline.Maximum - 3 ? "Live"
            : catchupAnchor.AddSeconds(v - CatchupTimeline.Maximum).ToLocalTime().ToString("dd.MM. · HH:mm:ss");
        CatchupTimeline.SeekRequested += async v => await SeekCatchupTimelineAsync(v);
    }

    Task SeekCatchupTimelineAsync(double value) =>
        SeekCatchupAsync(value >= CatchupTimeline.Maximum - 3
            ? DateTimeOffset.UtcNow : catchupAnchor.AddSeconds(value - CatchupTimeline.Maximum));

    void ResetCatchup()
    {
        catchupRequest = null;
        catchupInitialSeek = null;
        catchupFailed = false;
        CatchupControls.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// With an archive request the time is its start plus the player position in milliseconds; when
    /// live, it is now minus the delay livePauseDelay has accumulated through pauses.
    /// </summary>
    DateTimeOffset CatchupPositionTime => catchupRequest is { } request
        ? request.Start.AddMilliseconds(playback?.Snapshot.Position ?? 0)
        : DateTimeOffset.UtcNow.AddMilliseconds(-livePauseDelay.Observe(Environment.TickCount64,
            playback?.Snapshot.State == VLCState.Paused));

    bool UpdateCatchup(PlaybackSnapshot snapshot)
    {
        bool show = PlaybackFeatures.CatchupEnabled && currentOnDemand is null && playing is not null &&
            CatchupNavigation.Supports(playing) && timeShift is null &&
            (expectingPlayback || catchupRequest is not null);
        CatchupControls.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
            return false;
        if (!CatchupTimeline.IsInteracting)
        {
            catchupAnchor = DateTimeOffset.UtcNow;
            // Being 90 s behind live gives 86400 − 90 = 86310.
            CatchupTimeline.Value = Math.Clamp(86400 - (catchupAnchor - CatchupPositionTime).TotalSeconds, 0, 86400);
        }
        CatchupLive.Content = UiText.O(catchupRequest is null && CatchupTimeline.Value >= 86397 ? "● LIVE" : "Zu Live");
        CatchupPosition.Text = Loc.T(catchupRequest is not null || livePauseDelay.HasPaused
            ? $"{CatchupPositionTime.ToLocalTime():dd.MM. · HH:mm:ss} · −{SeekSlider.FormatTime((DateTimeOffset.UtcNow - CatchupPositionTime).TotalSeconds)}"
            : "Catch-up · letzte 24 Stunden");
        if (catchupRequest is null) return false;
        if (catchupFailed) return true;
        // The initial seek waits until playback is running and seekable, then runs once.
        if (catchupInitialSeek is { } seek && snapshot.Seekable && snapshot.State == VLCState.Playing)
        { catchupInitialSeek = null; playback!.SeekAsync(seek); }
        // Ending within 5 s of the request's stop time, after frames were decoded, jumps to that
        // stop time.
        if (snapshot.State == VLCState.Ended && snapshot.DecodedFrames > 0 &&
            CatchupPositionTime >= catchupRequest.Stop.AddSeconds(-5))
        { SeekCatchupAsync(catchupRequest.Stop); return true; }
        // Ended or error, or still at Buffering or earlier 30 s after connectingSince, marks
        // failure; catchupFailed then makes later calls return true without retrying until
        // ResetCatchup clears it.
        if (snapshot.State is VLCState.Ended or VLCState.Error ||
            snapshot.State <= VLCState.Buffering && DateTime.UtcNow - connectingSince > TimeSpan.FromSeconds(30))
        {
            catchupFailed = true; playback?.StopAsync();
            TransitionCover.Visibility = Visibility.Visible;
            ShowPlaybackStatus(true);
            TransitionText.Text = Loc.T("Archiv konnte nicht geladen werden");
            PlaybackStatus.Text = Loc.T("Kein abspielbarer Archivstream. Anderen Zeitpunkt wählen oder zu Live wechseln.");
            FullscreenControls.Padding = new(16, 8, 16, 12);
            ShowFullscreenControls();
            return true;
        }
        return false;
    }
}
