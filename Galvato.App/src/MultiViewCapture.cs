/*
 * Records several live streams at once and merges them into one tiled video. The constructor
 * starts a buffered recording on each tile's engine and writes each one to a Stream-N.mp4 in a
 * uniquely named folder beside the destination. Stop freezes the end time once, and ExportAsync
 * then disposes the captures and passes their files to ComposeAsync. ComposeAsync runs ffmpeg to
 * lay the streams out on a 1280×720 canvas, keeps each stream's audio as a separate titled track
 * and checks the result. The per-stream files are deleted only after a successful export.
 */
using System.Globalization;
using System.IO;
using Galvato.Core;

namespace Galvato.App;

public sealed class MultiViewCapture
{
    private readonly RecordingCapture[] captures;
    private readonly MultiViewArrangement arrangement;
    private readonly int audioIndex;
    /// <summary>
    /// A value of 0 means the capture is still running. Otherwise it holds the TickCount64 taken by
    /// the first Stop, written once through CompareExchange and read with Volatile.
    /// </summary>
    private long stopped;

    public string Destination { get; }
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// End times are measured on the monotonic tick counter and added to the wall-clock start, so a
    /// change to the system clock does not skew them. For example, a stop 5000 ms after start gives
    /// StartedAt plus 5 s.
    /// </summary>
    private readonly long started = Environment.TickCount64;
    public DateTimeOffset? StoppedAt
    {
        get
        {
            var value = Volatile.Read(ref stopped);
            return value == 0 ? null : StartedAt.AddMilliseconds(value - started);
        }
    }
    public string[] Names { get; }
    public bool Ended => captures.Any(c => c.Ended);

    public MultiViewCapture(IReadOnlyList<MultiViewTile> tiles, string destination, MultiViewArrangement arrangement)
    {
        Destination = destination;
        this.arrangement = arrangement;
        // FindIndex returns -1 when no tile is audible, and Math.Max then falls back to the first
        // tile.
        audioIndex = Math.Max(0, tiles.ToList().FindIndex(t => t.Audible));
        Names = tiles.Select(t => t.Channel.Name).ToArray();
        var buffers = new List<LiveRecordingBuffer.BufferedRecording>();
        try
        {
            foreach (var tile in tiles)
                buffers.Add(tile.Engine.BeginRecording() ?? throw new InvalidDataException("Alle Streams benötigen einen synchronisierten Aufnahmepuffer."));
            var directory = Path.Combine(Path.GetDirectoryName(destination)!, ".multiview-" + Guid.NewGuid().ToString("N"));
            captures = buffers
                .Select((source, i) => RecordingCapture.FromBuffer(source, RecordingFiles.ReservePath(directory, $"Stream-{i + 1}.mp4")))
                .ToArray();
        }
        catch
        {
            // If any tile lacks a buffer or a capture cannot be created, the buffers that were
            // already begun are abandoned before the exception is rethrown.
            foreach (var buffer in buffers) buffer.Abandon();
            throw;
        }
    }

    public void Stop()
    {
        // Only the first caller records the end tick and stops the captures, so repeated calls and
        // the Stop inside ExportAsync do nothing further.
        if (Interlocked.CompareExchange(ref stopped, Environment.TickCount64, 0) != 0) return;
        foreach (var capture in captures) capture.Stop();
    }

    public async Task ExportAsync()
    {
        Stop();
        foreach (var capture in captures)
            await capture.DisposeAsync();
        // Only the first failed capture's error is reported in the exception.
        var failed = captures.FirstOrDefault(c => c.Error != null);
        if (failed != null)
        {
            // A failed stream keeps its files, as its error message says; the others are removed.
            foreach (var capture in captures.Where(c => c.Error == null))
            {
                capture.DiscardIntermediate();
                File.Delete(capture.OutputPath);
            }
            throw new InvalidDataException(failed.Error);
        }
        await ComposeAsync(
            captures.Select(c => c.OutputPath).ToArray(),
            Destination,
            arrangement,
            audioIndex,
            (stopped - started) / 1000d,
            Names);
        // This cleanup runs only after composition and verification succeed, so if either throws,
        // the per-stream files are left on disk.
        foreach (var capture in captures)
        {
            capture.DiscardIntermediate();
            File.Delete(capture.OutputPath);
        }
    }

