/*
 * Immutable, value-compared record pairing a playlist and title with optional audio and subtitle
 * choices, each null unless given.
 */
namespace Galvato.Core;

public sealed record TrackPreference(
    string PlaylistId,
    string TitleId,
    string? AudioLanguage = null,
    string? SubtitleLanguage = null,
    bool? SubtitlesEnabled = null);
