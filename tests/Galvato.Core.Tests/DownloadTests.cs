/*
 * Tests MediaDownloads against a local HTTP server that serves a generated 300,000-byte movie.
 * MovieServer stalls its first answer after 150,000 bytes, so a download can be caught
 * mid-transfer. PauseHalfway queues the title, waits for that stall and for a non-empty .part
 * file, then pauses it. WaitFor polls Snapshot until a predicate holds. Later answers honour Range
 * requests, so tests can reopen the state file, resume, and check which Range and If-Range headers
 * were sent. They also check that changed or range-less answers fail and leave the partial file
 * untouched.
 */
namespace Galvato.Core.Tests;

public class DownloadTests
{
    /// <summary>
    /// Each byte is i*7 mod 251, so the content is not uniform and a resume stitched at a wrong
    /// offset would not equal the array. For example, index 40 gives 280 % 251 = 29.
    /// </summary>
    private static readonly byte[] Movie = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7 % 251)).ToArray();
    private static readonly OnDemandTitle Heat = new("1", OnDemandKind.Movie, "Heat", "Krimi", Extension: "mp4");

    /// <summary>Serves the movie with range support; the first answer stops halfway until released.</summary>
    private sealed class MovieServer : IDisposable
    {
        /// <summary>
        /// The first answer awaits this before returning. Dispose completes it so the stalled
        /// handler can finish.
        /// </summary>
        public readonly TaskCompletionSource Release = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Completed once the first 150,000 bytes of the first answer have been flushed.
        /// </summary>
        public readonly TaskCompletionSource Halfway = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly LocalServer Server;
        /// <summary>
        /// Counts handler calls across connections with Interlocked, so exactly one answer takes
        /// the stalling path.
        /// </summary>
        private int answers;

        /// <summary>
        /// A null etag sends no ETag header. ranges false ignores Range and always sends the full
        /// body with 200. resumed replaces the body of every later answer, so a test can serve
        /// content that no longer matches the partial file.
        /// </summary>
        public MovieServer(string? etag, bool ranges = true, byte[]? resumed = null)
        {
            Server = new LocalServer(async (request, stream) =>
            {
                // With no etag, tag is an empty header list, so spreading it into the 206 headers
                // adds nothing.
                var tag = etag is null ? [] : new[] { ("ETag", etag) };
                // Only the first answer announces the full length but sends half, then waits on
                // Release; it never finishes the body.
                if (Interlocked.Increment(ref answers) == 1)
                {
                    await LocalServer.SendHead(stream, 200, Movie.Length, "video/mp4", tag);
                    await stream.WriteAsync(Movie.AsMemory(0, 150_000));
                    await stream.FlushAsync();
                    Halfway.TrySetResult();
                    await Release.Task;
                    return;
                }
                var body = resumed ?? Movie;
                if (!ranges || !request.Headers.TryGetValue("Range", out var range)) { await LocalServer.Send(stream, 200, body, "video/mp4", tag); return; }
                // Parses only the open-ended form "bytes=N-" by cutting the prefix and the
                // trailing dash. For example, "bytes=150000-" gives 150000.
                var from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
                // The 206 answer carries the tail from the requested offset. For offset 150000 of
                // 300000, Content-Range is "bytes 150000-299999/300000".
                await LocalServer.Send(stream, 206, body[from..], "video/mp4", [.. tag, ("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}")]);
            });
        }

        public string Url => Server.Url + "movie.mp4";

        public void Dispose()
        {
            Release.TrySetResult();
            Server.Dispose();
        }
    }

    /// <summary>
    /// Checks Snapshot every 20 ms, at most 500 times (about 10 s), and returns the first match. On
    /// timeout the message lists every download's state and error.
    /// </summary>
    private static async Task<MediaDownload> WaitFor(MediaDownloads downloads, Func<MediaDownload, bool> done)
    {
        for (var i = 0; i < 500; i++)
        {
            if (downloads.Snapshot().FirstOrDefault(done) is { } found) return found;
            await Task.Delay(20);
        }
        throw new TimeoutException(string.Join(", ", downloads.Snapshot().Select(d => d.State + " " + d.Error)));
    }

    /// <summary>
    /// Order matters. Halfway proves the server has stalled. The loop waits up to about 10 s for
    /// the .part file to hold bytes. The extra 200 ms gives the download more time before
    /// PauseAsync. Then it waits for the Paused state.
    /// </summary>
    private static async Task<(MediaDownload Paused, string Id)> PauseHalfway(MediaDownloads downloads, MovieServer server, string directory)
    {
        await downloads.QueueAsync(directory, "p", Heat, null, new Channel("Heat", "Krimi", server.Url));
        await server.Halfway.Task;
        // The id comes from the playlist id, the title and no episode. The same id is later used
        // to resume and remove.
        var id = MediaDownloads.Key("p", Heat, null);
        var running = await WaitFor(downloads, d => d.State == DownloadState.Downloading);
        for (var i = 0; i < 500 && !(File.Exists(running.Path + ".part") && new FileInfo(running.Path + ".part").Length > 0); i++) await Task.Delay(20);
        await Task.Delay(200);
        await downloads.PauseAsync(id);
        return (await WaitFor(downloads, d => d.State == DownloadState.Paused), id);
    }

    [Theory]
    [InlineData("\"v1\"")]
    [InlineData(null)]
    public async Task DownloadsPauseResumeAfterRestartAndComplete(string? etag)
    {
        using var dir = new TempDir();
        using var server = new MovieServer(etag);
        var state = dir.File("downloads.dat");
        string id;
        long offset;
        // The first instance is disposed after pausing, so the second one must restore the paused
        // entry from the state file alone.
        await using (var downloads = new MediaDownloads(state))
        {
            (_, id) = await PauseHalfway(downloads, server, dir.Path);
        }

        await using (var downloads = new MediaDownloads(state))
        {
            // Ready is awaited before Snapshot so the restored entries are loaded.
            await downloads.Ready;
            var restored = Assert.Single(downloads.Snapshot());
            // The restored byte count must equal the size of the .part file actually on disk.
            Assert.Equal((DownloadState.Paused, new FileInfo(restored.Path + ".part").Length), (restored.State, restored.Bytes));
            Assert.Equal(etag, restored.ETag);
            // Kept to check the Range header of the resume request.
            offset = restored.Bytes;
            await downloads.ResumeAsync(id);
            var done = await WaitFor(downloads, d => d.State == DownloadState.Completed);

            Assert.Equal(Movie, await File.ReadAllBytesAsync(done.Path));
            Assert.False(File.Exists(done.Path + ".part"));
            // Percent is 100 once Bytes equals Total.
            Assert.Equal((Movie.Length, (long?)Movie.Length, 100d), (done.Bytes, done.Total, done.Percent));
            // Queuing a finished title again is ignored while its file exists.
            await downloads.QueueAsync(dir.Path, "p", Heat, null, new Channel("Heat", "Krimi", server.Url));
            Assert.Equal(DownloadState.Completed, Assert.Single(downloads.Snapshot()).State);

            // Removal with deleteFile deletes the finished file. The reopened instance below shows
            // the removal was also saved to the state file.
            await downloads.RemoveAsync(id, deleteFile: true);
            Assert.Empty(downloads.Snapshot());
            Assert.False(File.Exists(done.Path));
        }
        await using var reopened = new MediaDownloads(state);
        await reopened.Ready;
        Assert.Empty(reopened.Snapshot());
        // A strong ETag guards the resume; without one the last 64 KiB are fetched again and compared.
        var resume = server.Server.Requests.Last().Headers;
        // Without an ETag the resume starts up to 64 KiB earlier; for example, an offset of 150000
        // would give "bytes=84464-", and Math.Max keeps offsets below 65536 at 0. With an ETag,
        // If-Range carries it; without one, GetValueOrDefault yields null.
        Assert.Equal($"bytes={(etag is null ? Math.Max(0, offset - 65536) : offset)}-", resume["Range"]);
        Assert.Equal(etag, resume.GetValueOrDefault("If-Range"));
    }

    [Theory]
    [InlineData(false, "unterstützt das Fortsetzen")]
    [InlineData(true, "stimmt nicht")]
    public async Task ResumeRefusesAnswersThatWouldCorruptThePartialFile(bool ranges, string message)
    {
        using var dir = new TempDir();
        // Every byte is inverted, so no re-fetched byte equals the stored one.
        var changed = Movie.Select(b => (byte)(b ^ 0xFF)).ToArray();
        using var server = new MovieServer(null, ranges, changed);
        await using var downloads = new MediaDownloads(dir.File("downloads.dat"));
        var (paused, id) = await PauseHalfway(downloads, server, dir.Path);
        var partial = await File.ReadAllBytesAsync(paused.Path + ".part");

        await downloads.ResumeAsync(id);
        var failed = await WaitFor(downloads, d => d.State == DownloadState.Failed);

        Assert.Contains(message, failed.Error);
        // The failed resume left the partial file byte-for-byte unchanged and created no final
        // file.
        Assert.Equal(partial, await File.ReadAllBytesAsync(paused.Path + ".part"));
        Assert.False(File.Exists(paused.Path));
        // A repeated id and an unknown id are not reported as not removed; the one real entry
        // counts once.
        var (removed, notRemoved) = await downloads.RemoveManyAsync([id, id, "unknown"], deleteFiles: true, unfinishedOnly: true);
        Assert.Equal((1, 0), (removed, notRemoved.Length));
        Assert.False(File.Exists(paused.Path + ".part"));
    }

    [Fact]
    public async Task OnlyPlainVideoAddressesCanBeQueued()
    {
        using var dir = new TempDir();
        await using var downloads = new MediaDownloads(dir.File("downloads.dat"));

        // An rtsp address and an m3u8 playlist address both throw InvalidDataException and leave
        // the queue empty.
        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.QueueAsync(dir.Path, "p", Heat, null, new Channel("Heat", "x", "rtsp://127.0.0.1:9/a")));
        await Assert.ThrowsAsync<InvalidDataException>(() => downloads.QueueAsync(dir.Path, "p", Heat with { Extension = "m3u8" }, null, new Channel("Heat", "x", "http://127.0.0.1:9/a.m3u8")));
        Assert.Empty(downloads.Snapshot());
    }

    [Fact]
    public async Task ProviderPagesInsteadOfVideosFailTheDownload()
    {
        using var dir = new TempDir();
        var state = dir.File("downloads.dat");
        var answers = 0;
        // The first answer also makes the next write of the state file fail.
        using var server = LocalServer.Replying(_ =>
        {
            if (Interlocked.Increment(ref answers) == 1) Directory.CreateDirectory(state + ".tmp");
            // Every answer is an HTML page, so both downloads below fail.
            return (200, "<html>login</html>"u8.ToArray(), "text/html");
        });
        await using var downloads = new MediaDownloads(state);
        var episode = new OnDemandEpisode("9", 1, 2, "Pilot", "mkv");
        var show = new OnDemandTitle("5", OnDemandKind.Series, "Dark (2017)", "Serien");

        await downloads.QueueAsync(dir.Path, "p", show, episode, new Channel("Dark", "x", server.Url + "e.mkv"));
        var failed = await WaitFor(downloads, d => d.State == DownloadState.Failed);

        Assert.Contains("keine herunterladbare Videodatei", failed.Error);
        // The "(2017)" suffix is dropped from the show name, and season, episode and episode title
        // are added.
        Assert.Equal("Dark - S01E02: Pilot", failed.Name);
        Assert.EndsWith(MediaDownloads.Key("p", show, episode) + ".mkv", failed.Path);
        // The key includes the playlist id, so the same episode in another playlist gets a
        // different key.
        Assert.NotEqual(MediaDownloads.Key("p", show, episode), MediaDownloads.Key("q", show, episode));
        // The state file could not be saved after that failure; the queue still takes the next download.
        await Task.Delay(300);
        // Removing the directory lets later saves succeed again.
        Directory.Delete(state + ".tmp");
        await downloads.QueueAsync(dir.Path, "p", Heat, null, new Channel("Heat", "x", server.Url + "h.mp4"));
        // Waits on the second download by its id, because the first failed entry is still in the
        // snapshot.
        await WaitFor(downloads, d => d.Id == MediaDownloads.Key("p", Heat, null) && d.State == DownloadState.Failed);
    }
}
