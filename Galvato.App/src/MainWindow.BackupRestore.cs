/*
 * Restores an application backup into the running window and updates watch state for on-demand
 * titles. RestoreBackupAsync checks the backup and saves a verified snapshot of the current state.
 * It then maps saved playlist ids onto library entries and merges channel preferences and media
 * state. The result is applied between BackupRecovery.BeginAsync and Complete, and on failure the
 * snapshot is reapplied. UpdateWatchStateAsync waits for vodReady, edits one bookmark and any
 * matching progress entries, then saves.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media.Animation;
using Galvato.Core;
using LibVLCSharp.Shared;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using NAudio.CoreAudioApi;

namespace Galvato.App;

public partial class MainWindow : Window
{
    public async Task<BackupRestoreResult> RestoreBackupAsync(ApplicationBackup backup)
    {
        // Rejects any format other than 1 and any null collection or element before anything is
        // written, so later code can dereference these members without checks.
        if (backup.Format != 1 || backup.Settings is null ||
            backup.Media?.Progress is null ||
            backup.Personal is null || backup.Personal.Any(p => p?.Channels is null) ||
            backup.Settings.GetPlaylists().Any(p => p?.Playlist?.Channels is null || p.Favorites is null) ||
            backup.Media.Progress.Any(p => p is null) ||
            (backup.Media.Bookmarks ?? []).Any(p => p is null || p.Title is null))
            throw new InvalidDataException("Nicht unterstützte oder unvollständige Sicherung.");
        // Refuses to run while an import is active or another restore is in progress.
        if (importCancellation is not null || restoring)
            throw new InvalidDataException("Zuerst den laufenden Import beenden.");
        await backupRecovery;
        ApplicationBackup previous = await CreateBackupAsync(true);
        // The UTC timestamp plus a GUID keeps two restores started in the same second from writing
        // the same snapshot file.
        string file = Path.Combine(DataDirectory, "backups", "before-restore-" +
            DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".dat");
        var rollback = new PrivateJsonStore<ApplicationBackup>(file);
        await rollback.SaveAsync(previous);
        // The snapshot is read back and its serialized JSON compared by SHA-256 with the in-memory
        // copy; a missing or differing file aborts the restore before any state changes.
        if (await rollback.LoadAsync() is not { } cachedPrevious ||
            !SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(cachedPrevious))
            .SequenceEqual(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(previous))))
            throw new IOException("Die Sicherung vor der Wiederherstellung konnte nicht geprüft werden.");
        // ToDictionary throws if two current entries share an id.
        Dictionary<string, PlaylistEntry> existing = libraries.ToDictionary(e => e.Id);
        Dictionary<string, string> mapping = [];
        // When the backup carries its own sources, its playlists replace current entries with the
        // same id and map to themselves.
        if (backup.IncludesSources)
            foreach (PlaylistEntry entry in backup.Settings.GetPlaylists())
            {
                existing[entry.Id] = entry;
                mapping[entry.Id] = entry.Id;
            }
        int unmatched = 0;
        int ambiguous = 0;
        foreach (PlaylistPreference saved in backup.Personal!)
        {
            // A match is tried by id first, then by name, and exactly one candidate is required;
            // two entries named "News" with no id match count as one unmatched preference.
            PlaylistEntry[] candidates = [.. existing.Values.Where(e => e.Id == saved.Id)];
            if (candidates.Length == 0)
                candidates = [.. existing.Values.Where(e => e.Name == saved.Name)];
            if (candidates.Length != 1) { unmatched++; continue; }
            PlaylistEntry entry = candidates[0];
            mapping[saved.Id] = entry.Id;
            // With sources included, the entry already holds the backup's own favorites, so no
            // merge is done.
            if (backup.IncludesSources) continue;
            HashSet<string> favorites = entry.Favorites.ToHashSet();
            var groups = new Dictionary<string, string>(entry.FavoriteGroups ?? []);
            var pins = (entry.PinnedChannels ?? []).GroupBy(p => p.Category)
                .ToDictionary(g => g.Key, g => g.SelectMany(p => p.Urls).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);
            // Channels are matched by (Name, Group, EpgId); Take(2) is enough to tell a unique hit
            // from a duplicate.
            var channelsByIdentity = entry.Playlist.Channels.ToLookup(c => (c.Name, c.Group, c.EpgId));
            foreach (ChannelPreference pref in saved.Channels)
            {
                Channel[] hits = channelsByIdentity[(pref.Name, pref.Group, pref.EpgId)].Take(2).ToArray();
                // Both zero hits and duplicate hits count as ambiguous, and that preference is
                // skipped.
                if (hits.Length != 1) { ambiguous++; continue; }
                if (pref.Favorite) favorites.Add(hits[0].Url);
                // An existing group assignment is only overwritten when the saved preference names
                // one.
                if (pref.FavoriteGroup is { } preferenceGroup) groups[hits[0].Url] = preferenceGroup;
                foreach (string category in pref.TopCategories ?? [])
                {
                    if (!pins.TryGetValue(category, out HashSet<string>? urls))
                        pins[category] = urls = new HashSet<string>(StringComparer.Ordinal);
                    urls.Add(hits[0].Url);
                }
            }
            // Pinned categories and category names are replaced only when the backup has them;
            // otherwise the current values stay.
            existing[entry.Id] = entry with
            {
                Favorites = [.. favorites],
                FavoriteGroups = groups,
                PinnedChannels = [.. pins.Select(pair => new CategoryChannelPin(pair.Key, [.. pair.Value]))],
                PinnedCategories = saved.PinnedCategories is null
                    ? entry.PinnedCategories
                    : ChannelCategories.NormalizePins(saved.PinnedCategories),
                CategoryNames = saved.CategoryNames is null ? entry.CategoryNames
                    : new Dictionary<string, string>(saved.CategoryNames)
            };
        }
        Dictionary<string, string> filters = new(StringComparer.Ordinal);
        foreach ((string key, string filter) in backup.Media.CountryFilters ?? [])
        {
            // Keys split at the last slash, so "abc/live" gives playlist "abc" and suffix "/live".
            // Keys without a slash or starting with one are dropped. "*" keys are kept as they
            // are, mapped ids are rewritten, and unknown ids are dropped.
            int split = key.LastIndexOf('/');
            if (split <= 0) continue;
            string playlist = key[..split];
            string suffix = key[split..];
            if (playlist == "*") filters[key] = filter;
            else if (mapping.TryGetValue(playlist, out string? target)) filters[target + suffix] = filter;
        }
        // Progress, bookmarks and tracks of playlists that were not mapped are filtered out before
        // their ids are rewritten.
        OnDemandPreferences mediaState = backup.Media with
        {
            CountryFilters = filters,
            Progress = [.. backup.Media.Progress.Where(p => Known(p.PlaylistId)).Select(MapProgress)],
            Bookmarks = [.. (backup.Media.Bookmarks ?? []).Where(p => Known(p.PlaylistId)).Select(MapBookmark)],
            Tracks = [.. (backup.Media.Tracks ?? []).Where(p => Known(p.PlaylistId)).Select(MapTrack)]
        };
        // An active id already set is kept. Otherwise the backup's active id is mapped, giving
        // null when it has no mapping. History comes from the backup only when sources are
        // included.
        var state = backup.Settings with
        {
            Playlists = [.. existing.Values],
            ActiveId = activeId ?? mapping.GetValueOrDefault(backup.Settings.ActiveId ?? ""),
            History = backup.IncludesSources
                ? backup.Settings.History
                : previous.Settings.History
        };
        // Pending saves are stopped and awaited so they cannot overwrite the restored state after
        // it is applied.
        saveTimer.Stop();
        await saving;
        await vodSaving;
        // Recovery is started with the snapshot before applying, and completed only after either
        // the apply or the rollback finishes.
        await BackupRecovery.BeginAsync(DataDirectory, previous);
        (bool libraryFailed, bool vodFailed) = (libraryLoadFailed, vodLoadFailed);
        try
        {
            libraryLoadFailed = vodLoadFailed = false;
            await ApplyBackupStateAsync(state, mediaState, false);
            BackupRecovery.Complete(DataDirectory);
        }
        catch (Exception ex)
        {
            libraryLoadFailed = libraryFailed;
            vodLoadFailed = vodFailed;
            // Rollback reapplies the snapshot; the original exception is then rethrown with its
            // stack trace kept.
            await ApplyBackupStateAsync(previous.Settings, previous.Media, true);
            BackupRecovery.Complete(DataDirectory);
            ExceptionDispatchInfo.Capture(ex).Throw();
        }
        // The first count includes playlists mapped from backup sources as well as matched
        // preferences.
        return new(mapping.Count, unmatched, ambiguous);

        bool Known(string playlistId) => mapping.ContainsKey(playlistId);
        MediaBookmark MapBookmark(MediaBookmark p) =>
            mapping.TryGetValue(p.PlaylistId, out string? id) ? p with { PlaylistId = id } : p with { PlaylistId = "" };
        TrackPreference MapTrack(TrackPreference p) =>
            mapping.TryGetValue(p.PlaylistId, out string? id) ? p with { PlaylistId = id } : p with { PlaylistId = "" };
        OnDemandProgress MapProgress(OnDemandProgress p) =>
            mapping.TryGetValue(p.PlaylistId, out string? id)
                ? p with { PlaylistId = id }
                : p with { PlaylistId = "" };
    }

    private async Task UpdateWatchStateAsync(string playlistId, OnDemandTitle title, bool? watchlisted, bool? watched)
    {
        await vodReady;
        // Bookmarks are keyed by playlist id, a slash, and the title key.
        string key = playlistId + "/" + MediaLibrary.Key(title);
        MediaBookmark bookmark = mediaBookmarks.GetValueOrDefault(key) ?? new(playlistId, title);
        // A null argument leaves that flag as it was.
        mediaBookmarks[key] = bookmark with
        {
            Watchlisted = watchlisted ?? bookmark.Watchlisted,
            Watched = watched ?? bookmark.Watched
        };
        // The progress dictionary is copied first so entries can be reassigned during the loop. An
        // entry matches when "Kind/TitleId" equals the title key; a movie without a TitleId uses
        // the last segment of its MediaId instead.
        if (watched.HasValue)
            foreach (var (itemKey, progress) in vodProgress.ToArray()
                .Where(p => p.Value.PlaylistId == playlistId && MediaLibrary.Key(title) ==
                    $"{p.Value.Kind}/{p.Value.TitleId ?? (p.Value.Kind == OnDemandKind.Movie ? p.Value.MediaId.Split('/').Last() : "")}"))
                vodProgress[itemKey] = progress with
                {
                    Completed = watched.Value,
                    PositionMs = 0,
                    CompletedAtUtc = watched.Value ? progress.WatchedSinceUtc : null
                };
        PreserveSeriesWatchState(playlistId, title);
        // The revision is bumped before the forced save.
        MediaRevision++;
        await SaveOnDemandPreferencesAsync(true);
    }
}
