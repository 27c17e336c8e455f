/*
 * Manages the main window's scheduled programmes (reminders and recordings) and its floating
 * player. Plans are loaded once from a store in the data directory into `programmeSchedule`, and
 * the `programmesReady` task from that load is awaited by the schedule operations below before
 * they read or change the schedule. Changes go through `programmeSchedule`; most are serialized by
 * `programmeGate`, then written back through chained background saves and announced via
 * `ProgrammesChanged`. Live captures in `recordings` are ended through `BeginRecordingExport`, and
 * shutdown waits for every entry in `recordingExports`. The floating-player handlers move the
 * player surface between a separate window and `PlayerColumn`, using `movingVideo` to keep two
 * moves from overlapping.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using Galvato.Core;

namespace Galvato.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Raised after the plans are loaded (even if loading failed, unless the window is closing) and
    /// after each schedule, cancel or delete change.
    /// </summary>
    public event Action? ProgrammesChanged;

    public ScheduledProgramme[] ProgrammePlans => programmeSchedule.Snapshot();
    /// <summary>
    /// A null `playback` counts as not ready, so the recording is only possible once a player
    /// exists and reports `RecordingReady`.
    /// </summary>
    public bool CanRecordPlayback =>
        CanCaptureLive && !switching && !TimeShiftActive && (playback?.RecordingReady ?? false);
    /// <summary>
    /// Live capture needs a playing channel with playback expected, and neither a catch-up request
    /// nor an on-demand title in progress.
    /// </summary>
    public bool CanCaptureLive => catchupRequest is null && currentOnDemand is null &&
                                   playing is not null && expectingPlayback;
    /// <summary>
    /// Falls back to an "Aufnahmen" subfolder of the download directory when no recording directory
    /// is configured.
    /// </summary>
    public string RecordDirectory => RecordingSettings.Directory ?? Path.Combine(
        DownloadDirectory, "Aufnahmen");

    /// <summary>
    /// The load is started here without waiting for it; callers that touch the schedule await
    /// `programmesReady` instead.
    /// </summary>
    private void InitializeProgrammeActions()
    {
        programmeStore = new(DataDirectory);
        programmesReady = LoadProgrammeActionsAsync();
    }

    private async Task LoadProgrammeActionsAsync()
    {
        try
        {
            // `ConfigureAwait(true)` keeps the continuation on the UI thread, which the catch
            // block needs for `Status.Text`. With background recording enabled, the freshly built
            // schedule is written straight back to the store.
            programmeSchedule = new(await programmeStore!.LoadAsync().ConfigureAwait(true), true);
            if (BackgroundRecordingRuntime.Enabled)
                await programmeStore.SaveAsync(programmeSchedule.Snapshot()).ConfigureAwait(true);
        }
        catch
        {
            // Only this flag is set; `SaveProgrammesAsync` reads it, and the first non-empty save
            // clears it.
            programmesLoadFailed = true;
            Status.Text = Loc.T("Aufnahmepläne konnten nicht geladen werden.");
        }
        // Listeners are notified on failure as well, so views waiting for the load can refresh.
        if (!closing) ProgrammesChanged?.Invoke();
    }

    private Task SaveProgrammesAsync()
    {
        // The snapshot is taken on the calling thread before `Task.Run`, so the write reflects the
        // schedule as it was at call time.
        var snapshot = programmeSchedule.Snapshot();
        // Do not let a preceding load error replace persisted plans with an empty list.
        if (programmesLoadFailed && snapshot.Length == 0) return Task.CompletedTask;
        // After one non-empty snapshot has been accepted, later empty schedules (for example after
        // deleting the last plan) are saved normally.
        programmesLoadFailed = false;
        // Saves form a chain: each new task awaits the previous one before writing. If calls A
        // then B happen quickly, B's write starts only after A's finishes, so the store ends with
        // B's snapshot. A failure surfaces only to the caller awaiting that save.
        var prior = programmesSaving;
        var store = programmeStore!;
        return programmesSaving = Task.Run(async () =>
        {
            try { await prior; }
            catch { } // A write failure must not prevent the current write.
            await store.SaveAsync(snapshot);
        });
    }

    public async Task ScheduleProgrammeAsync(
        string playlistId, Channel channel, EpgProgramme programme, ProgrammeAction action)
    {
        await programmesReady;
        // Order matters: add, persist, notify, then report which kind of plan was stored and run
        // the booking loop.
        programmeSchedule.Add(playlistId, channel, programme, action, DateTimeOffset.UtcNow);
        await SaveProgrammesAsync();
        ProgrammesChanged?.Invoke();
        Status.Text = Loc.T(action == ProgrammeAction.Reminder
            ? "Erinnerung gespeichert · Simple TV muss zur geplanten Zeit laufen."
            : BackgroundRecordingRuntime.Enabled
                ? "Aufnahme geplant · Hintergrundaufnahme aktiviert."
                : "Aufnahme geplant · Simple TV muss zur geplanten Zeit laufen.");
        // With background recording enabled, the window's settings are saved as well before the
        // booking loop runs.
        if (BackgroundRecordingRuntime.Enabled) await SaveAsync();
        await BackgroundBookingLoopAsync();
    }

    public async Task CancelProgrammeAsync(string id)
    {
        await programmesReady;
        // Only scheduled or active entries can be cancelled; unknown ids and finished entries are
        // ignored silently.
        if (programmeSchedule.Snapshot().FirstOrDefault(p => p.Id == id) is not
            { State: ProgrammeState.Scheduled or ProgrammeState.Active } item) return;
        // A recording owned by the multi-view surface is stopped there when `StopRecording`
        // reports true.
        if (multiView?.StopRecording(id) == true) return;
        var multiCapture = multiViewRecordings.Values.FirstOrDefault(s => s.Id == id);
        if (multiCapture is not null) { StopMultiViewRecordingSession(multiCapture); return; }
        // A running local capture is exported. Manual recordings end as Completed; planned ones
        // end as Failed.
        if (recordings.TryGetValue(id, out var capture))
        {
            BeginRecordingExport(item, capture,
                item.Manual ? ProgrammeState.Completed : ProgrammeState.Failed, null);
            return;
        }
        // The lookup is repeated under the gate because the entry or its capture may have changed
        // while waiting.
        await programmeGate.WaitAsync();
        try
        {
            item = programmeSchedule.Snapshot().FirstOrDefault(p => p.Id == id);
            if (item is not { State: ProgrammeState.Scheduled or ProgrammeState.Active }) return;
            if (recordings.TryGetValue(id, out capture))
            {
                BeginRecordingExport(item, capture,
                    item.Manual ? ProgrammeState.Completed : ProgrammeState.Failed, null);
                return;
            }
            // Without a capture, the entry is simply marked Failed, persisted and announced.
            programmeSchedule.Update(item with { State = ProgrammeState.Failed });
            await SaveProgrammesAsync();
            ProgrammesChanged?.Invoke();
        }
        finally
        {
            programmeGate.Release();
            // Runs on every exit from the gated section, including the early returns.
            UpdateRecordingControls();
        }
    }

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`: held means two recordings already run, or the
    /// connection is blocked now but free at the programme's start. Example: a recording whose
    /// provider slot is taken now but free at its start is held rather than blocked.
    /// </summary>
    private bool RecordingStartHeld(ScheduledProgramme item) =>
        recordings.Count >= 2 || RecordingConnectionBlocked(item)
        && !RecordingConnectionBlocked(item, item.Programme.Start);

    /// <summary>
    /// Unlike `RecordingStartHeld`, any current connection block counts, regardless of the
    /// programme's start time.
    /// </summary>
    private bool RecordingStartBlocked(ScheduledProgramme item) =>
        recordings.Count >= 2 || RecordingConnectionBlocked(item);

    /// <summary>
    /// An unknown playlist never blocks. Without multi-view, the playlist is checked against
    /// `RecordingConnectionsAt` for the given time; a non-null result from `Validate` means
    /// blocked.
    /// </summary>
    private bool RecordingConnectionBlocked(ScheduledProgramme item, DateTimeOffset? programmeStart = null)
    {
        var playlist = libraries.FirstOrDefault(p => p.Id == item.PlaylistId);
        if (playlist is null) return false;
        if (multiView is null)
            return Galvato.Core.MultiViewSources.Validate(playlist, RecordingConnectionsAt(programmeStart), MultiViewSettings) is not null;
        var tiles = multiView.Tiles.Where(t => !t.Stopped).ToArray();
        // A live tile already showing the same playlist and channel URL needs no extra connection,
        // so this is not treated as blocked.
        if (tiles.Any(t => t.Source.Id == item.PlaylistId && t.Channel.Url == item.Channel.Url))
            return false;
        return ValidateMultiViewConnection(playlist,
                tiles.Select(t => t.Source), programmeStart) is not null;
    }

    /// <summary>
    /// Ends other active recordings, earliest start first, until `item` is no longer blocked. A
    /// recording is ended when it uses a provider connection on a playlist with the same `Identity`
    /// as `item`'s, or whenever two recordings are running.
    /// </summary>
    private async Task EndRecordingsInStopPaddingAsync(ScheduledProgramme item, DateTimeOffset now)
    {
        var playlist = libraries.FirstOrDefault(p => p.Id == item.PlaylistId);
        var released = new List<RecordingCapture>();
        foreach (var running in programmeSchedule.Snapshot()
            .Where(p => p.State == ProgrammeState.Active && p.Id != item.Id)
            .OrderBy(p => p.Programme.Start))
        {
            if (!RecordingStartBlocked(item)) break;
            if (!recordings.TryGetValue(running.Id, out var capture)) continue;
            if (playlist is not null
                && capture.UsesProviderConnection
                && libraries.FirstOrDefault(p => p.Id == running.PlaylistId) is { } owner
                && Galvato.Core.MultiViewSources.Identity(owner) == Galvato.Core.MultiViewSources.Identity(playlist)
                || recordings.Count >= 2)
            {
                BeginRecordingExport(running, capture, ProgrammeState.Completed, null);
                released.Add(capture);
            }
        }
        // Release the provider connections before the new session starts.
        await ReleaseConnectionsAsync(released);
    }

    /// <summary>
    /// All releases run in parallel with a 10-second limit; timeouts and errors are swallowed so
    /// the new session can still start.
    /// </summary>
    private static async Task ReleaseConnectionsAsync(IEnumerable<RecordingCapture> captures)
    {
        try
        {
            await Task.WhenAll(captures.Select(capture => capture.ReleaseConnectionAsync()))
                .WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch { }
    }

    /// <summary>
    /// Non-modal window owned by the main window and themed to match it. It shows the title, the
    /// channel and the start time as HH:mm in Berlin time.
    /// </summary>
    private void ShowProgrammeReminder(ScheduledProgramme item)
    {
        var notice = new Window
        {
            Style = (Style)FindResource(typeof(Window)), Owner = this, Title = Loc.T("Sendungserinnerung"),
            Width = 460, Height = 220, WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        notice.SourceInitialized += (_, _) => NativeTheme.Apply(notice, !IsLightTheme);
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock
        {
            Text = Loc.T($"{item.Programme.Title}\n{item.Channel.Name} · {Galvato.Core.WatchHistory.InBerlin(item.Programme.Start):HH:mm}"),
            FontSize = 17, TextWrapping = TextWrapping.Wrap
        });
        var watch = new Button { Content = UiText.O("Sender ansehen"), Margin = new Thickness(0, 16, 0, 0) };
        // The notice closes first. A failure to resolve or play the channel becomes a status
        // message instead of escaping this async void handler.
        watch.Click += async (_, _) =>
        {
            notice.Close();
            try { await PlayProgrammeChannelAsync(item); }
            catch { Status.Text = Loc.T("Der Sender der Erinnerung ist nicht mehr verfügbar."); }
        };
        content.Children.Add(watch);
        notice.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        notice.Show();
    }

    /// <summary>
    /// Prefers an exact URL match. Otherwise it takes a channel with the same name, group and EPG
    /// id, but only when exactly one matches; `Take(2)` is enough to tell one from several. Two
    /// matches, or none, throw.
    /// </summary>
    private Channel ResolveProgrammeChannel(ScheduledProgramme item)
    {
        var channels = libraries.FirstOrDefault(entry => entry.Id == item.PlaylistId)
            ?.Playlist.Channels;
        var identical = channels?.Where(c => c.Name == item.Channel.Name && c.Group == item.Channel.Group
            && c.EpgId == item.Channel.EpgId).Take(2).ToArray();
        return (channels?.FirstOrDefault(c => c.Url == item.Channel.Url)
            ?? (identical is { Length: 1 } ? identical[0] : null))
            ?? throw new InvalidDataException("Sender ist in der Playlist nicht mehr verfügbar.");
    }

    public async Task PlayProgrammeChannelAsync(ScheduledProgramme item)
    {
        // The playlist is switched first so the channel resolves against the active library.
        if (activeId != item.PlaylistId) await SwitchPlaylistAsync(item.PlaylistId);
        await PlayFromGuideAsync(item.PlaylistId, ResolveProgrammeChannel(item));
    }

    public async Task PlayCatchupAsync(string playlistId, Channel channel, EpgProgramme programme)
    {
        if (!PlaybackFeatures.CatchupEnabled)
            throw new InvalidOperationException("Catch-up ist vorübergehend deaktiviert.");
        // A null result from `Playable`, or a channel without catch-up, means no supported archive
        // and throws.
        var playable = channel.Catchup?.Playable(channel, programme, DateTimeOffset.UtcNow) ?? throw new InvalidDataException(
            "Dieser Sender bietet kein unterstütztes Archiv.");
        // Identity is the first 24 hex characters of SHA-256 over name, group and EPG id joined by
        // newlines. Combined with the start in Unix seconds, the same programme on the same
        // channel always gets the same on-demand id.
        var identity = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(channel.Name + "\n" + channel.Group + "\n" + channel.EpgId)))[..24];
        await PlayChannelAsync(playable, new(playlistId, new(
            "archive-" + programme.Start.ToUnixTimeSeconds() + "-" + identity,
            OnDemandKind.Series, programme.Title, "Senderarchiv")));
    }

    private async Task CloseProgrammeActionsAsync()
    {
        // Shutdown order: stop the pending recording, wait for loading, then under the gate
        // refresh the background recorder and export each active local capture. Interrupted
        // planned recordings get an explanatory message.
        pendingRecording?.Stop();
        await programmesReady;
        await programmeGate.WaitAsync();
        try
        {
            if (BackgroundRecordingRuntime.Enabled) await RefreshBackgroundRecorderAsync();
            foreach (var item in programmeSchedule.Snapshot().Where(
                p => p.State == ProgrammeState.Active))
                if (recordings.TryGetValue(item.Id, out var localCapture))
                    BeginRecordingExport(item, localCapture, ProgrammeState.Completed,
                        item.Manual ? null
                            : "Aufnahme unterbrochen, weil Simple TV beendet wurde");
        }
        finally { programmeGate.Release(); }
        // Loops because new exports may be added while earlier ones are awaited; it repeats until
        // the dictionary is empty.
        while (recordingExports.Count > 0)
        {
            await Task.WhenAll(recordingExports.Values.ToArray());
        }
        await SaveProgrammesAsync();
    }

    /// <summary>
    /// Leaves fullscreen and cancels the VOD library before showing the recordings pane; the pane
    /// is refreshed after plans and VOD data are ready, unless the window is closing.
    /// </summary>
    private async void LiveTools_Click(object sender, RoutedEventArgs e) =>
        await NavigateAsync(RecordingsNav, async _ =>
        {
            if (fullscreen) ToggleFullscreen();
            VodLibrary.Cancel();
            // Captured before `CollapsePanes` runs, so the mini player is updated only when
            // entering from outside the library view.
            var entering = !browsingLibrary;
            CollapsePanes(RecordingPane);
            RecordingPane.Visibility = Visibility.Visible;
            if (entering) UpdateMiniPlayer();
            MarkNavigation(RecordingsNav);
            await programmesReady;
            await vodReady;
            if (!closing) RecordingPane.Refresh();
        }, false);

    public async Task DeleteRecordingAsync(string id)
    {
        await programmesReady;
        await programmeGate.WaitAsync();
        try
        {
            var item = ProgrammePlans.FirstOrDefault(p => p.Id == id)
                ?? throw new InvalidDataException("Aufnahme nicht gefunden.");
            // Only finished recordings can be deleted: no execution owner, Recording action, and
            // not scheduled, active or finalizing. It must also have no live capture or export,
            // and must not be the title currently playing.
            var active = item.ExecutionOwner is not null
                || item.Action != ProgrammeAction.Recording
                || item.State is ProgrammeState.Scheduled or ProgrammeState.Active or ProgrammeState.Finalizing;
            if (active || recordings.ContainsKey(id) || recordingExports.ContainsKey(id))
                throw new InvalidDataException("Die Aufnahme ist noch nicht abgeschlossen.");
            if (currentOnDemand?.Title.Id == "recording-" + id)
                throw new InvalidDataException("Vor dem Löschen die Wiedergabe dieser Aufnahme beenden.");
            var path = item.FilePath;
            // Refuses when another plan points at the same file (compared case-insensitively),
            // since deleting it would remove that plan's media.
            if (path is not null && ProgrammePlans.Any(other =>
                other.Id != id && string.Equals(other.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Die Datei wird auch von einer anderen Aufnahme verwendet.");
            // The plan is removed and saved before the file is deleted. If either step fails, the
            // plan is restored and saved again before the exception is rethrown, so the list still
            // shows it.
            programmeSchedule.Remove(id);
            try
            {
                await SaveProgrammesAsync();
                if (path is not null)
                    await Task.Run(() => File.Delete(path));
            }
            catch
            {
                programmeSchedule.Restore(item);
                await SaveProgrammesAsync();
                throw;
            }
            ProgrammesChanged?.Invoke();
        }
        finally { programmeGate.Release(); }
    }

    private void ConfigureFloatingMultiView()
    {
        // The floating window loses its custom chrome and gets a 620×180 minimum size. The handler
        // is detached before it is attached so `QueueContentFit` is never subscribed twice.
        if (multiView is null || floatingPlayer is not { } window) return;
        WindowChrome.SetWindowChrome(window, null);
        window.WindowStyle = WindowStyle.SingleBorderWindow;
        window.MinWidth = 620; window.MinHeight = 180;
        multiView.SetFloatingLayout(true);
        window.SetContentHeight(multiView.FloatingHeight);
        multiView.PreferredSizeChanged -= window.QueueContentFit;
        multiView.PreferredSizeChanged += window.QueueContentFit;
    }

    /// <summary>
    /// Reverses `ConfigureFloatingMultiView`: unsubscribes, clears the fixed content height and
    /// leaves floating layout.
    /// </summary>
    private void ReleaseFloatingMultiView(MultiViewSurface surface)
    {
        if (floatingPlayer is not { } window) return;
        surface.PreferredSizeChanged -= window.QueueContentFit;
        window.SetContentHeight(null);
        surface.SetFloatingLayout(false);
    }

    private async void FloatingDockRequested() => await DockFloatingPlayerAsync();

    private async void DockPlayer_Click(object sender, RoutedEventArgs e) => await DockFloatingPlayerAsync();

    internal async Task DockFloatingPlayerAsync()
    {
        // Returns when there is no floating window or a move is already in progress; `movingVideo`
        // blocks re-entry until the finally block.
        if (floatingPlayer is not { } window || movingVideo) return;
        ExitMultiViewTileFullscreen();
        VideoOverlay.CancelPendingClick();
        Video.SuspendOverlay();
        multiView?.SuspendVideos();
        movingVideo = true;
        try
        {
            // The placement is stored before detaching so the window position can be reused later.
            floatingPlacement = window.Placement;
            if (multiView is not null) ReleaseFloatingMultiView(multiView);
            window.SetContentHeight(null);
            window.DockRequested -= FloatingDockRequested;
            window.Detach();
            // Clearing the owner keeps the overlay's window from being closed together with the
            // floating window it was owned by.
            if (Window.GetWindow(VideoOverlay) is { } source) source.Owner = null;
            floatingPlayer = null;
            PlayerColumn.Children.Insert(0, PlayerSurface);
            FloatingTools.Visibility = FloatingDrag.Visibility = FloatingResize.Visibility = Visibility.Collapsed;
            UpdateMiniPlayer();
            // Yielding at Loaded priority lets the surface be laid out in `PlayerColumn` before
            // the overlay and videos resume and the old window closes.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            Video.ResumeOverlay();
            multiView?.ResumeVideos();
            window.Close();
            SaveOnDemandPreferencesAsync(false);
        }
        finally { movingVideo = false; }
    }

    private void FloatingDrag_Delta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        floatingPlayer?.MoveByLogicalDelta(new System.Windows.Vector(e.HorizontalChange, e.VerticalChange));
    }

    private void FloatingPin_Click(object sender, RoutedEventArgs e)
    {
        if (floatingPlayer is null) return;
        // Toggles always-on-top; `UpdateFloatingPin` then redraws the pin state.
        floatingPlayer.Topmost = !floatingPlayer.Topmost;
        UpdateFloatingPin();
    }

    private void UpdateFloatingPin()
    {
        // Pinned shows a white button with an upright black icon. Unpinned shows a transparent
        // button with the icon rotated 35 degrees; the tooltip and accessible name change with it.
        var pinned = floatingPlayer?.Topmost == true;
        FloatingPin.Background = pinned ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;
        FloatingPin.Foreground = pinned ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
        FloatingPinIcon.Fill = pinned ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Transparent;
        FloatingPinIcon.RenderTransformOrigin = new(.5, .5);
        FloatingPinIcon.RenderTransform = new System.Windows.Media.RotateTransform(pinned ? 0 : 35);
        FloatingPin.ToolTip = UiText.O(pinned ? "Angepinnt · Lösen" : "Nicht angepinnt · Immer im Vordergrund halten");
        System.Windows.Automation.AutomationProperties.SetName(
            FloatingPin, Loc.T(pinned ? "Pop-out angepinnt · Lösen" : "Pop-out anpinnen"));
    }

    private void FloatingResize_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Each resize handle's Tag holds an integer edge anchor; handles whose tag is not a number
        // are ignored.
        if (floatingPlayer is null || sender is not System.Windows.FrameworkElement { Tag: string tag }
            || !int.TryParse(tag, out var anchor)) return;
        e.Handled = true;
        floatingPlayer.ResizeFromEdge(anchor);
    }

    private void ShowFloatingControls()
    {
        if (closing || floatingPlayer is null) return;
        FloatingTools.Visibility = FloatingDrag.Visibility = Visibility.Visible;
        ShowFullscreenControls();
        VideoOverlay.Cursor = System.Windows.Input.Cursors.Arrow;
        // Stopping before starting restarts the overlay timer's full interval on every call.
        overlayTimer.Stop();
        overlayTimer.Start();
    }
}
