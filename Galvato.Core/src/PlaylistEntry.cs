/*
 * Defines the JSON-serialised records for a saved playlist: its channels and source, the
 * per-category pinned channel URLs, and the entry holding favorites, EPG settings, pins and
 * refresh state. Properties marked with the private-string converters hold URLs and the favorite
 * URLs. RefreshDue combines the auto-refresh flag, a present source and the last refresh time.
 */
using System.Text.Json.Serialization;

namespace Galvato.Core;

public sealed record Playlist(Channel[] Channels, string Name, int Skipped,
    PlaylistSource Source = null, [property: JsonConverter(typeof(PrivateStringConverter))] string EpgUrl = null);

public sealed record CategoryChannelPin(string Category,
    [property: JsonConverter(typeof(PrivateStringArrayConverter))] string[] Urls);

public sealed record PlaylistEntry(
    string Id,
    string Name,
    Playlist Playlist,
    [property: JsonConverter(typeof(PrivateStringArrayConverter))] string[] Favorites,
    [property: JsonConverter(typeof(PrivateStringConverter))] string EpgUrl = null,
    Dictionary<string, string> EpgMappings = null,
    [property: JsonConverter(typeof(PrivateStringArrayConverter))] string[] EpgUrls = null,
    bool AutoRefresh = true,
    DateTimeOffset? LastRefreshedUtc = null,
    Dictionary<string, string> FavoriteGroups = null,
    bool GermanEpgSupplement = true,
    string[] PinnedCategories = null,
    CategoryChannelPin[] PinnedChannels = null,
    Dictionary<string, string> CategoryNames = null)
{
    /// <summary>The configured EPG sources, including the legacy single <see cref="EpgUrl"/>.</summary>
    public string[] GetEpgSources()
        => EpgUrls ?? (string.IsNullOrWhiteSpace(EpgUrl) ? [] : [EpgUrl]);

    /// <summary>Whether the effective German supplement source applies: toggled on and the list has at least one German channel.</summary>
    [JsonIgnore]
    public bool UseGermanEpgSupplement
        => GermanEpgSupplement && Playlist.Channels.Any(c => ChannelCountries.GetCode(c) == "DE");

    /// <summary>
    /// Due when auto-refresh is on, a source exists, and either no refresh was recorded or at least
    /// 24 hours have passed. For example, a last refresh at 08:00 and a now of 07:59 the next day
    /// leave 23:59, so the entry is not due.
    /// </summary>
    public bool RefreshDue(DateTimeOffset now)
        => AutoRefresh && Playlist.Source is not null
            && (LastRefreshedUtc is not { } last || now - last >= TimeSpan.FromHours(24));
}
