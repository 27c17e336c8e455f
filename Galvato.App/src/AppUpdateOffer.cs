/*
 * An offered update: versions, size, release notes and optional notes warning.
 */
namespace Galvato.App;

public sealed record AppUpdateOffer(
    string CurrentVersion,
    string Version,
    long Size,
    UpdateReleaseNote[] Releases,
    string? NotesWarning = null);
