using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvato.Core;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Galvato.App;

/// <summary>
/// Still frames of an on-demand stream for the seek bar's hover preview. A muted player of its own
/// opens the stream inside this process (the address carries the account's credentials, so it is
/// handed to no outside program and written to no log), seeks to the asked position and returns
/// the first frame shown after the seek, 240 pixels wide. Between requests the player is paused.
/// </summary>
public sealed class TimelinePreviewSource : IDisposable
{
    const int FrameWidth = 240;
    readonly Channel channel;
    readonly LibVLC? sharedEngine;
    readonly SemaphoreSlim gate = new(1, 1);
    LibVLC? engine;
    MediaPlayer? player;
    nint buffer;
    int frameHeight;
    TaskCompletionSource<byte[]>? frame;
    bool disposed;

    /// <summary>The player runs on the given LibVLC instance, or on one of its own when it is null.</summary>
    public TimelinePreviewSource(Channel channel, LibVLC? engine)
    {
        this.channel = channel;
        sharedEngine = engine;
    }

    /// <summary>The frame at the position, or null when the stream shows none within ten seconds.</summary>
    public async Task<ImageSource?> GetAsync(double seconds, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            if (disposed) return null;
            var shown = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            Volatile.Write(ref frame, shown);
            // LibVLC start-up and Play can block, so they run on a worker thread.
            await Task.Run(() =>
            {
                if (player is null) Start(seconds);
                else
                {
                    // The seek is queued before the resume, so the frames shown after it are from
                    // the new position.
                    player.Time = (long)(seconds * 1000);
                    player.SetPause(false);
                }
            }, token);
            byte[] pixels;
            try { pixels = await shown.Task.WaitAsync(TimeSpan.FromSeconds(10), token); }
            catch (TimeoutException) { return null; }
            finally
            {
                Volatile.Write(ref frame, null);
                player?.SetPause(true);
            }
            var image = BitmapSource.Create(FrameWidth, pixels.Length / (FrameWidth * 4), 96, 96, PixelFormats.Bgr32, null, pixels, FrameWidth * 4);
            image.Freeze();
            return image;
        }
        finally { gate.Release(); }
    }

    void Start(double seconds)
    {
        LibVLCSharp.Shared.Core.Initialize();
        engine = sharedEngine ?? new LibVLC("--no-audio", "--no-osd", "--no-video-title-show", "--no-snapshot-preview");
        player = new MediaPlayer(engine) { Mute = true };
        player.SetVideoFormatCallbacks(Format, null);
        player.SetVideoCallbacks(Lock, null, Display);
        using var media = new Media(engine, new Uri(channel.Url));
        media.AddOption(":no-audio");
        media.AddOption(":start-time=" + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(channel.UserAgent))
            media.AddOption(":http-user-agent=" + channel.UserAgent);
        if (!string.IsNullOrWhiteSpace(channel.Referrer))
            media.AddOption(":http-referrer=" + channel.Referrer);
        player.Play(media);
    }

    /// <summary>Asks LibVLC for 32-bit frames 240 pixels wide, keeping the picture's shape.</summary>
    uint Format(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
        height = (uint)Math.Max(1, Math.Round((double)FrameWidth * height / Math.Max(1u, width)));
        width = FrameWidth;
        pitches = FrameWidth * 4;
        lines = height;
        if (buffer != 0) Marshal.FreeHGlobal(buffer);
        frameHeight = (int)height;
        buffer = Marshal.AllocHGlobal(FrameWidth * 4 * frameHeight);
        return 1;
    }

    nint Lock(nint opaque, nint planes)
    {
        Marshal.WriteIntPtr(planes, buffer);
        return 0;
    }

    /// <summary>A shown frame is copied out only while a request waits for one.</summary>
    void Display(nint opaque, nint picture)
    {
        if (Volatile.Read(ref frame) is not { } waiting) return;
        var pixels = new byte[FrameWidth * 4 * frameHeight];
        Marshal.Copy(buffer, pixels, 0, pixels.Length);
        waiting.TrySetResult(pixels);
    }

    /// <summary>The player is released on a worker thread once a running request has finished.</summary>
    public void Dispose()
    {
        _ = Task.Run(async () =>
        {
            await gate.WaitAsync();
            disposed = true;
            player?.Stop();
            player?.Dispose();
            if (sharedEngine is null) engine?.Dispose();
            if (buffer != 0) Marshal.FreeHGlobal(buffer);
            buffer = 0;
            gate.Release();
        });
    }
}
