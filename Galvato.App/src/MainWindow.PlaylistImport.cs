/*
 * Removes playlists, imports new or replacement playlists in the background, and builds a language
 * summary for on-demand titles. Removal and import share the importCancellation field as a busy
 * flag: removal refuses while it is set, a second import is turned away, and the finally block
 * clears it. Both cancel any automatic refresh before changing the libraries list. Removal stops
 * playback tied to the playlist before removing the entry, then falls back to the first remaining
 * playlist or an empty one. The language summary reads catalogue files off the UI thread and
 * caches one load task per file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Galvato.Core;
using Microsoft.Win32;
using System.Xaml;
using NAudio.Wave;

namespace Galvato.App;

public partial class MainWindow
{
    internal async Task<bool> RemovePlaylistAsync(string id)
    {
        // Refusing during an import keeps removal from changing the libraries list while an import
        // is about to add to it or replace an entry.
        if (restoring || closing || importCancellation is not null) return false;
        if (libraries.FirstOrDefault(x => x.Id == id) is null) return false;
        automaticRefreshCancellation?.Cancel();
        // Parked playback counts as using the playlist if it belongs to it directly or if any
        // multi-view tile does.
        if (parkedPlayback is { } parked && (parked.PlaylistId == id || parked.MultiView?.Tiles.Any(x => x.PlaylistId == id) == true)) await DisposeParkedPlaybackAsync();
        if (playingProfileId == id)
        {
            CaptureOnDemandPosition();
            CancelNextEpisode();
            HideSeekNotice();
            ResetVideoFeedback();
            VodControls.Reset();
            currentOnDemand = null;
            resumePosition = null;
            pendingPause = null;
            VodControls.IsOnDemand = false;
            switchGeneration++;
            expectingPlayback = switching = false;
            // Both stops are started here but awaited only at the end, so they run at the same
            // time while the UI is reset at once.
            var stopPlayback = playback?.StopAsync() ?? Task.CompletedTask;
            var stopTimeShift = StopTimeShiftAsync();
            playing = null;
            playingProfileId = null;
            NowPlaying.Text = Loc.T("Kein Sender ausgewählt");
            NowPlayingFlag.Visibility = Visibility.Collapsed;
            StreamInfo.Text = "";
            Video.Visibility = Visibility.Collapsed;
            Welcome.Visibility = Visibility.Visible;
            PlaybackStatus.Text = Loc.T("Wiedergabe gestoppt");
            PlayButton.Content = UiText.O("▶ Abspielen");
            UpdateMiniPlayer();
            await Task.WhenAll(stopPlayback, stopTimeShift);
        }
        // Any refresh-attempt counter for the id is dropped along with the entry.
        libraries.RemoveAll(x => x.Id == id);
        playlistRefreshAttempts.Remove(id);
        if (activeId == id)
        {
            epgCancellation?.Cancel();
            activeId = null;
            playlist = null;
            favorites.Clear();
            epg = null;
            loadedEpgUrl = loadedEpgProfile = null;
            ChannelPresentation.Set(null);
            // With other playlists left, the first one in list order becomes active.
            if (libraries.FirstOrDefault() is { } next)
            {
                await SwitchPlaylistAsync(next.Id);
            }
            else
            {
                // The empty placeholder clears the channel display, and playlist is then left null
                // as when nothing is loaded.
                await ApplyPlaylistAsync(new Playlist(Array.Empty<Channel>(), "Keine Playlist", 0));
                playlist = null;
                EpgDetails = EpgStatus.Text = Loc.T("EPG nicht eingerichtet");
            }
        }
        UpdateFavorite();
        UpdateProgrammeSummary();
        await SaveAsync();
        ShowPlaylistStatus();
        return true;
    }

    /// <summary>
    /// The read delegate runs on the thread pool. A replacingId that matches an existing entry
    /// updates it in place, and any other value adds a new entry.
    /// </summary>
    private async Task<bool> ImportReplacementAsync(Func<IProgress<ImportProgress>, CancellationToken, Task<Playlist>> read, string? replacingId, string name, string[]? epgSources, bool autoRefresh, bool germanEpgSupplement)
    {
        if (restoring || closing) { SetImportStatus("Der Player wird noch vorbereitet. Bitte kurz warten."); return false; }
        if (importCancellation is not null) { SetImportStatus("Ein Import läuft bereits. Du kannst ihn abbrechen."); return false; }
        automaticRefreshCancellation?.Cancel();
        // The using scope outlives the finally block, so the field is cleared before the source is
        // disposed.
        using var cancellation = new CancellationTokenSource();
        importCancellation = cancellation;
        CancelImport.Visibility = ImportBar.Visibility = Visibility.Visible;
        SetImportStatus("Playlist wird im Hintergrund geladen …");
        try
        {
            // Progress is created on the UI thread, so callbacks run there. For example, Bytes 512
            // of Total 2048 sets the bar to 25, and a missing or zero Total makes it indeterminate
            // at 0.
            var progress = new Progress<ImportProgress>(p => { ProgressBar.IsIndeterminate = p.Total is not > 0; ProgressBar.Value = p.Total is > 0 ? p.Bytes * 100d / p.Total.Value : 0; ReportImportProgress(cancellation, p); });
            var imported = await Task.Run(() => read(progress, cancellation.Token), cancellation.Token);
            // A cancel that arrives just after reading finishes still stops the import before any
            // state changes.
            cancellation.Token.ThrowIfCancellationRequested();
            if (closing) return false;
            // The exception is caught below and its message shown, and libraries stay as they
            // were.
            if (imported.Channels.Length == 0) throw new InvalidDataException("Die Playlist enthält keine Sender. Bisherige Liste bleibt erhalten.");
            StoreActiveEntry();
            var existing = libraries.FirstOrDefault(x => x.Id == replacingId);
            // A new entry gets a 32-character GUID id and uses the imported name when none is
            // given. Its EPG URL is the first given source or the playlist's own, and the source
            // list is kept only when it is non-empty. A replacement keeps every field except the
            // playlist and the refresh time.
            var entry = existing is null
                ? new PlaylistEntry(Guid.NewGuid().ToString("N"), string.IsNullOrWhiteSpace(name) ? imported.Name : name.Trim(), imported, Array.Empty<string>(), epgSources?.FirstOrDefault() ?? imported.EpgUrl, null, epgSources is { Length: > 0 } ? epgSources : null, autoRefresh, DateTimeOffset.UtcNow, null, germanEpgSupplement)
                : existing with { Playlist = imported, LastRefreshedUtc = DateTimeOffset.UtcNow };
            if (existing is null) libraries.Add(entry); else libraries[libraries.IndexOf(existing)] = entry;
            activeId = entry.Id;
            favorites = new HashSet<string>(entry.Favorites, StringComparer.Ordinal);
            await ApplyPlaylistAsync(imported);
            SetImportStatus($"{imported.Channels.Length:N0} Sender geladen · {imported.Name}" + (imported.Skipped > 0 ? $" · {imported.Skipped:N0} ungültige Einträge übersprungen" : ""));
            // Skipping the general status when entries were skipped keeps the skip count visible.
            if (imported.Skipped == 0) ShowPlaylistStatus();
            libraryLoadFailed = false;
            QueueSave();
            // EPG loading is not awaited, so the import reports success without waiting for it.
            _ = LoadEpgAsync(false);
            return true;
        }
        catch (OperationCanceledException) { if (!closing) SetImportStatus("Import abgebrochen · Bisherige Liste unverändert"); }
        catch (InvalidDataException ex) { SetImportStatus(ex.Message); }
        catch (IOException) { SetImportStatus("Die Datei konnte nicht gelesen werden. Dateipfad und Zugriffsrechte prüfen."); }
        catch (HttpRequestException) { SetImportStatus("Der Anbieter ist nicht erreichbar. Verbindung und Serveradresse prüfen."); }
        catch { SetImportStatus("Import fehlgeschlagen. Bitte Datei, Link oder Zugang prüfen."); }
        finally { importCancellation = null; CancelImport.Visibility = ImportBar.Visibility = Visibility.Collapsed; }
        return false;
    }

    /// <summary>
    /// Offline download data wins; after that comes the indexed catalogue, and then a summary built
    /// from the title alone.
    /// </summary>
    private async Task<string> DownloadLanguageSummaryAsync(string playlistId, OnDemandTitle title)
    {
        var offline = VodLibrary.Hub.DownloadLanguages(playlistId, title);
        if (offline is not null) return offline;

        // Catalogue files are parsed once and then kept for as long as the file
        // timestamp stays unchanged.
        var fallback = MediaCenter.FormatAvailableLanguages(new[] { title }, title.CountryCode);
        var source = Playlists.FirstOrDefault(profile => profile.Id == playlistId)?.Playlist.Source;
        if (source is null) return fallback;
        try
        {
            var path = Path.Combine(DataDirectory, "vod", OnDemandCatalogCache.Key(source, title.Kind) + ".dat");
            var timestamp = File.GetLastWriteTimeUtc(path);
            // The task itself is cached, so callers arriving during a load share it, and a changed
            // file timestamp starts a new load.
            if (!downloadLanguageIndexes.TryGetValue(path, out var cached) || cached.Timestamp != timestamp)
            {
                var task = Task.Run(async () =>
                {
                    try
                    {
                        var catalogue = await new PrivateJsonStore<OnDemandCatalog>(path, typeInfo: CoreJsonContext.Default.OnDemandCatalog).LoadAsync();
                        return catalogue is null ? null : new DiscoveryMatchIndex(catalogue.Titles);
                    }
                    catch { return null; }
                });
                cached = (timestamp, task);
                downloadLanguageIndexes[path] = cached;
            }
            var index = await cached.Task;
            return index is null ? fallback : MediaCenter.FormatAvailableLanguages(index.Versions(title), title.CountryCode);
        }
        catch { return fallback; }
    }
}
