/*
 * Records a channel to a file by having LibVLC play it through a stream-output chain, by default a
 * TS file writer. After Play succeeds, a background loop polls once a second to publish the file
 * size. That loop ends the capture on player error, end of stream, size or disk limits, or 45
 * seconds without new data. Stop cancels and awaits the loop, then disposes the player and engine
 * under the lock the loop uses.
 */
using System.IO;
using LibVLCSharp.Shared;

namespace Galvato.App;

public sealed class StreamCapture : IRecordingSource, IAsyncDisposable
{
    private readonly LibVLC engine;
    private readonly MediaPlayer player;
    private readonly object gate = new();
    private readonly CancellationTokenSource cancellation = new();
    private readonly Task monitor;
    private readonly object stopGate = new();
    private bool disposed;
    private long bytes;
    private string? error;
    private bool ended;
    private Task? stopping;
    public string OutputPath { get; }

    public long Bytes => Interlocked.Read(ref bytes);
    public string? Error => Volatile.Read(ref error);
    public bool Ended => Volatile.Read(ref ended);

    /// <summary>
    /// Gives the full path with forward slashes and escaped single quotes, wrapped in quotes, so
    /// C:\Rec\a'b.ts becomes 'C:/Rec/a\'b.ts'.
    /// </summary>
    public static string QuotePath(string value) =>
        "'" + Path.GetFullPath(value).Replace('\\', '/').Replace("'", "\\'") + "'";

    private StreamCapture(Galvato.Core.Channel channel, string path, string streamOutput)
    {
        OutputPath = path;
        LibVLCSharp.Shared.Core.Initialize();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        engine = new LibVLC("--no-video-title-show", "--no-osd");
        player = new MediaPlayer(engine);

        // If setup or Play fails, the native objects are disposed before rethrowing, since no
        // caller receives an instance to dispose.
        try
        {
            using var media = new Media(engine, new Uri(channel.Url));
            media.AddOption(":sout=" + streamOutput);
            media.AddOption(":sout-all");
            media.AddOption(":network-caching=1500");
            media.AddOption(":http-reconnect");
            if (!string.IsNullOrWhiteSpace(channel.UserAgent))
                media.AddOption(":http-user-agent=" + channel.UserAgent);
            if (!string.IsNullOrWhiteSpace(channel.Referrer))
                media.AddOption(":http-referrer=" + channel.Referrer);
            if (!player.Play(media)) throw new IOException("Die Aufnahme konnte nicht gestartet werden.");
            monitor = Task.Run(MonitorAsync);
        }
        catch
        {
            player.Dispose();
            engine.Dispose();
            cancellation.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the instance on a thread-pool thread, keeping native initialization and Play off the
    /// caller's thread.
    /// </summary>
    public static Task<StreamCapture> StartAsync(Galvato.Core.Channel channel, string path,
        string? streamOutput = null) =>
        Task.Run(() => new StreamCapture(channel, path,
            streamOutput ?? "#std{access=file,mux=ts,dst=" + QuotePath(path) + "}"));

    private async Task MonitorAsync()
    {
        DateTime lastWrite = DateTime.MinValue;
        // lastProgress starts now, so a source that never writes anything is stopped about 45
        // seconds after the start.
        long lastBytes = 0, lastProgress = Environment.TickCount64;
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                await Task.Delay(1000, cancellation.Token);
                lock (gate)
                {
                    // This is checked under the lock so the loop never reads State after Stop has
                    // disposed the player.
                    if (disposed) return;
                    long written = File.Exists(OutputPath)
                        ? new FileInfo(OutputPath).Length : 0;
                    Interlocked.Exchange(ref bytes, written);
                    if (player.State == VLCState.Error)
                    {
                        error = "Quelle oder Aufnahmeformat nicht verfügbar";
                        ended = true;
                        return;
                    }
                    if (player.State == VLCState.Ended)
                    {
                        ended = true;
                        return;
                    }
                    DateTime write = File.Exists(OutputPath)
                        ? File.GetLastWriteTimeUtc(OutputPath) : DateTime.MinValue;
                    // Either a size change or a timestamp change counts as progress and resets the
                    // 45-second stall timer.
                    if (written != lastBytes || write != lastWrite)
                    {
                        lastBytes = written;
                        lastWrite = write;
                        lastProgress = Environment.TickCount64;
                    }
                    // The limits are the file passing 64 GiB (68719476736 bytes) or the drive's
                    // free space falling below 256 MiB (268435456 bytes).
                    if (written > 68719476736 ||
                        new DriveInfo(Path.GetPathRoot(OutputPath)!).AvailableFreeSpace < 268435456)
                    {
                        error = "Aufnahme gestoppt: Speichergrenze erreicht";
                        player.Stop();
                        ended = true;
                        return;
                    }
                    if (Environment.TickCount64 - lastProgress > 45_000)
                    {
                        error = "Aufnahme gestoppt: Quelle liefert keine Daten";
                        player.Stop();
                        ended = true;
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Cancellation from Stop ends quietly through the catch above; any other exception,
            // for example from reading file or drive information, is reported as a write failure.
            error = "Aufnahmedatei konnte nicht geschrieben werden";
            ended = true;
        }
    }

    public void Stop()
    {
        lock (stopGate)
        {
            // Ended turns true at once, before cleanup finishes, and the lock with ??= starts
            // StopAsync only on the first call.
            Volatile.Write(ref ended, true);
            stopping ??= StopAsync();
        }
    }

    public ValueTask DisposeAsync()
    {
        Stop();
        // Every call returns the one shared stop task, which Stop has always set by this point.
        return new ValueTask(stopping!);
    }

    private async Task StopAsync()
    {
        cancellation.Cancel();
        await monitor;
        await Task.Run(() =>
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                player.Stop();
                player.Dispose();
                engine.Dispose();
                // The size is read once more after the player has stopped, so Bytes gives the
                // final file size.
                if (File.Exists(OutputPath))
                    Interlocked.Exchange(ref bytes, new FileInfo(OutputPath).Length);
            }
        });
    }
}
