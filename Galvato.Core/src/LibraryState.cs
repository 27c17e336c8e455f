using System.Text.Json.Serialization;

namespace Galvato.Core;

/// <summary>
/// The saved application state. Every parameter after CacheMs has a default, so state written by
/// an older version still loads; such state may hold a single <see cref="Playlist"/> instead of
/// the playlist collection.
/// </summary>
public sealed record LibraryState(
    Playlist? Playlist,
    [property: JsonConverter(typeof(PrivateStringArrayConverter))] string[] Favorites,
    int Volume,
    int CacheMs,
    PlaylistEntry[]? Playlists = null,
    string? ActiveId = null,
    int LastAudibleVolume = 80,
    bool LightTheme = false,
    bool HidePlaylistSeparators = true,
    bool BundleChannels = true,
    bool AutomaticQuality = false,
    ChannelQuality PreferredQuality = ChannelQuality.UHD,
    Dictionary<string, string>? CountryAliases = null,
    double SidebarWidth = 360,
    AudioMode AudioMode = AudioMode.Original,
    WatchHistoryEntry[]? History = null,
    bool ExperimentalVolumeBoost = false,
    MultiViewPreferences? MultiView = null,
    bool ProgrammeInfoCollapsed = false,
    string? Language = null,
    bool ShareCountryFilter = false,
    string? AudioDevice = null,
    AppearancePreferences? Appearance = null,
    bool SearchCurrentProgrammes = false)
{
    /// <summary>
    /// The stored playlists; older state with a single playlist yields it as one entry. An
    /// <paramref name="epgUrl"/> (the installer's EPG) fills entries that have no EPG source.
    /// </summary>
    public PlaylistEntry[] GetPlaylists(string? epgUrl = null)
    {
        PlaylistEntry[] entries = Playlists
            ?? (Playlist is null ? [] : [new PlaylistEntry(ActiveId ?? "default", Playlist.Name, Playlist, Favorites ?? [], Playlist.EpgUrl)]);
        if (string.IsNullOrWhiteSpace(epgUrl)) return entries;
        return [.. entries.Select(entry => entry.GetEpgSources().Length == 0 ? entry with { EpgUrl = epgUrl.Trim() } : entry)];
    }
}
