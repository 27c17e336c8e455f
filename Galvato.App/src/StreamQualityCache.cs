using System.IO;
using System.Collections.Concurrent;

namespace Galvato.App;

/// <summary>
/// Measured geometry confirms whichever marketing-style heading the current
/// provider actually announces, including its per-channel 1080/2160 exceptions.
/// </summary>
public sealed record MeasuredStreamQuality(int Width, int Height,
    double FramesPerSecond, DateTimeOffset CheckedAt)
{
    /// <summary>
    /// Accepts sizes from 1 to 32768 and any finite, non-negative frame rate; zero fps is allowed.
    /// </summary>
    public bool Valid => Width is >= 1 and <= 32768 && Height is >= 1 and <= 32768 &&
        !double.IsNaN(FramesPerSecond) && !double.IsInfinity(FramesPerSecond) &&
        FramesPerSecond >= 0;
    /// <summary>
    /// The shorter side decides the quality so portrait streams are classed correctly, e.g.
    /// 1080×1920 gives FHD.
    /// </summary>
    public Galvato.Core.ChannelQuality Quality => (Math.Min(Width, Height)) switch
    {
        >= 4320 => Galvato.Core.ChannelQuality.EightK,
        >= 2160 => Galvato.Core.ChannelQuality.UHD,
        >= 1080 => Galvato.Core.ChannelQuality.FHD,
        >= 720 => Galvato.Core.ChannelQuality.HD,
        _ => Galvato.Core.ChannelQuality.SD
    };
    public string Label => Core.Loc.F("{0} · {1:N0} × {2:N0}",
        Core.Loc.T(Galvato.Core.ChannelBundles.QualityName(Quality)), Width, Height);
}
public sealed class StreamQualityCache
{
    private readonly Galvato.Core.PrivateJsonStore<Dictionary<string, MeasuredStreamQuality>> store;
    private readonly Task ready;
    private readonly ConcurrentDictionary<string, MeasuredStreamQuality> entries =
        new(StringComparer.Ordinal);
    private readonly SemaphoreSlim changes = new(1, 1);

    public StreamQualityCache(string path)
    {
        store = new(path);
        ready = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var loaded = await store.LoadAsync().ConfigureAwait(false);
            if (loaded is not null)
                foreach (var item in loaded.Where(item => Fresh(item.Value)))
                    entries[item.Key] = item.Value;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException
            or System.Text.Json.JsonException or InvalidDataException) { }
    }

    /// <summary>
    /// Entries dated more than five minutes ahead (clock skew) or older than seven days are treated
    /// as missing.
    /// </summary>
    private static bool Fresh(MeasuredStreamQuality? value) => value?.Valid == true &&
        value.CheckedAt <= DateTimeOffset.UtcNow.AddMinutes(5) &&
        DateTimeOffset.UtcNow - value.CheckedAt < TimeSpan.FromDays(7);
    /// <summary>
    /// Hashing keeps URLs and headers out of the stored keys; the newline separators stop different
    /// field splits from joining into the same input.
    /// </summary>
    private static string Key(string playlistId, Galvato.Core.Channel channel) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(playlistId + "\n" + channel.Url + "\n" +
                channel.UserAgent + "\n" + channel.Referrer)));
    public async Task<MeasuredStreamQuality?> FindAsync(string playlistId,
        Galvato.Core.Channel channel)
    {
        await ready.ConfigureAwait(false);
        return entries.TryGetValue(Key(playlistId, channel), out var value) &&
            Fresh(value) ? value : null;
    }

    /// <summary>
    /// Dense protocol churn or rapid list changes may offer the same measurable
    /// target repeatedly. Coalesce those equivalent probes across sessions
    /// instead of rewriting this shared private file each time.
    /// </summary>
    public async Task RememberAsync(string playlistId, Galvato.Core.Channel channel,
        MeasuredStreamQuality value)
    {
        if (string.IsNullOrWhiteSpace(playlistId) || !Fresh(value)) return;
        await ready.ConfigureAwait(false);
        var key = Key(playlistId, channel);
        // This lock-free early exit skips the write when an identical measurement is less than 12
        // hours newer than the stored one.
        if (entries.TryGetValue(key, out var current) && current.Width == value.Width &&
            current.Height == value.Height &&
            Math.Abs(current.FramesPerSecond - value.FramesPerSecond) < .01 &&
            value.CheckedAt - current.CheckedAt < TimeSpan.FromHours(12)) return;

        await changes.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again under the semaphore so an older measurement finishing later cannot
            // overwrite a newer one.
            if (entries.TryGetValue(key, out current) &&
                current.CheckedAt > value.CheckedAt) return;
            entries[key] = value;
            // Each save writes the newest 10,000 fresh entries; the in-memory dictionary still
            // keeps all entries until the next load.
            await store.SaveAsync(entries.Where(item => Fresh(item.Value))
                .OrderByDescending(item => item.Value.CheckedAt).Take(10000)
                .ToDictionary(item => item.Key, item => item.Value)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException) { }
        finally { changes.Release(); }
    }
}

