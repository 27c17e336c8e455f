/*
 * Serves a live MPEG transport stream over loopback HTTP at a random path. The constructor binds a
 * free port, starts the listener and runs ServeAsync in the background. Each accepted connection
 * has its request header read within five seconds and checked against the GET path. A matching
 * request gets a fresh Subscription, whose channel ServeAsync drains through TransportStreamOrigin
 * to record the first timestamp before each chunk goes to the socket. DisposeAsync cancels the
 * shared lifetime token and stops the listener, which ends the loop.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Galvato.Core;

namespace Galvato.App;

/// <summary>A byte broker for exactly one browser/VLC request. The shared decoder does not know HTTP.</summary>
internal sealed class LivePlaybackRelay : IAsyncDisposable
{
    /// <summary>
    /// Called once per matching request; the returned subscription is disposed when that connection
    /// ends.
    /// </summary>
    private readonly Func<Subscription> subscribe;
    /// <summary>
    /// Port 0 lets the OS choose a free port, which the constructor reads back into Url after
    /// Start.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task serving;
    private readonly object disposalGate = new();
    /// <summary>
    /// Thirty-two hex digits, so only clients handed Url pass the request-line check.
    /// </summary>
    private readonly string path = "/" + Guid.NewGuid().ToString("N");
    private Task? disposal;
    /// <summary>
    /// -1 means not yet seen; it is written only through CompareExchange and read through Volatile.
    /// </summary>
    private long firstTimestamp = -1;

    public LivePlaybackRelay(Func<Subscription> subscribe)
    {
        this.subscribe = subscribe;
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port.ToString() + path;
        serving = Task.Run(ServeAsync);
    }

    public string Url { get; }

    public long? FirstTimestamp
    {
        get
        {
            var value = Volatile.Read(ref firstTimestamp);
            // Any negative value, including the -1 sentinel, reads as null.
            return value < 0 ? null : value;
        }
    }

    private async Task ServeAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                using var socket = await listener.AcceptTcpClientAsync(lifetime.Token);
                using var output = socket.GetStream();
                using var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // The five-second limit covers only the header read; streaming uses lifetime
                // alone.
                headerTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                var request = new byte[16 * 1024];
                var length = 0;
                while (length < request.Length)
                {
                    // Reads one byte at a time so the loop stops exactly at the blank line ending
                    // the headers, or after 16 KiB.
                    var read = await output.ReadAsync(request.AsMemory(length, 1), headerTimeout.Token);
                    if (read == 0) break;
                    length += read;
                    if (length >= 4 && request.AsSpan(length - 4, 4).SequenceEqual("\r\n\r\n"u8)) break;
                }
                // A non-matching request closes the socket with no response, and the loop accepts
                // the next connection.
                if (!System.Text.Encoding.ASCII.GetString(request, 0, length).StartsWith("GET " + path + " HTTP/", StringComparison.Ordinal)) continue;
                // Once a timestamp has been recorded, later requests are dropped unanswered.
                if (FirstTimestamp is not null) continue;
                using var input = subscribe();
                await output.WriteAsync("HTTP/1.1 200 OK\r\nContent-Type: video/MP2T\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n"u8.ToArray(), lifetime.Token);
                var origin = new TransportStreamOrigin();
                await foreach (var bytes in input.ReadAllAsync(lifetime.Token))
                {
                    origin.Append(bytes);
                    // Only the first timestamp reported wins; later ones fail the comparison with
                    // -1.
                    if (origin.Timestamp is { } timestamp) Interlocked.CompareExchange(ref firstTimestamp, timestamp, -1);
                    await output.WriteAsync(bytes, lifetime.Token);
                }
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException or SocketException or ObjectDisposedException) { }
        }
    }

    public ValueTask DisposeAsync()
    {
        // The lock makes repeated or concurrent calls share one disposal task.
        lock (disposalGate) return new(disposal ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        lifetime.Cancel();
        listener.Stop();
        // Disposing lifetime waits for serving to finish, because the loop still reads its token
        // until then.
        await serving.ConfigureAwait(false);
        lifetime.Dispose();
    }

    internal sealed class Subscription : IDisposable
    {
        private readonly System.Threading.Channels.Channel<byte[]> chunks;
        private long queued;
        private int completed;
        private Action<Subscription>? release;

        public Subscription(Action<Subscription> release)
        {
            this.release = release;
            chunks = System.Threading.Channels.Channel.CreateUnbounded<byte[]>(new()
            {
                SingleReader = true,
                AllowSynchronousContinuations = false
            });
        }

        /// <summary>
        /// queued counts bytes appended but not yet read. With 63 MiB queued, a 2 MiB chunk gives
        /// 65 MiB, which is over 64 MiB. The add is undone, and the channel completes with an error
        /// that ServeAsync receives as an IOException.
        /// </summary>
        public void Append(byte[] bytes)
        {
            if (Volatile.Read(ref completed) != 0) return;
            if (Interlocked.Add(ref queued, bytes.Length) > 64 * 1024 * 1024)
            {
                Interlocked.Add(ref queued, -bytes.Length);
                Complete(new IOException("Wiedergabepuffer ist voll."));
                return;
            }
            // TryWrite fails once the channel is completed, so the reserved bytes are returned.
            if (!chunks.Writer.TryWrite(bytes)) Interlocked.Add(ref queued, -bytes.Length);
        }

        public async IAsyncEnumerable<byte[]> ReadAllAsync([EnumeratorCancellation] CancellationToken token)
        {
            while (await chunks.Reader.WaitToReadAsync(token))
            {
                while (chunks.Reader.TryRead(out var bytes))
                {
                    // The count drops before yielding, so the limit tracks only unread bytes.
                    Interlocked.Add(ref queued, -bytes.Length);
                    yield return bytes;
                }
            }
        }

        public void Complete(Exception? error = null)
        {
            // The flag is set first so that Append stops queuing; TryComplete accepts repeated
            // calls.
            Interlocked.Exchange(ref completed, 1);
            chunks.Writer.TryComplete(error);
        }

        public void Dispose()
        {
            release!(this);
            Complete();
        }
    }
}
