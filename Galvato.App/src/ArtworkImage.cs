/*
 * Image control that loads poster, backdrop or logo artwork from a URL, falls back to a second
 * URL, and raises a bubbling Missing event when neither yields an image. A property change first
 * shows any cached bitmap synchronously, then starts an async load if the control is loaded; each
 * load cancels the one before, so stale results are dropped. ArtworkCache keeps per-kind
 * least-recently-used lists of decoded bitmaps with expiry, shares one download among concurrent
 * requests for the same URL and kind, runs at most four downloads at once, and blocks a failing
 * URL for five minutes.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Galvato.App;

public sealed class ArtworkImage : Image
{
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.Register(nameof(Url), typeof(string), typeof(ArtworkImage), new(null, Changed));
    public static readonly DependencyProperty FallbackUrlProperty =
        DependencyProperty.Register(nameof(FallbackUrl), typeof(string), typeof(ArtworkImage), new(null, Changed));
    public static readonly DependencyProperty BackdropProperty =
        DependencyProperty.Register(nameof(Backdrop), typeof(bool), typeof(ArtworkImage), new(false, Changed));
    public static readonly DependencyProperty LogoProperty =
        DependencyProperty.Register(nameof(Logo), typeof(bool), typeof(ArtworkImage), new(false, Changed));
    public static readonly RoutedEvent MissingEvent = EventManager.RegisterRoutedEvent(
        nameof(Missing), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ArtworkImage));
    /// <summary>
    /// Token source of the current load; it is replaced on every Load and cancelled on unload or
    /// when a property changes.
    /// </summary>
    private CancellationTokenSource? loading;

    public string? Url { get => (string?)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
    public string? FallbackUrl { get => (string?)GetValue(FallbackUrlProperty); set => SetValue(FallbackUrlProperty, value); }
    public bool Backdrop { get => (bool)GetValue(BackdropProperty); set => SetValue(BackdropProperty, value); }
    public bool Logo { get => (bool)GetValue(LogoProperty); set => SetValue(LogoProperty, value); }
    public event RoutedEventHandler Missing { add => AddHandler(MissingEvent, value); remove => RemoveHandler(MissingEvent, value); }
    public event EventHandler? SourceChanged;

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Lets listeners react whenever Source changes, whether from a cache hit or from a
        // finished load.
        if (e.Property == SourceProperty) SourceChanged?.Invoke(this, EventArgs.Empty);
    }

    public ArtworkImage()
    {
        Loaded += (_, _) => Load();
        Unloaded += (_, _) => { loading?.Cancel(); loading?.Dispose(); loading = null; };
    }

    private static void Changed(DependencyObject owner, DependencyPropertyChangedEventArgs e)
    {
        var image = (ArtworkImage)owner;
        image.loading?.Cancel();
        // Shows a cached image at once, trying the primary URL before the fallback, and clears
        // Source when neither is cached.
        image.Source = ArtworkCache.GetCached(image.Url, image.Backdrop, image.Logo)
            ?? ArtworkCache.GetCached(image.FallbackUrl, image.Backdrop, image.Logo);
        if (image.IsLoaded) image.Load();
    }

    private async void Load()
    {
        loading?.Cancel();
        loading?.Dispose();
        var request = loading = new CancellationTokenSource();
        try
        {
            var image = await Request(Url, request);
            // The fallback is tried only when the primary yielded nothing, the load was not
            // cancelled, and the fallback is a different non-empty URL.
            if (image == null && !request.IsCancellationRequested
                && FallbackUrl is { Length: > 0 } fallback && fallback != Url)
                image = await Request(fallback, request);
            // A newer load or an unload cancelled this one, so its result must not overwrite
            // Source.
            if (request.IsCancellationRequested) return;
            Source = image;
            if (image == null) RaiseEvent(new RoutedEventArgs(MissingEvent, this));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Logo takes precedence over Backdrop when both are set, matching the kind chosen in
    /// GetCached.
    /// </summary>
    private Task<BitmapImage?> Request(string? url, CancellationTokenSource request)
    {
        return Logo ? ArtworkCache.GetLogoAsync(url, request.Token)
            : Backdrop ? ArtworkCache.GetBackdropAsync(url, request.Token)
            : ArtworkCache.GetAsync(url, request.Token);
    }
}

internal static class ArtworkCache
{
    private enum ImageKind { Poster, Backdrop, Logo }
    /// <summary>
    /// One shared download; Users counts the callers awaiting it, and the download is cancelled
    /// when the last of them leaves.
    /// </summary>
    private sealed class Request()
    {
        public int Users;
        public Task<BitmapImage?> Task { get; set; } = null!;
        public CancellationTokenSource Cancellation { get; } = new();
    }
    private static readonly Dictionary<ImageKind, LinkedList<string>> Recent = new()
    {
        [ImageKind.Poster] = [], [ImageKind.Backdrop] = [], [ImageKind.Logo] = []
    };
    /// <summary>
    /// Per-kind entry limits; with four backdrops already cached, storing a fifth evicts the least
    /// recently used one.
    /// </summary>
    private static readonly Dictionary<ImageKind, int> Capacity = new()
    {
        [ImageKind.Poster] = 256, [ImageKind.Backdrop] = 4, [ImageKind.Logo] = 64
    };
    /// <summary>
    /// Shared by all kinds; keys carry the kind as a prefix, so the same URL can be held once per
    /// kind.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<string>> Positions = [];

    /// <summary>
    /// Moves the key to the most-recent end of its kind's list, then evicts from the oldest end,
    /// removing each evicted key from Positions and Cache, until the list is within capacity.
    /// Callers hold Sync.
    /// </summary>
    private static void Touch(string key, ImageKind kind)
    {
        var order = Recent[kind];
        if (Positions.TryGetValue(key, out var node)) order.Remove(node);
        else node = new LinkedListNode<string>(key);
        order.AddLast(node);
        Positions[key] = node;
        while (order.Count > Capacity[kind])
        {
            var oldest = order.First; if (oldest == null) break;
            order.RemoveFirst();
            Positions.Remove(oldest.Value);
            Cache.Remove(oldest.Value);
        }
    }

    public static BitmapImage? GetCached(string? url, bool backdrop = false, bool logo = false)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var kind = logo ? ImageKind.Logo : backdrop ? ImageKind.Backdrop : ImageKind.Poster;
        var key = Key(uri.AbsoluteUri, kind);
        lock (Sync)
        {
            // An expired entry counts as a miss but stays in place until it is evicted or replaced
            // by a fetch.
            if (!Cache.TryGetValue(key, out var cached) || cached.Expires <= DateTime.UtcNow) return null;
            Touch(key, kind);
            return cached.Image;
        }
    }
    public static Task<BitmapImage?> GetAsync(string? url, CancellationToken token) => RequestAsync(url, token, ImageKind.Poster);
    public static Task<BitmapImage?> GetBackdropAsync(string? url, CancellationToken token) => RequestAsync(url, token, ImageKind.Backdrop);
    public static Task<BitmapImage?> GetLogoAsync(string? url, CancellationToken token) => RequestAsync(url, token, ImageKind.Logo);

    private static string Key(string url, ImageKind kind) => kind + ":" + url;
    private static async Task<BitmapImage?> RequestAsync(string? url, CancellationToken token, ImageKind kind)
    {
        // Null, relative or non-HTTP(S) URLs yield null without touching the cache.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")) return null;
        token.ThrowIfCancellationRequested();
        Request request;
        lock (Sync)
        {
            if (Cache.TryGetValue(Key(uri.AbsoluteUri, kind), out var cached) && cached.Expires > DateTime.UtcNow)
            {
                Touch(Key(uri.AbsoluteUri, kind), kind);
                return cached.Image;
            }
            // Joins an in-flight download for the same key, or starts one on the thread pool under
            // its own token, independent of the caller's token.
            if (!Pending.TryGetValue(Key(uri.AbsoluteUri, kind), out request!))
            {
                request = new Request();
                request.Task = Task.Run(() => FetchAsync(uri.AbsoluteUri, kind, request.Cancellation.Token));
                Pending[Key(uri.AbsoluteUri, kind)] = request;
            }
            request.Users++;
        }
        // The caller's token only ends its own wait; the shared download keeps running for any
        // other users.
        try { return await request.Task.WaitAsync(token).ConfigureAwait(false); }
        finally
        {
            lock (Sync)
                if (--request.Users == 0)
                {
                    Pending.Remove(Key(uri.AbsoluteUri, kind));
                    request.Cancellation.Cancel();
                    _ = request.Task.ContinueWith(_ => request.Cancellation.Dispose(),
                        TaskScheduler.Default);
                }
        }
    }
    /// <summary>
    /// With no overall timeout, a download is bounded only by cancellation and the 4-second connect
    /// timeout.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(4)
    }) { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly Dictionary<string, DateTime> Unreachable = new(StringComparer.OrdinalIgnoreCase);
    private static readonly SemaphoreSlim Gate = new(4);
    private static readonly Dictionary<string, Request> Pending = [];
    private static readonly Dictionary<string, (BitmapImage Image, DateTime Expires)> Cache = [];
    private static readonly object Sync = new();
    private static DateTime nextCleanup;
    private static async Task<BitmapImage?> FetchAsync(string url, ImageKind kind, CancellationToken token)
    {
        // A URL that failed within the last five minutes is skipped without sending a request.
        lock (Sync)
            if (Unreachable.TryGetValue(url, out var until) && until > DateTime.UtcNow) return null;
        await Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested();
            var acceptedTypes = new[] { "image/webp", "image/jpeg", "image/png;q=0.9", "image/svg+xml;q=0.8" };
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Only logo requests send an Accept header, preferring WebP and JPEG, then PNG, then
            // SVG.
            if (kind == ImageKind.Logo) foreach (var value in acceptedTypes)
                    request.Headers.Accept.ParseAdd(value);
            using var response = await Http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentType?.MediaType is { Length: > 0 } type
                && !type.Equals("application/octet-stream", StringComparison.OrdinalIgnoreCase)
                && !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                && (kind != ImageKind.Logo || !type.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException();
            await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var memory = new MemoryStream();
            var buffer = new byte[8192];
            const int maximumBytes = 8 * 1024 * 1024;
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false);
                if (read == 0) break;
                memory.Write(buffer, 0, read);
                // The body is read in 8 KB chunks and rejected as soon as it passes 8 MB.
                if (memory.Length > maximumBytes) throw new InvalidDataException();
            }
            var bytes = memory.ToArray();
            token.ThrowIfCancellationRequested();
            var image = await Task.Run(() => Decode(bytes, kind)).ConfigureAwait(false);
            lock (Sync)
            {
                var key = Key(url, kind);
                // A fresh entry written in the meantime is kept; otherwise the new image is stored
                // for 10 minutes when no entry existed, or 30 minutes when it replaces an expired
                // one.
                if (!Cache.TryGetValue(key, out var current) || current.Expires <= DateTime.UtcNow)
                {
                    Cache[key] = (image, DateTime.UtcNow.AddMinutes(current.Expires == default ? 10 : 30));
                    Touch(key, kind);
                }
            }
            return image;
        }
        catch (OperationCanceledException)
        {
            // Cancellation through this download's own token propagates; other cancellations
            // return null without marking the URL unreachable.
            token.ThrowIfCancellationRequested();
        }
        catch
        {
            // Any other failure, such as an HTTP error, a wrong type, an oversized body or a
            // decode error, blocks the URL for five minutes for every kind.
            lock (Sync) Unreachable[url] = DateTime.UtcNow.AddMinutes(5);
        }
        finally { Gate.Release(); }
        return null;
    }
    private static BitmapImage Decode(byte[] bytes, ImageKind kind)
    {
        using var stream = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(stream,
            BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.None);
        var probe = decoder.Frames[0];
        if (probe.PixelWidth <= 0 || probe.PixelHeight <= 0
            || (long)probe.PixelWidth * probe.PixelHeight > 24_000_000) throw new InvalidDataException();
        const int minimumWidth = 1;
        var width = probe.PixelWidth;
        // The scale fits the image into the kind's box without enlarging it; e.g. a 1000x1500
        // poster gives min(1, 0.4, 0.4) = 0.4 and decodes at 400 pixels wide.
        var scale = Math.Min(1.0,
            Math.Min(kind switch
            {
                ImageKind.Logo => 1024.0,
                ImageKind.Backdrop => 1920.0,
                _ => 400.0
            } / probe.PixelWidth,
                kind switch
                {
                    ImageKind.Logo => 512.0,
                    ImageKind.Backdrop => 1080.0,
                    _ => 600.0
                } / probe.PixelHeight));
        var pixelWidth = Math.Max(minimumWidth, (int)(width * scale));
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, so the stream can be disposed and the frozen
        // bitmap used from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = pixelWidth;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