    internal static async Task ComposeAsync(
        string[] sources,
        string destination,
        MultiViewArrangement arrangement,
        int audioIndex,
        double duration,
        string[] names)
    {
        // The tile rectangles are computed on a fixed 1280×720 canvas. Fewer than two tiles, or a
        // duration that is not positive, is rejected.
        var rects = MultiViewLayout.Arrange(sources.Length, 1280, 720, arrangement);
        if (rects.Length < 2 || duration <= 0)
            throw new InvalidDataException("Die Multi-View-Aufnahme enthält keinen gültigen Zeitraum.");
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-y" };
        foreach (var source in sources) args.AddRange(["-i", source]);
        var filters = new List<string>();
        // Invariant formatting keeps the decimal point a dot and limits it to six places; for
        // example, 12.3456789 becomes "12.345679".
        var time = duration.ToString("0.######", CultureInfo.InvariantCulture);
        filters.Add($"color=c=0x18181a:s=1280x720:r=30:d={time}[background]");
        for (var i = 0; i < sources.Length; i++)
        {
            var r = rects[i];
            // yuv420p needs even dimensions, so sizes are rounded to even numbers and kept at 2 or
            // more.
            var width = Math.Max(2, NearestEven(r.Width));
            var height = Math.Max(2, NearestEven(r.Height));
            // Each input's timestamps are reset to zero. The picture is scaled to fit the tile
            // without distortion, centred on black padding and set to 30 fps.
            filters.Add($"[{i}:v:0]setpts=PTS-STARTPTS,scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:color=black,setsar=1,fps=30[v{i}]");
            // The overlays form a chain, background → out0 → out1 …, so the last label holds every
            // tile. eof_action=pass lets the chain continue when a shorter input ends.
            filters.Add($"[{(i == 0 ? "background" : $"out{i - 1}")}][v{i}]overlay=x={NearestEven(r.X)}:y={NearestEven(r.Y)}:eof_action=pass[out{i}]");
        }
        // One composition must not spawn a rendering thread per logical CPU.
        args.AddRange([
            "-filter_complex_threads", "1",
            "-filter_complex", string.Join(';', filters), "-map", $"[out{sources.Length - 1}]"
        ]);
        // An audio stream is mapped only for inputs that have one, so output audio track i belongs
        // to input audioSources[i].
        var audioSources = new List<int>();
        for (var i = 0; i < sources.Length; i++)
            if (await RecordingClipExporter.HasAudioAsync(sources[i]))
            {
                args.AddRange(["-map", $"{i}:a:0"]);
                audioSources.Add(i);
            }
        for (var i = 0; i < audioSources.Count; i++)
        {
            // The requested track becomes the default only if that input has audio; otherwise the
            // first track with audio is used.
            var selected = audioSources.Contains(audioIndex) ? audioIndex : audioSources[0];
            args.AddRange([$"-metadata:s:a:{i}", "title=" + names[audioSources[i]],
                $"-disposition:a:{i}", audioSources[i] == selected ? "default" : "0"]);
        }
        // -t cuts the output to the recorded duration even when an input runs longer.
        args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", "20",
            "-pix_fmt", "yuv420p", "-threads", "2",
            "-c:a", "aac", "-b:a", "192k", "-t", time, "-movflags", "+faststart", destination]);
        await RecordingClipExporter.RunAsync("ffmpeg", args);
        await RecordingClipExporter.VerifyCompositeAsync(destination, duration, audioSources.Count);
    }

    /// <summary>
    /// Math.Round rounds halves to even, so 427 gives 213.5 → 214 → 428 and 426.67 gives 213.33 →
    /// 213 → 426.
    /// </summary>
    internal static int NearestEven(double value) => (int)Math.Round(value / 2) * 2;
}
