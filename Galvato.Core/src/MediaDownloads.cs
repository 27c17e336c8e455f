/*
 * Keeps a persisted list of media download jobs and runs them one at a time on a background
 * worker. The constructor loads saved entries into the shared in-memory list through Ready, and
 * every public method awaits Ready first. Queue and resume calls mark an entry Queued, save, and
 * release a semaphore that wakes WorkerAsync. The worker downloads the first Queued entry into a
 * .part file and renames it when it is complete. Pause and removal cancel the running attempt and
 * wait for the worker to record its final state before continuing; list access goes through one
 * lock and store writes are serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galvato.Core;

public sealed class MediaDownloads : IAsyncDisposable
{
    private readonly System.Net.Http.HttpClient http;
    /// <summary>
    /// True only when the client was created here, so DisposeAsync disposes only that client and
    /// never a caller's.
    /// </summary>
    private readonly bool ownsHttp;
    private readonly PrivateJsonStore<MediaDownload[]> store;
    /// <summary>
    /// Guards entries, removing and the current-attempt fields; Changed is invoked only after this
    /// lock is released.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// In-memory job list, unique by Id; its order decides which Queued job the worker takes next
    /// and is the order written to the store.
    /// </summary>
    private readonly List<MediaDownload> entries = [];
    /// <summary>
    /// Ids whose removal is in progress; QueueAsync refuses them and ResumeAsync ignores them, so a
    /// job cannot be requeued while its entry and files are being removed.
    /// </summary>
    private readonly HashSet<string> removing = new(StringComparer.Ordinal);
    /// <summary>
    /// Allows one RemoveAsync or RemoveManyAsync at a time; DisposeAsync also takes it, so it waits
    /// for a running removal before the final save.
    /// </summary>
    private readonly SemaphoreSlim removalGate = new(1, 1);
    /// <summary>
    /// Serializes store writes; the snapshot is taken after entering, so writes land in the same
    /// order as the snapshots they contain.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeAsync; the worker uses it to stop waiting and to tell shutdown
    /// apart from pause or removal.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Counts wake-ups for the worker; each successful queue or resume releases it once, and a
    /// wake-up that finds no Queued entry is skipped.
    /// </summary>
    private readonly SemaphoreSlim signal = new(0);
    /// <summary>
    /// Cancellation source, id and completion signal of the attempt the worker is running; all
    /// three are set together when a job is picked and cleared together, with the signal completed,
    /// after the job's final state is written.
    /// </summary>
    private CancellationTokenSource? current;
    private string? currentId;
    private TaskCompletionSource? currentFinished;
    private readonly Task worker;
    /// <summary>
    /// Raised on whichever thread made the change, including the worker thread.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Completes once saved entries are loaded; public operations await it, so a load failure
    /// surfaces from each of them.
    /// </summary>
    public Task Ready { get; }

    public MediaDownloads(string statePath, System.Net.Http.HttpClient? client = null)
    {
        store = new(statePath);
        // The overall timeout is disabled because DownloadAsync applies its own 30-second limits
        // to the header wait and to each body read, so long transfers are not cut off; only
        // connecting has a fixed 15-second limit.
        http = client ?? new System.Net.Http.HttpClient(new System.Net.Http.SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(15)
        })
        { Timeout = Timeout.InfiniteTimeSpan };
        ownsHttp = client is null;
        // Started before the worker; the worker only acts on signal releases, which happen after
        // Ready has been awaited.
        Ready = RestoreAsync();
        worker = Task.Run(WorkerAsync);
    }

    private async Task RestoreAsync()
    {
        // Restored entries never stay Queued or Downloading: those become Paused, and every
        // unfinished entry gets its byte count refreshed from the .part file and its speed reset,
        // so nothing runs until it is queued or resumed again.
        var loaded = await store.LoadAsync().ConfigureAwait(false) ?? [];
        lock (sync)
        {
            entries.AddRange(loaded.Select(e => e.State == DownloadState.Completed ? e :
                PartialProgress(e with { State = e.State is DownloadState.Downloading or DownloadState.Queued ?
                    DownloadState.Paused : e.State })));
        }
        Changed?.Invoke();
    }

    public MediaDownload[] Snapshot()
    {
        // Returns a copy, so callers and the store can enumerate it while the list keeps changing.
        lock (sync) return entries.ToArray();
    }

    /// <summary>
    /// Stable job id: SHA-256 of playlist id, title kind and the episode id (or the title id when
    /// there is no episode), as uppercase hex cut to 24 characters, i.e. the first 12 bytes of the
    /// hash. Queueing the same title or episode again yields the same id and so the same entry.
    /// </summary>
    public static string Key(string playlistId, OnDemandTitle title, OnDemandEpisode? episode) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{playlistId}/{title.Kind}/{episode?.Id ?? title.Id}")))[..24];

    public async Task QueueAsync(string directory, string playlistId,
        OnDemandTitle title, OnDemandEpisode? episode, Channel channel)
    {
        await Ready.ConfigureAwait(false);
        // Validation happens before any state change, so a rejected channel leaves the list
        // untouched; playlists are refused because the worker copies a single response body as the
        // file.
        if (!Uri.TryCreate(channel.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https"))
            throw new InvalidDataException("Nur HTTP-/HTTPS-Medien können heruntergeladen werden.");
        var extension = OnDemandReader.Extension(episode?.Extension ?? title.Extension);
        if (extension is "m3u8" or "m3u")
            throw new InvalidDataException("HLS-Downloads werden für diesen Titel nicht unterstützt.");
        var id = Key(playlistId, title, episode);
        // Builds the file name from the channel name: invalid file-name and control characters
        // become underscores, the result is cut to 100 characters and trimmed of whitespace and
        // trailing dots; for example "a/b" becomes "a_b", and the id suffix keeps names of
        // different jobs apart.
        var safeBase = new string(channel.Name
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) ? '_' : c)
            .Take(100)
            .ToArray())
            .Trim().TrimEnd('.');
        var path = Path.Combine(Path.GetFullPath(directory), $"{safeBase}-{id}.{extension}");
        MediaDownload? previous = null;
        MediaDownload queued;
        lock (sync)
        {
            if (removing.Contains(id))
                throw new InvalidOperationException("Der Download wird gerade entfernt.");
            var index = entries.FindIndex(e => e.Id == id);
            if (index >= 0 && index < entries.Count)
            {
                previous = entries[index];
                // A waiting or running job is left alone, and so is a completed one whose file
                // still exists; a completed job whose file is gone, or a paused or failed one, is
                // requeued with the new channel but keeps its earlier path and byte count.
                if (previous.State is DownloadState.Queued or DownloadState.Downloading ||
                    (previous.State == DownloadState.Completed && File.Exists(previous.Path)))
                    return;
                queued = previous with { Channel = channel, State = DownloadState.Queued, Error = null };
                entries[index] = queued;
            }
            else
            {
                queued = new MediaDownload(id, playlistId, title, episode, channel, path,
                    DownloadState.Queued, 0, null, null, null);
                entries.Add(queued);
            }
        }
        // If the store write fails, the earlier entry is put back or the new one removed and the
        // error is rethrown; the worker is signalled only after a successful save.
        try { await SaveAsync().ConfigureAwait(false); }
        catch { RestoreQueued(previous, queued); throw; }
        Changed?.Invoke();
        signal.Release();
    }

    public async Task PauseAsync(string id)
    {
        await Ready.ConfigureAwait(false);
        Task? finished = null;
        lock (sync)
        {
            var index = entries.FindIndex(e => e.Id == id);
            // Completed entries are left alone; anything else, including Failed or Queued entries,
            // becomes Paused, which also keeps the worker from picking a Queued one.
            if (index < 0 || index >= entries.Count || entries[index].State == DownloadState.Completed) return;
            entries[index] = entries[index] with { State = DownloadState.Paused };
            // For the running job, cancels the attempt and waits below until the worker has
            // written its Paused state, so the save includes the stopped download.
            if (currentId == id)
            {
                current?.Cancel();
                finished = currentFinished?.Task;
            }
        }
        if (finished is not null) await finished.ConfigureAwait(false);
        await SaveAsync().ConfigureAwait(false);
        Changed?.Invoke();
    }

    public async Task ResumeAsync(string id)
    {
        await Ready.ConfigureAwait(false);
        Task? finished;
        // Waits for a still-running attempt of this id to wind down first, so the worker's final
        // write cannot overwrite the Queued state set below.
        lock (sync) finished = currentId == id ? currentFinished?.Task : null;
        if (finished is not null) await finished.ConfigureAwait(false);
        MediaDownload previous, queued;
        lock (sync)
        {
            var index = entries.FindIndex(e => e.Id == id);
            // Only Paused or Failed entries that are not being removed are requeued; any other
            // state returns without saving.
            if (index < 0 || index >= entries.Count || removing.Contains(id) || entries[index].State is not
                (DownloadState.Paused or DownloadState.Failed)) return;
            previous = entries[index];
            queued = previous with { State = DownloadState.Queued, Error = null };
            entries[index] = queued;
        }
        try { await SaveAsync().ConfigureAwait(false); }
        catch { RestoreQueued(previous, queued); throw; }
        Changed?.Invoke();
        signal.Release();
    }

    /// <summary>
    /// Rolls back a failed queue or resume, but only if the entry is still the exact record that
    /// was written and the worker has not started it; otherwise a later change has superseded it
    /// and is kept.
    /// </summary>
    private void RestoreQueued(MediaDownload? previous, MediaDownload queued)
    {
        lock (sync)
        {
            var index = entries.FindIndex(e => e.Id == queued.Id);
            if (index >= 0 && index < entries.Count && ReferenceEquals(entries[index], queued) &&
                currentId != queued.Id)
            {
                if (previous is null) entries.RemoveAt(index);
                else entries[index] = previous;
            }
        }
        Changed?.Invoke();
    }

    public async Task RemoveAsync(string id, bool deleteFile)
    {
        await Ready.ConfigureAwait(false);
        await removalGate.WaitAsync().ConfigureAwait(false);
        try
        {
            Task? finished;
            int index;
            MediaDownload removedItem;
            lock (sync)
            {
                index = entries.FindIndex(e => e.Id == id);
                if (index < 0 || index >= entries.Count) return;
                // Marking the id as removing and pausing it keeps QueueAsync, ResumeAsync and the
                // worker away from it while the lock is released for the awaits below.
                removing.Add(id);
                if (entries[index].State != DownloadState.Completed)
                    entries[index] = entries[index] with { State = DownloadState.Paused, BytesPerSecond = 0 };
                finished = currentId == id ? currentFinished?.Task : null;
                if (currentId == id) current?.Cancel();
            }
            // The worker has recorded the attempt's outcome before the entry is read again, so the
            // copy kept for rollback carries its final state.
            if (finished is not null) await finished.ConfigureAwait(false);
            lock (sync)
            {
                // Looked up again because the list may have changed while waiting.
                index = entries.FindIndex(e => e.Id == id);
                removedItem = entries[index];
            }
            lock (sync) entries.RemoveAll(e => e.Id == id);
            // The entry is removed and saved before any file is touched; if saving fails it is
            // reinserted at its old position, clamped to the list length.
            try { await SaveAsync().ConfigureAwait(false); }
            catch { lock (sync) entries.Insert(Math.Min(index, entries.Count), removedItem); throw; }
            if (deleteFile)
            {
                // The partial file is deleted before the finished one; if a delete fails the entry
                // is put back and saved and the original exception rethrown with its stack trace,
                // so the entry stays listed while a file remains.
                try { File.Delete(removedItem.Path + ".part"); File.Delete(removedItem.Path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    lock (sync) entries.Insert(Math.Min(index, entries.Count), removedItem);
                    await SaveAsync().ConfigureAwait(false);
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }
            }
        }
        finally { lock (sync) removing.Remove(id); removalGate.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Removes a set of jobs under the same removal gate and returns how many were removed plus the
    /// ids whose files could not be deleted; unknown ids are ignored, and with unfinishedOnly
    /// completed entries are skipped.
    /// </summary>
    public async Task<(int Removed, string[] Failed)> RemoveManyAsync(IEnumerable<string> ids,
        bool deleteFiles, bool unfinishedOnly = false)
    {
        var selected = ids.ToHashSet(StringComparer.Ordinal);
        await Ready.ConfigureAwait(false);
        await removalGate.WaitAsync().ConfigureAwait(false);
        try
        {
            Task? finished;
            lock (sync)
            {
                // Narrows the request to ids that exist (and are unfinished when unfinishedOnly is
                // set); all of them are marked removing and their unfinished entries paused.
                selected.IntersectWith(entries.Where(item => !unfinishedOnly ||
                    item.State != DownloadState.Completed).Select(item => item.Id));
                removing.UnionWith(selected);
                for (var index = 0; index < entries.Count; index++)
                {
                    if (selected.Contains(entries[index].Id) &&
                        entries[index].State != DownloadState.Completed)
                        entries[index] = entries[index] with
                        { State = DownloadState.Paused, BytesPerSecond = 0 };
                }
                // Only one attempt runs at a time, so at most one wait is needed.
                finished = currentId is not null && selected.Contains(currentId) ? currentFinished?.Task : null;
                if (finished is not null) current?.Cancel();
            }
            if (finished is not null) await finished.ConfigureAwait(false);
            MediaDownload[] targets;
            // Targets are recomputed after the wait because the running job may have completed
            // meanwhile, and unfinishedOnly must then exclude it.
            lock (sync)
                targets = entries.Where(item => selected.Contains(item.Id) &&
                    (!unfinishedOnly || item.State != DownloadState.Completed)).ToArray();
            (MediaDownload Item, int Position)[] removed;
            lock (sync)
            {
                var targetIds = targets.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
                // Positions are recorded in list order before removal so RestoreRemoved can put
                // entries back where they were.
                removed = entries.Select((item, position) => (Item: item, Position: position))
                    .Where(item => targetIds.Contains(item.Item.Id)).ToArray();
                entries.RemoveAll(item => targetIds.Contains(item.Id));
            }
            // A failed save puts every removed entry back and rethrows.
            try { await SaveAsync().ConfigureAwait(false); }
            catch { RestoreRemoved(removed, removed.Select(item => item.Item.Id)); throw; }
            // Deletions run on the thread pool; each failure is collected instead of thrown, and
            // those entries are put back and saved so they stay listed while their files remain.
            var failed = await Task.Run(() =>
            {
                var failedIds = new List<string>();
                if (deleteFiles)
                    foreach (var item in targets)
                        try { File.Delete(item.Path + ".part"); File.Delete(item.Path); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        { failedIds.Add(item.Id); }
                return failedIds.ToArray();
            }).ConfigureAwait(false);
            if (failed.Length > 0)
            {
                RestoreRemoved(removed, failed);
                await SaveAsync().ConfigureAwait(false);
            }
            // Example: three targets with one failed delete return (2, [that id]).
            return (removed.Length - failed.Length, failed);
        }
        finally { lock (sync) removing.ExceptWith(selected); removalGate.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Reinserts the chosen entries in ascending original position, shifting each left by the
    /// number of earlier removed entries still absent. Example: from [A,B,C,D,E,F] with B, D, F
    /// removed the list is [A,C,E]; restoring D and F puts D at 3-1=2, then F at 5-1=4 since only B
    /// is still missing, giving [A,C,D,E,F].
    /// </summary>
    private void RestoreRemoved((MediaDownload Item, int Position)[] removed,
        IEnumerable<string> ids)
    {
        var restore = ids.ToHashSet(StringComparer.Ordinal);
        lock (sync)
        {
            var present = entries.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var item in removed.Where(item => restore.Contains(item.Item.Id)))
            {
                var missingBefore = removed.Count(other => other.Position < item.Position &&
                    !present.Contains(other.Item.Id));
                entries.Insert(Math.Min(item.Position - missingBefore, entries.Count), item.Item);
                present.Add(item.Item.Id);
            }
        }
    }

    /// <summary>
    /// Writes a fresh snapshot under saveGate; each caller decides whether a failure rolls back,
    /// propagates or is ignored.
    /// </summary>
    private async Task SaveAsync()
    {
        await saveGate.WaitAsync().ConfigureAwait(false);
        try { await store.SaveAsync(Snapshot()).ConfigureAwait(false); }
        finally { saveGate.Release(); }
    }

    /// <summary>
    /// Sets Bytes from the .part file length, or 0 if there is none, and resets speed; if the file
    /// cannot be read the stored byte count is kept.
    /// </summary>
    private static MediaDownload PartialProgress(MediaDownload job)
    {
        try
        {
            return job with
            {
                Bytes = File.Exists(job.Path + ".part") ? new FileInfo(job.Path + ".part").Length : 0,
                BytesPerSecond = 0
            };
        }
        catch (IOException) { return job with { BytesPerSecond = 0 }; }
        catch (UnauthorizedAccessException) { return job with { BytesPerSecond = 0 }; }
    }

    /// <summary>
    /// Writes the worker's latest copy of a job into the list by id; if the entry was removed
    /// meanwhile nothing is written, though Changed is still raised.
    /// </summary>
    private void Replace(MediaDownload job)
    {
        lock (sync)
        {
            var index = entries.FindIndex(e => e.Id == job.Id);
            if (index >= 0 && index < entries.Count) entries[index] = job;
        }
        Changed?.Invoke();
    }

    private async Task WorkerAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try { await signal.WaitAsync(lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            MediaDownload? job;
            lock (sync)
            {
                // Takes the first Queued entry in list order and publishes a new cancellation
                // source and completion signal under the same lock, so Pause and Remove see either
                // no attempt or a complete set.
                job = entries.FirstOrDefault(e => e.State == DownloadState.Queued);
                if (job is not null) { currentId = job.Id; current = new(); currentFinished = new(); }
            }
            // A wake-up with nothing queued, for example after the queued entry was paused, is
            // skipped.
            if (job is null) continue;
            // The attempt's source is disposed at the end of this iteration, after the finally
            // block has cleared it from current.
            using var attempt = current!;
            try { await DownloadAsync(job, attempt.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                // Shutdown pauses the job and refreshes its byte count from the .part file, which
                // holds everything written so far.
                lock (sync)
                {
                    var index = entries.FindIndex(e => e.Id == job.Id);
                    if (index >= 0 && index < entries.Count)
                        entries[index] = PartialProgress(entries[index] with
                        { State = DownloadState.Paused, BytesPerSecond = 0 });
                }
            }
            catch (OperationCanceledException)
            {
                // Any other cancellation, from Pause, removal or the 30-second limits inside
                // DownloadAsync, leaves the job Paused with the byte count last reported.
                lock (sync)
                {
                    var index = entries.FindIndex(e => e.Id == job.Id);
                    if (index >= 0 && index < entries.Count)
                        entries[index] = entries[index] with { State = DownloadState.Paused, BytesPerSecond = 0 };
                }
            }
            catch (Exception ex)
            {
                // Other failures mark the job Failed; messages of data, HTTP and I/O errors are
                // kept as they are, and anything else gets a generic message.
                lock (sync)
                {
                    var index = entries.FindIndex(e => e.Id == job.Id);
                    if (index >= 0 && index < entries.Count)
                        entries[index] = entries[index] with { State = DownloadState.Failed,
                            Error = ex is InvalidDataException or HttpRequestException or IOException ?
                                ex.Message : "Der Download ist fehlgeschlagen.", BytesPerSecond = 0 };
                }
            }
            finally { lock (sync) { currentId = null; current = null; currentFinished?.SetResult(); currentFinished = null; } }
            // A failed save keeps the in-memory state, and the next save persists it.
            try { await SaveAsync().ConfigureAwait(false); }
            catch (Exception) { }
            Changed?.Invoke();
        }
    }

    private async Task DownloadAsync(MediaDownload job, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(job.Path)!);
        var staging = job.Path + ".part";
        // Resumes from whatever the .part file already holds; a missing file starts a fresh
        // download.
        var offset = File.Exists(staging) ? new FileInfo(staging).Length : 0L;
        using var request = new HttpRequestMessage(HttpMethod.Get, job.Channel.Url);
        // Only a strong, non-wildcard ETag stored from an earlier response counts as a validator.
        var strongValidator = EntityTagHeaderValue.TryParse(job.ETag, out var etag) &&
            !etag.IsWeak && etag.Tag != "*";
        // With a validator the request starts exactly at the offset and uses If-Range; without one
        // it starts up to 64 KiB earlier so the overlap can be compared with the local bytes.
        // Example: offset 100,000 requests from 34,464, and any offset under 65,536 re-requests
        // from byte 0.
        var resumeFrom = strongValidator ? offset : Math.Max(0L, offset - 64L * 1024);
        if (offset > 0)
        {
            request.Headers.Range = new(resumeFrom, null);
            if (strongValidator) request.Headers.IfRange = new(etag!);
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Bounds only the wait for response headers; body reads get their own per-read limits.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            timeout.Token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidDataException($"Download abgelehnt (HTTP {(int)response.StatusCode}).");
        var type = response.Content.Headers.ContentType?.MediaType;
        if (type is "text/html" or "application/json" or "application/vnd.apple.mpegurl" or "application/x-mpegurl")
            throw new InvalidDataException("Der Anbieter liefert keine herunterladbare Videodatei.");
        // A resumed request must get 206: a 200 means the range was ignored or If-Range failed,
        // and the .part file is kept rather than overwritten.
        if (offset > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            throw new InvalidDataException(
                "Der Anbieter unterstützt das Fortsetzen dieser Datei nicht oder die Datei wurde geändert. " +
                "Der bisherige Download bleibt erhalten.");
        var range = response.Content.Headers.ContentRange;
        // The partial response must be a bytes range starting at the requested offset, with a
        // known end and a Content-Length equal to its size. Example: bytes 34464-999999 needs
        // Content-Length 965536.
        if (response.StatusCode == System.Net.HttpStatusCode.PartialContent &&
            (range is null || range.Unit != "bytes" || range.From != resumeFrom ||
            range.To is not { } rangeEnd || response.Content.Headers.ContentLength is not { } rangeLength ||
            rangeEnd - range.From! is var rangeSize && rangeLength != rangeSize + 1))
            throw new InvalidDataException(
                "Der Anbieter liefert einen ungültigen Dateibereich. Der bisherige Download bleibt erhalten.");
        // Total comes from the Content-Range complete length, else Content-Length plus the start
        // offset; it stays null when neither is known, which fails the completion check later.
        var total = range?.Length ?? response.Content.Headers.ContentLength + resumeFrom;
        // When resuming, a total different from the stored one or a different strong ETag means
        // the remote file changed.
        if (offset > 0 &&
            ((job.Total is not null && total is not null && job.Total != total) ||
             (strongValidator && response.Headers.ETag is not null && !response.Headers.ETag.Equals(etag))))
            throw new InvalidDataException("Die Datei beim Anbieter wurde geändert. Der bisherige Download bleibt erhalten.");

        await using (var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
        {
            // Reached only without a validator; the overlap is at most 65,536 bytes, so the
            // checked cast cannot overflow.
            if (resumeFrom < offset)
            {
                var overlap = checked((int)(offset - resumeFrom));
                var local = new byte[overlap];
                var provider = new byte[overlap];
                Exception? overlapException = null;
                await using (var staged = new FileStream(staging, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024, useAsync: true))
                {
                    try
                    {
                        // Compares the local bytes from resumeFrom up to the offset with the same
                        // count read from the response; afterwards the response stream stands at
                        // the offset, ready for appending.
                        staged.Position = resumeFrom;
                        await staged.ReadExactlyAsync(local, token).ConfigureAwait(false);
                        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                        readTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                        try { await input.ReadExactlyAsync(provider, readTimeout.Token).ConfigureAwait(false); }
                        catch (EndOfStreamException)
                        {
                            throw new InvalidDataException(
                                "Der Anbieter liefert keinen vollständigen Dateibereich. Der bisherige Download bleibt erhalten.");
                        }
                        if (!local.SequenceEqual(provider))
                            throw new InvalidDataException(
                                "Die Anbieterdatei stimmt nicht mit der vorhandenen Teildatei überein. " +
                                "Der bisherige Download bleibt erhalten.");
                    }
                    catch (Exception ex) { overlapException = ex; }
                }
                // An overlap error is rethrown with its original stack trace once the read handle
                // on the .part file is closed.
                if (overlapException is not null) ExceptionDispatchInfo.Capture(overlapException).Throw();
            }
            // Keeps the new strong ETag if the server sent one, else the old one if it was strong,
            // else none, so the next resume knows whether it may use If-Range.
            job = job with
            {
                State = DownloadState.Downloading,
                Bytes = offset,
                Total = total,
                ETag = response.Headers.ETag is { IsWeak: false } currentTag ?
                    currentTag.ToString() : strongValidator ? job.ETag : null,
                BytesPerSecond = 0
            };
            Replace(job);

            // Fresh downloads truncate the .part file; resumed ones append after the verified
            // offset.
            await using (var output = new FileStream(staging, offset == 0 ? FileMode.Create : FileMode.Append,
                FileAccess.Write, FileShare.Read, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                var measuredAt = Environment.TickCount64;
                var measuredBytes = offset;
                while (true)
                {
                    // Each read gets its own 30-second limit, so a stalled connection ends the
                    // attempt while a slow but steady one does not.
                    using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                    readTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                    var count = await input.ReadAsync(buffer.AsMemory(), readTimeout.Token).ConfigureAwait(false);
                    if (count == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
                    job = job with { Bytes = job.Bytes + count };
                    var now = Environment.TickCount64;
                    // Speed is updated at most every 250 ms as an exponential moving average:
                    // weight 1 - e^(-dt/3000) is about 0.08 for a 250 ms gap and 0.63 for 3 s, and
                    // the first sample is taken as is. Example: 500,000 new bytes in 250 ms give a
                    // sample of 2,000,000 B/s.
                    if (now - measuredAt >= 250)
                    {
                        var sample = (job.Bytes - measuredBytes) * 1000.0 / (now - measuredAt);
                        var weight = 1 - Math.Exp(-(now - measuredAt) / 3000.0);
                        job = job with
                        { BytesPerSecond = job.BytesPerSecond > 0 ? job.BytesPerSecond + weight * (sample - job.BytesPerSecond) : sample };
                        Replace(job);
                        measuredAt = now;
                        measuredBytes = job.Bytes;
                    }
                }
                await output.FlushAsync(token).ConfigureAwait(false);
            }
        }
        // Counts as complete only if bytes arrived, the total was known and the byte count matches
        // it exactly; otherwise the .part file stays for a later resume.
        if (job.Bytes == 0 || total is not { } expected || job.Bytes != expected)
            throw new InvalidDataException("Die Videodatei wurde unvollständig übertragen.");
        // A pause or removal that arrived after the last read stops here, before the file is
        // renamed.
        token.ThrowIfCancellationRequested();
        // Overwrites any existing file at the target path.
        File.Move(staging, job.Path, true);
        Replace(job with { State = DownloadState.Completed, Total = job.Bytes, BytesPerSecond = 0 });
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling lifetime first makes the worker treat the stopped attempt as a shutdown,
        // pausing it with its .part size, and then leave its loop.
        lifetime.Cancel();
        lock (sync) current?.Cancel();
        await worker.ConfigureAwait(false);
        // Waits for any running removal before the final save, then releases resources; the
        // HttpClient is disposed only if it was created here.
        await removalGate.WaitAsync().ConfigureAwait(false);
        try { await SaveAsync().ConfigureAwait(false); }
        finally { removalGate.Release(); }
        if (ownsHttp) http.Dispose();
        lifetime.Dispose();
        signal.Dispose();
    }
}
