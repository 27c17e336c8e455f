using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Galvato.App;

/// <summary>
/// Turns recorded transport streams into MP4 files with the bundled tools and checks the result;
/// the tools run through the same runner as the recording previews.
/// </summary>
internal static class RecordingClipExporter
{
    /// <summary>An export takes as long as the clip needs, so the previews' time limit is lifted.</summary>
    public static Task RunAsync(string tool, IEnumerable<string> args) =>
        RecordingPreview.RunAsync(tool, [.. args], CancellationToken.None, Timeout.InfiniteTimeSpan);

    public static async Task<bool> HasAudioAsync(string path) =>
        (await Probe(path)).Audio > 0;

    /// <summary>A composite shorter than 90% of the recorded time (less one second) counts as broken.</summary>
    public static async Task VerifyCompositeAsync(string path, double duration, int audioTracks)
    {
        var (seconds, video, audio) = await Probe(path);
        if (video == 0 || audio != audioTracks || seconds < duration * .9 - 1)
            throw new InvalidDataException("Die zusammengesetzte Aufnahme ist unvollständig.");
    }

    /// <summary>
    /// Copies the streams into an MP4 without re-encoding. A buffered clip starts
    /// (start − first) / 90 kHz seconds into the buffer file, lasts durationSeconds and keeps only
    /// the audio track that was playing (by stream id); other captures are copied whole.
    /// </summary>
    public static async Task ExportAsync(string source, string destination, long? firstTimestamp, long? startTimestamp,
        double durationSeconds, bool buffered, int audioTrackId)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-y" };
        if (buffered && firstTimestamp is { } first && startTimestamp is { } start && start > first)
            args.AddRange(["-ss", ((start - first) / 90000d).ToString("0.###", CultureInfo.InvariantCulture)]);
        args.AddRange(["-i", source, "-map", "0:v:0?", "-map", audioTrackId >= 0 ? $"0:i:{audioTrackId}?" : "0:a?"]);
        if (buffered && durationSeconds > 0)
            args.AddRange(["-t", durationSeconds.ToString("0.###", CultureInfo.InvariantCulture)]);
        args.AddRange(["-c", "copy", "-movflags", "+faststart", destination]);
        await RunAsync("ffmpeg", args);
        var (seconds, video, audio) = await Probe(destination);
        if (seconds <= 0 || video + audio == 0)
            throw new InvalidDataException("Die Aufnahme enthält keine abspielbaren Daten.");
    }

    /// <summary>Duration and stream counts; a missing or unreadable file gives zeros.</summary>
    private static async Task<(double Seconds, int Video, int Audio)> Probe(string path)
    {
        var json = await RecordingPreview.RunAsync("ffprobe",
            ["-v", "error", "-show_entries", "format=duration:stream=codec_type", "-of", "json", path], CancellationToken.None);
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            double seconds = 0;
            if (root.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var duration))
                double.TryParse(duration.GetString(), CultureInfo.InvariantCulture, out seconds);
            int video = 0, audio = 0;
            if (root.TryGetProperty("streams", out var streams))
                foreach (var stream in streams.EnumerateArray())
                    if (stream.TryGetProperty("codec_type", out var type))
                        if (type.GetString() == "video") video++;
                        else if (type.GetString() == "audio") audio++;
            return (seconds, video, audio);
        }
        catch (JsonException) { return (0, 0, 0); }
    }
}
