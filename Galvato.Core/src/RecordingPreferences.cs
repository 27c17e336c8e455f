/*
 * Holds the recording folder, the file-name pattern and the padding minutes before and after a
 * recording.
 */
using System.Text.Json.Serialization;

namespace Galvato.Core;

/// <summary>Desktop recording settings.</summary>
public sealed record RecordingPreferences(
    string? Directory = null,
    string Pattern = RecordingFiles.DefaultPattern,
    int StartEarlyMinutes = 2,
    int StopLateMinutes = 2)
{
    public const int MaximumPaddingMinutes = 720;

    /// <summary>
    /// Stored minutes stay as given; only these JSON-ignored views clamp them to 0–720.
    /// </summary>
    [JsonIgnore]
    public TimeSpan StartEarly => TimeSpan.FromMinutes(Math.Clamp(StartEarlyMinutes, 0, MaximumPaddingMinutes));

    [JsonIgnore]
    public TimeSpan StopLate => TimeSpan.FromMinutes(Math.Clamp(StopLateMinutes, 0, MaximumPaddingMinutes));
}
