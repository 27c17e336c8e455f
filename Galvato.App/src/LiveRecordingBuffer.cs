/*
 * Keeps a rolling history of live MPEG transport-stream bytes and passes each new chunk to
 * playback viewers and to any number of recordings, each of which writes its own file. Bytes come
 * either from a transport stream already opened by StartAsync or, when none is given, from a
 * loopback HTTP stream that VLC re-muxes the channel into. ReadAsync cuts the bytes into whole
 * packets, and Push appends them under the shared gate lock. A recording starts from the held
 * history at the current playback timestamp and stops at a later timestamp. It finishes after a
 * tail of extra data or a fixed delay. CloseAsync runs once and tears down the relay, VLC and the
 * reader, and ReleaseAsync holds it back until every recording has finished.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Galvato.Core;
using LibVLCSharp.Shared;
using Channel = Galvato.Core.Channel;

namespace Galvato.App;

/// <summary>Lets the viewer start watching and recording from the current live point.</summary>
public sealed class LiveRecordingBuffer : IAsyncDisposable
{
    /// <summary>
    /// Passthrough is true when StartAsync received a transport stream. Both times are milliseconds
    /// since StartAsync began: when the transport was open, and when the buffer signalled ready.
    /// </summary>
    public sealed record StartupTimings(
        bool Passthrough,
        long TransportReadyMs,
        long KeyframeReadyMs);

    /// <summary>
    /// Set only by StartAsync after the ready signal, so it stays null if startup failed or the
    /// buffer was built another way.
    /// </summary>
    public StartupTimings? Startup { get; private set; }

    private readonly LibVLC? engine;
    private readonly MediaPlayer? player;
    /// <summary>
    /// Single lock shared by the reader, monitor, viewers, recordings and close path. Finish relies
    /// on its callers already holding it.
    /// </summary>
    private readonly object gate = new();
    private readonly TransportStreamPrebuffer history = new();
    private readonly List<BufferedRecording> recordings = [];
    private readonly List<LivePlaybackRelay.Subscription> viewers = [];
    private readonly CancellationTokenSource lifetime = new();
    private readonly LivePlaybackRelay playbackRelay;
    private readonly Task? reading;
    private readonly string sourceUrl = "";
    /// <summary>
    /// Push completes this once history can serve a snapshot, and ReadAsync's finally faults it if
    /// the source ends first. TrySet lets whichever comes first win, and asynchronous continuations
    /// keep StartAsync from resuming inside the gate lock.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool ended;
    /// <summary>
    /// Tick count of the last Push. MonitorAsync closes the buffer once 45 seconds pass without
    /// data.
    /// </summary>
    private long lastData = Environment.TickCount64;
    /// <summary>
    /// True only once the close task has run to completion, not merely when closing has started.
    /// </summary>
    internal bool IsClosed => Volatile.Read(in closing)?.IsCompleted == true;
    private Task? closing;
    private string? sourceError;
    private bool released;

    public PlaybackTimeline Timeline { get; } = new();
    public string Url { get; }

    /// <summary>
    /// With a transport, only the reader and monitor are started. Without one, VLC serves the
    /// channel as HTTP transport stream on a free loopback port under a random path, and the reader
    /// pulls it back.
    /// </summary>
    private LiveRecordingBuffer(Channel channel, LiveTransportStream? transport = null)
    {
        playbackRelay = new LivePlaybackRelay(OpenPlayback);
        Url = playbackRelay.Url;
        if (transport is not null)
        {
            reading = Task.Run(() => ReadAsync(transport));
            _ = MonitorAsync();
            return;
        }
        // Port 0 lets the OS pick a free port. The listener is stopped at once so VLC can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var destination = "127.0.0.1:" + port + "/" + Guid.NewGuid().ToString("N");
        sourceUrl = "http://" + destination;
        LibVLCSharp.Shared.Core.Initialize();
        engine = new LibVLC("--no-video-title-show", "--no-osd", "--aout=dummy", "--vout=dummy");
        player = new MediaPlayer(engine);
        // The reader starts before VLC plays. Until VLC's HTTP output accepts a connection,
        // ReadAsync retries once a second.
        reading = Task.Run(() => ReadAsync());
        try
        {
            using var media = new Media(engine, new Uri(channel.Url));
            media.AddOption(":sout=#std{access=http,mux=ts{use-key-frames=true},dst=" + destination + "}");
            media.AddOption(":sout-mux-caching=500");
            media.AddOption(":sout-all");
            media.AddOption(":network-caching=100");
            media.AddOption(":http-reconnect");
            if (!string.IsNullOrWhiteSpace(channel.UserAgent)) media.AddOption(":http-user-agent=" + channel.UserAgent);
            if (!string.IsNullOrWhiteSpace(channel.Referrer)) media.AddOption(":http-referrer=" + channel.Referrer);
            // If the constructor throws, CloseAsync is started first so the reader stops and VLC
            // is disposed before the exception propagates.
            if (!player.Play(media)) throw new IOException("Live-Puffer konnte nicht gestartet werden.");
            _ = MonitorAsync();
        }
        catch
        {
            _ = CloseAsync();
            throw;
        }
    }

    public bool Ready
    {
        get
        {
            lock (gate) return CanBegin(PlaybackTimestamp);
        }
    }

    /// <summary>
    /// Accepts a position at or after the oldest held timestamp and at most 9000 ticks past the
    /// newest. Any null (no position, empty history) makes a lifted comparison false. For example,
    /// with history 1,000,000 to 1,900,000, position 1,905,000 passes and 1,910,000 fails.
    /// </summary>
    private bool CanBegin(long? position)
    {
        return !ended
            && position is { } value
            && value >= history.FirstTimestamp
            && value <= (history.LatestTimestamp + 9000) is true;
    }

    /// <summary>
    /// Sums the relay's first timestamp and the timeline position. Returns null until both exist.
    /// </summary>
    private long? PlaybackTimestamp
    {
        get
        {
            if (playbackRelay.FirstTimestamp is not { } start || Timeline.Position is not { } playbackPosition) return null;
            var estimated = start + playbackPosition;
            if (history.LatestTimestamp is { } latest)
            {
                // 2^33 is the wrap point of the 33-bit MPEG timestamp, so whole cycles are added
                // to bring the estimate nearest the latest held value. Example: estimate
                // 8,589,990,000 with latest 50,000 gives a ratio near −1, and subtracting one
                // cycle yields 55,408.
                const double cycle = 8589934592d;
                estimated += (long)Math.Round((latest - estimated) / cycle) * 8589934592L;
            }
            return estimated;
        }
    }

    /// <summary>Connect before reporting success so an unavailable channel does not look like an empty recording.</summary>
    public static async Task<LiveRecordingBuffer> StartAsync(Channel channel, CancellationToken cancellationToken, int patienceSeconds = 10)
    {
        var startup = Stopwatch.StartNew();
        // Establish the provider egress before starting VLC. This avoids a helper
        // process competing for the same connection and makes timeout distinguishable
        // from a channel or credential failure.
        var open = await LiveTransportStream.OpenAsync(channel, patienceSeconds, cancellationToken).ConfigureAwait(false);
        // Carries the timed-out flag so callers can tell a slow connect from a refused channel.
        if (open.Failure is { } preparationFailure)
            throw new LiveSourceUnavailableException(preparationFailure, open.TimedOut);
        var transport = open.Stream;
        var transportReady = startup.ElapsedMilliseconds;
        LiveRecordingBuffer buffer;
        // The constructor may start VLC synchronously, so it runs on the pool. If it throws,
        // nothing else owns the transport yet, so it is disposed here.
        try { buffer = await Task.Run(() => new LiveRecordingBuffer(channel, transport), cancellationToken).ConfigureAwait(false); }
        catch { transport?.Dispose(); throw; }
        try
        {
            // Waits at most 30 seconds for the first usable history. A timeout, cancellation or
            // source failure disposes the buffer before rethrowing.
            await buffer.ready.Task.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
            buffer.Startup = new StartupTimings(transport is not null, transportReady, startup.ElapsedMilliseconds);
            return buffer;
        }
        catch
        {
            await buffer.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Polls every 250 ms under the lock and starts CloseAsync on a VLC error, on 45 seconds
    /// without data, or when VLC reports it ended. Without VLC, the player is null, so only the
    /// data timeout applies.
    /// </summary>
    private async Task MonitorAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await Task.Delay(250, lifetime.Token);
                lock (gate)
                {
                    if (closing is not null) break;
                    if (player?.State == VLCState.Error) sourceError = "Aufnahmequelle nicht verfügbar";
                    if (Environment.TickCount64 - lastData > 45000) sourceError = "Aufnahme gestoppt: Quelle liefert keine Daten";
                    if (sourceError is not null || player?.State == VLCState.Ended)
                    {
                        _ = CloseAsync();
                        break;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The buffer was discarded deliberately.
        }
    }

    /// <summary>
    /// Without a transport, this connects to VLC's loopback output. Either way, it forwards only
    /// whole packets and keeps any partial packet for the next read.
    /// </summary>
    private async Task ReadAsync(LiveTransportStream? transport = null)
    {
        Stream? source = transport?.Stream;
        try
        {
            using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false });
            using (transport)
            {
                // The transport's already-read prefix goes into history first, so no bytes are
                // lost before the stream itself.
                if (transport is not null) Push(transport.Prefix);
                while (source is null)
                {
                    try { source = await client.GetStreamAsync(sourceUrl, lifetime.Token); }
                    catch (HttpRequestException) { }
                    if (source is null) await Task.Delay(1000, lifetime.Token);
                }
                // Holds 348 packets; the unfinished remainder of a read is kept at its start.
                var buffer = new byte[TransportStreamPrebuffer.PacketBytes * 348];
                var carry = 0;
                Exception? failure = null;
                try
                {
            while (!lifetime.IsCancellationRequested)
            {
                var count = await source.ReadAsync(buffer.AsMemory(carry), lifetime.Token);
                if (count == 0) break;
                // With packet size P, carry 0 and a read of 2.5P bytes: usable is 2P, and 0.5P
                // moves to the front so the next read appends after it.
                var total = carry + count;
                var usable = total - total % TransportStreamPrebuffer.PacketBytes;
                // Copied because the buffer is reused while history, viewers and recording queues
                // keep the chunk.
                if (usable > 0) Push(buffer.AsSpan(0, usable).ToArray());
                carry = total - usable;
                if (carry > 0) buffer.AsSpan(usable, carry).CopyTo(buffer);
            }
                }
                catch (Exception exception) { failure = exception; }
                finally { if (source is not null) await source.DisposeAsync(); }
                // Rethrown only after the source is disposed. The expected types are then
                // swallowed by the outer filter.
                if (failure is not null) throw failure;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or HttpRequestException or ObjectDisposedException)
        {
            // Stopping or switching the channel intentionally closes this local source.
        }
        finally
        {
            // Runs on any exit. It faults ready if startup never succeeded, completes recordings
            // with any monitor error, ends viewers, drops history and starts closing.
            lock (gate)
            {
                ended = true;
                ready.TrySetException(new IOException("Live-Quelle liefert keine Daten für den Puffer."));
                foreach (var recording in recordings.ToArray()) recording.Complete(sourceError);
                recordings.Clear();
                foreach (var viewer in viewers) viewer.Complete();
                history.Clear();
                _ = CloseAsync();
            }
        }
    }

    private void Push(byte[] bytes)
    {
        lock (gate)
        {
            lastData = Environment.TickCount64;
            history.Append(bytes, lastData, PlaybackTimestamp);
            if (history.Ready && history.LatestTimestamp is not null) ready.TrySetResult();
            foreach (var viewer in viewers) viewer.Append(bytes);
            foreach (var recording in recordings.ToArray())
            {
                recording.Append(bytes);
                // A stopped recording finishes once history runs 90000 ticks (one second) past its
                // stop point. Finish edits the list, hence the array copy. If the two-second timer
                // already finished it, the repeat only reruns idempotent steps.
                if (recording.Ended && history.LatestTimestamp >= recording.StopTimestamp + 90000) Finish(recording);
            }
        }
    }

    /// <summary>Start the selected client only after the captured byte range exists.</summary>
    private LivePlaybackRelay.Subscription OpenPlayback()
    {
        // Seeding and registering under the same lock means no chunk pushed in between is missed
        // or sent twice.
        lock (gate)
        {
            var initialClip = history.Snapshot()
                ?? throw new IOException("Wiedergabepuffer ist noch nicht bereit.");
            var viewer = new LivePlaybackRelay.Subscription(RemoveViewer);
            foreach (var chunk in initialClip.Chunks) viewer.Append(chunk);
            viewers.Add(viewer);
            return viewer;
        }
    }

    private void RemoveViewer(LivePlaybackRelay.Subscription viewer)
    {
        lock (gate) viewers.Remove(viewer);
    }

    /// <summary>Record everything already held plus all bytes of every new download.</summary>
    public BufferedRecording? Begin()
    {
        lock (gate)
        {
            var initialClip = history.Snapshot();
            if (initialClip?.FirstTimestamp is null || PlaybackTimestamp is not { } start || !CanBegin(start)) return null;
            var recording = new BufferedRecording(this, DateTimeOffset.UtcNow, initialClip.FirstTimestamp.Value, start);
            foreach (var chunk in initialClip.Chunks) recording.Append(chunk);
            recordings.Add(recording);
            return recording;
        }
    }

    private void Stop(BufferedRecording capture)
    {
        lock (gate)
        {
            // Only the first stop request succeeds, so repeated Stop calls schedule a single
            // finish.
            if (!capture.RequestStop(PlaybackTimestamp)) return;
            _ = FinishAfterTailAsync(capture);
        }
    }

    /// <summary>Let the transport-stream tail arrive before finishing the recording.</summary>
    private async Task FinishAfterTailAsync(BufferedRecording capture)
    {
        // Fixed two-second wait; Push may finish the recording sooner once enough tail data
        // arrives.
        await Task.Delay(2000);
        lock (gate) Finish(capture);
    }

    /// <summary>
    /// Caller must hold gate. Once released, the last finishing recording triggers the close.
    /// </summary>
    private void Finish(BufferedRecording capture)
    {
        recordings.Remove(capture);
        capture.Complete();
        if (released && recordings.Count == 0) _ = CloseAsync();
    }

    /// <summary>Disconnect the viewer.</summary>
    public ValueTask StopPlaybackAsync() => playbackRelay.DisposeAsync();

    /// <summary>Disconnect the source only after every active recording has finished its tail.</summary>
    public Task ReleaseAsync()
    {
        // Returns the shared close task when nothing is recording, otherwise a completed task;
        // Finish closes later.
        lock (gate)
        {
            released = true;
            Timeline.SetRunning(true);
            if (recordings.Count is 0) return CloseAsync();
            return Task.CompletedTask;
        }
    }

    private Task CloseAsync()
    {
        lock (gate)
        {
            // ??= creates the close task once, and every caller shares it. The body runs on
            // another thread, so it takes the lock again for the recording cleanup.
            return closing ??= Task.Run(async () =>
            {
                lifetime.Cancel();
                await playbackRelay.DisposeAsync();
                lock (gate)
                {
                    ended = true;
                    foreach (var recording in recordings.ToArray()) recording.Complete(sourceError);
                    recordings.Clear();
                }
                player?.Stop();
                player?.Dispose();
                engine?.Dispose();
                // The reader's finally calls CloseAsync too, but it gets this same task and
                // discards it without waiting, so the two do not wait on each other.
                await reading!;
            });
        }
    }

    public ValueTask DisposeAsync() => new(CloseAsync());

    /// <summary>Owns one recording from click to completed file.</summary>
    public sealed class BufferedRecording : IRecordingSource, IAsyncDisposable
    {
        private readonly LiveRecordingBuffer owner;
        private readonly Task writing;
        /// <summary>
        /// Append queues chunks here, and WriteAsync is the only reader, draining them to disk once
        /// a path is attached.
        /// </summary>
        private readonly Channel<byte[]> chunks = System.Threading.Channels.Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true, AllowSynchronousContinuations = false });
        private readonly TaskCompletionSource<string> pathReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private long queued;
        private long written;
        private int stopped;
        private int completed;
        private string? error;

        public string OutputPath { get; private set; } = "";
        public long FirstTimestamp { get; }
        public long StartTimestamp { get; }
        public long StopTimestamp { get; private set; }
        /// <summary>
        /// Ticks per second are 90000, so a 450,000-tick span reports 5 seconds.
        /// </summary>
        public double DurationSeconds => Math.Max(0, StopTimestamp - StartTimestamp) / 90000.0;
        public DateTimeOffset StartedAt { get; }
        public DateTimeOffset? StoppedAt { get; private set; }
        public int AudioTrackId { get; internal set; } = -1;
        public long Bytes => Interlocked.Read(ref written);
        public string? Error => Volatile.Read(ref error);
        public bool Ended => Volatile.Read(ref stopped) is not 0;

        internal BufferedRecording(LiveRecordingBuffer owner, DateTimeOffset started, long firstTimestamp, long startTimestamp)
        {
            this.owner = owner;
            StartedAt = started;
            FirstTimestamp = firstTimestamp;
            StartTimestamp = startTimestamp;
            writing = Task.Run(WriteAsync);
        }

        public void AttachPath(string path)
        {
            OutputPath = path;
            pathReady.TrySetResult(path);
        }

        internal void Append(byte[] bytes)
        {
            if (Volatile.Read(ref completed) is not 0) return;
            // Counts bytes queued but not yet written. Past 64 MiB, the recording stops with an
            // error rather than letting memory grow.
            if (Interlocked.Add(ref queued, bytes.Length) > 64L * 1024 * 1024)
            {
                error = "Aufnahme gestoppt: Speicherort schreibt zu langsam.";
                Stop();
                Complete(error);
                return;
            }
            // TryWrite fails after the writer is completed, so the count is rolled back.
            if (!chunks.Writer.TryWrite(bytes)) Interlocked.Add(ref queued, -bytes.Length);
        }

        /// <summary>Capture the current live edge and finish once its transport-stream tail is available.</summary>
        internal bool RequestStop(long? timestamp = null)
        {
            // Atomic exchange lets only one caller set the stop point. StopTimestamp is never
            // below StartTimestamp and falls back to the owner's playback position, then to the
            // start.
            if (Interlocked.Exchange(ref stopped, 1) is not 0) return false;
            StoppedAt = DateTimeOffset.UtcNow;
            StopTimestamp = Math.Max(StartTimestamp, timestamp ?? owner.PlaybackTimestamp ?? StartTimestamp);
            return true;
        }

        internal void Complete(string? failure = null)
        {
            // Keeps the first error only. Completing the writer lets WriteAsync drain what is
            // already queued, then flush.
            if (failure is not null) Interlocked.CompareExchange(ref error, failure, null);
            RequestStop();
            Interlocked.Exchange(ref completed, 1);
            chunks.Writer.TryComplete();
        }

        /// <summary>Capture the current playback position and finish the recording after its tail.</summary>
        public void Stop()
        {
            owner.Stop(this);
        }

        public void Abandon()
        {
            // Cancelling the path wait makes WriteAsync end via the cancellation catch without
            // opening a file.
            pathReady.TrySetCanceled();
            Stop();
        }

        private async Task WriteAsync()
        {
            try
            {
                var path = await pathReady.Task;
                // FileMode.Open needs the file to already exist at the attached path.
                await using var file = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read, 65536, FileOptions.Asynchronous);
                var lastSpaceCheck = Environment.TickCount64;
                await foreach (var chunk in chunks.Reader.ReadAllAsync())
                {
                    await file.WriteAsync(chunk);
                    Interlocked.Add(ref written, chunk.Length);
                    Interlocked.Add(ref queued, -chunk.Length);
                    // Hard cap of 64 GiB written per recording.
                    if (Bytes > 64L * 1024 * 1024 * 1024)
                    {
                        error = "Aufnahme gestoppt: Speichergrenze erreicht";
                        Stop();
                        break;
                    }
                    // Free space is checked at most once a second, and writing stops below 256
                    // MiB.
                    if (Environment.TickCount64 - lastSpaceCheck > 1000)
                    {
                        lastSpaceCheck = Environment.TickCount64;
                        if (new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace < 256L * 1024 * 1024)
                        {
                            error = "Aufnahme gestoppt: Speicherplatz knapp";
                            Stop();
                            break;
                        }
                    }
                }
                await file.FlushAsync();
            }
            catch (OperationCanceledException) { }
            catch
            {
                error = "Aufnahmedatei konnte nicht geschrieben werden";
                Stop();
            }
            finally
            {
                // Discards anything left after an early stop, so queued chunks are released.
                while (chunks.Reader.TryRead(out _)) { }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Without a path, the writer would wait forever, so it is abandoned before awaiting
            // it.
            Stop();
            if (!pathReady.Task.IsCompleted) Abandon();
            await writing;
        }
    }
}