/// <summary>
/// The shared quality cache and the measurement of a stream's picture size. The probe reads the
/// stream with the bundled ffprobe, through the same runner as the recording previews.
/// </summary>
public static class StreamQualityService
{
    public static StreamQualityCache Cache { get; } = new(Path.Combine(
        Environment.GetEnvironmentVariable("GALVATO_DATA_DIR") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galvato IPTV"),
        "stream-quality.dat"));

    /// <summary>
    /// Null when ffprobe reports no valid picture size. A missing tool throws Win32Exception, a
    /// failing one gives an empty answer that throws JsonException, and a probe over 15 seconds
    /// is cancelled.
    /// </summary>
    public static async Task<MeasuredStreamQuality?> ProbeAsync(Galvato.Core.Channel variant, CancellationToken token)
    {
        List<string> arguments = ["-v", "error"];
        if (!string.IsNullOrWhiteSpace(variant.UserAgent)) arguments.AddRange(["-user_agent", variant.UserAgent]);
        if (!string.IsNullOrWhiteSpace(variant.Referrer)) arguments.AddRange(["-referer", variant.Referrer]);
        arguments.AddRange(["-select_streams", "v:0", "-show_entries", "stream=width,height,avg_frame_rate", "-of", "json", variant.Url]);
        var json = await RecordingPreview.RunAsync("ffprobe", [.. arguments], token, TimeSpan.FromSeconds(15));
        using var document = System.Text.Json.JsonDocument.Parse(json);
        if (!document.RootElement.TryGetProperty("streams", out var streams) || streams.GetArrayLength() == 0) return null;
        var stream = streams[0];
        int width = 0, height = 0;
        if (stream.TryGetProperty("width", out var widthElement)) widthElement.TryGetInt32(out width);
        if (stream.TryGetProperty("height", out var heightElement)) heightElement.TryGetInt32(out height);
        // The frame rate comes as a fraction such as "25/1"; "0/0" (unknown) gives zero.
        var rate = stream.TryGetProperty("avg_frame_rate", out var rateElement) ? rateElement.GetString()?.Split('/') : null;
        var frameRate = rate is [var numerator, var denominator]
            && double.TryParse(numerator, System.Globalization.CultureInfo.InvariantCulture, out var frames)
            && double.TryParse(denominator, System.Globalization.CultureInfo.InvariantCulture, out var seconds) && seconds > 0
            ? frames / seconds : 0;
        var measured = new MeasuredStreamQuality(width, height, frameRate, DateTimeOffset.UtcNow);
        return measured.Valid ? measured : null;
    }

    /// <summary>Remembers the size of the stream that is playing; repeats are coalesced by the cache.</summary>
    public static void Observe(string? playlistId, Galvato.Core.Channel? channel, VideoInformation video)
    {
        if (playlistId is null || channel is null) return;
        _ = Cache.RememberAsync(playlistId, channel, new((int)video.Width, (int)video.Height, video.FrameRate, DateTimeOffset.UtcNow));
    }
}
