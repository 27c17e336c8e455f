/*
 * Swaps the window between a live session and an on-demand session. It parks the active engine,
 * video surface and session state in a record, then restores the other session, creating a fresh
 * engine the first time. A second routine makes one pass over the recording schedule: it finishes
 * captures that have ended, shows reminders and starts recordings that are due. The switch first
 * waits for startup and layout moves to settle, then runs one at a time under mediaStyleChanges.
 * The booking pass returns at once if programmeGate is already held.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Threading.Channels;
using System.Windows.Media.Animation;
using Galvato.Core;
using Path = System.IO.Path;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using Velopack;


namespace Galvato.App;

public partial class MainWindow
{
    private async Task SwitchMediaStyleAsync(bool vod)
    {
        // An on-demand item marks the current session as VOD whatever the flag said, so a request
        // with vod true then returns on the next line.
        if (currentOnDemand is not null) activePlaybackIsVod = true;
        if (activePlaybackIsVod == vod || playback is null) return;
        await timeShiftStartup;
        // Polls every 10 ms until multi-view changes and video moves finish, so the surfaces are
        // not swapped halfway through a move; closing ends the wait.
        while ((changingMultiView || movingVideo) && !closing)
            await Task.Delay(10);
        // The layout is brought back to a single docked, windowed player before the swap, so the
        // restored surface shows up in the normal grid.
        if (floatingPlayer is not null) await DockFloatingPlayerAsync();
        ExitMultiViewTileFullscreen();
        if (fullscreen) ToggleFullscreen();
        EndMultiViewSelection();
        await mediaStyleChanges.WaitAsync();
        try
        {
            // Checked again after the semaphore wait, because the window may have closed or
            // playback may have gone away while waiting.
            if (closing || playback is null) return;
            var reusable = parkedPlayback;
            if (reusable is null)
            {
                // With no multi-view, the current engine is switched to independent audio at the
                // slider volume before a second engine exists.
                if (multiView is null)
                    await playback.EnableIndependentAudioAsync((int)Volume.Value).ConfigureAwait(true);
                // The engine is built on the thread pool, and ConfigureAwait(true) brings the rest
                // back to the UI thread that owns the controls.
                var next = await Task.Run(() => CreatePlaybackController()).ConfigureAwait(true);
                next.SetAudioMode(audioMode);
                next.SetVolume((int)previousAudibleVolume);
                // If the window closed while the engine was being built, the new engine is
                // disposed and nothing else changes.
                if (closing) { await next.DisposeAsync(); return; }
                // The new surface goes in at index 0 of the player grid, collapsed; a headless
                // engine gets no MediaPlayer.
                var surface = new BlackVideoView
                {
                    Background = Brushes.Black,
                    Visibility = Visibility.Collapsed,
                    MediaPlayer = next.Headless ? null : next.Player
                };
                ((Grid)PlayerSurface.Child).Children.Insert(0, surface);
                // A first-time session starts with no channel or media, only the requested style
                // and the current audible volume.
                reusable = new()
                {
                    Engine = next,
                    Video = surface,
                    IsVod = vod,
                    Volume = (int)previousAudibleVolume,
                    AudibleVolume = previousAudibleVolume,
                    LiveDelay = new()
                };
            }
            if (currentOnDemand is not null && !Experience.PlayInBackground && playback.Snapshot.State == VLCState.Playing)
            {
                await playback.SetPausedAsync(true).ConfigureAwait(true);
            }
            // Positions are saved before the fields they read are overwritten by the restored
            // session.
            CaptureOnDemandPosition();
            CaptureParkedOnDemandPosition();
            // The live pause delay moves into the parked record, and the outgoing session leaves
            // with a fresh instance.
            var resumable = livePauseDelay;
            livePauseDelay = new();
            CancelNextEpisode();
            HideSeekNotice();
            ResetVideoFeedback();
            VodControls.Reset();
            // Both generation checks below compare with the value before this increment. Example:
            // switchGeneration goes from 4 to 5, and trackGeneration 4 means tracks were applied
            // to the outgoing session, so TracksApplied is true.
            switchGeneration++;
            parkedPlayback = new()
            {
                Engine = playback,
                Video = Video,
                IsVod = activePlaybackIsVod,
                Channel = playing,
                PlaylistId = playingProfileId,
                Media = currentOnDemand,
                Expected = expectingPlayback,
                Volume = (int)Volume.Value,
                AudibleVolume = previousAudibleVolume,
                ResumePosition = resumePosition,
                TimeShift = timeShift,
                Catchup = catchupRequest,
                CatchupAnchor = catchupAnchor,
                CatchupSeek = catchupInitialSeek,
                CatchupFailed = catchupFailed,
                LiveDelay = resumable,
                MultiView = multiView,
                TracksApplied = trackGeneration == switchGeneration - 1,
                HistoryRecorded = recordedHistoryGeneration == switchGeneration - 1
            };
            // The outgoing surfaces are hidden but not disposed, because they stay in the parked
            // record for the next switch back.
            Video.DetachOverlay();
            Video.Visibility = Visibility.Collapsed;
            if (multiView is not null)
            {
                multiView.SuspendVideos();
                multiView.Visibility = Visibility.Collapsed;
            }
            playback = reusable.Engine;
            // The named element "Video" is re-registered so name lookups in the window find the
            // restored surface, not the parked one.
            UnregisterName("Video");
            Video = reusable.Video;
            RegisterName("Video", Video);
            activePlaybackIsVod = reusable.IsVod;
            playing = reusable.Channel;
            playingProfileId = reusable.PlaylistId;
            currentOnDemand = reusable.Media;
            expectingPlayback = reusable.Expected;
            resumePosition = reusable.ResumePosition;
            timeShift = reusable.TimeShift;
            catchupRequest = reusable.Catchup;
            catchupAnchor = reusable.CatchupAnchor;
            catchupInitialSeek = reusable.CatchupSeek;
            catchupFailed = reusable.CatchupFailed;
            livePauseDelay = reusable.LiveDelay;
            multiView = reusable.MultiView;
            pendingPause = null;
            switching = false;
            // A flag that was set brings the restored session up to the new generation, 5 in the
            // example above; otherwise trackGeneration becomes -1 and the history marker becomes
            // null.
            trackGeneration = reusable.TracksApplied ? switchGeneration : -1;
            recordedHistoryGeneration = reusable.HistoryRecorded ? switchGeneration : null;
            // The flag stays true only while the slider and the audible volume are written, and
            // the finally clears it even if that throws.
            restoringSessionVolume = true;
            try
            {
                Volume.Value = reusable.Volume;
                previousAudibleVolume = reusable.AudibleVolume;
            }
            finally { restoringSessionVolume = false; }
            if (multiView is null)
            {
                Video.Content = UiText.O(VideoOverlay);
                // The restored single-view surface is shown only when it has a channel; otherwise
                // the welcome panel is shown.
                Video.Visibility = playing is null ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                multiView.Visibility = Visibility.Visible;
            }
            VodControls.IsOnDemand = currentOnDemand is not null || timeShift is not null;
            FavoriteButton.Visibility = FavoriteVisibility(currentOnDemand is not null);
            PlayerNav.Visibility = HasVodPlayback ? Visibility.Visible : Visibility.Collapsed;
            RefreshHeader();
            PlayerNav.IsEnabled = HasVodPlayback;
            // Display returns a pair: Item1 selects the flag image, and Item2 is the name text
            // with leading '|' and space characters trimmed.
            var display = currentOnDemand is null ? ChannelCountries.Display(playing?.Name ?? "", playing?.Group)
                : OnDemandCountries.Display(playing?.Name ?? "", playing?.Group);
            NowPlaying.Text = Loc.T(playing is null ? "Kein Sender ausgewählt" : display.Item2.TrimStart('|', ' '));
            NowPlaying.ToolTip = UiText.O(playing is null ? null : $"{playing.Name}\n{playing.Group}");
            NowPlayingFlag.Source = playing is null ? null : CountryFlags.Get(display.Item1);
            NowPlayingFlag.Visibility = NowPlayingFlag.Source is null ? Visibility.Collapsed : Visibility.Visible;
            StreamInfo.Text = "";
            Welcome.Visibility = playing is null ? Visibility.Visible : Visibility.Collapsed;
            // The cover stays up while the restored engine has a channel but no video yet.
            TransitionCover.Visibility = playing is not null && !playback.Snapshot.HasVideo
                ? Visibility.Visible : Visibility.Collapsed;
            TransitionText.Text = MediaLoadingText(currentOnDemand);
            ShowPlaybackStatus(false);
            // The connection time, recovery and diagnostics are restarted from the same tick
            // source, so the restored session is timed from this switch.
            connectingSince = DateTime.UtcNow;
            recovery.Begin(Environment.TickCount64);
            recovery.SetNetworkAvailable(!NetworkPlayback || networkAvailable, Environment.TickCount64);
            recovery.SetSuspended(powerSuspended, Environment.TickCount64);
            diagnostics.Reset(Environment.TickCount64);
            loggedFirstFrame = null;
            UpdateFavorite();
            UpdateProgrammeSummary();
            // Transport controls take the engine's state only when playback is expected; otherwise
            // they show Stopped.
            SetTransportState(expectingPlayback ? playback.Snapshot.State : VLCState.Stopped, true);
            // The playback timer is started only for single view.
            if (multiView is null) playbackTimer.Start();
            Video.ResumeOverlay();
            multiView?.ResumeVideos();
        }
        finally { mediaStyleChanges.Release(); }
    }
    private async Task BackgroundBookingLoopAsync()
    {
        // WaitAsync(0) does not block, so an overlapping pass returns at once. No pass runs until
        // programme and VOD data have both loaded.
        if (closing || !programmesReady.IsCompleted || !vodReady.IsCompleted ||
            !await programmeGate.WaitAsync(0)) return;
        try
        {
            await RefreshBackgroundRecorderAsync().ConfigureAwait(true);
            // The revision is taken now so the save at the end happens only if this pass changed
            // the schedule.
            var observedRevision = programmeSchedule.Revision;
            var now = programmeClock.GetUtcNow();
            var stopGrace = RecordingSettings.StopLate;
            var releasedCaptures = new List<RecordingCapture>();
            foreach (var running in programmeSchedule.Snapshot().Where(p => p.State == ProgrammeState.Active))
            {
                if (!recordings.TryGetValue(running.Id, out var capture)) continue;
                // A capture keeps running while it is manual or still within Stop plus the
                // late-stop padding, unless it has ended. Example: Stop 20:00 with 5 min padding
                // keeps running at 20:03 and is finished at 20:06.
                if ((running.Manual || running.Programme.Stop + stopGrace > now) && !capture.Ended) continue;
                // The capture's own error wins. Otherwise a scheduled capture that ends more than
                // 5 s before its planned stop is reported as ending early.
                var error = capture.Error ??
                    (!running.Manual && running.Programme.Stop > now.AddSeconds(5)
                        ? "Quelle vor dem geplanten Aufnahmeende beendet" : null);
                BeginRecordingExport(running, capture, ProgrammeState.Completed, error);
                releasedCaptures.Add(capture);
            }

            // Connections are released after the loop, once for all captures finished in this
            // pass.
            await ReleaseConnectionsAsync(releasedCaptures);

            var due = programmeSchedule.Due(now, RecordingSettings.StartEarly, RecordingStartHeld,
                item => !BackgroundRecordingRuntime.Enabled || item.Action == ProgrammeAction.Reminder || item.Manual);
            foreach (var item in due)
            {
                if (closing) break;
                // Each item's state is read again from the schedule, because earlier steps in this
                // pass may have changed it, for example by cancelling it.
                var current = programmeSchedule.Snapshot().FirstOrDefault(p => p.Id == item.Id);
                if (current?.State == ProgrammeState.Canceled) continue;
                if (item.Action == ProgrammeAction.Reminder)
                {
                    // Reminders are saved before the status and dialog appear, and they never
                    // start a capture.
                    await SaveProgrammesAsync();
                    Status.Text = Loc.T($"Sendungsbeginn: {item.Programme.Title} · {WatchHistory.InBerlin(item.Programme.Start):HH:mm}");
                    if (IsVisible) ShowProgrammeReminder(item);
                    continue;
                }
                // A held start that has not yet begun goes back to Scheduled, with its start time
                // cleared.
                if (item.Programme.Start > now && RecordingStartHeld(item))
                {
                    // The listing window moved beyond the configured early start.
                    programmeSchedule.Update(item with { State = ProgrammeState.Scheduled, StartedAtUtc = null });
                    continue;
                }
                if (item.Programme.Start <= now && RecordingStartBlocked(item))
                {
                    // A concurrent recording occupies this slot.
                    await EndRecordingsInStopPaddingAsync(item, now);
                    // After recordings in their stop padding are ended, two or more captures still
                    // running means this booking fails instead of starting.
                    if (recordings.Count >= 2)
                    {
                        programmeSchedule.Update(item with
                        {
                            State = ProgrammeState.Failed, Error = "Maximal zwei gleichzeitige Aufnahmen"
                        });
                        continue;
                    }
                }
                try
                {
                    var channel = ResolveProgrammeChannel(item);
                    // Record the channel assigned to this booking instead of the focused one.
                    var captureResult =
                        await StartRecordingCaptureAsync(channel, item, null);
                    var path = captureResult.OutputPath;
                    // The capture is stored only after it starts successfully. A failed start
                    // marks the booking Failed instead.
                    recordings[item.Id] = captureResult;
                    programmeSchedule.Update(item with { FilePath = path });
                }
                catch
                {
                    programmeSchedule.Update(item with
                    {
                        State = ProgrammeState.Failed, Error = "Aufnahme konnte nicht gestartet werden"
                    });
                }
            }

            // Saving and the change event happen only when some update in this pass raised the
            // revision.
            if (observedRevision != programmeSchedule.Revision)
            {
                await SaveProgrammesAsync();
                ProgrammesChanged?.Invoke();
            }
        }
        catch
        {
            // Any failure in the pass only updates the status text, and the finally still runs.
            Status.Text = Loc.T("Aufnahmeplan konnte nicht aktualisiert werden.");
        }
        finally
        {
            // The gate is always released and the recording controls refreshed, including when the
            // pass fails.
            programmeGate.Release();
            UpdateRecordingControls();
        }
    }
}
