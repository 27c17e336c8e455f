/*
 * Keeps channel logos as PNG files on disk and decides the order in which channel logos are
 * fetched ahead of time. A cache file is named by the SHA-256 hex of its key. Reads refuse files
 * older than 30 days or larger than 2 MiB, and mark files under 7 days old as fresh. Writes run
 * one at a time under a semaphore and go through a temporary file. The cache is pruned on the
 * first successful write and then every 64 writes. The preloader ranks channels by recent viewing,
 * then favorites, shared group and country, and fetches one logo per distinct source combination.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using Galvato.Core;

namespace Galvato.App;

public sealed class LogoDiskCache(string directory)
{
    private readonly SemaphoreSlim writes = new(1, 1);
    private int saved;
    private bool cleaned;
    /// <summary>
    /// 64 hex characters plus ".png" gives the 68-character names that Prune looks for.
    /// </summary>
    private string FileName(string key) => Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))) + ".png");
    public async Task<(BitmapImage Image, bool Fresh)?> ReadAsync(string key, CancellationToken token)
    {
        try
        {
            var file = FileName(key); var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(file);
            // A missing file reports a last-write time far in the past, so it fails the age test
            // and returns null.
            if (age > TimeSpan.FromDays(30) || new FileInfo(file).Length > 2 * 1024 * 1024) return null;
            var image = LogoCache.Decode(await File.ReadAllBytesAsync(file, token).ConfigureAwait(false));
            // Files between 7 and 30 days old are still returned, but marked not fresh.
            return (image, age < TimeSpan.FromDays(7));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        { throw; }
        catch { return null; }
    }
    public async Task WriteAsync(string key, BitmapImage image, CancellationToken token)
    {
        await writes.WaitAsync(token).ConfigureAwait(false);
        // The unique temporary name keeps a half-written file away from the final name; finally
        // deletes it, which does nothing once it has been moved.
        var temporary = FileName(key) + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(directory);
            using var data = new MemoryStream();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(data);
            await File.WriteAllBytesAsync(temporary, data.ToArray(), token).ConfigureAwait(false);
            File.Move(temporary, FileName(key), true);
            // With cleaned false, the first write always prunes. After that, saved counts from 1
            // to 63 and returns, and the 64th write prunes again.
            if (cleaned && ++saved < 64) return;
            Prune(); cleaned = true; saved = 0;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        { throw; }
        catch { }
        finally
        {
            try { File.Delete(temporary); }
            catch { }
            writes.Release();
        }
    }
    private void Prune()
    {
        // Files are walked newest first with a running size total. Once the total passes 120 MiB,
        // every older file is deleted too, as are files over 30 days old.
        var files = new DirectoryInfo(directory).GetFiles("*.png").Where(f => f.Name.Length == 68 && f.Name[..64].All(Uri.IsHexDigit))
            .OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
        long total = 0;
        foreach (var file in files)
        {
            total += file.Length;
            if (total <= 120 * 1024 * 1024 && file.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-30)) continue;
            try { file.Delete(); }
            catch { }
        }
    }
}
public static class LogoPreloader
{
    public static Channel[] Prioritize(IEnumerable<Channel> channels, IEnumerable<WatchHistoryEntry> history, IReadOnlySet<string> favorites, IReadOnlySet<string> countries, CancellationToken token)
    {
        // Recent channels get ranks 0 to 99 by their position, so they sort ahead of favorites
        // (100), shared groups (101), country (102) and the rest (103).
        var recent = history.OrderByDescending(e => e.WatchedAtUtc).Select(e => e.Channel).DistinctBy(c => c.Url).Take(100).ToArray();
        var positions = recent.Select((c, i) => (c.Url, i)).ToDictionary(p => p.Url, p => p.i, StringComparer.Ordinal);
        var groups = recent.Select(c => c.Group).ToHashSet(StringComparer.Ordinal);
        return channels.Where(c => !PlaylistSeparators.IsSeparator(c))
            .Select((channel, index) => {
                token.ThrowIfCancellationRequested();
                var rank = positions.TryGetValue(channel.Url, out var position) ? position
                    : favorites.Contains(channel.Url) ? 100 : groups.Contains(channel.Group) ? 101 : countries.Contains(ChannelCountries.GetCode(channel)) ? 102 : 103;
                // Index breaks ties between equal ranks, so the playlist order is kept.
                return (Channel: channel, Rank: rank, Index: index);
            })
            .OrderBy(c => c.Rank).ThenBy(c => c.Index).Select(c => c.Channel).ToArray();
    }
    public static async Task RunAsync(IEnumerable<Channel> channels, Func<Channel, string?> epgLogo, CancellationToken token, LogoCache? cache = null)
    {
        var seen = new HashSet<(string? Playlist, string? Epg, string? Tvg)>();
        foreach (var channel in channels) {
            token.ThrowIfCancellationRequested();
            string? epg = epgLogo(channel);
            ChannelLogo? tvg = await ChannelLogos.FindAsync(channel, token).ConfigureAwait(false);
            // Skips a repeat of the same playlist, EPG and tvg logo combination, and any channel
            // with no logo source.
            if (!seen.Add((channel.LogoUrl, epg, tvg?.Id)) || (channel.LogoUrl == null && epg == null && tvg == null)) continue;
            await (cache ?? LogoCache.Shared).GetForChannelAsync(channel, epg, token).ConfigureAwait(false);
            // Adds a 75 ms pause between fetches.
            await Task.Delay(75, token).ConfigureAwait(false);
        }
    }
}
