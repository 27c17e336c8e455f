/*
 * Creates, registers and finalizes the combined multi-view recording. CreateMultiViewCapture
 * reserves a file path and builds the capture. RegisterMultiViewCaptureAsync adds a schedule entry
 * under the programme gate and reports its id through a callback. FinishMultiViewCapture stops the
 * capture and moves the entry to Finalizing, after which ExportMultiViewCaptureAsync exports it
 * under the export gate and sets the entry to Completed or Failed. recordingExports holds the
 * running export task per id, and FinishMultiViewCapture returns early while one is present.
 */
using Galvato.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Galvato.App;

public partial class MainWindow
{
    internal MultiViewCapture CreateMultiViewCapture(IReadOnlyList<MultiViewTile> tiles,
        MultiViewArrangement arrangement)
    {
        // One timestamp feeds both the day directory and the file name, so they agree.
        var startedAt = DateTimeOffset.UtcNow;
        var destination = RecordingFiles.ReservePath(RecordingFiles.DayDirectory(RecordDirectory, startedAt),
            RecordingFiles.FileName(RecordingSettings.Pattern, "Multi-View", "Multi-View", startedAt));
        try
        {
            return new MultiViewCapture(tiles, destination, arrangement);
        }
        catch
        {
            // The reserved file is deleted only while still empty, so data already written is
            // kept; cleanup errors are swallowed so the original exception is rethrown.
            try { if (new FileInfo(destination).Length == 0) File.Delete(destination); }
            catch { }
            throw;
        }
    }

    internal async Task RegisterMultiViewCaptureAsync(MultiViewCapture capture, Action<string> registered)
    {
        await programmesReady;
        await vodReady;
        await programmeGate.WaitAsync();
        try
        {
            var startedAt = capture.StartedAt;
            // Each capture gets its own channel value built from a new GUID in N format, 32 hex
            // digits without dashes, so no two captures share it.
            var channel = new Channel("Multi-View", "Aufnahmen", "multiview:" + Guid.NewGuid().ToString("N"),
                null, null, null, null, null);
            // The title joins the tile names with a middle dot, so tiles named A and B give A · B.
            var programme = new EpgProgramme("", startedAt, startedAt.AddDays(1),
                string.Join(" · ", capture.Names), null);
            var item = OwnManualRecording(programmeSchedule.Add("multiview", channel, programme,
                ProgrammeAction.Recording, startedAt));
            programmeSchedule.Update(item with { FilePath = capture.Destination });
            // The id is reported before saving, so the caller already holds it; if saving fails
            // the capture is finished at once and the error rethrown.
            registered(item.Id);
            try
            {
                await SaveProgrammesAsync();
                ProgrammesChanged?.Invoke();
            }
            catch
            {
                FinishMultiViewCapture(item.Id, capture);
                throw;
            }
        }
        finally
        {
            programmeGate.Release();
        }
    }

    internal void FinishMultiViewCapture(string id, MultiViewCapture capture)
    {
        // A running export for this id means the capture was already finished, so a second call
        // does nothing.
        if (recordingExports.ContainsKey(id)) return;
        capture.Stop();
        // First throws when the id is not in the schedule.
        var item = programmeSchedule.Snapshot().First(p => p.Id == id);
        // Only Active entries move to Finalizing. Others are left as they are, although the
        // capture has already been stopped.
        if (item.State is not ProgrammeState.Active) return;
        // The stop time is the capture's own stop time, falling back to now when it has none.
        programmeSchedule.Update(item with
        {
            State = ProgrammeState.Finalizing,
            Programme = item.Programme with
            {
                Stop = capture.StoppedAt ?? DateTimeOffset.UtcNow,
            },
        });
        // The task is stored before it can complete, so its finally block always removes an entry
        // that already exists.
        recordingExports[id] = ExportMultiViewCaptureAsync(item, capture);
        ProgrammesChanged?.Invoke();
    }

    private async Task ExportMultiViewCaptureAsync(ScheduledProgramme item, MultiViewCapture capture)
    {
        // Yielding first lets FinishMultiViewCapture return and store the task before any export
        // work runs.
        await Task.Yield();
        try
        {
            await recordingExportGate.WaitAsync();
            try { await capture.ExportAsync(); }
            finally { recordingExportGate.Release(); }
            // item is the snapshot taken before Finalizing, so the stop time is read again from
            // the schedule instead of keeping the older value.
            programmeSchedule.Update(item with
            {
                State = ProgrammeState.Completed,
                FilePath = capture.Destination,
                Programme = item.Programme with
                {
                    Stop = programmeSchedule.Snapshot().First(p => p.Id == item.Id).Programme.Stop,
                },
            });
            await SaveProgrammesAsync();
        }
        catch
        {
            programmeSchedule.Update(item with
            {
                State = ProgrammeState.Failed,
                Error = "Multi-View konnte nicht fertig gespeichert werden. Einzelaufnahmen wurden zur Wiederherstellung erhalten.",
            });
            // A failed save is ignored here so the status message is still shown.
            try { await SaveProgrammesAsync(); } catch { }
            Status.Text = Loc.T("Multi-View-Aufnahme konnte nicht fertig gespeichert werden.");
        }
        finally
        {
            // Removing the id lets a later FinishMultiViewCapture for it run again.
            recordingExports.Remove(item.Id);
            ProgrammesChanged?.Invoke();
        }
    }
}
