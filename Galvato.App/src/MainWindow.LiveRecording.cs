/*
 * Handles the main window's recording and programme features: renaming finished recordings,
 * searching by the programme now airing, the now/next cards and details panel, channel quality and
 * country-alias options, wheel volume and rate notices, recording preferences, and starting or
 * stopping manual live recordings. Schedule edits run under programmeGate and replace immutable
 * ScheduledProgramme records through programmeSchedule.Update. When SaveProgrammesAsync or a
 * preference save fails, the in-memory state is rolled back before the exception is rethrown. A
 * manual start takes its recording buffer from playback before awaiting the gates, and the
 * pendingRecording and togglingRecording flags let a second toggle cancel a start that is still in
 * progress.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galvato.Core;
using LibVLCSharp.Shared;
using Velopack;
using Velopack.Sources;

namespace Galvato.App;
public partial class MainWindow
{
    /// <summary>
    /// Renames the file of a finished recording and updates its title to match. The name is
    /// trimmed, then rejected if it is blank, has any invalid file-name character, or ends in a
    /// dot, because Windows silently drops trailing dots from file names.
    /// </summary>
    public async Task RenameRecordingAsync(string id, string name)
    {
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith('.'))
            throw new InvalidDataException("Einen gültigen Dateinamen ohne Sonderzeichen eingeben.");
        await programmeGate.WaitAsync();
        try
        {
            var item = ProgrammePlans.FirstOrDefault(p => p.Id == id) ?? throw new InvalidDataException("Aufnahme nicht gefunden.");
            // Only recordings that no executor owns and that are not scheduled, running or
            // finalizing may be renamed, so the file is not moved while it is still being written.
            if (item.ExecutionOwner is not null || item.State is ProgrammeState.Scheduled or ProgrammeState.Active or ProgrammeState.Finalizing)
                throw new InvalidDataException("Die Aufnahme ist noch nicht abgeschlossen.");
            if (item.FilePath is null || !File.Exists(item.FilePath)) throw new InvalidDataException("Aufnahmedatei nicht gefunden.");
            // On-demand playback of a recording uses the title id "recording-" plus the schedule
            // id, so this detects the same file being played.
            if (currentOnDemand?.Title.Id == "recording-" + id)
                throw new InvalidDataException("Vor dem Umbenennen die Wiedergabe dieser Aufnahme beenden.");
            // Keeps the folder and extension and swaps only the base name. For example,
            // C:\Rec\a.ts renamed to "News" becomes C:\Rec\News.ts.
            var path = Path.Combine(Path.GetDirectoryName(item.FilePath)!, name + Path.GetExtension(item.FilePath));
            // The comparison ignores case, so an unchanged name returns without touching the disk.
            // A rename that changes only letter case is skipped as well.
            if (string.Equals(path, item.FilePath, StringComparison.OrdinalIgnoreCase)) return;
            await Task.Run(() => File.Move(item.FilePath, path));
            var renamed = item with { FilePath = path, Programme = item.Programme with { Title = name } };
            programmeSchedule.Update(renamed);
            // If persisting fails, the file is moved back and the old record is restored before
            // rethrowing, so the disk and the schedule stay consistent.
            try { await SaveProgrammesAsync(); }
            catch { await Task.Run(() => File.Move(path, item.FilePath)); programmeSchedule.Update(item); throw; }
            recordingPane?.PreserveRenamedRecording(renamed);
            ProgrammesChanged?.Invoke();
        }
        finally { programmeGate.Release(); }
    }
    public bool SearchCurrentProgrammes { get; private set; }
    /// <summary>
    /// Does nothing when the value is unchanged. Turning the option off drops the cached programme
    /// index. The change is saved, and the list is re-filtered without a forced programme refresh.
    /// </summary>
    public async Task SetSearchCurrentProgrammesAsync(bool enabled)
    {
        if (enabled == SearchCurrentProgrammes) return;
        SearchCurrentProgrammes = enabled;
        if (!enabled) ResetProgrammeSearch();
        UpdateChannelSearchLabel();
        QueueSave();
        await FilterAsync(false, false);
    }
    void UpdateChannelSearchLabel()
    {
        ChannelSearchPlaceholder.Text = Loc.T(SearchCurrentProgrammes ? "Sender, Gruppe oder aktuelle Sendung suchen …" : "Sender oder Gruppe suchen …");
        SearchInput.ToolTip = Loc.T(SearchCurrentProgrammes ? "Sender, Gruppe oder aktuelle Sendung suchen · Strg+F" : "Sender oder Gruppe suchen · Strg+F");
    }
    /// <summary>
    /// Cancels any index build still running and clears the cache keys, so the next
    /// PrepareProgrammeSearch call builds a fresh index.
    /// </summary>
    void ResetProgrammeSearch()
    {
        programmeSearchCancellation?.Cancel();
        programmeSearchCancellation?.Dispose();
        programmeSearchCancellation = null;
        programmeSearchIndex = null;
        programmeSearchChannels = null;
        programmeSearchEpg = null;
        programmeSearchMappings = null;
    }
    /// <summary>
    /// The index task is cached and keyed by reference equality of the three inputs. It is reused
    /// while it is running or has completed, but not after it was cancelled or faulted. A rebuild
    /// runs on the thread pool with a token linked to browserIndexCancellation, so cancelling the
    /// browser index also stops this build.
    /// </summary>
    Task<CurrentProgrammeSearchIndex> PrepareProgrammeSearch(Channel[] channels, EpgIndex index, IReadOnlyDictionary<string, string> mappings)
    {
        if (programmeSearchIndex is { IsCanceled: false, IsFaulted: false } existing && programmeSearchChannels == channels && programmeSearchEpg == index && programmeSearchMappings == mappings)
            return existing;
        ResetProgrammeSearch();
        programmeSearchChannels = channels;
        programmeSearchEpg = index;
        programmeSearchMappings = mappings;
        programmeSearchCancellation = CancellationTokenSource.CreateLinkedTokenSource(browserIndexCancellation.Token);
        var token = programmeSearchCancellation.Token;
        return programmeSearchIndex = Task.Run(() => new CurrentProgrammeSearchIndex(channels, index, mappings, token), token);
    }
    async Task RefreshProgrammeSearchAsync(bool force = false)
    {
        // Skips the refresh while closing, loading a playlist, with the option off, in history
        // view or with an empty query. Unless forced, it also skips while another search holds
        // searchCancellation.
        if (closing || preparingPlaylist || !SearchCurrentProgrammes || historyVisible || string.IsNullOrWhiteSpace(SearchInput.Text) || (!force && searchCancellation is not null)) return;
        // Without force, the list is re-filtered only after the index has been built successfully
        // and reports that it is no longer current, meaning the airing programmes have changed
        // since it was built.
        if (!force && (programmeSearchIndex?.IsCompletedSuccessfully != true || programmeSearchIndex.Result.IsCurrent(DateTimeOffset.UtcNow))) return;
        await FilterAsync(false, true);
    }
    void ProgrammeToggle_Click(object sender, RoutedEventArgs e)
    { programmeInfoCollapsed = !programmeInfoCollapsed; UpdateProgrammeVisibility(IsLoaded); QueueSave(); }
    void UpdateProgrammeVisibility(bool animate = false)
    {
        // Playback controls appear only for a single live channel in the normal window.
        // Fullscreen, mini player, multi-view, on-demand playback or no channel playing all hide
        // them.
        PlaybackControls.Visibility = fullscreen || miniPlayer || multiView is not null || currentOnDemand is not null || playing is null ? Visibility.Collapsed : Visibility.Visible;
        ProgrammeSummaryReveal.SetExpanded(!programmeInfoCollapsed, animate);
        ProgrammeToggleText.Text = Loc.T(programmeInfoCollapsed ? "Jetzt und danach anzeigen" : "Jetzt und danach");
        // The chevron points down while the panel is collapsed and up while it is expanded.
        ProgrammeToggleIcon.Data = Geometry.Parse(programmeInfoCollapsed ? "M1,1 L5,5 L9,1" : "M1,5 L5,1 L9,5");
        var tip = programmeInfoCollapsed ? "Programminformationen ausklappen" : "Programminformationen einklappen";
        ProgrammeToggle.ToolTip = UiText.O(tip);
        // The same tooltip text is also set as the automation name, so screen readers announce the
        // current action.
        System.Windows.Automation.AutomationProperties.SetName(ProgrammeToggle, Loc.T(tip));
    }
    void UpdateProgrammeCards(EpgProgramme? current, EpgProgramme? next)
    {
        // Both cards always stay visible. Missing details use Hidden instead of Collapsed, so the
        // card layout keeps its size. The Tags carry the programmes that ProgrammeDetails_Click
        // reads.
        CurrentProgrammeCard.Visibility = NextProgrammeCard.Visibility = Visibility.Visible;
        CurrentProgrammeDetails.Visibility = current is null ? Visibility.Hidden : Visibility.Visible;
        NextProgrammeDetails.Visibility = next is null ? Visibility.Hidden : Visibility.Visible;
        CurrentProgrammeProgress.Visibility = current is null ? Visibility.Hidden : Visibility.Visible;
        CurrentProgrammeDetails.Tag = current; NextProgrammeDetails.Tag = next;
        var now = DateTimeOffset.UtcNow;
        ProgrammeProgressMotion.Track(CurrentProgrammeProgress, current, now);
        // Minutes are rounded up with a minimum of 1. A programme that stops in 90 seconds gives
        // ceil(1.5) = 2, so "Noch 2 Min.". A stop time already past gives a negative value, which
        // is shown as 1.
        ProgrammeRemaining.Text = Loc.T(current is null ? "" : $"Noch {Math.Max(1, (int)Math.Ceiling((current.Stop - now).TotalMinutes)):N0} Min.");
        NextProgrammeStarts.Text = Loc.T(next is null ? "" : $"In {Math.Max(1, (int)Math.Ceiling((next.Start - now).TotalMinutes)):N0} Min.");
        LayoutProgrammeCards(ProgrammeSummary.ActualWidth);
        // An open details panel is closed if the programme it shows is neither the new current nor
        // the new next programme.
        if (ProgrammeDetailsPanel.Tag is EpgProgramme open && open != current && open != next) ProgrammeDetailsPanel.Visibility = Visibility.Collapsed;
    }
    void ProgrammeSummary_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutProgrammeCards(e.NewSize.Width);
    void LayoutProgrammeCards(double width) => programmeOverview?.Layout(width);
    void ProgrammeDetails_Click(object sender, RoutedEventArgs e)
    {
        // Reads the programme from the button Tag set in UpdateProgrammeCards. Buttons without a
        // programme are ignored.
        if (sender is not Button { Tag: EpgProgramme programme }) return;
        ProgrammeDetailsTitle.Text = Loc.T(programme.Title);
        ProgrammeDetailsTime.Text = Loc.T($"{programme.Start.ToLocalTime():ddd HH:mm}–{programme.Stop.ToLocalTime():HH:mm}");
        ProgrammeDetailsDescription.Text = Loc.T(string.IsNullOrWhiteSpace(programme.Description)
            ? "Keine Beschreibung im EPG verfügbar." : programme.Description);
        ProgrammeDetailsPanel.Tag = programme;
        ProgrammeDetailsPanel.Visibility = Visibility.Visible;
    }
    void CloseProgrammeDetails_Click(object sender, RoutedEventArgs e)
        => ProgrammeDetailsPanel.Visibility = Visibility.Collapsed;
    public bool BundleChannels => bundleChannels;
    public bool AutomaticQuality => automaticQuality;
    public ChannelQuality PreferredQuality => preferredQuality;
    /// <summary>
    /// Aliases are written one per line as key=value, one line for each entry.
    /// </summary>
    public string CountryAliasText => string.Join("\n", countryAliases.Select(x => x.Key + "=" + x.Value));
    /// <summary>
    /// The options are stored and saved first, then the channel list is re-filtered, and only after
    /// that are guide listeners notified, so they see the filtered result.
    /// </summary>
    public async Task SetChannelOptionsAsync(bool bundle, bool automatic, ChannelQuality quality)
    {
        bundleChannels = bundle;
        automaticQuality = automatic;
        preferredQuality = quality;
        QueueSave();
        await FilterAsync(false, false);
        GuideFilterChanged?.Invoke();
    }
    /// <summary>
    /// The parsed aliases are applied globally before the country groups for the loaded playlist
    /// are rebuilt. The entries are then refreshed, the list re-filtered, and the presentation
    /// re-applied with its current EPG and mappings, so every view picks up the new aliases.
    /// </summary>
    public async Task SetCountryAliasesAsync(string text)
    {
        var parsed = ChannelCountries.ParseAliases(text);
        countryAliases = parsed;
        ChannelCountries.SetAliases(parsed);
        if (playlist is not null) countryChannels = await GetCountryIndex(playlist.Channels).Groups;
        await RefreshCountryEntriesAsync();
        await FilterAsync(false, false);
        ChannelPresentation.Set(ChannelPresentation.Epg, ChannelPresentation.Mappings);
        QueueSave();
    }
    /// <summary>
    /// Wheel deltas build up until they reach 120, one notch. For example, two deltas of 60 make
    /// one step. The volume snaps to multiples of 5: at 47, one notch up gives floor(9.4) + 1 = 10,
    /// so 50, and one notch down gives ceil(9.4) − 1 = 9, so 45. The result is clamped to
    /// 0..Maximum.
    /// </summary>
    public void AdjustVideoVolume(int delta)
    {
        wheelRemainder += delta;
        // The C# remainder keeps the sign of the dividend, so −180 gives −1 step and leaves −60
        // for the next scroll.
        var steps = wheelRemainder / 120; wheelRemainder %= 120;
        if (steps == 0) return;
        var whole = steps > 0 ? Math.Floor(Volume.Value / 5) : Math.Ceiling(Volume.Value / 5);
        Volume.Value = Math.Clamp((whole + steps) * 5, 0, Volume.Maximum);
        ShowVolumeNotice();
    }
    void ShowVolumeNotice()
    {
        if (VolumeNotice is null || closing) return;
        ((Grid)((Viewbox)VolumeNotice.Child).Child).Width = 230;
        Grid.SetColumnSpan(VolumeNoticeText, 1);
        VolumeNoticeText.Text = Loc.T("Lautstärke:");
        VolumeNoticePercent.Text = Loc.T("%");
        VolumeNoticeValue.Text = Loc.T($"{Volume.Value:0}");
        OverlayNoticeTransition.Show(VolumeNotice);
        UpdateOverlayHeading();
        // Stopping and then starting the timer restarts its interval, so the notice stays up for a
        // full period after the last change.
        volumeNoticeTimer.Stop();
        volumeNoticeTimer.Start();
    }
    void ShowRateNotice(float rate)
    {
        if (closing) return;
        ((Grid)((Viewbox)VolumeNotice.Child).Child).Width = 330;
        Grid.SetColumnSpan(VolumeNoticeText, 1);
        VolumeNoticeText.Text = Loc.T("Geschwindigkeit:");
        // The rate is shown with up to two decimals: 1.25 becomes "1.25" and 2 becomes "2".
        VolumeNoticeValue.Text = Loc.T($"{rate:0.##}");
        VolumeNoticePercent.Text = Loc.T("×");
        OverlayNoticeTransition.Show(VolumeNotice);
        UpdateOverlayHeading();
        volumeNoticeTimer.Stop();
        volumeNoticeTimer.Start();
    }
    void Video_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // In multi-view the wheel event is not marked handled, so it keeps routing to other
        // handlers.
        if (multiView is not null) return;
        AdjustVideoVolume(e.Delta); e.Handled = true;
    }
    internal void OpenChannelQuality(FrameworkElement target, Channel channel)
        => CreateChannelQuality(target, channel)?.SetValue(System.Windows.Controls.ContextMenu.IsOpenProperty, true);
    internal ContextMenu? CreateChannelQuality(FrameworkElement target, Channel channel)
    {
        // No menu is built while closing or when the channel has fewer than two variants.
        if (closing || (channel.Variants?.Length ?? 0) <= 1) return null;
        var playlistId = activeId;
        var context = target.DataContext;
        // The current URL is passed only when the playing channel belongs to this playlist. The
        // callback plays a variant only if the same playlist is still active and the target is
        // still loaded and bound to the same item, which guards against recycled list containers.
        // Variants are cleared so the choice is played directly without another prompt.
        return ChannelQualityMenu.Create(target, channel, playingProfileId == playlistId ? playing?.Url : null, async variant =>
        { if (!closing && activeId == playlistId && target.IsLoaded && ReferenceEquals(target.DataContext, context)) await PlayChannelAsync(variant with { Variants = null }, null); }, playlistId);
    }
    /// <summary>
    /// Returns the channel itself when it has fewer than two variants. With automatic quality, the
    /// variant matching the preferred quality is chosen. Otherwise a modal dialog asks, and null
    /// means the user cancelled.
    /// </summary>
    Channel? ResolveVariant(Channel channel)
    {
        var variants = channel.Variants;
        if (variants is null || variants.Length <= 1) return channel;
        if (automaticQuality) return ChannelBundles.Choose(variants, preferredQuality);
        var choice = new QualityWindow(variants) { Owner = this };
        return choice.ShowDialog() == true ? choice.SelectedChannel : null;
    }
    public RecordingPreferences RecordingSettings { get; private set; } = new(null, "{sender}_{datum}_{uhrzeit}", 2, 2);
    /// <summary>
    /// The first manual recording in the schedule snapshot that is still active, if there is one.
    /// </summary>
    public ScheduledProgramme? ManualRecording => programmeSchedule.Snapshot().FirstOrDefault(p => p.Manual && p.State == ProgrammeState.Active);
    /// <summary>
    /// Repairs loaded preferences: null becomes the defaults, an invalid pattern is replaced by the
    /// default pattern, a folder that is not fully qualified is dropped, and both paddings are
    /// clamped to 0–720 minutes. For example, 1000 becomes 720 and −5 becomes 0.
    /// </summary>
    static RecordingPreferences NormalizeRecordingPreferences(RecordingPreferences? value)
    {
        value ??= new(null, "{sender}_{datum}_{uhrzeit}", 2, 2);
        try { RecordingFiles.ValidatePattern(value.Pattern); }
        catch { value = value with { Pattern = "{sender}_{datum}_{uhrzeit}" }; }
        return value with { Directory = Path.IsPathFullyQualified(value.Directory ?? "") ? value.Directory : null, StartEarlyMinutes = Math.Clamp(value.StartEarlyMinutes, 0, 720), StopLateMinutes = Math.Clamp(value.StopLateMinutes, 0, 720) };
    }
    public async Task SetRecordingPreferencesAsync(string directory, string pattern)
    {
        await vodReady;
        // An invalid pattern throws here, before anything is changed.
        RecordingFiles.ValidatePattern(pattern);
        if (!Path.IsPathFullyQualified(directory)) throw new InvalidDataException("Einen vollständigen Aufnahmeordner wählen.");
        var next = RecordingSettings with { Directory = Path.GetFullPath(directory), Pattern = pattern.Trim() };
        await Task.Run(() =>
        {
            Directory.CreateDirectory(next.Directory);
            // Creates a uniquely named file with CreateNew and writes one byte, to prove the
            // folder is writable before it is accepted. DeleteOnClose removes the file when the
            // probe is disposed.
            using var probe = new FileStream(Path.Combine(next.Directory, ".simple-tv-" + Guid.NewGuid().ToString("N") + ".tmp"), FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            probe.WriteByte(0);
        });
        // The new settings are applied before saving and restored if the save throws.
        var previous = RecordingSettings;
        RecordingSettings = next;
        try { await SaveOnDemandPreferencesAsync(true); }
        catch { RecordingSettings = previous; throw; }
    }
    public async Task SetRecordingPaddingAsync(int startEarlyMinutes, int stopLateMinutes)
    {
        await vodReady;
        // The same 0–720 minute range that NormalizeRecordingPreferences enforces on load.
        if (startEarlyMinutes is < 0 or > 720 || stopLateMinutes is < 0 or > 720)
            throw new InvalidDataException("Vor- und Nachlauf dürfen höchstens 12 Stunden betragen.");
        var previous = RecordingSettings;
        RecordingSettings = previous with { StartEarlyMinutes = startEarlyMinutes, StopLateMinutes = stopLateMinutes };
        try { await SaveOnDemandPreferencesAsync(true); }
        catch { RecordingSettings = previous; throw; }
        // After a successful save, the booking loop runs once with the new padding.
        await BackgroundBookingLoopAsync();
    }
    async Task<RecordingCapture> StartRecordingCaptureAsync(Channel channel, ScheduledProgramme item,
        LiveRecordingBuffer.BufferedRecording? buffered = null)
    {
        // A buffer passed in by the caller stays the caller's to release. Only a buffer taken from
        // a multi-view tile here is owned, and so abandoned, by this method.
        var ownsBuffer = false;
        if (buffered is null)
            if (multiView is { } view)
            {
                // Looks for a running tile that shows the same playlist and stream URL and takes a
                // synchronized recording from its engine.
                buffered = view.Tiles.FirstOrDefault(t => !t.Stopped && t.Source.Id == item.PlaylistId && t.Channel.Url == channel.Url)?.Engine.BeginRecording();
                ownsBuffer = buffered is not null;
                if (buffered is null
                    && libraries.FirstOrDefault(p => p.Id == item.PlaylistId) is { } libraryEntry)
                {
                    // With no matching tile, a separate connection is needed. It must be
                    // compatible with the sources of the running tiles, and the library entry is
                    // registered as opening until the finally block runs.
                    var incompatible = ValidateMultiViewConnection(
                        libraryEntry,
                        view.Tiles.Where(t => !t.Stopped).Select(t => t.Source));
                    if (incompatible is not null)
                        throw new InvalidDataException(incompatible);
                    openingRecordingConnections[item.Id] = libraryEntry;
                }
            }
        // The file goes in a day folder for the programme start, named from the configured
        // pattern. The path is reserved on the thread pool.
        var directory = RecordingFiles.DayDirectory(RecordDirectory, item.Programme.Start);
        var name = RecordingFiles.FileName(RecordingSettings.Pattern, channel.Name,
            item.Programme.Title, item.Programme.Start);
        string? path = null;
        try
        {
            path = await Task.Run(() => RecordingFiles.ReservePath(directory, name));
            // Without a buffer a new capture is opened from the channel. With a buffer, the
            // capture is built from the buffered stream.
            return buffered is null
                ? await RecordingCapture.StartAsync(channel, path)
                : await Task.Run(() => RecordingCapture.FromBuffer(buffered, path));
        }
        catch
        {
            // On failure, an owned buffer is abandoned and the reserved file is deleted if it is
            // still empty. Deletion errors are swallowed so the original exception is rethrown.
            if (ownsBuffer) buffered?.Abandon();
            try
            {
                if (path is not null && new FileInfo(path).Length == 0) File.Delete(path);
            }
            catch { }
            throw;
        }
        finally
        {
            openingRecordingConnections.Remove(item.Id);
        }
    }
    public async Task ToggleRecordingAsync()
    {
        if (closing) return;
        // Multi-view keeps its own recording per selected tile.
        if (multiView is not null)
        {
            await multiView.ToggleSelectedRecordingAsync();
            return;
        }
        // A second toggle while a start is in progress asks that start to stop. It also stops the
        // pending buffer and exports the capture at once if one is already registered.
        if (togglingRecording)
        {
            if (pendingRecording is not null)
            {
                stopPendingRecording = true;
                pendingRecording.Stop();
                if (ManualRecording is { } cancellable && recordings.TryGetValue(cancellable.Id, out var abortable))
                    BeginRecordingExport(cancellable, abortable, ProgrammeState.Completed, null);
            }
            return;
        }
        // A running manual recording is stopped by exporting it as completed.
        if (ManualRecording is { } manual && recordings.TryGetValue(manual.Id, out var recording))
        { BeginRecordingExport(manual, recording, ProgrammeState.Completed, null); return; }
        var channel = playing;
        var playlistId = playingProfileId ?? activeId ?? "";
        var canStart = CanCaptureLive;
        // The click time and tick are taken before any await, and the buffer is taken from
        // playback now, so the recording starts at the click. No buffer is taken while switching
        // channels or in timeshift.
        var clickedAt = DateTimeOffset.UtcNow;
        var clickedTick = Environment.TickCount64;
        var buffered = canStart && !switching && !TimeShiftActive ? playback?.BeginRecording() : null;
        pendingRecording = buffered;
        stopPendingRecording = false;
        togglingRecording = true;
        UpdateRecordingControls();
        try
        {
            await programmesReady;
            await vodReady;
            await programmeGate.WaitAsync();
            try
            {
                if (closing) return;
                if (!canStart || channel is null) throw new InvalidDataException("Zuerst einen Live-Sender abspielen.");
                if (buffered is null) throw new InvalidDataException(TimeShiftActive
                    ? "Direktaufnahme ist im Timeshift-Modus nicht verfügbar. Zuerst zu Live-TV zurückkehren."
                    : "Der synchronisierte Aufnahmepuffer ist noch nicht verfügbar. Kurz warten oder den Sender erneut öffnen.");
                // At most two recordings may be active at the same time.
                if (programmeSchedule.Snapshot().Count(p => p.State == ProgrammeState.Active) >= 2)
                    throw new InvalidDataException("Es laufen bereits zwei Aufnahmen. Zuerst eine Aufnahme beenden.");
                var started = clickedAt;
                // The EPG title is used only when the playing playlist is the active one.
                // Otherwise the channel name is used. The programme spans one day and acts as an
                // open end until the user stops the recording.
                var matched = playlistId == activeId ? epg?.Match(channel, ActiveEntry?.EpgMappings) : null;
                var title = matched is null ? channel.Name : epg?.Current(matched.Id, started)?.Title ?? channel.Name;
                var programme = new EpgProgramme(channel.EpgId ?? "", started, started.AddDays(1), title, null);
                var item = OwnManualRecording(programmeSchedule.Add(playlistId, channel, programme, ProgrammeAction.Recording, started));
                // The click tick is kept per recording id alongside the schedule entry.
                recordingStartedTicks[item.Id] = clickedTick;
                programmeSchedule.Update(item);
                UpdateRecordingControls();
                try
                {
                    try
                    {
                        var capture = await StartRecordingCaptureAsync(channel, item, buffered);
                        // The capture now owns the buffer. Clearing the local keeps the outer
                        // finally from abandoning it.
                        buffered = null;
                        recordings[item.Id] = capture;
                        item = item with { FilePath = capture.OutputPath };
                        programmeSchedule.Update(item);
                        // If a stop was requested during the start, or the window is closing, the
                        // new capture is exported at once.
                        if (stopPendingRecording || closing) BeginRecordingExport(item, capture, ProgrammeState.Completed, null);
                        else Status.Text = Loc.T("Aufnahme gestartet · " + channel.Name);
                        await SaveProgrammesAsync();
                    }
                    catch
                    {
                        // If the capture was registered but saving failed, it is exported with an
                        // error. Otherwise the entry is marked failed. Either way the state is
                        // saved and a message for the user is thrown.
                        if (recordings.TryGetValue(item.Id, out var capture))
                            BeginRecordingExport(item, capture, ProgrammeState.Completed, "Aufnahmestatus konnte nicht gespeichert werden.");
                        else programmeSchedule.Update(item with
                        {
                            State = ProgrammeState.Failed,
                            Error = "Aufnahme konnte nicht gestartet werden. Speicherordner und Quelle prüfen."
                        });
                        await SaveProgrammesAsync();
                        throw new InvalidDataException("Aufnahme konnte nicht gestartet werden. Speicherordner und Quelle prüfen.");
                    }
                }
                finally { ProgrammesChanged?.Invoke(); }
            }
            finally { programmeGate.Release(); }
        }
        finally
        {
            // Abandons a buffer that was never handed to a capture, then clears the in-progress
            // flags and refreshes the controls.
            if (buffered is not null) buffered.Abandon();
            pendingRecording = null; togglingRecording = false; UpdateRecordingControls();
        }
    }
    /// <summary>
    /// Marks the entry as a running manual recording and stamps it with this process's id and start
    /// time. Together they identify this process instance, since a process id alone can be reused.
    /// </summary>
    static ScheduledProgramme OwnManualRecording(ScheduledProgramme item)
    {
        using var process = Process.GetCurrentProcess();
        return item with
        {
            Manual = true,
            State = ProgrammeState.Active,
            UiProcessId = process.Id,
            UiProcessStartedUtcTicks = process.StartTime.ToUniversalTime().Ticks
        };
    }
}
