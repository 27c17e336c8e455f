/*
 * Starts and stops recordings of single multi-view tiles. ToggleMultiViewRecordingAsync either
 * stops a tile's recording or begins one from the tile engine's buffer. A new recording is tracked
 * as a MultiViewRecordingSession in multiViewRecordings, one per tile, and in
 * preparingMultiViewRecordings while its schedule entry and capture are set up. The stop paths
 * mark the session stopped, stop its buffer and hand any running capture to BeginRecordingExport,
 * so a stop that arrives during preparation is acted on once the capture exists.
 * FinishMultiViewRecordingsAsync stops everything for a tile and waits for each preparing
 * session's Ready signal.
 */
using Galvato.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

namespace Galvato.App;

public partial class MainWindow
{
    internal async Task<string?> ToggleMultiViewRecordingAsync(MultiViewTile tile)
    {
        // A tile counts as recording when a session is registered for it or when it still holds a
        // recording id; either way the call stops and returns null.
        if (multiViewRecordings.ContainsKey(tile) || tile.RecordingId is not null)
        {
            StopMultiViewRecording(tile);
            return null;
        }
        if (closing) return null;
        // A null buffer throws before any session or schedule entry is created, so nothing has to
        // be undone.
        var buffered = tile.Engine.BeginRecording()
            ?? throw new InvalidDataException("Der synchronisierte Aufnahmepuffer ist noch nicht verfügbar.");
        var session = new MultiViewRecordingSession(tile, buffered);
        // Registered before the awaits so a stop during preparation finds the session and marks it
        // stopped.
        multiViewRecordings[tile] = session;
        preparingMultiViewRecordings.Add(session);
        tile.RecordingPending = true;
        tile.Refresh();
        // Wall-clock time dates the entry, while TickCount64 gives a monotonic start value stored
        // per recording id.
        var now = DateTimeOffset.UtcNow;
        var startedTick = Environment.TickCount64;
        try
        {
            await programmesReady;
            await vodReady;
            await programmeGate.WaitAsync();
            try
            {
                // The entry gets a one-day window starting now, and a channel without an EPG id
                // uses an empty string.
                var programme = new EpgProgramme(tile.Channel.EpgId ?? "", now, now.AddDays(1),
                    tile.Channel.Name, null);
                var item = OwnManualRecording(programmeSchedule.Add(tile.Source.Id, tile.Channel,
                    programme, ProgrammeAction.Recording, now));
                // Once the id is set, the outer catch no longer abandons the buffer; the inner
                // catch decides between exporting and abandoning.
                session.Id = item.Id;
                programmeSchedule.Update(item);
                try
                {
                    var capture = await StartRecordingCaptureAsync(tile.Channel, item, buffered);
                    recordings[item.Id] = capture;
                    recordingStartedTicks[item.Id] = startedTick;
                    item = item with { FilePath = capture.OutputPath };
                    programmeSchedule.Update(item);
                    // A stop that came in while the capture was starting is honoured here: the new
                    // capture goes straight to export as Completed.
                    if (session.Stopped || closing)
                    {
                        BeginRecordingExport(item, capture, ProgrammeState.Completed);
                    }
                    else if (multiViewRecordings.GetValueOrDefault(tile) == session)
                    {
                        // The tile shows the recording only if this session is still its current
                        // one and was not replaced meanwhile.
                        tile.RecordingId = item.Id;
                        tile.RecordingPending = false;
                        tile.Refresh();
                    }
                    await SaveProgrammesAsync();
                    ProgrammesChanged?.Invoke();
                    // Returns null when the session was stopped meanwhile, even though a capture
                    // was started and exported.
                    return session.Stopped ? null : item.Id;
                }
                catch
                {
                    // A capture that is already registered is kept and exported with an error
                    // note; without one the buffer is dropped and the entry marked Failed.
                    if (recordings.TryGetValue(item.Id, out var capture))
                        BeginRecordingExport(item, capture, ProgrammeState.Completed,
                            "Aufnahmestatus konnte nicht gespeichert werden.");
                    else
                    {
                        buffered.Abandon();
                        programmeSchedule.Update(item with
                        {
                            State = ProgrammeState.Failed,
                            Error = "Aufnahme konnte nicht gestartet werden.",
                        });
                    }
                    throw;
                }
            }
            finally
            {
                // The gate is released before the outer catch runs, so the stop work there does
                // not hold it.
                programmeGate.Release();
            }
        }
        catch
        {
            // Any failure also clears the tile's recording state through the usual stop path.
            StopMultiViewRecordingSession(session);
            if (session.Id is null) buffered.Abandon();
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so callers of FinishMultiViewRecordingsAsync
            // waiting on Ready are always released.
            preparingMultiViewRecordings.Remove(session);
            session.Ready.TrySetResult();
        }
    }

    /// <summary>
    /// Stopped is set first, which the preparing path checks after its capture starts. Tile state
    /// is cleared only while this session is the tile's current one, and an export begins only when
    /// the session has an id, a schedule entry and a running capture.
    /// </summary>
    private void StopMultiViewRecordingSession(MultiViewRecordingSession session)
    {
        session.Stopped = true;
        session.Buffer.Stop();
        if (multiViewRecordings.GetValueOrDefault(session.Tile) == session)
        {
            multiViewRecordings.Remove(session.Tile);
            session.Tile.RecordingId = null;
            session.Tile.RecordingPending = false;
            session.Tile.Refresh();
        }
        var id = session.Id;
        if (id is not null && programmeSchedule.Snapshot().FirstOrDefault(p => p.Id == id) is { } item
            && recordings.TryGetValue(id, out var capture))
        {
            BeginRecordingExport(item, capture, ProgrammeState.Completed);
        }
    }

    /// <summary>
    /// Handles two cases: a live session, or a tile that still carries a recording id after its
    /// session left the map.
    /// </summary>
    internal void StopMultiViewRecording(MultiViewTile tile)
    {
        if (multiViewRecordings.TryGetValue(tile, out var session))
        {
            StopMultiViewRecordingSession(session);
            return;
        }
        // The id is cleared before exporting, so the tile no longer shows a recording even when no
        // capture is found.
        if (tile.RecordingId is not { } id) return;
        tile.RecordingId = null;
        if (programmeSchedule.Snapshot().FirstOrDefault(p => p.Id == id) is { } item
            && recordings.TryGetValue(id, out var capture))
        {
            BeginRecordingExport(item, capture, ProgrammeState.Completed);
        }
    }

    /// <summary>
    /// Stops the registered session, then every still-preparing session for the tile, matched by
    /// reference, and waits until all have signalled Ready.
    /// </summary>
    internal async Task FinishMultiViewRecordingsAsync(MultiViewTile tile)
    {
        StopMultiViewRecording(tile);
        var sessions = preparingMultiViewRecordings.Where(s => ReferenceEquals(s.Tile, tile)).ToArray();
        foreach (var session in sessions) StopMultiViewRecordingSession(session);
        await Task.WhenAll(sessions.Select(s => s.Ready.Task));
    }
}
