/*
 * Manages the main window's playback sessions and its playlist header. One session (Live TV or
 * on-demand video) is in the foreground, and a session of the other kind can be held in
 * parkedPlayback, muted and detached, until it is resumed or disposed.
 * SelectNavigatedPlaybackSessionAsync passes view switches through the playbackSessionChanges
 * semaphore and a request counter, so stale requests drop out. Before new playback starts,
 * EnsurePlaybackCapacityAsync counts the provider connections held by sessions and recordings and,
 * after the user confirms, frees one. Background work prepares panes on a timer, refreshes due
 * playlists one at a time, and caches Xtream account lookups per source for the header's expiry
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Galvato.Core;
using LibVLCSharp.Shared;

namespace Galvato.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prepares optional panes one step per tick on a background-priority dispatcher timer, so the
    /// UI thread stays responsive. A null PanePreparationDelay turns this off. While indexing or
    /// importing is in progress, each tick waits the longer PanePreparationBackoff instead of the
    /// initial delay.
    /// </summary>
    private void SchedulePanePreparation()
    {
        TimeSpan? delay = PanePreparationDelay;
        if (delay is not { } initialDelay)
            return;
        // The steps run in this order and wrap around, so each Ensure method is called again for
        // as long as the timer keeps restarting.
        Action[] steps =
        [
            EnsureLiveTvMenuPrepared,
            EnsureVodLibraryPrepared,
            EnsureDownloadPanePrepared,
            EnsureRecordingPanePrepared
        ];
        DispatcherTimer timer = new(DispatcherPriority.Background)
        {
            Interval = initialDelay
        };
        int next = 0;
        timer.Tick += (_, _) =>
        {
            // The timer is stopped before the step so a slow step cannot overlap the next tick. It
            // restarts only after the step returns normally, so an exception ends the cycle.
            timer.Stop();
            if (closing)
                return;
            try
            {
                steps[next]();
                // With four steps, next goes 0, 1, 2, 3 and then back to 0.
                next = next < steps.Length - 1 ? next + 1 : 0;
                if (IsLoaded || !closed)
                {
                    timer.Interval = IndexingOrImporting()
                        ? PanePreparationBackoff : initialDelay;
                    timer.Start();
                }
            }
            catch
            {
                // Optional UI preparation remains available on its normal path.
            }
        };
        timer.Start();
    }

    /// <summary>
    /// Puts the pane in row 2 of the grid that hosts NavigationAnimation, inserted just before the
    /// animation so the animation stays above it. The pane starts collapsed and is registered so it
    /// can be found by name. The cast throws if NavigationAnimation's parent is not a Grid.
    /// </summary>
    private T AddPane<T>(T pane, string name) where T : FrameworkElement
    {
        pane.Visibility = Visibility.Collapsed;
        Grid.SetRow(pane, 2);
        Grid host = (Grid)NavigationAnimation.Parent;
        host.Children.Insert(host.Children.IndexOf(NavigationAnimation), pane);
        RegisterName(name, pane);
        return pane;
    }

    /// <summary>
    /// Collapses every optional pane except keep. Panes not yet created are null and are skipped.
    /// The guide pane is also suspended unless it is the one being kept.
    /// </summary>
    private void CollapsePanes(FrameworkElement? keep = null)
    {
        if (guidePane != null && keep != guidePane)
            guidePane.Suspend();
        // An open Live TV menu is closed as well, so it does not stay over the new pane.
        if (liveTvMenu != null)
            liveTvMenu.IsOpen = false;
        foreach (FrameworkElement? pane in new FrameworkElement?[]
        {
            VodLibrary, downloadPane, recordingPane, settingsPane, guidePane
        })
        {
            if (pane != null && pane != keep)
                pane.Visibility = Visibility.Collapsed;
        }
    }

    // Pause information is deliberately separate from buffering.  Playing
    // transitions may publish short Paused samples; a timer keeps those from
    // flashing while still making a genuine pause or seek visible without any
    // attempt to decode or fingerprint a remote frame.
    private void InitializePauseInformation()
    {
        // Runs once the pause delay has passed. Pause information is shown only if playback is
        // still Paused and the single main video overlay is visible, with no mini player, no
        // multiview and no fullscreen controls showing.
        pauseInformationTimer.Tick += (_, _) =>
        {
            pauseInformationTimer.Stop();
            if (closing || miniPlayer || multiView != null || playing == null ||
                feedbackState != VLCState.Paused ||
                FullscreenControls.Visibility == Visibility.Visible ||
                !VideoOverlay.IsVisible)
            {
                return;
            }
            PauseInformation.SetMedia(currentOnDemand, OverlayChannelName.Text);
            PauseInformation.Show();
        };
    }

    /// <summary>
    /// Every state report cancels the pending delay. A Paused sample that is followed by another
    /// state before the timer fires is therefore never shown.
    /// </summary>
    private void SchedulePauseInformation()
    {
        pauseInformationTimer.Stop();
        if (feedbackState == VLCState.Paused)
            pauseInformationTimer.Start();
    }

    /// <summary>
    /// Cancels any pending show as well as hiding what is already visible.
    /// </summary>
    private void HidePauseInformation()
    {
        pauseInformationTimer.Stop();
        PauseInformation.Hide();
    }

    // A suspended VOD stream remains the logical playback. Its player is
    // detached and muted while the Mediathek or Live-TV opens independently.
    private bool HasVodPlayback => currentOnDemand != null ||
        parkedPlayback?.Media != null;

    // Timer/deferred clicks may outlive the view that scheduled them. Re-check
    // the active navigation target before either rebuilding the player or
    // making its already-current tree visible again.
    private Task SelectPlaybackSessionAsync(bool vod) =>
        SelectNavigatedPlaybackSessionAsync(vod, null);

    /// <summary>
    /// Switches the visible player between video on demand (vod true) and Live TV. When navigation
    /// is given, the call is dropped as soon as navigationRequest has moved past it. If both the
    /// requested kind and the active playback already match, only the view is shown.
    /// </summary>
    private async Task SelectNavigatedPlaybackSessionAsync(bool vod, int? navigation)
    {
        if (navigation is { } requested && requested != navigationRequest)
            return;
        if (!closing && (requestedPlaybackIsVod ?? vod) == vod &&
            (currentOnDemand is not null || activePlaybackIsVod) == vod)
        {
            ShowPlayerView(vod);
            return;
        }

        // Exiting a surface is allowed even while video activation is in
        // flight; only video completion returns to ShowPlayerView.
        CancelPendingPlaybackRecovery();
        // Each call takes a new number. After it gets the semaphore, a call that is no longer the
        // latest returns, so only the newest of several queued switches rebuilds the player.
        int request = ++playbackSessionRequest;
        // PlaybackViewChanged may run after the current await. Publish the
        // requested kind immediately so an older completion cannot display the
        // other surface merely because matching attachment fields are visible.
        requestedPlaybackIsVod = vod;
        // Keeps SwitchMediaStyleAsync from running twice at once. From this point the finally
        // block releases the semaphore on every path.
        await playbackSessionChanges.WaitAsync();
        try
        {
            if (closing || closingPlayer || request != playbackSessionRequest ||
                navigation is { } selected && selected != navigationRequest)
            {
                return;
            }
            await SwitchMediaStyleAsync(vod);
            // Navigation is checked again because the user may have moved elsewhere during the
            // switch. In that case the player is rebuilt but not shown.
            if (navigation is { } current && current != navigationRequest)
                return;
            ShowPlayerView(vod);
        }
        catch
        {
            Status.Text = Loc.T("Die Wiedergabeansicht konnte nicht gewechselt werden.");
        }
        finally
        {
            // Only the newest request clears the published kind, so an older request that finishes
            // later cannot erase a newer one's value.
            if (request == playbackSessionRequest)
                requestedPlaybackIsVod = null;
            playbackSessionChanges.Release();
        }
    }

    /// <summary>
    /// Silences only a parked Live TV session, whether it uses one engine or a multiview; parked
    /// on-demand sessions are left alone. Each engine's volume change is awaited, so the mute is in
    /// effect before the caller continues.
    /// </summary>
    private async Task MuteBackgroundTvAsync()
    {
        if (parkedPlayback is not { IsVod: false } tv)
            return;
        // New media may render before its audible flag arrives. Keep the LibVLC
        // master mute explicit while a background surface is being recreated or
        // finally cleaned up.
        tv.Volume = 0;
        if (tv.MultiView is { } surface)
        {
            foreach (MultiViewTile tile in surface.Tiles)
            {
                tile.SetAudible(false);
                await tile.Engine.SetVolumeAndWaitAsync(0);
            }
        }
        else
        {
            await tv.Engine.SetVolumeAndWaitAsync(0);
        }
    }

    /// <summary>
    /// Saves the parked on-demand position from its engine's current snapshot. Does nothing unless
    /// the parked session carries media.
    /// </summary>
    private void CaptureParkedOnDemandPosition()
    {
        if (parkedPlayback is { Media: { } media } tv)
            CaptureOnDemandPosition(media, tv.Channel, tv.Engine.Snapshot);
    }

    /// <summary>
    /// Acts only on an expected parked on-demand session. A pending resume position is applied once
    /// the engine reports Playing with a seekable, non-zero length. The position is cleared first
    /// so the seek is tried only once, and it is skipped unless it lies strictly between 0 and the
    /// length.
    /// </summary>
    private void ObserveParkedPlayback()
    {
        if (parkedPlayback is not { Media: { } media } suspended || !suspended.Expected)
            return;
        PlaybackSnapshot snapshot = suspended.Engine.Snapshot;
        if (suspended.ResumePosition is { } position)
        {
            if (snapshot.Seekable && snapshot.Length > 0 && snapshot.State == VLCState.Playing)
            {
                suspended.ResumePosition = null;
                if (position > 0 && position < snapshot.Length)
                    suspended.Engine.SeekAsync(position);
            }
        }
        // TickCount64 is in milliseconds. If the last save was at 50_000 and now is 60_001, the
        // difference is 10_001, so the position is saved and the timestamp reset.
        if (Environment.TickCount64 - parkedProgressSavedAt > 10_000)
        {
            parkedProgressSavedAt = Environment.TickCount64;
            CaptureOnDemandPosition(media, suspended.Channel, snapshot);
        }
    }

    private IEnumerable<PlaylistEntry> ParkedPlaybackConnections => SessionConnections(parkedPlayback);

    /// <summary>
    /// Connections held by the foreground session: the source of each running multiview tile, or,
    /// for expected non-local playback, the library entry matching playingProfileId; otherwise
    /// none.
    /// </summary>
    private IEnumerable<PlaylistEntry> CurrentPlaybackConnections =>
        multiView is { } surface
            ? surface.Tiles.Where(static t => !t.Stopped).Select(static t => t.Source)
            : expectingPlayback && playing is { } channel && !IsLocalPlayback(channel)
                ? libraries.Where(p => p.Id == playingProfileId)
                : Array.Empty<PlaylistEntry>();

    // One library connection remains local Mediathek exclusively. New TV,
    // Mediathek or stream-recording connections need a strictly spare provider
    // connection. Mini TV receives the same main-window preflight.
    private async Task<bool> EnsurePlaybackCapacityAsync(Channel channel, OnDemandPlayback? media)
    {
        // Local files use no provider connection. A request whose playlist is not in the library
        // is allowed without any check.
        if (IsLocalPlayback(channel))
            return true;
        PlaylistEntry? entry = libraries.FirstOrDefault(
            p => p.Id == (media?.PlaylistId ?? activeId));
        if (entry == null)
            return true;
        // True when the request is of the other kind than the foreground session, which would then
        // be parked with its connections, so those are checked and, if confirmed, closed; otherwise
        // the request replaces the foreground and the parked session is the one displaced.
        bool otherKind = (currentOnDemand != null || activePlaybackIsVod) != (media != null);
        // The connections of the session that would stay alongside the new one are combined with
        // recording connections and checked against the entry. A null result from Validate means a
        // spare connection exists.
        PlaylistEntry[] current = [.. (otherKind ? CurrentPlaybackConnections : ParkedPlaybackConnections)];
        string? shareError = MultiViewSources.Validate(entry, current.Concat(RecordingConnections), MultiViewSettings);
        if (shareError == null)
            return true;
        // If recordings alone already use up the capacity, closing playback cannot help, so the
        // request is refused without asking the user.
        if (MultiViewSources.Validate(entry, RecordingConnections, MultiViewSettings) != null)
        {
            Status.Text = Loc.T("Keine freie Verbindung: Eine laufende Aufnahme belegt die verfügbare Verbindung.");
            return false;
        }
        // The dialog names the kind of playback that would be closed. A request for on-demand
        // media always displaces Live TV, either the foreground or the parked session, and the
        // reverse holds for a Live TV request.
        PlaybackConnectionWindow dialog = new(media != null ? "Live-TV" : "Film-/Serienwiedergabe", entry.Name)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true || closing)
            return false;
        // For a request of the other kind, the foreground playback is stopped and its fields
        // cleared, so it is not parked. Otherwise the parked session is disposed, which frees its
        // connections.
        if (otherKind)
        {
            if (multiView != null)
                await CloseMultiViewAsync(true);
            await StopCurrentCoreAsync();
            playing = null;
            playingProfileId = null;
            currentOnDemand = null;
        }
        else
        {
            await DisposeParkedPlaybackAsync();
        }
        return true;
    }

    /// <summary>
    /// Applies the same rule as CurrentPlaybackConnections to a stored session, using the session's
    /// own PlaylistId. A null session holds no connections.
    /// </summary>
    private IEnumerable<PlaylistEntry> SessionConnections(PlaybackSession? session)
    {
        if (session == null)
            return Array.Empty<PlaylistEntry>();
        if (session.MultiView is { } surface)
            return surface.Tiles.Where(static t => !t.Stopped).Select(static t => t.Source);
        return session.Expected && session.Channel is { } channel && !IsLocalPlayback(channel)
            ? libraries.Where(p => p.Id == session.PlaylistId)
            : Array.Empty<PlaylistEntry>();
    }

    /// <summary>
    /// A channel counts as local only when its URL parses as an absolute file URI. Relative or
    /// unparseable URLs count as remote.
    /// </summary>
    private static bool IsLocalPlayback(Channel channel) =>
        Uri.TryCreate(channel.Url, UriKind.Absolute, out Uri? uri) && uri.IsFile;

    /// <summary>
    /// Saves the parked position while the engine still holds it. parkedPlayback is cleared before
    /// the first await, so other code no longer sees the session during teardown. A multiview
    /// surface is finished and removed from the player grid; a single engine is detached from its
    /// view before it is disposed.
    /// </summary>
    private async Task DisposeParkedPlaybackAsync()
    {
        if (parkedPlayback is not { } session)
            return;
        CaptureParkedOnDemandPosition();
        parkedPlayback = null;
        session.Engine.SetVolume(0);
        session.Video.SuspendOverlay();
        session.Video.Visibility = Visibility.Collapsed;
        if (session.MultiView is { } surface)
        {
            foreach (MultiViewTile tile in surface.Tiles)
                tile.SetAudible(false);
            await surface.FinishAsync(false);
            ((Grid)PlayerSurface.Child).Children.Remove(surface);
        }
        else
        {
            session.Video.MediaPlayer = null;
            await session.Engine.DisposeAsync();
        }
        if (session.TimeShift is { } timeShift)
            await timeShift.DisposeAsync();
        ((Grid)PlayerSurface.Child).Children.Remove(session.Video);
        session.Video.Dispose();
    }

    // Due playlists are refreshed while the main window is otherwise idle.
    private async Task RefreshDuePlaylistsAsync()
    {
        // Skipped during close, restore, an import, an automatic refresh already in progress, or
        // while any owned window is visible.
        if (closing || restoring || importCancellation != null || automaticRefreshCancellation != null ||
            OwnedWindows.Cast<Window>().Any(window => window.IsVisible))
        {
            return;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Picks the first due playlist that was not tried in the last 30 minutes. Attempts are
        // recorded whether they succeed or fail, so a failing source is retried every 30 minutes.
        // Only one playlist is refreshed per call.
        PlaylistEntry? due = libraries.FirstOrDefault(entry =>
            entry.RefreshDue(now) &&
            (!playlistRefreshAttempts.TryGetValue(entry.Id, out DateTimeOffset last) ||
             now - last >= TimeSpan.FromMinutes(30)));
        if (due != null)
            await RefreshPlaylistInBackgroundAsync(due.Id);
    }

    /// <summary>
    /// Reloads a playlist from its source off the UI thread. Returns true only when the new list
    /// was stored. Cancellation, an empty result or a load error leaves the previous list in place.
    /// </summary>
    public async Task<bool> RefreshPlaylistInBackgroundAsync(string id)
    {
        PlaylistEntry? entry = libraries.FirstOrDefault(item => item.Id == id);
        if (entry?.Playlist.Source == null || closing || restoring || importCancellation != null || automaticRefreshCancellation != null)
            return false;

        using CancellationTokenSource cancellation = new();
        // While this field is set, other automatic refreshes and this method's own entry check
        // refuse to start. The finally block clears the field only if it still holds this call's
        // source.
        automaticRefreshCancellation = cancellation;
        playlistRefreshAttempts[id] = DateTimeOffset.UtcNow;
        try
        {
            Playlist loaded = await Task.Run(
                () => entry.Playlist.Source.LoadAsync(null, cancellation.Token),
                cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // An empty result counts as a failure, so a bad download cannot replace a working list
            // with one that has no channels.
            if (loaded.Channels.Length == 0)
                throw new InvalidDataException("Die aktualisierte Playlist enthält keine Sender.");
            // Channels are grouped by country code on a worker thread, ready for use if this
            // playlist is the active one.
            Dictionary<string, Channel[]> groupedCountries = await Task.Run(() =>
                    loaded.Channels.GroupBy(ChannelCountries.GetCode)
                        .ToDictionary(group => group.Key, group => group.ToArray()),
                cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (closing) return false;

            // A manual edit or switch may have occurred while loading. Persist
            // only by stable playlist identity and only while it still owns its
            // original source.
            StoreActiveEntry();
            // The entry is looked up again by id because the library may have changed during the
            // awaits. The record is then replaced by a copy made with with, which keeps all its
            // other fields.
            PlaylistEntry? current = libraries.FirstOrDefault(item => item.Id == id);
            if (current == null || current.Playlist.Source != entry.Playlist.Source)
                return false;
            libraries[libraries.IndexOf(current)] = current with
            {
                Playlist = loaded,
                LastRefreshedUtc = DateTimeOffset.UtcNow
            };
            // Live views change only for the active playlist. activeId is checked again after the
            // country refresh because that call awaits.
            if (activeId == id)
            {
                playlist = loaded;
                countryChannels = groupedCountries;
                await RefreshCountryEntriesAsync();
                if (activeId == id)
                    await FilterAsync(false, false);
            }
            QueueSave();
            ShowPlaylistStatus();
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch
        {
            // The failure message is not shown while the window is closing.
            if (!closing)
                Status.Text = Loc.T("Playlist-Aktualisierung fehlgeschlagen · Bisherige Liste bleibt erhalten · " +
                                    "Neuer Versuch in 30 Minuten");
            return false;
        }
        finally
        {
            if (automaticRefreshCancellation == cancellation)
                automaticRefreshCancellation = null;
        }
    }

    private void StatusTextChanged(object? sender, EventArgs e) =>
        UpdateFooterVisibility();

    private void UpdateFooterVisibility()
    {
        // The footer duplicated spinner state, disk space and generic status
        // text, which made normal landscape Live-TV view look cluttered, so it
        // stays hidden; its members and event wiring are kept.
        footerAllowed = false;
        Footer.Visibility = footerAllowed
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Cancels every outstanding account lookup, since they all share this token source, then
    /// disposes the source and detaches the status-text listener.
    /// </summary>
    private void CancelFooterAccountRequest()
    {
        playlistAccountLifetime.Cancel();
        playlistAccountLifetime.Dispose();
        StatusTextProperty.RemoveValueChanged(Status, StatusTextChanged);
    }

    /// <summary>
    /// Returns one cached lookup task per playlist source. The cached task is reused unless refresh
    /// is requested and it has finished, so a refresh never starts a second lookup while one is
    /// still running. The entry must have a source.
    /// </summary>
    internal Task<XtreamAccountInfo> GetPlaylistAccountAsync(
        PlaylistEntry entry, bool refresh = false, XtreamReader? reader = null)
    {
        PlaylistSource source = entry.Playlist.Source!;
        if (playlistAccounts.TryGetValue(source, out Task<XtreamAccountInfo>? cached) &&
            (!refresh || !cached.IsCompleted))
        {
            return cached;
        }
        Task<XtreamAccountInfo> task = (reader ?? footerAccountReader).LoadAccountAsync(
            source.Location, source.Username ?? "",
            source.Password ?? "", playlistAccountLifetime.Token);
        playlistAccounts[source] = task;
        _ = UpdatePlaylistAccountAsync(entry, task);
        return task;
    }

    private async Task UpdatePlaylistAccountAsync(PlaylistEntry entry, Task<XtreamAccountInfo> task)
    {
        // A failed lookup is swallowed here; the header then reports the expiry as unavailable.
        // The header is updated only if this task is still the cached one for the active playlist,
        // so a replaced lookup cannot overwrite newer data.
        try { await task; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        if (closing || closed)
            return;
        if (ActiveEntry?.Playlist.Source == entry.Playlist.Source &&
            playlistAccounts.GetValueOrDefault(entry.Playlist.Source) == task)
        {
            UpdatePlaylistHeader();
        }
    }

    /// <summary>
    /// Starts account lookups for all Xtream playlists; their results go into the shared cache.
    /// </summary>
    private void WarmPlaylistAccounts()
    {
        foreach (PlaylistEntry entry in libraries.Where(item =>
            item.Playlist.Source?.Kind == "xtream"))
        {
            _ = GetPlaylistAccountAsync(entry);
        }
    }

    private void ShowPlaylistStatus()
    {
        if (ActiveEntry?.Playlist?.Source?.Kind == "xtream")
            _ = GetPlaylistAccountAsync(ActiveEntry);
        UpdatePlaylistHeader();
        Status.Text = "";
        UpdateFooterVisibility();
    }

    private void UpdatePlaylistHeader()
    {
        if (ActiveEntry is not { } entry)
        {
            ActivePlaylistName.Text = Loc.T("Keine Playlist geladen");
            ActivePlaylistDetails.Text = "";
            ActivePlaylistDetails.ToolTip = null;
            ActivePlaylistDetails.Visibility = Visibility.Collapsed;
            return;
        }
        PlaylistSource? source = entry.Playlist.Source;
        // For example, an "url" source shows as M3U, and an unknown or missing kind shows as
        // Playlist.
        string type = source?.Kind switch
        {
            "xtream" => "Xtream",
            "file" => Loc.T("M3U-Datei"),
            "url" => "M3U",
            _ => "Playlist"
        };
        ActivePlaylistName.Text = entry.Name;
        string details = type + " · " + Loc.F("{0} Sender", entry.Playlist.Channels.Length.ToString("N0", Loc.Culture));
        string expiry = "";
        if (source?.Kind == "xtream")
        {
            Task<XtreamAccountInfo>? task = playlistAccounts.GetValueOrDefault(source);
            // Result is read only after the task has completed successfully, so a pending or
            // failed lookup never blocks here or throws.
            XtreamAccountInfo? account = task?.IsCompletedSuccessfully == true ? task.Result : null;
            if (account?.ExpiresAtUtc is { } expires)
            {
                const string format = "dd.MM.yyyy - HH:mm";
                // The time is converted to local time. English uses a month-first format;
                // otherwise day-first is used.
                expiry = Loc.F(expires <= DateTimeOffset.UtcNow ? "Abgelaufen am {0}" : "Gültig bis {0}",
                    expires.ToLocalTime().ToString(Loc.English ? "MM/dd/yyyy - HH:mm" : format, Loc.Culture));
            }
            else
            {
                // Cases in order: the server reports no expiry, an account without a date, a
                // finished lookup with no account, and a lookup still pending.
                expiry = Loc.T(account?.NoExpiry == true ? "Ohne Ablaufdatum" :
                    account != null ? "Kein Ablaufdatum übermittelt" :
                    task?.IsCompleted == true ? "Ablaufdatum nicht verfügbar" :
                    "Ablaufdatum wird geprüft …");
            }
        }
        ActivePlaylistDetails.Inlines.Clear();
        ActivePlaylistDetails.Inlines.Add(new System.Windows.Documents.Run(details));
        if (expiry.Length > 0)
        {
            ActivePlaylistDetails.Inlines.Add(new System.Windows.Documents.Run(" · "));
            ActivePlaylistDetails.Inlines.Add(new System.Windows.Documents.Run(expiry)
            { FontStyle = FontStyles.Italic });
        }
        string tooltip = details + (expiry.Length > 0 ? " · " + expiry : "");
        ActivePlaylistDetails.ToolTip = tooltip;
        ActivePlaylistDetails.Visibility = Visibility.Visible;
        // Screen readers hear the playlist name, details, expiry and the switch action together.
        AutomationProperties.SetName(PlaylistSelector,
            ActivePlaylistName.Text + ". " + tooltip + ". " + Loc.T("Playlist wechseln"));
    }

    /// <summary>
    /// Ignored unless the library still holds this entry with the same source. Otherwise the known
    /// account replaces any cached lookup, and the header is refreshed if the entry is the active
    /// playlist.
    /// </summary>
    internal void RememberPlaylistAccount(PlaylistEntry entry, XtreamAccountInfo account)
    {
        PlaylistSource? source = entry.Playlist.Source;
        if (source == null ||
            !libraries.Any(item => item.Id == entry.Id && item.Playlist.Source == source))
        {
            return;
        }
        // Play/Renew publishes the exact expiry returned by the server. Any
        // optional startup snapshot may still be in flight; replace it because
        // its value cannot be the newer post-renewal account state.
        playlistAccounts[source] = Task.FromResult(account);
        if (ActiveEntry?.Playlist.Source == source)
            UpdatePlaylistHeader();
    }

    private async void Popout_Click(object sender, RoutedEventArgs e) =>
        await OpenFloatingPlayerAsync();

    /// <summary>
    /// Moves PlayerSurface out of PlayerColumn into a new floating window. It returns early when
    /// nothing is playing, a move is already running or the window is closing, and an existing
    /// floating window is only activated. Videos stay suspended during the move and resume after
    /// the window has shown and the dispatcher has reached Loaded priority. With show false, the
    /// window is not shown and the videos stay suspended.
    /// </summary>
    internal async Task OpenFloatingPlayerAsync(bool show = true)
    {
        if (playing == null || movingVideo || closing) return;
        if (floatingPlayer != null)
        {
            if (show) floatingPlayer.Activate();
            return;
        }

        if (fullscreen) ToggleFullscreen();
        VideoOverlay.CancelPendingClick();
        Video.SuspendOverlay();
        multiView?.SuspendVideos();
        movingVideo = true;

        try
        {
            // One video view, one source and one engine remain the hard rule.
            FloatingPlayerWindow window = floatingPlayer = new(floatingPlacement);
            window.CenterOver(PlayerSurface.IsVisible ? PlayerSurface : this);
            window.DockRequested += FloatingDockRequested;

            PlayerColumn.Children.Remove(PlayerSurface);
            window.Content = UiText.O(PlayerSurface);
            FloatingResize.Visibility = FloatingDrag.Visibility = Visibility.Visible;
            UpdateFloatingPin();
            UpdateMiniPlayer();
            ShowFloatingControls();
            ConfigureFloatingMultiView();
            if (show && !closing)
            {
                window.Show();
                await Dispatcher.Yield(DispatcherPriority.Loaded);
                Video.ResumeOverlay();
                multiView?.ResumeVideos();
                ShowFloatingControls();
            }
        }
        catch
        {
            movingVideo = false;
            // On failure the player is docked back into the main window and an error status is
            // shown.
            await DockFloatingPlayerAsync();
            Status.Text = Loc.T("Das separate Videofenster konnte nicht geöffnet werden.");
        }
        finally { movingVideo = false; }
    }
}
