/*
 * Defines the records a backup and a playback session carry, plus helpers for overlay placement.
 * The placement helpers turn a stored integer into an OverlayPlacement, then into WPF horizontal
 * and vertical alignments and German display labels. Volume moves the volume overlay to another
 * position when it would share one with the notice.
 */
using Galvato.Core;

namespace Galvato.App;

/// <summary>A copy of the settings plus the on-demand and playlist preferences.</summary>
public sealed record ApplicationBackup(int Format, DateTimeOffset CreatedAtUtc, bool IncludesSources,
    LibraryState Settings, OnDemandPreferences Media, PlaylistPreference[] Personal);

/// <summary>Positions an overlay can take.</summary>
public static class OverlayPlacements
{
    /// <summary>
    /// Enum.GetValues returns the members sorted by their underlying values.
    /// </summary>
    public static readonly OverlayPlacement[] All = Enum.GetValues<OverlayPlacement>();

    /// <summary>
    /// Any integer that is not a defined member falls back to TopLeft, so a stored 99 reads as
    /// TopLeft.
    /// </summary>
    public static OverlayPlacement From(int value) =>
        Enum.IsDefined((OverlayPlacement)value) ? (OverlayPlacement)value : OverlayPlacement.TopLeft;

    /// <summary>
    /// The left and center columns are listed explicitly, and every other value falls through to
    /// Right.
    /// </summary>
    public static System.Windows.HorizontalAlignment Horizontal(OverlayPlacement placement) => placement switch
    {
        OverlayPlacement.TopLeft or OverlayPlacement.MiddleLeft or OverlayPlacement.BottomLeft => System.Windows.HorizontalAlignment.Left,
        OverlayPlacement.TopCenter or OverlayPlacement.BottomCenter => System.Windows.HorizontalAlignment.Center,
        _ => System.Windows.HorizontalAlignment.Right,
    };

    /// <summary>
    /// Only MiddleLeft and MiddleRight center vertically, and anything not listed falls through to
    /// Bottom.
    /// </summary>
    public static System.Windows.VerticalAlignment Vertical(OverlayPlacement placement) => placement switch
    {
        OverlayPlacement.TopLeft or OverlayPlacement.TopCenter or OverlayPlacement.TopRight => System.Windows.VerticalAlignment.Top,
        OverlayPlacement.MiddleLeft or OverlayPlacement.MiddleRight => System.Windows.VerticalAlignment.Center,
        _ => System.Windows.VerticalAlignment.Bottom,
    };

    /// <summary>Another corner while volume and notice share one - the notice keeps its place.</summary>
    public static OverlayPlacement Volume(int requested, int notice)
    {
        // Both inputs go through From first, so two undefined values both count as TopLeft and
        // collide, giving TopRight.
        var placement = From(requested);
        return placement == From(notice)
            ? From(notice) == OverlayPlacement.TopRight ? OverlayPlacement.TopLeft : OverlayPlacement.TopRight
            : placement;
    }

    /// <summary>
    /// The fallback arm labels BottomRight and any unlisted value alike.
    /// </summary>
    public static string Label(OverlayPlacement placement) => placement switch
    {
        OverlayPlacement.TopLeft => "Oben links",
        OverlayPlacement.TopCenter => "Oben Mitte",
        OverlayPlacement.TopRight => "Oben rechts",
        OverlayPlacement.MiddleLeft => "Links Mitte",
        OverlayPlacement.MiddleRight => "Rechts Mitte",
        OverlayPlacement.BottomLeft => "Unten links",
        OverlayPlacement.BottomCenter => "Unten Mitte",
        _ => "Unten rechts",
    };
}

/// <summary>What the player is showing right now.</summary>
public sealed record OnDemandPlayback(string PlaylistId, OnDemandTitle Title, OnDemandEpisode? Episode = null)
{
    /// <summary>
    /// An episode's id takes precedence over the title's id, so playback with an episode yields
    /// Kind/EpisodeId.
    /// </summary>
    public string MediaId => Title.Kind + "/" + (Episode?.Id ?? Title.Id);
}

/// <summary>What restoring a backup left to the user.</summary>
public sealed record BackupRestoreResult(int Playlists, int UnmatchedPlaylists, int UnmatchedChannels);

/// <summary>Playback state plus the on-demand preferences the backup carries.</summary>
public sealed record OnDemandPreferences(string DownloadDirectory, OnDemandProgress[] Progress,
    FloatingPlayerPlacement? FloatingPlayer = null,
    MediaBookmark[]? Bookmarks = null,
    MediaExperience? Experience = null,
    TrackPreference[]? Tracks = null,
    RecordingPreferences? Recording = null,
    Dictionary<string, string>? CountryFilters = null);
