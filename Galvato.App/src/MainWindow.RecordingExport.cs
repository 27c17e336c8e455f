/*
 * Finishes recordings and drives several window behaviours. BeginRecordingExport detaches a
 * capture from the active maps and stops its linked multi-view sessions. It then marks the
 * programme Finalizing and starts ExportRecordingAsync, whose task stays in recordingExports until
 * its finally block runs. UpdateRecordingControls reads recordings, recordingExports,
 * pendingRecording and recordingStartedTicks to hold a standby guard and redraw the record button
 * and badge. The same part feeds playback snapshots to the recovery logic, which can start one
 * shared reconnect task. It also appends metrics through a chain of tasks and handles settings,
 * theme, sidebar layout and sleep-timer menus.
 */
using Galvato.Core;
using LibVLCSharp.Shared;
using System.Net.Http;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Galvato.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns a task that completes when the recording has been stored. Removing the id from
    /// recordings acts as a once-only guard: a repeated call finds nothing to remove and gets the
    /// running export from recordingExports, or a completed task when none is tracked. result is
    /// the state written on success; a non-null failure forces Failed.
    /// </summary>
    private Task BeginRecordingExport(ScheduledProgramme item, RecordingCapture capture, ProgrammeState result = ProgrammeState.Completed, string? failure = null)
    {
        if (!recordings.Remove(item.Id))
            return recordingExports.GetValueOrDefault(item.Id) ?? Task.CompletedTask;
        capture.Stop();
        // ToArray snapshots the matching sessions before any is stopped, so the loop does not
        // enumerate multiViewRecordings directly while sessions are being stopped.
        foreach (var multiViewCapture in multiViewRecordings.Values.Where(session => session.Id == item.Id).ToArray())
            StopMultiViewRecordingSession(multiViewCapture);
        // Tiles linked to this recording lose the link and their pending flag and are redrawn, so
        // no tile keeps showing a recording that is now being finalized.
        if (multiView is not null)
            foreach (var tile in multiView.Tiles.Where(tile => tile.RecordingId == item.Id))
            {
                tile.RecordingId = null;
                tile.RecordingPending = false;
                tile.Refresh();
            }
        // For a manual item the programme's Stop becomes the actual stop time; for a scheduled
        // item the programme is kept and StoppedAtUtc holds it. When the capture reports no stop
        // time, the current UTC time is used.
        item = item.Manual
            ? item with { Programme = item.Programme with { Stop = capture.StoppedAt ?? DateTimeOffset.UtcNow } }
            : item with { StoppedAtUtc = capture.StoppedAt ?? DateTimeOffset.UtcNow };
        // Finalizing is published before the export starts, so ProgrammesChanged listeners see the
        // intermediate state.
        programmeSchedule.Update(item with { State = ProgrammeState.Finalizing });
        var export = ExportRecordingAsync(item, capture, result, failure);
        // Task.Yield at the top of ExportRecordingAsync hands control back here first, so the task
        // is stored before its finally block can remove the entry.
        recordingExports[item.Id] = export;
        ProgrammesChanged?.Invoke();
        UpdateRecordingControls();
        return export;
    }
    private async Task ExportRecordingAsync(
        ScheduledProgramme item,
        RecordingCapture capture,
        ProgrammeState result,
        string? failure)
    {
        // Yielding makes the call return its task at once; none of the body below, including the
        // finally that clears recordingExports, runs before the caller has stored that task.
        await Task.Yield();
        try
        {
            // The Finalizing state is saved first; a failed save here is swallowed so the capture
            // is still finished.
            try { await SaveProgrammesAsync(); } catch { }
            // Disposal runs while recordingExportGate is held; the finally releases it even when
            // DisposeAsync throws, and that exception then reaches the outer catch.
            await recordingExportGate.WaitAsync();
            try { await capture.DisposeAsync(); }
            finally { recordingExportGate.Release(); }
            // Failure precedence: the failure argument, then capture.Error, then an empty capture.
            // Example: no error and Bytes 0 gives the no-data message and state Failed; Bytes 4096
            // with no error keeps result.
            failure ??= capture.Error ?? (capture.Bytes == 0 ? "Quelle lieferte keine Aufnahmedaten" : null);
            item = item with
            {
                FilePath = capture.OutputPath,
                State = failure is null ? result : ProgrammeState.Failed,
                Error = failure
            };
            programmeSchedule.Update(item);
            await SaveProgrammesAsync();
            // Intermediate data is discarded only after the final state is saved; the catch path
            // leaves it in place.
            capture.DiscardIntermediate();
            Status.Text = Loc.T(failure is null ? "Aufnahme gespeichert: " + item.FilePath : failure);
        }
        catch
        {
            // Any exception in disposal, updating or saving marks the item Failed but keeps the
            // output path, so the file can still be checked. The save attempt that follows
            // swallows its own error.
            programmeSchedule.Update(item with
            {
                FilePath = capture.OutputPath,
                State = ProgrammeState.Failed,
                Error = "Aufnahme konnte nicht fertig gespeichert werden. Aufnahmedatei prüfen."
            });
            try { await SaveProgrammesAsync(); } catch { }
            Status.Text = Loc.T("Aufnahme konnte nicht fertig gespeichert werden. Aufnahmedatei prüfen.");
        }
        finally
        {
            // Runs on every path. It drops the elapsed-time start and the export entry, then
            // refreshes listeners and controls; UpdateRecordingControls releases the standby guard
            // once both maps are empty.
            recordingStartedTicks.Remove(item.Id);
            recordingExports.Remove(item.Id);
            ProgrammesChanged?.Invoke();
            UpdateRecordingControls();
        }
    }
    /// <summary>
    /// An async void handler: every exception is caught here, because an escaping one would be
    /// raised on the dispatcher. Only an InvalidDataException shows its own message; others get a
    /// generic text.
    /// </summary>
    private async void RecordVideo_Click(object sender, RoutedEventArgs e)
    {
        try { await ToggleRecordingAsync(); }
        catch (Exception ex)
        {
            Status.Text = Loc.T(ex is InvalidDataException ? ex.Message : "Die Aufnahme konnte nicht gespeichert werden.");
        }
    }
    private void UpdateRecordingControls()
    {
        // RecordingPower is held while any recording or export exists and is disposed when both
        // maps are empty. If creating it throws, the field stays null and a later call tries
        // again.
        if (recordings.Count == 0 && recordingExports.Count == 0)
        {
            manualRecordingPower?.Dispose();
            manualRecordingPower = null;
        }
        else if (manualRecordingPower is null)
        {
            try { manualRecordingPower = new RecordingPower(); }
            catch { Status.Text = Loc.T("Standby-Schutz nicht verfügbar. Rechner während der Aufnahme eingeschaltet lassen."); }
        }
        // The standby handling above still runs while closing or before the button exists; only
        // the UI updates are skipped.
        if (RecordVideoButton is null || closing) return;
        var recording = ManualRecording;
        var stopping = recording is not null;
        // A pending recording counts only while no stop has been requested for it.
        var pending = pendingRecording is not null && !stopPendingRecording;
        // Example: togglingRecording true with nothing pending disables the button; with a pending
        // recording it stays enabled so the recording can be stopped.
        RecordVideoButton.IsEnabled = (!togglingRecording || pending) && (stopping || pending || CanRecordPlayback);
        RecordingStatusButton.IsEnabled = RecordingBadge.IsEnabled = stopping || pending;
        RecordVideoIcon.Kind = stopping || pending ? "Stop" : "Record";
        RecordVideoIcon.Foreground = stopping || pending ? Brushes.OrangeRed : Brushes.White;
        var activeStatus = recording is null ? "Live-TV aufnehmen" : "Aufnahme stoppen · " + recording.Channel.Name;
        if (recording is null && !CanCaptureLive) activeStatus = "Aufnahme für Live-TV · Zuerst einen Sender abspielen";
        // Precedence: stop while recording or pending, then the timeshift block, then a ready
        // buffer, otherwise the buffer-not-ready hint.
        var tooltip = stopping || pending ? "Aufnahme stoppen" : TimeShiftActive ? "Direktaufnahme im Timeshift-Modus nicht verfügbar" : playback?.RecordingReady == true ? "Sichtbare Wiedergabe aufnehmen" : "Synchronisierter Aufnahmepuffer noch nicht verfügbar";
        RecordVideoButton.ToolTip = UiText.O(tooltip);
        AutomationProperties.SetName(RecordVideoButton, Loc.T(tooltip));
        RecordingStatusButton.Visibility = RecordingBadge.Visibility = recording is null ? Visibility.Collapsed : Visibility.Visible;
        if (recording is null) return;
        // Elapsed time comes from Environment.TickCount64 milliseconds and is clamped at zero; an
        // id without a start tick shows zero. Example: 3,725,000 ms gives 01:02:05.
        var elapsed = recordingStartedTicks.TryGetValue(recording.Id, out var startedTicks)
            ? TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64 - startedTicks))
            : TimeSpan.Zero;
        // TotalHours is truncated to int, so hours go past 24, e.g. 26 hours shows 26:00:00.
        var time = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        // Waiting means the capture is missing or has written no bytes; the badge then says the
        // recording is starting unless a pending recording exists.
        var waiting = !recordings.TryGetValue(recording.Id, out var capture) || capture.Bytes == 0;
        RecordingStatusButton.Content = UiText.O("● Aufnahme " + time);
        RecordingTime.Text = Loc.T(waiting && pendingRecording is null ? "Aufnahme startet …" : "REC " + time);
        RecordingStatusButton.ToolTip = RecordingBadge.ToolTip = UiText.O(activeStatus);
        AutomationProperties.SetName(RecordingBadge, Loc.T(activeStatus + " · " + time));
    }
    private void BeginPlaybackObservation()
    {
        // Resets recovery and diagnostics to a baseline at the current tick. The network counts as
        // available when nothing plays or playback is local, so an offline state does not count
        // against local files.
        CancelPendingPlaybackRecovery();
        reconnectExhausted = false;
        ResetLiveDelay();
        recovery.Begin(Environment.TickCount64);
        recovery.SetNetworkAvailable(playing is null || IsLocalPlayback(playing) || networkAvailable, Environment.TickCount64);
        recovery.SetSuspended(powerSuspended, Environment.TickCount64);
        diagnostics.Reset(Environment.TickCount64);
        loggedFirstFrame = null;
        sourceProblem = null;
    }
    private bool ObservePlayback(PlaybackSnapshot snapshot)
    {
        // The flags passed are paused, terminal (Ended or Error), ended with a positive length,
        // and initial buffering.
        var action = recovery.Observe(
            Environment.TickCount64, snapshot.DecodedFrames,
            snapshot.State == VLCState.Paused,
            snapshot.State is VLCState.Ended or VLCState.Error,
            snapshot.State == VLCState.Ended && snapshot.Length > 0, snapshot.InitialBuffering);
        // The first decoded frame time is logged once per observation; BeginPlaybackObservation
        // clears loggedFirstFrame to allow the next one.
        if (loggedFirstFrame is null && recovery.FirstFrameMs is { } firstFrameMs)
        {
            loggedFirstFrame = firstFrameMs;
            RecordPlaybackMetric("first_decoded_frame_ms", firstFrameMs);
        }
        // Returns true whenever recovery asked for action, false otherwise.
        if (action == RecoveryAction.None) return false;
        // When recovery is exhausted, retrying stops: the cover and status appear, the play button
        // resets, the attempt count is logged, and playback is stopped without awaiting.
        if (action == RecoveryAction.Exhausted)
        {
            reconnectExhausted = true;
            expectingPlayback = false;
            TransitionCover.Visibility = Visibility.Visible;
            ShowPlaybackStatus(true);
            TransitionText.Text = Loc.T(sourceProblem is null ? "Stream nicht verfügbar" : "Sender nicht erreichbar");
            PlaybackStatus.Text = ExhaustedStatus;
            PlayButton.Content = UiText.O("▶ Abspielen");
            RecordPlaybackMetric("reconnect_exhausted", recovery.Attempts);
            playback?.StopAsync();
        }
        else _ = ReconnectPlaybackAsync();
        return true;
    }
    /// <summary>
    /// While the stored reconnect task is unfinished, that same task is returned; only after it
    /// completes is a new one started and stored.
    /// </summary>
    private Task ReconnectPlaybackAsync() =>
        !reconnecting.IsCompleted ? reconnecting : reconnecting = ReconnectPlaybackCoreAsync();
    private string ExhaustedStatus => sourceProblem is null ? Loc.T("Drei Wiederverbindungsversuche fehlgeschlagen · Erneut abspielen oder Sender wechseln")
        : Notice(sourceProblem, "Drei Versuche fehlgeschlagen", "Erneut abspielen oder Sender wechseln");
    /// <summary>
    /// Each part is localized separately, then joined with " · ".
    /// </summary>
    private static string Notice(params string[] parts) => string.Join(" · ", parts.Select(Loc.T));
    /// <summary>
    /// GALVATO_DATA_DIR overrides the log folder. Each write awaits the previous one, so lines are
    /// appended in call order without overlapping file access; every error is swallowed inside the
    /// task, so a failed write does not fault the tasks chained after it.
    /// </summary>
    private void RecordPlaybackMetric(string metric, long value = 1)
    {
        var directory = Environment.GetEnvironmentVariable("GALVATO_DATA_DIR") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvato IPTV");
        var prior = diagnosticWrite;
        diagnosticWrite = Task.Run(async () =>
        {
            try
            {
                await prior;
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "playback-diagnostics.log");
                // Rotation: once the log exceeds 64 KiB (65,536 bytes), it is renamed to
                // .previous, replacing any older copy, and a fresh file is started.
                if (File.Exists(path) && new FileInfo(path).Length > 64 * 1024)
                    File.Move(path, path + ".previous", true);
                await File.AppendAllTextAsync(path, $"{DateTimeOffset.UtcNow:O} {metric}={value}\n");
            }
            catch { }
        });
    }
    public bool IsLightTheme => lightTheme;
    public bool HidePlaylistSeparators => hidePlaylistSeparators;
    public int NetworkCacheMs => cacheMs;
    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings();
    public void OpenSettings(string? page = null)
    {
        navigationRequest++;
        NavigationAnimation.Stop();
        if (fullscreen) ToggleFullscreen();
        VodLibrary.Cancel();
        // created is true when the pane had no host yet; only a reused pane is refreshed.
        var created = settingsPane?.Host is null;
        var view = SettingsPane;
        CollapsePanes(view);
        if (!created) view.Refresh();
        if (page is not null) view.ShowPage(page);
        view.Visibility = Visibility.Visible;
        UpdateMiniPlayer();
        MarkNavigation(SettingsButton);
    }
    public void SetTheme(bool light)
    {
        CancelCategoryTransition();
        lightTheme = light;
        // The palette is applied to the whole application; NativeTheme gets the dark flag, the
        // inverse of light.
        ThemePalette.Apply(System.Windows.Application.Current, light, Appearance);
        VodLibrary?.RefreshDetailTheme();
        NativeTheme.Apply(this, !light);
        UpdateTabs();
        QueueSave();
    }
    public async Task SetHidePlaylistSeparatorsAsync(bool hide)
    {
        hidePlaylistSeparators = hide;
        // Entries are rebuilt before filtering, so the filter works on the new separator setting.
        await RefreshCountryEntriesAsync();
        await FilterAsync(false, false);
        QueueSave();
    }
    public void SetNetworkCache(int value)
    {
        // Only the five listed values are accepted; a value such as 2000 is ignored and nothing is
        // saved.
        if (value is not (500 or 1500 or 3000 or 6000 or 10000)) return;
        cacheMs = value;
        QueueSave();
    }
    private void InitializeSidebarTabs()
    {
        foreach (var (button, icon, key) in new[] { (FavoritesButton, MenuIcons.Kind.Favorite, "Favoriten"), (CountriesButton, MenuIcons.Kind.Live, "Länder"), (HistoryButton, MenuIcons.Kind.Restore, "Verlauf") })
        {
            // The icon, the label's first child, gets a 6 px right margin to separate it from the
            // text.
            var content = MenuIcons.Label(icon, Loc.T(key));
            ((FrameworkElement)content.Children[0]).Margin = new Thickness(0, 0, 6, 0);
            button.Content = content;
            AutomationProperties.SetName(button, Loc.T(key));
        }
    }
    private void SidebarTabs_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged) LayoutSidebarTabs();
    }
    private void SidebarTabs_Loaded(object sender, RoutedEventArgs e)
    {
        // Deferred to Loaded priority so the buttons are measured after the initial layout.
        Dispatcher.BeginInvoke(LayoutSidebarTabs, DispatcherPriority.Loaded);
    }
    private void LayoutSidebarTabs()
    {
        var order = new[] { AllButton, FavoritesButton, CountriesButton, HistoryButton };
        var widths = order.Select(button =>
        {
            // Measuring with unlimited space gives each button's natural width; its horizontal
            // margins are then subtracted.
            button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return button.DesiredSize.Width - button.Margin.Left - button.Margin.Right;
        }).ToArray();
        // Stacks when narrower than 300 or when natural widths plus 4 × 5.75 = 23 px spacing do
        // not fit. Example: widths 80, 90, 85 and 70 sum to 325, plus 23 is 348, which exceeds
        // 340, so the tabs stack.
        var stacked = SidebarTabs.ActualWidth < 300
            || widths.Sum() + 4 * 5.75 > SidebarTabs.ActualWidth;
        for (var column = 0; column < 4; column++)
            SidebarTabs.ColumnDefinitions[column].Width = stacked
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(widths[column], GridUnitType.Star);
        // Stacked: All and Favorites share row 0 at columns 0 and 2, Countries and History share
        // row 1, and each spans two star columns.
        Grid.SetColumn(FavoritesButton, stacked ? 2 : 1);
        Grid.SetColumn(CountriesButton, stacked ? 0 : 2);
        Grid.SetColumn(HistoryButton, stacked ? 2 : 3);
        Grid.SetRow(CountriesButton, stacked ? 1 : 0);
        Grid.SetRow(HistoryButton, stacked ? 1 : 0);
        foreach (var button in order) Grid.SetColumnSpan(button, stacked ? 2 : 1);
        CountriesButton.Margin = stacked ? new Thickness(0, 6, 0, 0) : new Thickness(5, 0, 0, 0);
        HistoryButton.Margin = new Thickness(5, stacked ? 6 : 0, 0, 0);
    }
    public void SetSidebarWidth(double width, bool save = true)
    {
        // Non-finite widths fall back to 360; all others are clamped to 300–900.
        sidebarWidth = double.IsFinite(width) ? Math.Clamp(width, 300, 900) : 360;
        ApplySidebarWidth();
        if (save) QueueSave();
    }
    private void ApplySidebarWidth()
    {
        if (SidebarColumn is null || SidebarSplitter is null) return;
        if (cinemaSidebarLayout) { LayoutCinemaSidebar(); return; }
        SidebarSplitter.Visibility = sidebarHidden ? Visibility.Collapsed : Visibility.Visible;
        SidebarColumn.MinWidth = sidebarHidden ? 0 : 300;
        // Leaves 420 px for the player; before the grid has a width, 900 is used. Example: a grid
        // 1000 wide gives a maximum of 580. A hidden sidebar gets width 0 and no minimum.
        SidebarColumn.MaxWidth = sidebarHidden ? double.PositiveInfinity : Math.Clamp(
            ContentGrid.ActualWidth > 0 ? ContentGrid.ActualWidth - 420 : 900, 300, 900);
        SidebarColumn.Width = new GridLength(sidebarHidden ? 0 : Math.Min(sidebarWidth, SidebarColumn.MaxWidth));
    }
    private void ApplySidebarSide()
    {
        if (ContentGrid is null || SidebarColumn is null) return;
        var right = Experience.SidebarRight;
        // The column definition moves only when its index differs. The splitter's resize behaviour
        // then pairs it with the sidebar column on whichever side the sidebar sits.
        if (ContentGrid.ColumnDefinitions.IndexOf(SidebarColumn) != (right ? 1 : 0))
        {
            ContentGrid.ColumnDefinitions.Remove(SidebarColumn);
            ContentGrid.ColumnDefinitions.Insert(right ? 1 : 0, SidebarColumn);
        }
        Grid.SetColumn(Sidebar, right ? 1 : 0);
        Grid.SetColumn(SidebarSplitter, right ? 1 : 0);
        Grid.SetColumn(PlayerColumn, right ? 0 : 1);
        Sidebar.Margin = right ? new Thickness(14, 0, 0, 0) : new Thickness(0, 0, 14, 0);
        SidebarSplitter.HorizontalAlignment = right ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        SidebarSplitter.ResizeBehavior = right ? GridResizeBehavior.PreviousAndCurrent : GridResizeBehavior.CurrentAndNext;
        if (cinemaSidebarLayout) LayoutCinemaSidebar();
    }
    private void ContentGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Skipped during a drag, so the clamping does not fight the splitter.
        if (!sidebarResizing) ApplySidebarWidth();
    }
    private void SidebarResize_Started(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        sidebarResizing = true;
    }
    private void SidebarResize_Completed(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        sidebarResizing = false;
        // A cancelled drag reapplies the stored width instead of saving the dragged one.
        if (!e.Canceled) SetSidebarWidth(SidebarColumn.ActualWidth);
        else ApplySidebarWidth();
    }
    private void SidebarResize_KeyUp(object sender, KeyEventArgs e)
    {
        // A keyboard resize with the arrow keys is saved when the key is released.
        if (e.Key is Key.Left or Key.Right) SetSidebarWidth(SidebarColumn.ActualWidth);
    }
    private int BeginSidebarTransition(int target)
    {
        // Tab indexes: history 3, countries 2, favorites 1, all 0. The animation runs only when
        // the target differs and system client-area animation is on.
        var current = historyVisible ? 3 : countriesVisible ? 2 : favoritesOnly ? 1 : 0;
        return SidebarAnimation.Begin(current != target &&
            SystemParameters.ClientAreaAnimation);
    }
    public bool SleepTimerActive => sleepDeadline is not null || sleepProgrammeEnd is not null || sleepAfterMedia;
    public void SetSleepUntil(DateTimeOffset end)
    {
        // SetSleepTimer(0, false) runs first and the programme end is stored afterwards, so that
        // call cannot clear it.
        SetSleepTimer(0, false);
        sleepProgrammeEnd = end;
        UpdateSleepButton();
    }
    private DateTimeOffset? SleepPositionTime
    {
        get
        {
            // In timeshift, the position time is now minus the distance behind the buffer end.
            // Example: Length 600,000 and Position 540,000 give 60 s ago. It is null without a
            // length or seeking.
            if (timeShift is not null)
            {
                var snapshot = playback?.Snapshot;
                if (snapshot is null || snapshot.Length <= 0 || !snapshot.Seekable) return null;
                return DateTimeOffset.UtcNow.AddMilliseconds(
                    -Math.Max(0, snapshot.Length - snapshot.Position));
            }
            return CatchupPositionTime;
        }
    }
    /// <summary>
    /// The programme end counts as reached only when not switching channels and a position time is
    /// known.
    /// </summary>
    private bool SleepProgrammeEnded() => sleepProgrammeEnd is { } end && !switching && SleepPositionTime is { } position && position >= end;
    private EpgProgramme? SleepProgramme()
    {
        // Only for live playback of the active profile. The station is matched through its EPG
        // mappings, and the programme must still be running at the position.
        if (currentOnDemand is not null || playing is null) return null;
        if (playingProfileId != activeId || SleepPositionTime is not { } position) return null;
        var station = epg?.Match(playing, ActiveEntry?.EpgMappings);
        if (station is null) return null;
        var programme = epg?.Current(station.Id, position);
        return programme is not null && programme.Stop > position ? programme : null;
    }
    private void UpdateSleepButton()
    {
        if (SleepButton is null) return;
        SleepIcon.Foreground = SleepTimerActive ? (Brush)FindResource("FavoriteGold") : Brushes.White;
        string status = Loc.F("{0}: {1}", Loc.T("Sleeptimer"), SleepStatus);
        // The tooltip is replaced only when the text changed.
        if (!Equals(SleepButton.ToolTip, status)) SleepButton.ToolTip = UiText.O(status);
    }
    private void Sleep_Click(object sender, RoutedEventArgs e)
    {
        if (closing) return;
        BuildSleepMenu(SleepButton).IsOpen = true;
    }
    internal ContextMenu BuildSleepMenu(Button target)
    {
        // Other menus are closed, and a new menu is built each time and stored in sleepMenu.
        if (videoMenu is not null) videoMenu.IsOpen = false;
        if (sleepMenu is not null) sleepMenu.IsOpen = false;
        VodControls.CloseMenus();
        var menu = sleepMenu = VodTransport.CreatePlayerMenu(target);
        menu.Style = (Style)FindResource("PlayerActionsMenu");
        var items = menu.Items;
        items.Add(new MenuItem { Style = (Style)FindResource("PlayerActionMenuItem"), Header = UiText.O(SleepTimerActive ? Loc.F("{0}: {1}", Loc.T("Sleeptimer"), SleepStatus) : Loc.T("Sleeptimer")), HeaderTemplate = (DataTemplate)FindResource("WrappingMenuHeader"), IsEnabled = false });
        // Selected entries get a tinted background (alpha 46) and a 1 px border.
        void Add(string label, bool selected, Action action) => items.Add(new MenuItem { Style = (Style)FindResource("PlayerActionMenuItem"), Header = UiText.O(label), Background = selected ? ThemePalette.AlphaBrush((Color)FindResource("PlayerSelectedColor"), 46) : null, BorderThickness = selected ? new Thickness(1) : new Thickness(0), BorderBrush = selected ? (Brush)FindResource("PlayerControlBorder") : null, Command = new RelayCommand(_ => action()) });
        Add("Aus", !SleepTimerActive, () => SetSleepTimer(0));
        foreach (var minutes in SleepMinutes)
            Add(Loc.F("Nach {0} Minuten", minutes.ToString(Loc.Culture)), sleepDeadline is not null && sleepChoiceMinutes == minutes, () => SetSleepTimer(minutes));
        items.Add(new Separator { Style = (Style)FindResource("ChannelMenuSeparator") });
        // Last section: the media end for on-demand playback, the programme end for live playback
        // with known EPG data, otherwise a disabled entry.
        var programme = currentOnDemand is null ? SleepProgramme() : null;
        if (currentOnDemand is not null) Add(currentOnDemand.Episode is null ? "Am Ende dieses Films" : "Am Ende dieser Folge", sleepAfterMedia, () => SetSleepTimer(0, true));
        else if (programme is not null) Add(Loc.F("Am Ende dieser Sendung · {0}", programme.Stop.ToLocalTime().ToString("HH:mm", Loc.Culture)), sleepProgrammeEnd == programme.Stop, () => SetSleepUntil(programme.Stop));
        else items.Add(new MenuItem { Style = (Style)FindResource("PlayerActionMenuItem"), Header = UiText.O("Sendungsende nicht bekannt"), IsEnabled = false });
        return menu;
    }
    private void ShowSleepNotice()
    {
        if (closing) return;
        ((Grid)((Viewbox)VolumeNotice.Child!).Child).Width = double.NaN;
        Grid.SetColumnSpan(VolumeNoticeText, 3);
        VolumeNoticeText.Text = SleepTimerActive
            ? Loc.F("{0}: {1}", Loc.T("Sleeptimer"), SleepStatus) : Loc.T("Sleeptimer ausgeschaltet");
        VolumeNoticeValue.Text = VolumeNoticePercent.Text = "";
        OverlayNoticeTransition.Show(VolumeNotice);
        UpdateOverlayHeading();
        // Stop followed by Start restarts the countdown, so every notice stays visible for a full
        // interval.
        volumeNoticeTimer.Stop();
        volumeNoticeTimer.Start();
    }
    private void StreamInfo_ToolTipOpening(object sender, ToolTipEventArgs e)
    {
        // Video details are passed only while playing and not switching; otherwise the tooltip
        // gets null.
        UpdateStreamTooltip(playing is not null && !switching ? playback?.Snapshot.Video : null);
    }
}
