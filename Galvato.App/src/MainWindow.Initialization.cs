/*
 * Runs the main window's one-time startup and hosts three playback helpers: showing the on-demand
 * library, playing a finished recording, and reconnecting a dropped stream. InitializeAsync starts
 * the playback engine, then waits for backup recovery and the saved library state. It copies
 * stored settings into window fields and applies the active playlist. It then restores the saved
 * view, schedules background warm-ups and update checks, and either imports a file named on the
 * command line or loads the programme guide. ReconnectPlaybackCoreAsync waits on
 * playbackSessionChanges and rechecks that its captured controller, generation and session request
 * still match before replaying.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using Galvato.Core;
using Velopack;

namespace Galvato.App;

public partial class MainWindow : Window
{
    private async void InitializeAsync(object sender, RoutedEventArgs e)
    {
        // Unsubscribe first so startup runs only once even if Loaded fires again.
        Loaded -= InitializeAsync;
        restoring = true; Status.Text = Loc.T("Senderliste wird vorbereitet …");
        // Engine start-up begins before the library awaits, so both proceed in parallel; the task
        // is kept in engineReady.
        engineReady = InitializePlaybackAsync();
        try
        {
            await backupRecovery;
            var state = await libraryReady;
            if (state is not null && !closing)
            {
            MultiViewSettings = state.MultiView ?? new();
            programmeInfoCollapsed = state.ProgrammeInfoCollapsed;
            history = new WatchHistory(state.History);
            hidePlaylistSeparators = state.HidePlaylistSeparators;
            shareCountryFilter = state.ShareCountryFilter;
            SearchCurrentProgrammes = state.SearchCurrentProgrammes;
            UpdateChannelSearchLabel();
            AudioOutputSelection.Select(state.AudioDevice);
            SetSidebarWidth(state.SidebarWidth, false);
            // A stored audio mode that is not a defined enum value falls back to the default.
            audioMode = Enum.IsDefined(state.AudioMode) ? state.AudioMode : default;
            playback?.SetAudioMode(audioMode);
            bundleChannels = state.BundleChannels;
            automaticQuality = state.AutomaticQuality;
            preferredQuality = state.PreferredQuality;
            countryAliases = state.CountryAliases ?? new(StringComparer.OrdinalIgnoreCase);
            ChannelCountries.SetAliases(countryAliases);
            Appearance = state.Appearance ?? new();
            SetTheme(state.LightTheme);
            RestoreVolumeLimit(state.ExperimentalVolumeBoost);
            Volume.Value = Math.Clamp(state.Volume, 0, Volume.Maximum);
            // Volume to restore on unmute: a saved volume above 0 is reused, otherwise
            // LastAudibleVolume clamped to at least 1, so 0 and 0 give 1.
            previousAudibleVolume = state.Volume > 0 ? Volume.Value : Math.Clamp(state.LastAudibleVolume, 1, Volume.Maximum);
            // Only the five listed cache sizes survive; any other stored value, such as 2000,
            // becomes 1500.
            cacheMs = state.CacheMs is 500 or 1500 or 3000 or 6000 or 10000 ? state.CacheMs : 1500;
            var initialEpg = Path.Combine(AppContext.BaseDirectory, "initial-epg.txt");
            // An initial-epg.txt beside the executable supplies a trimmed guide URL; without the
            // file it is null.
            string? initialEpgUrl = File.Exists(initialEpg) ? (await File.ReadAllTextAsync(initialEpg)).Trim() : null;
            libraries.AddRange(state.GetPlaylists(initialEpgUrl));
            WarmPlaylistAccounts();
            // If the saved active id matches no playlist, the first playlist is used.
            var activeEntry = libraries.FirstOrDefault(item => item.Id == state.ActiveId) ?? libraries.FirstOrDefault();
            if (activeEntry is not null)
            {
                activeId = activeEntry.Id; favorites = new(activeEntry.Favorites, StringComparer.Ordinal);
                await ApplyPlaylistAsync(activeEntry.Playlist);
            }
            // State without a Playlists collection but with an entry marks a legacy import; at the
            // end of startup this triggers a refresh of a playlist that has a source.
            migratedLegacy = state.Playlists is null && activeEntry is not null;
            }
            ShowPlaylistStatus();
            await viewReady;
            if (!closing) ViewRestored = RestoreSavedViewAsync();
        }
        catch
        {
            // Any failure while restoring lands here; the finally block still clears the restoring
            // flag.
            libraryLoadFailed = true;
            Status.Text = Loc.T("Die gespeicherte Liste konnte nicht gelesen werden. Du kannst sie erneut importieren.");
        }
        finally
        {
            // Runs on success and failure alike, so buffer buttons and history expiry never stay
            // in restore mode.
            restoring = false; UpdateBufferButtons(); ExpireHistory();
            if (!closing) await NativeTheme.RevealRenderedAsync(this);
        }
        // Closing may have begun during any of the awaits above; no further work is scheduled
        // then.
        if (closing) return;
        // Rich surfaces should render while the channel list is moving instead of
        // stealing frames from the first live signal.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => PopupRenderingWarmup.Start());
        if (Environment.GetEnvironmentVariable("GALVATO_DEVELOPMENT") == "1" &&
            Environment.GetCommandLineArgs().Contains("--recordings"))
            LiveTools_Click(this, new());
        ScheduleLibraryPreload();
        SchedulePanePreparation();
        if (updater.IsInstalled)
        {
            updateTimer.Start();
            CheckUpdatesAsync(true);
        }
        // The first command-line argument after the executable path that names an existing file is
        // imported instead of loading the guide.
        var file = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(File.Exists);
        if (file is not null)
        {
            if (!closing) await ImportAsync((p, t) => PlaylistReader.FromFileAsync(file, p, t), null, null, null, true, true);
        }
        else if (!closing)
        {
            LoadEpgAsync(false); if (migratedLegacy && ActiveEntry?.Playlist.Source is not null) await RefreshActivePlaylistAsync();
        }
    }

    private async Task ShowVodLibrariesAsync()
    {
        if (fullscreen) ToggleFullscreen();
        // Captured before the panes collapse; the mini player is updated only when the library was
        // not already being browsed.
        var enteringLibrary = !browsingLibrary;
        CollapsePanes(VodLibrary);
        VodLibrary.Visibility = Visibility.Visible;
        if (enteringLibrary) UpdateMiniPlayer();
        MarkNavigation(MoviesNav);
        await vodReady;
        // On-demand playback is paused on entering the library unless background play is enabled.
        if (!Experience.PlayInBackground && currentOnDemand is not null && playback?.Snapshot.State == VLCState.Playing)
            await playback.SetPausedAsync(true);
        await VodLibrary.LoadHubAsync();
    }

    internal async Task PlayRecordingAsync(ScheduledProgramme item)
    {
        // Prefer the current plan entry with the same Id so its latest file path is used;
        // otherwise keep the passed item.
        item = ProgrammePlans.FirstOrDefault(p => p.Id == item.Id) ?? item;
        if (item.FilePath is null || !File.Exists(item.FilePath))
            throw new InvalidDataException("Aufnahmedatei nicht gefunden.");
        playerOrigin = PlayerOrigin.Recordings;
        // Plays a copy of the channel whose URL is the file URI, with variants cleared; the last
        // title argument is the extension without its dot, e.g. "ts" for "show.ts".
        await PlayChannelAsync(item.Channel with
        {
            Url = new Uri(item.FilePath).AbsoluteUri,
            Variants = null,
        }, new OnDemandPlayback(
            item.PlaylistId,
            new OnDemandTitle(
                "recording-" + item.Id,
                OnDemandKind.Movie,
                item.Programme.Title,
                "Aufnahmen",
                null, null, null, null, null,
                Path.GetExtension(item.FilePath).TrimStart('.'))));
    }

    private async Task ReconnectPlaybackCoreAsync()
    {
        var controller = playback;
        if (controller is null) return;
        var channel = playing;
        if (channel is null || closing || !expectingPlayback || recovery.IsBlocked) return;
        // Snapshots compared after the wait detect a switch or new session that started meanwhile.
        var generation = switchGeneration;
        var sessionRequest = playbackSessionRequest;
        using var cancellation = new CancellationTokenSource();
        // Published so other code can cancel this attempt; it is cleared in finally only if still
        // this attempt's source.
        reconnectCancellation = cancellation;
        var entered = false;
        try
        {
            await playbackSessionChanges.WaitAsync(cancellation.Token);
            entered = true;
            // Recheck after acquiring, since anything may have changed while waiting.
            if (closing || !expectingPlayback || !ReferenceEquals(controller, playback) ||
                generation != switchGeneration || sessionRequest != playbackSessionRequest ||
                recovery.IsBlocked || pendingPause == true ||
                controller.Snapshot.State == VLCState.Paused)
                return;
            if (currentOnDemand is { } onDemand)
            {
                // Resume from the live position if above 0, else keep an existing resume point,
                // else use stored progress keyed "playlistId/mediaId".
                if (controller.Snapshot.Position > 0)
                    resumePosition = controller.Snapshot.Position;
                else if (resumePosition is null)
                    resumePosition = vodProgress.GetValueOrDefault($"{onDemand.PlaylistId}/{onDemand.MediaId}")?.PositionMs;
            }
            switching = true;
            TransitionCover.Visibility = Visibility.Visible;
            ShowPlaybackStatus(true);
            if (sourceProblem is null)
            {
                // Attempts are shown as at least 1, so 0 attempts reads "1/3".
                TransitionText.Text = PlaybackStatus.Text =
                    Loc.T($"Verbindung wird wiederhergestellt · Versuch {Math.Max(1, recovery.Attempts)}/3");
            }
            else
            {
                TransitionText.Text = Loc.T("Sender nicht erreichbar");
                PlaybackStatus.Text = Notice([sourceProblem, $"Neuer Versuch {Math.Max(1, recovery.Attempts)}/3"]);
            }
            RecordPlaybackMetric("reconnect_attempt", Math.Max(1, recovery.Attempts));
            if (timeShift is null) ResetLiveDelay();
            // Time-shifted playback uses the shift URL; live uses cacheMs and on-demand uses 500;
            // the third argument is true only for plain live.
            await controller.PlayAsync(
                timeShift is { } shift ? channel with { Url = shift.Url } : channel,
                currentOnDemand is null ? cacheMs : 500,
                currentOnDemand is null && timeShift is null,
                currentOnDemand is null ? null : Experience,
                cancellation.Token,
                false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch
        {
        }
        finally
        {
            // A newer switch owns the switching flag, so only the same generation clears it.
            if (generation == switchGeneration) switching = false;
            // Release only after a successful wait, keeping the wait and release counts paired.
            if (entered) playbackSessionChanges.Release();
            if (ReferenceEquals(reconnectCancellation, cancellation)) reconnectCancellation = null;
        }
    }
}
