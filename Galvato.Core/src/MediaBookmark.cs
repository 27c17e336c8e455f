namespace Galvato.Core;

/// <summary>
/// Cached information about a title's playlist: the title, its watchlist and watched status,
/// the known episodes, and whether its playback is hidden from the continue list.
/// </summary>
public sealed record MediaBookmark(
    string PlaylistId,
    OnDemandTitle Title,
    bool Watchlisted = false,
    bool? Watched = null,
    OnDemandEpisode[]? Episodes = null,
    bool ContinueHidden = false);
