/*
 * Gathers, exports and restores the window's persisted state, and builds cached channel-browser
 * data on background tasks. RefreshBackgroundRecorderAsync reloads the programme plan from disk
 * unless it was edited meanwhile, then hands it to the background recorder with a per-source count
 * of busy connections. CreateBackupAsync snapshots library state and on-demand preferences,
 * optionally without stream sources, and ExportBackupAsync encrypts that snapshot to a file.
 * ApplyBackupStateAsync writes a state back into the window's fields while `restoring` is set,
 * then saves. PrepareBrowserIndex and PrepareCollapsedRows memoize their tasks in browserIndexes
 * and index.CollapsedRows, and both observe browserIndexCancellation.
 */
using System.IO;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using Galvato.Core;
using LibVLCSharp.Shared;
using NAudio.Wave;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galvato.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Re-reads the persisted programme plan and hands the current plan, used connections and
    /// process identity to the background recorder, then updates the hint shown with programmes.
    /// </summary>
    async Task RefreshBackgroundRecorderAsync()
    {
        if (!BackgroundRecordingRuntime.Enabled)
            return;
        // Waits for any pending programme save so the load below reads what was last written.
        await programmesSaving;
        // The revision is captured before the asynchronous load; if the schedule is edited
        // meanwhile, the check below keeps the in-memory edits instead of replacing them with the
        // disk copy.
        int revision = programmeSchedule.Revision;
        var refreshedStore = new ProgrammePlanStore(DataDirectory);
        var loaded = await refreshedStore.LoadAsync() ?? [];
        if (revision == programmeSchedule.Revision)
        {
            programmeStore = refreshedStore;
            // Plans are compared through their JSON form, with the loaded list sorted newest start
            // first, so the schedule is replaced and ProgrammesChanged raised only when content or
            // that order differs.
            if (JsonSerializer.Serialize(programmeSchedule.Snapshot()) != JsonSerializer.Serialize(loaded.OrderByDescending(p => p.Programme.Start)))
            {
                programmeSchedule = new(loaded, false);
                ProgrammesChanged?.Invoke();
            }
        }
        // The recorder is created on first use and reused afterwards.
        backgroundRecorder ??= new(DataDirectory);
        // Counts busy connections per source identity: current and parked playback, plus each
        // planned programme whose recording uses a provider connection. For example, a playlist
        // that is playing and also has one such recording maps to 2. Programmes whose playlist no
        // longer exists drop out through OfType.
        var usedConnections = CurrentPlaybackConnections.Concat(ParkedPlaybackConnections)
            .Concat(programmeSchedule.Snapshot().Where(p => recordings.TryGetValue(p.Id, out var x) && x.UsesProviderConnection)
                .Select(p => libraries.FirstOrDefault(l => l.Id == p.PlaylistId)).OfType<PlaylistEntry>())
            .GroupBy(MultiViewSources.Identity).ToDictionary(g => g.Key, g => g.Count());
        // The process id and this process's start time in UTC ticks are passed with the settings;
        // the Process handle is disposed at the end of the method.
        using var current = Process.GetCurrentProcess();
        await backgroundRecorder.EnsureAsync(new(RecordDirectory, RecordingSettings, MultiViewSettings, usedConnections,
            Environment.ProcessId, current.StartTime.ToUniversalTime().Ticks), programmeSchedule.Snapshot());
        var status = await backgroundRecorder.ReadStatusAsync();
        // Hint priority: the recorder's own error, then the status error only if the status was
        // updated under 15 s ago, else the default text. A status error written 20 s ago is
        // ignored.
        var hint = backgroundRecorder.Error
            ?? ((status is not null && DateTimeOffset.UtcNow - status.UpdatedAt < TimeSpan.FromSeconds(15))
                ? status.Error : null)
            ?? "Geplante Aufnahmen laufen auch bei geschlossenem Fenster. Zum Aufwecken in Windows angemeldet bleiben.";
        // The event is raised only when the hint text actually changes.
        if (hint != backgroundRecordingHint)
        {
            backgroundRecordingHint = hint;
            ProgrammesChanged?.Invoke();
        }
    }
    /// <summary>
    /// StoreActiveEntry runs first so edits to the active playlist are in libraries before the list
    /// is copied into the state.
    /// </summary>
    LibraryState CurrentLibraryState()
    {
        StoreActiveEntry();
        return new(null, [], (int)Volume.Value, cacheMs, [.. libraries], activeId, (int)previousAudibleVolume, lightTheme, hidePlaylistSeparators, bundleChannels, automaticQuality,
            preferredQuality, countryAliases, sidebarWidth, audioMode, GetHistory(), experimentalVolumeBoost, MultiViewSettings, programmeInfoCollapsed,
            Loc.Language, shareCountryFilter, AudioOutputSelection.DeviceId, Appearance, SearchCurrentProgrammes);
    }
    /// <summary>
    /// Waits for vodReady and captures the on-demand positions of the current and parked players,
    /// so the progress copied below includes them.
    /// </summary>
    public async Task<ApplicationBackup> CreateBackupAsync(bool includeSources)
    {
        await vodReady;
        CaptureOnDemandPosition();
        CaptureParkedOnDemandPosition();
        var state = CurrentLibraryState();
        // Only channels with user state are kept, by name, group and EPG id, so the list carries no stream addresses.
        var playlistMedia = libraries.Select(l => new PlaylistPreference(l.Id, l.Name, [.. l.Playlist.Channels
            .Select(c => new ChannelPreference(c.Name, c.Group, c.EpgId, l.Favorites.Contains(c.Url), l.FavoriteGroups?.GetValueOrDefault(c.Url), [.. (l.PinnedChannels ?? []).Where(p => p.Urls.Contains(c.Url)).Select(p => p.Category)]))
            .Where(p => p.Favorite || p.FavoriteGroup is not null || p.TopCategories is { Length: > 0 })], l.PinnedCategories, l.CategoryNames)).ToArray();
        var bookmarks = mediaBookmarks.Values.ToArray();
        var progress = vodProgress.Values.ToArray();
        // Without sources, playlists, favorites and history are stripped so the backup carries no
        // stream addresses; bookmarks and progress hold none.
        if (!includeSources)
        {
            state = state with { Playlists = [], Playlist = null, Favorites = [], History = [] };
        }
        var media = new OnDemandPreferences(DownloadDirectory, progress, floatingPlayer?.Placement ?? floatingPlacement,
            bookmarks, Experience, [.. trackPreferences.Values], RecordingSettings, new(countryFilters));
        // The first argument is a format version, fixed at 1.
        return new(1, DateTimeOffset.UtcNow, includeSources, state, media, playlistMedia);
    }
    public async Task ExportBackupAsync(string path, string password, bool includeSources)
    {
        var backup = await CreateBackupAsync(includeSources);
        // Encryption and writing run on the thread pool, away from the UI thread.
        await Task.Run(() => EncryptedBackup.WriteAsync(path, backup, password));
    }

    /// <summary>
    /// Cancels automatic refresh and stops the save timer so no save runs on half-applied state;
    /// `restoring` stays set throughout and is cleared in finally even on failure. With
    /// replaceMedia false, backup entries overwrite matching keys and all others are kept.
    /// </summary>
    async Task ApplyBackupStateAsync(LibraryState state, OnDemandPreferences media, bool replaceMedia)
    {
        automaticRefreshCancellation?.Cancel();
        saveTimer.Stop();
        restoring = true;
        try
        {
            libraries.Clear();
            libraries.AddRange(state.GetPlaylists());
            activeId = state.ActiveId;
            if (replaceMedia)
            {
                vodProgress.Clear();
                mediaBookmarks.Clear();
                trackPreferences.Clear();
                countryFilters.Clear();
            }
            foreach (var filter in media.CountryFilters ?? [])
                countryFilters[filter.Key] = filter.Value;
            // Keys are playlist id, "/", then media id; bookmarks use MediaLibrary.Key of the
            // title and tracks the title id.
            foreach (var item in media.Progress)
                vodProgress[item.PlaylistId + "/" + item.MediaId] = item;
            foreach (var bookmark in media.Bookmarks ?? [])
                mediaBookmarks[bookmark.PlaylistId + "/" + MediaLibrary.Key(bookmark.Title)] = bookmark;
            foreach (var item in media.Tracks ?? [])
                trackPreferences[item.PlaylistId + "/" + item.TitleId] = item;
            // Cover width is clamped to 150–300, defaulting to 185 when missing; a stored 400
            // becomes 300.
            Experience = (media.Experience ?? new())
                with { CoverWidth = Math.Clamp(media.Experience?.CoverWidth ?? 185, 150, 300) };
            floatingPlacement = media.FloatingPlayer;
            RecordingSettings = NormalizeRecordingPreferences(media.Recording);
            MultiViewSettings = state.MultiView ?? new(MultiViewSourceMode.Current);
            programmeInfoCollapsed = state.ProgrammeInfoCollapsed;
            history = new WatchHistory(state.History);
            hidePlaylistSeparators = state.HidePlaylistSeparators;
            shareCountryFilter = state.ShareCountryFilter;
            SearchCurrentProgrammes = state.SearchCurrentProgrammes;
            ResetProgrammeSearch();
            UpdateChannelSearchLabel();
            AudioOutputSelection.Select(state.AudioDevice);
            SetSidebarWidth(state.SidebarWidth, false);
            SetAudioMode(state.AudioMode);
            Appearance = state.Appearance ?? new();
            SetTheme(state.LightTheme);
            // Only "de" and "en" are applied; any other value keeps the current language.
            if (state.Language is "de" or "en")
                SetUiLanguage(state.Language);
            bundleChannels = state.BundleChannels;
            automaticQuality = state.AutomaticQuality;
            preferredQuality = state.PreferredQuality;
            countryAliases = state.CountryAliases ?? [];
            ChannelCountries.SetAliases(countryAliases);
            RestoreVolumeLimit(state.ExperimentalVolumeBoost);
            // Volume is clamped to 0..Volume.Maximum, and the last audible volume to at least 1.
            Volume.Value = Math.Clamp(state.Volume, 0, Volume.Maximum);
            previousAudibleVolume = Math.Clamp(state.LastAudibleVolume, 1, Volume.Maximum);
            // Only the five listed cache sizes are accepted; for example, 2000 falls back to 1500.
            cacheMs = state.CacheMs is 500 or 1500 or 3000 or 6000 or 10000
                ? state.CacheMs : 1500;

            // Falls back to the first library when the active id matches none; with no libraries,
            // an empty placeholder playlist is applied, EPG state is cleared and playlist is left
            // null.
            var active = ActiveEntry ?? libraries.FirstOrDefault();
            if (active is not null)
            {
                activeId = active.Id;
                favorites = new(active.Favorites);
                await ApplyPlaylistAsync(active.Playlist);
            }
            else
            {
                activeId = null;
                favorites.Clear();
                epgCancellation?.Cancel();
                epg = null;
                loadedEpgUrl = loadedEpgProfile = null;
                ChannelPresentation.Set(null, null);
                await ApplyPlaylistAsync(new([], "Keine Playlist", 0));
                playlist = null;
                EpgStatus.Text = EpgDetails = Loc.T("EPG nicht eingerichtet");
            }
            ShowPlaylistStatus();
            MediaRevision++;
            // Library state is saved only if the library loaded without failure, while on-demand
            // preferences are saved and personal VOD refreshed either way.
            if (!libraryLoadFailed)
                await store.SaveAsync(CurrentLibraryState());
            await SaveOnDemandPreferencesAsync(false);
            await VodLibrary.RefreshPersonalAsync();
        }
        finally { restoring = false; }
    }
    /// <summary>
    /// Prunes cache entries that were cancelled or faulted, were built under an older alias
    /// version, or belong to a category array that is neither the requested one nor any library's
    /// current channels. A match needs identical channel, category and group references, equal
    /// flags and an equal favourites set.
    /// </summary>
    Task<BrowserIndex> PrepareBrowserIndex(Channel[] channels, bool hide, bool bundle,
        HashSet<string>? selectedFavorites, IReadOnlyDictionary<string, string> groups, Channel[] categoryChannels)
    {
        var token = browserIndexCancellation.Token;
        browserIndexes.RemoveAll(x => x.Result.IsCanceled || x.Result.IsFaulted ||
            x.AliasVersion != ChannelCountries.AliasVersion ||
            x.CategoryChannels != categoryChannels && !libraries.Any(entry => entry.Playlist.Channels == x.CategoryChannels));
        var cached = browserIndexes.FirstOrDefault(x => x.Channels == channels && x.CategoryChannels == categoryChannels &&
            x.Hide == hide && x.Bundle == bundle && ReferenceEquals(x.Groups, groups) &&
            (selectedFavorites is null ? x.Favorites is null : x.Favorites?.SetEquals(selectedFavorites) == true));
        if (cached is not null)
        {
            // On a hit, the entry moves to the end of the list, so the removal below always evicts
            // the least recently used entry.
            browserIndexes.Remove(cached);
            browserIndexes.Add(cached);
            return cached.Result;
        }
        // Aliases are copied so later edits do not reach the running task.
        var aliases = new Dictionary<string, string>(countryAliases, StringComparer.OrdinalIgnoreCase);
        var bundleCache = new ChannelBundleCache(Path.Combine(DataDirectory, "channel-bundles"));
        var task = Task.Run(() =>
        {
            var filtered = new List<Channel>(channels.Length);
            for (int i = 0; i < channels.Length; i++)
            {
                // Cancellation is checked only at i = 0, 256, 512 and so on, keeping the loop
                // cheap.
                if ((i & 255) == 0) token.ThrowIfCancellationRequested();
                if (!hide || !PlaylistSeparators.IsSeparator(channels[i]))
                    filtered.Add(channels[i]);
            }
            var selected = selectedFavorites is null ? filtered.ToArray()
                : filtered.Where(c => selectedFavorites.Contains(c.Url)).ToArray();
            // Separators are excluded here even when hide is false; favourites are grouped by
            // favourite-group name, other channels by playlist group.
            var groupedChannels = categoryChannels
                .Where(c => !PlaylistSeparators.IsSeparator(c) && (selectedFavorites is null || selectedFavorites.Contains(c.Url)))
                .GroupBy(c => selectedFavorites is null ? c.Group : FavoriteGroups.Name(c, groups), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
            token.ThrowIfCancellationRequested();
            // Bundling without favourites goes through the disk cache under "channel-bundles";
            // with favourites, channels bundle by favourite-group name. The count passed is the
            // filtered count before favourite selection.
            return new BrowserIndex(bundle ? selectedFavorites is null
                    ? bundleCache.Build(selected, aliases, token)
                    : ChannelBundles.Build(selected, token, c => FavoriteGroups.Name(c, groups))
                : selected, filtered.Count, groupedChannels);
        }, token);
        // At most eight entries are kept per category array; the oldest is dropped before adding.
        if (browserIndexes.Count(x => x.CategoryChannels == categoryChannels) >= 8)
            browserIndexes.Remove(browserIndexes.First(x => x.CategoryChannels == categoryChannels));
        browserIndexes.Add(new(channels, categoryChannels, hide, bundle,
            selectedFavorites is null ? null : new HashSet<string>(selectedFavorites, StringComparer.Ordinal),
            groups, ChannelCountries.AliasVersion, task));
        return task;
    }

    Task<object[]> PrepareCollapsedRows(BrowserIndex index, bool favorites, IReadOnlyDictionary<string, string> groups,
        string[] pinned, CategoryChannelPin[] channelPins)
    {
        // Reuses the running or finished build unless it was cancelled or faulted, the pins differ
        // element by element, or a different channel-pin array instance is passed.
        var pins = pinned ?? [];
        var existing = index.CollapsedRows;
        if (existing is { IsCanceled: false, IsFaulted: false } && index.Pins.SequenceEqual(pins) &&
            index.ChannelPins == channelPins)
            return existing;
        // A copy of the pins is stored for comparison on the next call.
        index.Pins = pins.ToArray();
        index.ChannelPins = channelPins;
        // Categories start collapsed and favourite categories expanded, as a playlist switch sets them;
        // favourites are grouped by their favourite group, other channels by their playlist group,
        // the name categories are keyed by everywhere.
        return index.CollapsedRows = Task.Run(() => ChannelCategories.Build(index.Channels, favorites, new HashSet<string>(),
            browserIndexCancellation.Token, favorites ? f => FavoriteGroups.Name(f, groups) : null, pinned ?? [], channelPins),
            browserIndexCancellation.Token);
    }
}
