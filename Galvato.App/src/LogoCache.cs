/*
 * Loads channel logos from URLs and keeps them in a bounded in-memory cache backed by a disk
 * cache, with ChannelLogos supplying bundled and fallback logos. A lookup checks memory first. On
 * a miss, LoadAsync serialises work per URL through hashed gates, tries the disk, then downloads
 * under a limit of four concurrent transfers and decodes the bytes to a small frozen thumbnail.
 * Results are remembered with an expiry: sixty minutes for an image, five for a failure. Each
 * decoded image also gets a light or dark backdrop brush chosen from its pixels.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvato.Core;

namespace Galvato.App;

public sealed class LogoCache
{
	public static LogoCache Shared { get; } = new();
	/// <summary>
	/// Keyed weakly by the image, so each brush is computed once and lives only as long as its
	/// image.
	/// </summary>
	private static readonly ConditionalWeakTable<BitmapSource, Brush> Backdrops = new();

	public static Brush BackgroundFor(BitmapSource image) => Backdrops.GetValue(image, CreateBackground);
	private const int Capacity = 2048;
	private readonly HttpClient http;
	/// <summary>
	/// A URL always hashes to the same gate, so loads of one URL never overlap. Different URLs can
	/// share a gate and then wait on each other.
	/// </summary>
	private readonly SemaphoreSlim[] urlGates = Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
	private readonly SemaphoreSlim downloads = new(4, 4);
	/// <summary>
	/// A null image is a remembered failure. This dictionary, order and positions are only touched
	/// under sync.
	/// </summary>
	private readonly Dictionary<string, (BitmapImage? Image, DateTime Expires)> cache = new(StringComparer.Ordinal);
	private readonly LinkedList<string> order = new();
	private readonly Dictionary<string, LinkedListNode<string>> positions = new(StringComparer.Ordinal);
	private readonly object sync = new();

	public LogoCache(string? directory = null, HttpClient? client = null)
	{
		http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
		directory ??= Path.Combine(Environment.GetEnvironmentVariable("GALVATO_DATA_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvato IPTV"), "logos");
		disk = new LogoDiskCache(directory);
	}

	private readonly LogoDiskCache disk;

	/// <summary>
	/// Must run under sync. Moves the key to the most recent end, then evicts from the front while
	/// over Capacity; the 2049th distinct key evicts the least recently touched one.
	/// </summary>
	private void Touch(string key)
	{
		if (positions.TryGetValue(key, out var node)) order.Remove(node); else node = new LinkedListNode<string>(key);
		order.AddLast(node);
		positions[key] = node;
		while (order.Count > Capacity && order.First is { } oldest)
		{
			order.RemoveFirst();
			positions.Remove(oldest.Value);
			cache.Remove(oldest.Value);
		}
	}

	public BitmapImage? GetCached(string? source)
	{
		if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return null;
		// Only reads memory and never starts a load, so a miss here just returns null.
		lock (sync) if (cache.TryGetValue(uri.AbsoluteUri, out var cached) && cached.Expires > DateTime.UtcNow) { Touch(uri.AbsoluteUri); return cached.Image; }
		return null;
	}
	public Task<BitmapImage?> GetAsync(string? source, CancellationToken token)
	{
		// Unusable or non-http sources return null without any cache entry.
		if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return Task.FromResult<BitmapImage?>(null);
		token.ThrowIfCancellationRequested();
		lock (sync) if (cache.TryGetValue(uri.AbsoluteUri, out var cached) && cached.Expires > DateTime.UtcNow) { Touch(uri.AbsoluteUri); return Task.FromResult(cached.Image); }
		return Task.Run(() => LoadAsync(uri, token), token);
	}
	private async Task<BitmapImage?> LoadAsync(Uri uri, CancellationToken token)
	{
		// The uint casts keep a negative hash code from producing a negative index.
		var gate = urlGates[(int)((uint)StringComparer.Ordinal.GetHashCode(uri.AbsoluteUri) % (uint)urlGates.Length)];
		await gate.WaitAsync(token).ConfigureAwait(false);
		try
		{
			// A request that was waiting while this logo arrived can use it
			// and save both the disk read and the network round trip.
			lock (sync) if (cache.TryGetValue(uri.AbsoluteUri, out var cached) && cached.Expires > DateTime.UtcNow) return cached.Image;

			var cachedData = await disk.ReadAsync(uri.AbsoluteUri, token).ConfigureAwait(false);
			// Item2 marks a fresh disk entry. A stale entry's image is kept as the result if the
			// download below fails.
			if (cachedData is { Item2: true } fresh) return Remember(uri.AbsoluteUri, fresh.Item1, 60);

			BitmapImage? image;
			await downloads.WaitAsync(token).ConfigureAwait(false);
			try
			{
				try
				{
					// Caps the transfer at ten seconds even when a caller-supplied client has a
					// longer timeout.
					using var downloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
					downloadCancellation.CancelAfter(TimeSpan.FromSeconds(10));
					using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, downloadCancellation.Token).ConfigureAwait(false);
					// The declared length is checked first. The read loop enforces the same 2 MiB
					// limit when the header is missing or understated.
					if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > 2 * 1024 * 1024) throw new InvalidDataException();
					await using var input = await response.Content.ReadAsStreamAsync(downloadCancellation.Token).ConfigureAwait(false);
					using var data = new MemoryStream();
					var buffer = new byte[16 * 1024];
					int read;
					while ((read = await input.ReadAsync(buffer, downloadCancellation.Token).ConfigureAwait(false)) > 0)
					{
						if (data.Length + read > 2 * 1024 * 1024) throw new InvalidDataException();
						await data.WriteAsync(buffer.AsMemory(0, read), downloadCancellation.Token).ConfigureAwait(false);
					}
					// A timeout of the linked source lands in the general catch as a failed logo.
					// Only the caller's own cancellation propagates.
					token.ThrowIfCancellationRequested();
					image = Decode(data.ToArray());
				}
				catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
				catch
				{
					// Continue offline or when a provider has a bad/missing logo.
					image = null;
				}
			}
			finally
			{
				// The download slot is freed before the disk write, so writing never holds up
				// other transfers.
				downloads.Release();
			}

			// Persist before publishing to the caller.
			if (image is not null) await disk.WriteAsync(uri.AbsoluteUri, image, token).ConfigureAwait(false);
			// Negative results are useful in the current process, but are not
			// durable: provider logo URLs can become valid after a bad transfer.
			return Remember(uri.AbsoluteUri, image ?? cachedData?.Item1, image is null ? 5 : 60);
		}
		finally { gate.Release(); }
	}

	/// <summary>
	/// Returns the image so callers can pass the stored value straight through.
	/// </summary>
	private BitmapImage? Remember(string key, BitmapImage? image, int minutes)
	{
		lock (sync)
		{
			cache[key] = (image, DateTime.UtcNow.AddMinutes(minutes));
			Touch(key);
		}
		return image;
	}

	/// <summary>
	/// Each source is tried only when the previous one yielded null.
	/// </summary>
	public async Task<BitmapImage?> GetForChannelAsync(Channel channel, string? epgLogo, CancellationToken token) =>
		await ChannelLogos.GetBundledAsync(channel, token).ConfigureAwait(false)
		?? await GetAsync(channel.LogoUrl, token).ConfigureAwait(false)
		?? await GetAsync(epgLogo, token).ConfigureAwait(false)
		?? await ChannelLogos.GetFallbackAsync(channel, token).ConfigureAwait(false);

	public BitmapImage? GetCachedForChannel(Channel channel, string? epgLogo)
	{
		var bundled = ChannelLogos.HasBundled(channel);
		// When HasBundled answers other than false, its answer alone decides: true gives the
		// cached fallback, null gives nothing.
		if (bundled != false)
			return bundled == true ? ChannelLogos.GetCachedFallback(channel) : null;
		var image = GetCached(channel.LogoUrl) ?? GetCached(epgLogo);
		if (image is not null) return image;
		// The fallback is shown only when both sources are known to have no logo. An unknown
		// source may still load one.
		if (!KnownMissing(channel.LogoUrl) || !KnownMissing(epgLogo)) return null;
		return ChannelLogos.GetCachedFallback(channel);
	}
	private bool KnownMissing(string? source)
	{
		if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return true;
		lock (sync) return cache.TryGetValue(uri.AbsoluteUri, out var cached) && cached.Expires > DateTime.UtcNow && cached.Image is null;
	}

	public static BitmapImage Decode(byte[] data)
	{
		using var stream = new MemoryStream(data);
		// DelayCreation reads the dimensions without decoding pixels, so oversized images are
		// rejected cheaply.
		var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
		// A miniature logo never needs all source pixels.
		if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 || (long)frame.PixelWidth * frame.PixelHeight > 16L * 1024 * 1024) throw new InvalidDataException("Logo-Abmessungen zu groß.");
		// Fits the logo within 128×80 and never enlarges it. For 512×256, min(0.25, 0.3125) gives
		// 0.25, so the width decodes to 128.
		var scale = Math.Min(1, Math.Min(128.0 / frame.PixelWidth, 80.0 / frame.PixelHeight));
		// The decoder has already read the stream, so it is rewound for the real load.
		stream.Position = 0;
		var image = new BitmapImage();
		image.BeginInit();
		// OnLoad finishes decoding in EndInit, so the stream can be disposed on return. Freeze
		// lets the thread-pool image be used on the UI thread.
		image.CacheOption = BitmapCacheOption.OnLoad;
		image.DecodePixelWidth = Math.Max(1, (int)(frame.PixelWidth * scale));
		image.StreamSource = stream;
		image.EndInit();
		image.Freeze();
		BackgroundFor(image);
		return image;
	}

	private static Brush CreateBackground(BitmapSource image)
	{
		var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
		// Bgra32 is 4 bytes per pixel, so the stride is width × 4.
		var pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
		converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
		long opaque = 0, dark = 0;
		for (var i = 0; i < pixels.Length; i += 4)
		{
			var alpha = pixels[i + 3];
			opaque += alpha;
			// Bytes are in B, G, R order, weighted by the Rec. 709 luma factors. Darkness is
			// weighted by alpha, so transparent pixels barely count; if 60% of the alpha weight is
			// dark, the backdrop is light.
			var brightness = pixels[i] * .0722 + pixels[i + 1] * .7152 + pixels[i + 2] * .2126;
			if (brightness < 55) dark += alpha;
		}
		// Mostly dark logos get a light backdrop, all others a dark one.
		var brush = new SolidColorBrush(dark > opaque / 2
			? Color.FromRgb(239, 243, 241)
			: Color.FromRgb(16, 20, 23));
		brush.Freeze();
		return brush;
	}
}
