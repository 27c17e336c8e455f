/*
 * Runs a rolling on-disk time-shift buffer for one channel and serves it to a local player over
 * HTTP. StartAsync creates a GUID-named cache directory, holds an exclusive session.lock in it,
 * starts a capture that writes raw.m3u8 and 2-second .ts segments, and then waits for the first
 * few seconds of buffer. UpdateAsync polls raw.m3u8 every 500 ms, trims it to the byte and time
 * budgets, and publishes the playlist text and counters through volatile or interlocked writes.
 * ServeAsync reads only those published values and the segment files. DisposeAsync cancels both
 * loops, then disposes the capture and the lock, and deletes the directory.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
namespace Galvato.App;
public sealed partial class TimeShiftSession : IAsyncDisposable
{
    private readonly string directory;
    /// <summary>
    /// Empty until UpdateAsync publishes a playlist for the first time, so an early request for
    /// index.m3u8 gets an empty body.
    /// </summary>
    private string manifest = "";
    private readonly CancellationTokenSource cancellation = new();
    private readonly HttpListener listener;
    /// <summary>
    /// Stays open with FileShare.None for the whole session, so CleanAbandoned in another process
    /// cannot open the lock and skips this directory.
    /// </summary>
    private readonly FileStream ownership;
    private readonly StreamCapture capture;
    /// <summary>
    /// Both loops start in the constructor; DisposeAsync awaits them before it disposes the capture
    /// and the directory.
    /// </summary>
    private readonly Task serving, updating;
    private readonly double maximumSeconds;
    private readonly long maximumBytes;
    /// <summary>
    /// Written by UpdateAsync with Interlocked and read lock-free by the public properties.
    /// </summary>
    private long latestSegment, retainedBytes;
    private double seconds;
    /// <summary>
    /// Set only by UpdateAsync; a non-null value also ends the wait loop in StartAsync.
    /// </summary>
    private string? error;
    /// <summary>Returns the newest retained segment for atomic live-edge switching.</summary>
    public long LatestSegment => Interlocked.Read(ref latestSegment);
    /// <summary>Gets the local playlist URL consumed by VLC.</summary>
    public string Url { get; }
    /// <summary>Gets the retained error.</summary>
    public string? Error => error ?? capture.Error;
    /// <summary>Gets the safely retained seekable duration.</summary>
    public double BufferedSeconds => Volatile.Read(ref seconds);
    /// <summary>Gets the retained disk usage in bytes.</summary>
    public long BufferedBytes => Interlocked.Read(ref retainedBytes);
    /// <summary>
    /// Url becomes the random listener prefix plus index.m3u8. Both background loops run from this
    /// point on.
    /// </summary>
    private TimeShiftSession(string path, HttpListener server, string address, StreamCapture input, FileStream lease, double maxSeconds, long maxBytes)
    { directory = path; maximumSeconds = maxSeconds; maximumBytes = maxBytes; ownership = lease; listener = server; Url = address + "index.m3u8"; capture = input; serving = Task.Run(ServeAsync); updating = Task.Run(UpdateAsync); }
    /// <summary>Starts one local owner snapshot and rolling media segments.</summary>
    public static async Task<TimeShiftSession> StartAsync(Core.Channel channel, string cacheRoot, CancellationToken token, double maximumSeconds = 30 * 60, long maximumBytes = 2L << 30)
    { if (!double.IsFinite(maximumSeconds) || maximumSeconds < 8 || maximumSeconds > 30 * 60 || maximumBytes is < 64 * 1024 or > (2L << 30)) throw new ArgumentOutOfRangeException(nameof(maximumSeconds)); token.ThrowIfCancellationRequested(); cacheRoot = Path.GetFullPath(cacheRoot); Directory.CreateDirectory(cacheRoot); await Task.Run(() => CleanAbandoned(cacheRoot)); string directory = Path.Combine(cacheRoot, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(directory); FileStream ownership = new(Path.Combine(directory, "session.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None); HttpListener listener = new(); StreamCapture? input = null; TimeShiftSession? session = null;
        // The port comes from binding a loopback TcpListener to port 0 and releasing it again; the
        // extra GUID path segment makes the URL hard to guess. The capture keeps up to 900
        // two-second segments, while UpdateAsync applies the tighter budgets. The method polls
        // every 200 ms until 4 seconds are buffered, for up to 45 seconds. An error or the timeout
        // throws IOException, and the catch block then takes everything down again.
        try { TcpListener ports = new(IPAddress.Loopback, 0); int port; try { ports.Start(); port = ((IPEndPoint)ports.LocalEndpoint).Port; } finally { ports.Stop(); } string address = "http://127.0.0.1:" + port + "/" + Guid.NewGuid().ToString("N") + "/"; listener.Prefixes.Add(address); listener.Start(); string raw = Path.Combine(directory, "raw.m3u8"), segments = Path.Combine(directory, "segment-########.ts"); string chainOptions = "#std{access=livehttp{seglen=2,ratecontrol=true,numsegs=900,delsegs=true,splitanywhere=true,index=" + StreamCapture.QuotePath(raw) + ",index-url='segment-########.ts'},mux=ts,dst=" + StreamCapture.QuotePath(segments) + "}"; input = await StreamCapture.StartAsync(channel, raw, chainOptions); session = new TimeShiftSession(directory, listener, address, input, ownership, maximumSeconds, maximumBytes); long deadline = Environment.TickCount64 + 45000; while (session.BufferedSeconds < 4) { token.ThrowIfCancellationRequested(); if (session.Error != null || Environment.TickCount64 >= deadline) throw new IOException(session.Error ?? "Der Timeshift-Puffer erhält keine Daten."); await Task.Delay(200, token); } return session; }
        catch { if (session != null) await session.DisposeAsync(); else { listener.Close(); if (input != null) await input.DisposeAsync(); ownership.Dispose(); Directory.Delete(directory, true); } throw; }
    }
    /// <summary>
    /// Deletes leftover session directories that are older than one minute and whose lock file no
    /// process still holds.
    /// </summary>
    private static void CleanAbandoned(string root)
    {
        // A complete previous session is safe only after process ownership is gone.
        foreach (string directory in Directory.EnumerateDirectories(root))
        {
            string absolute = Path.GetFullPath(directory), name = Path.GetFileName(absolute);
            // Skips anything that is not a direct child named as a 32-digit GUID, that is a
            // reparse point, or that was created during the last minute, so a session still
            // starting up is left alone.
            if (Path.GetDirectoryName(absolute) != root || !Guid.TryParseExact(name, "N", out _) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 || Directory.GetCreationTimeUtc(directory) > DateTime.UtcNow.AddMinutes(-1)) continue;
            // Opening session.lock with FileShare.None fails with IOException while its owner
            // holds it, which leaves that directory in place. The stream is closed before the
            // delete so the lock file itself can be removed.
            try { using (new FileStream(Path.Combine(directory, "session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { } Directory.Delete(directory, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Each #EXTINF duration is applied to the segment lines that follow it. The segment must exist
    /// and its duration must be above 0 and below 120 seconds. The method then walks back from the
    /// newest record while both budgets still hold. Example: a 30-second budget with 2-second
    /// segments publishes the newest 15 segments, because a 16th would make 32 seconds. The media
    /// sequence is the number after "segment-", and older files are deleted by ordinal name order,
    /// which matches numeric order only because the names are zero-padded to a fixed width.
    /// </summary>
    private async Task UpdateAsync() { try { while (!cancellation.IsCancellationRequested) { try { string rawPath = Path.Combine(directory, "raw.m3u8"); if (File.Exists(rawPath)) { string[] lines = await File.ReadAllLinesAsync(rawPath, cancellation.Token); List<(string Name, double Length, long Size)> records = []; double length = 0; foreach (string line in lines) if (line.StartsWith("#EXTINF:", StringComparison.Ordinal)) _ = double.TryParse(line[8..].Split(',')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out length); else if (Regex.IsMatch(line, @"^segment-[0-9]+\.ts$") && length > 0 && length < 120 && File.Exists(Path.Combine(directory, line))) records.Add((line, length, new FileInfo(Path.Combine(directory, line)).Length)); long bytes = 0; double bufferSeconds = 0; int first = records.Count; while (first > 0 && (bytes + records[first - 1].Size <= maximumBytes) && (bufferSeconds + records[first - 1].Length <= maximumSeconds)) { first--; bytes += records[first].Size; bufferSeconds += records[first].Length; } if (first < records.Count) { var published = records.Skip(first).ToArray(); long sequence = long.Parse(Path.GetFileNameWithoutExtension(published[0].Name)[8..], CultureInfo.InvariantCulture); StringBuilder playlist = new($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:{Math.Ceiling(published.Max(entry => entry.Length)).ToString(CultureInfo.InvariantCulture)}\n#EXT-X-MEDIA-SEQUENCE:{sequence}\n"); foreach ((string name, double segmentLength, _) in published) playlist.Append("#EXTINF:").Append(segmentLength.ToString("0.###", CultureInfo.InvariantCulture)).Append(",\n").Append(name).Append('\n'); if (capture.Ended) playlist.Append("#EXT-X-ENDLIST\n"); Volatile.Write(ref manifest, playlist.ToString()); Volatile.Write(ref seconds, bufferSeconds); Interlocked.Exchange(ref retainedBytes, bytes); Interlocked.Exchange(ref latestSegment, long.Parse(Path.GetFileNameWithoutExtension(published[^1].Name)[8..], CultureInfo.InvariantCulture)); foreach (string old in Directory.EnumerateFiles(directory, "segment-*.ts")) if (Regex.IsMatch(Path.GetFileName(old), @"^segment-[0-9]+\.ts$") && string.CompareOrdinal(Path.GetFileName(old), published[0].Name) < 0) try { File.Delete(old); } catch (IOException) { } } }
            // If the .ts files on disk grow past the byte budget plus 128 MiB, the error is set
            // and the loop stops for good.
            if (Directory.EnumerateFiles(directory, "*.ts").Sum(path => new FileInfo(path).Length) > maximumBytes + 128 * 1048576) { error = "Timeshift gestoppt: Puffergrenze erreicht"; return; } }
        catch (IOException) { } await Task.Delay(500, cancellation.Token); } }
    catch (OperationCanceledException) { } catch { error = "Timeshift-Puffer konnte nicht aktualisiert werden"; } }
    /// <summary>
    /// Answers the player on the loopback address: index.m3u8 is the published playlist, and only
    /// plain segment names are served from the session directory, so no request reaches another
    /// file. A segment deleted meanwhile is answered with 404.
    /// </summary>
    private async Task ServeAsync()
    { while (!cancellation.IsCancellationRequested) { try { HttpListenerContext context = await listener.GetContextAsync(); using HttpListenerResponse response = context.Response; string name = Path.GetFileName(context.Request.Url?.AbsolutePath ?? ""); response.Headers["Cache-Control"] = "no-store"; try { if (name == "index.m3u8") { byte[] playlist = Encoding.UTF8.GetBytes(Volatile.Read(ref manifest)); response.ContentType = "application/vnd.apple.mpegurl"; response.ContentLength64 = playlist.Length; await response.OutputStream.WriteAsync(playlist, cancellation.Token); } else if (Regex.IsMatch(name, @"^segment-[0-9]+\.ts$")) { using FileStream segment = new(Path.Combine(directory, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); response.ContentType = "video/MP2T"; response.ContentLength64 = segment.Length; await segment.CopyToAsync(response.OutputStream, cancellation.Token); } else response.StatusCode = 404; } catch (FileNotFoundException) { response.StatusCode = 404; } }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or HttpListenerException or ObjectDisposedException or InvalidOperationException) { } } }
    /// <summary>Releases the local HTTP socket, rolling receiver, process, and cache directory.</summary>
    public async ValueTask DisposeAsync()
    { cancellation.Cancel(); listener.Close(); try { await Task.WhenAll(serving, updating); } finally { try { await capture.DisposeAsync(); } finally { ownership.Dispose(); string absolute = Path.GetFullPath(directory), parent = Path.GetDirectoryName(directory)!, name = Path.GetFileName(absolute); if (Path.GetDirectoryName(absolute) != parent || !Guid.TryParseExact(name, "N", out _)) throw new IOException("Ungültiger Timeshift-Pfad."); try { Directory.Delete(directory, true); } catch (IOException) { } } } }
}
