/*
 * Records a channel into a TS intermediate file beside the destination and turns it into an MP4
 * when disposed. StartAsync opens a live StreamCapture, while FromBuffer adopts an already
 * buffered recording and attaches the intermediate path to it. Stop records the stop time once and
 * stops the source. DisposeAsync stops and runs FinishAsync at most once. FinishAsync exports the
 * clip with RecordingClipExporter, either trimmed by the buffer's timestamps or over the live
 * duration. On success OutputPath switches to the MP4. On failure Error reports the problem and
 * the TS file is kept.
 */
using Galvato.Core;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Galvato.App;

// Kontinuierlicher Rohstream mit einer performanten TS-Zwischendatei.
// Das finale MP4 entsteht nach Stop/Abschluss.
public sealed class RecordingCapture : IAsyncDisposable
{
    /// <summary>
    /// Guards creation of completion so concurrent DisposeAsync calls share one finish task.
    /// </summary>
    readonly object gate = new();
    readonly long startedTick = Environment.TickCount64;
    readonly DateTimeOffset startedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// long.MinValue means not stopped; CompareExchange sets it only on the first Stop.
    /// </summary>
    long stoppedTick = long.MinValue;
    readonly IRecordingSource source;
    readonly string destination;
    Task? completion;
    string? conversionError;
    public DateTimeOffset? StoppedAt
    {
        get
        {
            if (source is LiveRecordingBuffer.BufferedRecording buffered && buffered.Ended)
                return buffered.StoppedAt;
            var stopped = Volatile.Read(in stoppedTick);
            // Stopping 90,000 ms after start yields startedAt plus 90 seconds.
            return stopped == long.MinValue ? null : startedAt.AddMilliseconds(stopped - startedTick);
        }
    }
    public string? OutputPath { get; private set; }
    public long Bytes => source.Bytes;
    public string? Error => conversionError ?? source.Error;
    public bool Ended => source.Ended;
    /// <summary>
    /// Only a live StreamCapture that has not ended holds a provider connection.
    /// </summary>
    public bool UsesProviderConnection => source is StreamCapture && !source.Ended;
    RecordingCapture(IRecordingSource source, string destination)
    {
        this.source = source;
        this.destination = destination;
        OutputPath = source.OutputPath;
    }

    public static async Task<RecordingCapture> StartAsync(Channel channel, string destination)
    {
        var directory = Path.GetDirectoryName(destination);
        var stem = Path.GetFileNameWithoutExtension(destination);
        var intermediate = RecordingFiles.ReservePath(directory, stem + ".recording.ts");
        try
        {
            return new RecordingCapture(await StreamCapture.StartAsync(channel, intermediate), destination);
        }
        catch
        {
            // Removes the reserved file only if nothing was written, then rethrows.
            if (new FileInfo(intermediate).Length == 0)
                File.Delete(intermediate);
            throw;
        }
    }
    public static RecordingCapture FromBuffer(LiveRecordingBuffer.BufferedRecording source, string destination)
    {
        var directory = Path.GetDirectoryName(destination);
        var stem = Path.GetFileNameWithoutExtension(destination);
        var intermediate = RecordingFiles.ReservePath(directory, stem + ".recording.ts");
        source.AttachPath(intermediate);
        return new RecordingCapture(source, destination);
    }

    public void Stop()
    {
        Interlocked.CompareExchange(ref stoppedTick, Environment.TickCount64, long.MinValue);
        source.Stop();
    }

    public Task ReleaseConnectionAsync()
    {
        Stop();
        // Only a StreamCapture is disposed here, which frees its connection before the finish
        // step.
        return source is StreamCapture ? source.DisposeAsync().AsTask() : Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        Stop();
        lock (gate)
            return new ValueTask(completion ??= FinishAsync());
    }

    async Task FinishAsync()
    {
        await source.DisposeAsync();
        // An empty recording is not exported, and a zero-length destination left behind is
        // removed.
        if (source.Bytes == 0)
        {
            RemoveEmptyDestination();
            return;
        }
        try
        {
            var root = Path.GetPathRoot(destination)!;
            // Requires the recording size plus 256 MiB, so a 2 GiB recording needs 2.25 GiB free.
            if (new DriveInfo(root).AvailableFreeSpace < source.Bytes + 256L * 1024 * 1024)
                throw new IOException("Nicht genug Platz für MP4.");
            if (source is LiveRecordingBuffer.BufferedRecording buffered)
                await RecordingClipExporter.ExportAsync(source.OutputPath, destination, buffered.FirstTimestamp, buffered.StartTimestamp, buffered.DurationSeconds, true, buffered.AudioTrackId);
            else
                await RecordingClipExporter.ExportAsync(source.OutputPath, destination, 0L, 0L, (Volatile.Read(in stoppedTick) - startedTick) / 1000d, false, -1);
            OutputPath = destination;
        }
        catch (Exception error)
        {
            conversionError = "MP4 konnte nicht erstellt werden. Die ungeschnittene TS-Zwischendatei wurde zur Wiederherstellung erhalten." +
                (error is InvalidDataException ? " " + error.Message : "");
            try { File.Delete(destination); } catch { }
        }
    }
    public void DiscardIntermediate()
    {
        // Deletes the TS only after the MP4 exists and OutputPath points to it.
        if (OutputPath != destination || !File.Exists(destination))
            return;
        try { File.Delete(source.OutputPath); } catch { }
    }
    void RemoveEmptyDestination()
    {
        try { if (File.Exists(destination) && new FileInfo(destination).Length == 0) File.Delete(destination); }
        catch { }
    }
}
