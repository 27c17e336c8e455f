/*
 * Runs one background recording process per directory. It holds an exclusive lock file, then polls
 * every 500 ms, reloading settings, the playlist library and the stored programme plans on each
 * pass. Captures whose plan is gone, is finalizing, has passed its stop time plus the late margin,
 * or whose capture has ended go to FinishAsync as background tasks kept in exports. Due Scheduled
 * plans are claimed inside one store update, started outside it, and rolled back if the start
 * fails. Each pass then refreshes the wake task and a status file, and the loop exits when paused
 * with no work left or after three idle passes.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;
using Galvato.Core;

namespace Galvato.App;

public sealed class BackgroundRecordingWorker(string directory)
{
    /// <summary>
    /// Captures this worker started, keyed by plan Id. Only the poll loop and its finally block
    /// change this map.
    /// </summary>
    readonly Dictionary<string, RecordingCapture> running = new();
    /// <summary>
    /// FinishAsync tasks keyed by plan Id. An entry stays until the loop awaits it, so Starting()
    /// does not count a plan that is still exporting.
    /// </summary>
    readonly Dictionary<string, Task> exports = new();
    readonly ProgrammePlanStore plans = new(directory);
    /// <summary>
    /// Random per-instance id written into ExecutionOwner. It lets this worker tell its own claims
    /// apart from plans left behind by earlier processes.
    /// </summary>
    readonly string owner = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Lets only one capture dispose at a time across concurrently running FinishAsync tasks.
    /// </summary>
    readonly SemaphoreSlim exportGate = new(1, 1);
    /// <summary>
    /// Created the first time a start is attempted, and disposed once nothing is running or
    /// exporting.
    /// </summary>
    RecordingPower? power;
    /// <summary>
    /// Last wake/pending key that was pushed successfully. It is left unchanged on failure, so the
    /// next pass retries.
    /// </summary>
    string? taskKey;
    string? error;
    DateTime libraryStamp;
    DateTimeOffset lastStatus;
    PlaylistEntry[] library = [];

    public async Task RunAsync(CancellationToken token = default)
    {
        Directory.CreateDirectory(directory);
        FileStream ownership;
        try
        {
            // FileShare.None makes the lock exclusive. A second worker on the same directory gets
            // IOException and returns without touching any plan, and the lock is held until
            // RunAsync ends.
            ownership = new FileStream(Path.Combine(directory, "recorder-process.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return;
        }
        using var processLock = ownership;

        try
        {
            // A paused recorder exits before the ownership reset below, so plans stay exactly as
            // stored.
            if (BackgroundRecorderClient.IsPaused(directory)) return;
            // Runs once per process. Plans still owned by some earlier worker cannot be running
            // any more, so Active becomes Failed and Finalizing only loses its
            // owner. The existing file is kept in every case.
            await plans.UpdateAsync(items => items.Select(p => p.ExecutionOwner != null && (p.State is ProgrammeState.Active or ProgrammeState.Finalizing)
                ? p with { State = p.State == ProgrammeState.Finalizing ? ProgrammeState.Finalizing : ProgrammeState.Failed, ExecutionOwner = null, Error = "Hintergrundaufnahme wurde unterbrochen. Vorhandene Datei bleibt erhalten." } : p).ToArray(), token);
            // Counts consecutive passes with nothing pending, running or exporting.
            var idle = 0;
            while (!token.IsCancellationRequested)
            {
                // Settings are reread on every pass, so changes apply without a restart. If they
                // are missing, the pass waits and retries.
                var configuration = await new PrivateJsonStore<BackgroundRecorderConfiguration>(Path.Combine(directory, "recorder-settings.dat")).LoadAsync(token);
                if (configuration is null) { await Task.Delay(500, token); continue; }
                await LoadLibraryAsync();
                var items = await plans.LoadAsync(token) ?? [];
                var now = DateTimeOffset.UtcNow;
                // Iterates a snapshot because entries are removed inside the loop. Example: with
                // Stop 20:00 and StopLate 5 minutes, the capture is ended on the first pass at or
                // after 20:05.
                foreach (var pair in running.ToArray())
                {
                    var plan = items.FirstOrDefault(p => p.Id == pair.Key);
                    if (plan is null || BackgroundRecorderClient.IsDisabled(directory) || plan.State == ProgrammeState.Finalizing || now >= plan.Programme.Stop + configuration.Recording.StopLate || pair.Value.Ended)
                    {
                        // Finishing in the background lets the poll loop keep claiming other
                        // plans. Disabling or a user finish ends in Finalizing, and a normal stop
                        // ends in Completed.
                        if (plan is not null) exports[pair.Key] = FinishAsync(plan, pair.Value, plan.State == ProgrammeState.Finalizing || BackgroundRecorderClient.IsDisabled(directory) ? ProgrammeState.Finalizing : ProgrammeState.Completed);
                        else await pair.Value.DisposeAsync();
                        running.Remove(pair.Key);
                    }
                }
                // Awaiting a completed task rethrows any exception that FinishAsync ended with.
                foreach (var id in exports.Where(p => p.Value.IsCompleted).Select(p => p.Key).ToArray()) { await exports[id]; exports.Remove(id); }
                // A pause only ends the loop once every capture and export has drained.
                if (BackgroundRecorderClient.IsPaused(directory) && running.Count == 0 && exports.Count == 0) break;
                var claimed = new List<ScheduledProgramme>();
                // Evaluated once per pass from the process id and start ticks in the settings.
                var uiAlive = UiAlive(configuration);
                // Unowned Active recordings fail when their UI process is gone. A plan that
                // carries its own UI process id and ticks is checked against those, otherwise
                // against the settings.
                items = await plans.UpdateAsync(current => {
                    var result = current.Select(p => p.Action == ProgrammeAction.Recording
                        && p.ExecutionOwner is null
                        && p.State == ProgrammeState.Active
                        && !(p.UiProcessId is int pid && p.UiProcessStartedUtcTicks is long startedUtcTicks ? UiAlive(pid, startedUtcTicks) : uiAlive)
                        ? p with { State = ProgrammeState.Failed, Error = "Aufnahme unterbrochen, weil Simple TV beendet wurde" } : p)
                        .ToDictionary(p => p.Id);
                    // Starting: claimed by this worker, neither recording nor exporting yet.
                    bool Starting(ScheduledProgramme p) => p.State == ProgrammeState.Active && p.ExecutionOwner == owner && !running.ContainsKey(p.Id) && !exports.ContainsKey(p.Id);
                    // Starts from plans claimed but not yet started and grows with each claim in
                    // this pass, so the limit of two covers both.
                    var active = result.Values.Count(Starting);
                    foreach (var item in current
                        .Where(p => !BackgroundRecorderClient.IsPaused(directory) && !p.Manual && p.Action == ProgrammeAction.Recording && p.State == ProgrammeState.Scheduled)
                        .OrderBy(p => p.Programme.Start))
                    {
                        // Example: with Start 20:00 and StartEarly 2 minutes, the plan becomes
                        // eligible at 19:58.
                        if (item.Programme.Start - configuration.Recording.StartEarly > now) continue;
                        if (item.Programme.Stop <= now) { result[item.Id] = item with { State = ProgrammeState.Failed, Error = "Aufnahmezeit verpasst. Der Rechner war nicht verfügbar." }; continue; }
                        var playlist = library.FirstOrDefault(p => p.Id == item.PlaylistId);
                        if (playlist is null) { result[item.Id] = item with { State = ProgrammeState.Failed, Error = "Playlist der Aufnahme ist nicht mehr verfügbar." }; continue; }
                        var identity = MultiViewSources.Identity(playlist);
                        // Connections in use by the UI count only while the UI is alive; otherwise
                        // none are assumed.
                        var used = uiAlive ? configuration.UsedConnections.GetValueOrDefault(identity) : 0;
                        // Counts starting plans on the same source identity. Example: limit 2,
                        // used 1, planned 1 gives 2 >= 2, so there is no slot.
                        var planned = result.Values.Count(p => Starting(p) && library.FirstOrDefault(l => l.Id == p.PlaylistId) is { } source && MultiViewSources.Identity(source) == identity);
                        // At most two recordings may be starting at once. If no slot is free, the
                        // programme stays Scheduled until its scheduled start and only then fails,
                        // so a connection freed during the early-start margin can still be used.
                        if (active >= 2 || used + planned >= configuration.Connections.Limit(playlist))
                        { if (now >= item.Programme.Start) result[item.Id] = item with { State = ProgrammeState.Failed, Error = "Keine freie Aufnahmeverbindung verfügbar." }; continue; }
                        var reserved = item with { State = ProgrammeState.Active, ExecutionOwner = owner, StartedAtUtc = now, Error = null };
                        claimed.Add(reserved); result[item.Id] = reserved; active++;
                    }
                    return result.Values.ToArray();
                }, token);
                // Captures start outside the store update, so each claim is checked again first,
                // because a pause or finish may have arrived since.
                foreach (var item in claimed)
                {
                    var current = await ValidateStartAsync(item.Id, token);
                    if (current is null) continue;
                    var started = false;
                    try
                    {
                        power ??= new();
                        var playlist = library.First(p => p.Id == current.PlaylistId);
                        // Take(2) is enough to tell a unique match from an ambiguous one.
                        var matches = playlist.Playlist.Channels.Where(c => c.Name == current.Channel.Name && c.Group == current.Channel.Group && c.EpgId == current.Channel.EpgId).Take(2).ToArray();
                        // An exact URL match wins, then a unique name/group/EPG match. Otherwise
                        // InvalidDataException reaches the catch below, which rolls the plan back.
                        var channel = playlist.Playlist.Channels.FirstOrDefault(c => c.Url == current.Channel.Url) ?? (matches.Length == 1 ? matches[0] : null) ?? throw new InvalidDataException();
                        var path = RecordingFiles.ReservePath(RecordingFiles.DayDirectory(configuration.Directory, current.Programme.Start), RecordingFiles.FileName(configuration.Recording.Pattern, channel.Name, current.Programme.Title, current.Programme.Start));
                        // Rechecked just before capturing. A reserved file is deleted only if it
                        // exists and is still empty.
                        if (await ValidateStartAsync(current.Id, token) is null)
                        {
                            if (File.Exists(path) && new FileInfo(path).Length == 0) File.Delete(path);
                            continue;
                        }
                        RecordingCapture capture;
                        try { capture = await RecordingCapture.StartAsync(channel, path); }
                        catch { if (File.Exists(path) && new FileInfo(path).Length == 0) File.Delete(path); throw; }
                        // If the FilePath update after this throws, started is reset and the
                        // capture is removed and disposed below.
                        running[current.Id] = capture; started = true;
                        await plans.UpdateAsync(items => items.Select(p => p.Id == current.Id ? p with { FilePath = capture.OutputPath } : p).ToArray(), token);
                    }
                    catch { started = false; }
                    if (!started)
                    {
                        if (running.Remove(current.Id, out var capture)) await capture.DisposeAsync();
                        // Rolls back only plans this worker still owns. A pause returns the plan
                        // to Scheduled so it can be claimed again later, and a finish request just
                        // drops ownership.
                        await plans.UpdateAsync(items => items.Select(p => p.Id != current.Id || p.ExecutionOwner != owner ? p : p.State == ProgrammeState.Finalizing ? p with { ExecutionOwner = null }
                            : p.State == ProgrammeState.Active ? BackgroundRecorderClient.IsPaused(directory) ? p with { State = ProgrammeState.Scheduled, ExecutionOwner = null, StartedAtUtc = null } : p with { State = ProgrammeState.Failed, ExecutionOwner = null, Error = "Hintergrundaufnahme konnte nicht gestartet werden. Quelle und Aufnahmeordner prüfen." } : p).ToArray(), token);
                    }
                }
                // Releases the power object as soon as no work remains.
                if (running.Count == 0 && exports.Count == 0) { power?.Dispose(); power = null; }
                items = await plans.LoadAsync(token) ?? [];
                var pending = items.Any(p => !p.Manual && p.Action == ProgrammeAction.Recording && p.State is ProgrammeState.Scheduled or ProgrammeState.Active);
                var wake = BackgroundRecorderClient.NextWake(items.Where(p => !p.Manual && p.Action == ProgrammeAction.Recording), configuration.Recording);
                // Round-trip wake time plus the pending flag. A null wake yields "|True" or
                // "|False".
                var nextKey = wake?.ToString("O") + "|" + pending.ToString();
                if (taskKey != nextKey)
                {
                    try
                    {
                        // In test mode the wake task is skipped but the key is still stored, so it
                        // is not retried.
                        if (!BackgroundRecordingRuntime.TestMode)
                            await Task.Run(() => RecordingWakeTask.Update(directory, Environment.ProcessPath, wake, pending), token);
                        taskKey = nextKey; error = null;
                    }
                    catch { error = "Windows-Aufweckplanung nicht verfügbar. Rechner muss eingeschaltet bleiben."; }
                }
                // Status is written at most about every three seconds, stamped with the start time
                // of the pass.
                if (now - lastStatus > TimeSpan.FromSeconds(3))
                {
                    await new PrivateJsonStore<BackgroundRecorderStatus>(Path.Combine(directory, "recorder-status.dat")).SaveAsync(new(error, wake, Environment.ProcessId, now), token);
                    lastStatus = now;
                }
                // Three quiet passes in a row, about 1.5 s, end the process. Any pending or active
                // work resets the counter.
                if (!pending && running.Count == 0 && exports.Count == 0 && ++idle >= 3) break;
                if (pending || running.Count > 0 || exports.Count > 0) idle = 0;
                await Task.Delay(500, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            // Captures still running at exit are finished as Failed. Plans are loaded without a
            // token because the caller's token may already be cancelled.
            foreach (var pair in running.ToArray())
            {
                var item = (await plans.LoadAsync(default))?.FirstOrDefault(p => p.Id == pair.Key);
                if (item is not null) await FinishAsync(item, pair.Value, ProgrammeState.Failed, "Hintergrundrecorder wurde beendet.");
                else await pair.Value.DisposeAsync();
            }
            await Task.WhenAll(exports.Values);
            power?.Dispose();
        }
    }

    /// <summary>
    /// Returns the plan only if this worker still owns it, it is Active, and the recorder is not
    /// paused. A finish request drops ownership, a pause returns the plan to Scheduled, and both
    /// return null.
    /// </summary>
    async Task<ScheduledProgramme?> ValidateStartAsync(string id, CancellationToken token)
    {
        ScheduledProgramme? item = null;
        await plans.UpdateAsync(current => current.Select(p =>
        {
            if (p.Id != id || p.ExecutionOwner != owner) return p;
            if (p.State == ProgrammeState.Finalizing) return p with { ExecutionOwner = null };
            if (p.State != ProgrammeState.Active) return p;
            if (BackgroundRecorderClient.IsPaused(directory)) return p with { State = ProgrammeState.Scheduled, ExecutionOwner = null, StartedAtUtc = null };
            item = p;
            return p;
        }).ToArray(), token);
        return item;
    }

    /// <summary>
    /// Finishes one capture: stops it, records the stop time, disposes it under the gate, then
    /// writes the final state and clears ownership.
    /// </summary>
    async Task FinishAsync(ScheduledProgramme item, RecordingCapture capture, ProgrammeState state, string? failure = null)
    {
        // The plan is set to Active with a stop time before the slow dispose and export. The
        // final state is written only after the capture has been disposed.
        capture.Stop();
        // Example: Stop 20:00 with the source ending at 19:50 counts as an early end; within 5 s
        // of the stop it does not.
        if (state != ProgrammeState.Finalizing && failure is null)
            failure = capture.Error ?? (item.Programme.Stop > DateTimeOffset.UtcNow.AddSeconds(5) ? "Quelle vor dem geplanten Aufnahmeende beendet" : null);
        await plans.UpdateAsync(current => current.Select(p => p.Id != item.Id ? p : p with
        {
            State = ProgrammeState.Active,
            StoppedAtUtc = capture.StoppedAt ?? DateTimeOffset.UtcNow
        }).ToArray());
        // Disposing is serialized across concurrent finishes.
        await exportGate.WaitAsync();
        try { await capture.DisposeAsync(); } finally { exportGate.Release(); }
        // Only now are the byte count and any late capture error final, so an empty recording
        // fails here.
        if (failure is null) failure = capture.Error ?? (capture.Bytes == 0 ? "Quelle lieferte keine Aufnahmedaten" : null);
        await plans.UpdateAsync(current => current.Select(p => p.Id != item.Id ? p : p with
        {
            State = failure is null ? p.State == ProgrammeState.Finalizing ? ProgrammeState.Finalizing : state : ProgrammeState.Failed,
            ExecutionOwner = null,
            FilePath = capture.OutputPath,
            Error = failure
        }).ToArray());
        // Called only after the final state has been stored.
        capture.DiscardIntermediate();
    }

    /// <summary>
    /// Rereads the library only when its file time changes or the library is still empty.
    /// </summary>
    async Task LoadLibraryAsync()
    {
        var stamp = File.GetLastWriteTimeUtc(Path.Combine(directory, "library-v2.dat"));
        if (stamp == libraryStamp && library.Length > 0) return;
        library = (await new LibraryStore(directory).LoadAsync())?.GetPlaylists() ?? [];
        libraryStamp = stamp;
    }

    static bool UiAlive(BackgroundRecorderConfiguration config) => UiAlive(config.ProcessId, config.ProcessStartedUtcTicks);
    /// <summary>
    /// Matching the start ticks guards against a reused process id. Any lookup error counts as not
    /// alive.
    /// </summary>
    static bool UiAlive(int processId, long startedUtcTicks)
    {
        try { using var process = Process.GetProcessById(processId); return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startedUtcTicks; }
        catch { return false; }
    }
}
