/*
 * Keeps a hidden background recorder process in step with the app's recording plan. EnsureAsync
 * runs one call at a time behind a semaphore. It saves the configuration only when its JSON
 * changes and filters the plans down to non-manual recordings that are scheduled, active or
 * finalizing. It re-registers the Windows wake task only when that filtered plan changes, and
 * starts the recorder when work is pending. The static helpers talk to the recorder through files
 * in the shared directory: a disable flag, a pause-until timestamp, and a lock file that a running
 * worker holds exclusively.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Client-seitige Schnittstelle.
///
/// Der Client speichert die Recorder-Einstellungen, plant das Aufwecken über
/// eine Windows-Aufgabe und startet den unsichtbaren Recorder bei anstehenden
/// oder laufenden Aufnahmen, die nicht manuell sind.
/// </summary>
public sealed class BackgroundRecorderClient
{
    private readonly string directory;
    private readonly PrivateJsonStore<BackgroundRecorderConfiguration> settings;
    /// <summary>
    /// Cached serialized keys used to skip repeated saves and wake-task updates; they start null,
    /// so the first call always writes both.
    /// </summary>
    private string? lastConfiguration;
    private string? lastPlan;
    /// <summary>
    /// Tick count of the last recorder launch; starting at zero lets the first launch through at
    /// once.
    /// </summary>
    private long lastStart;
    public string? Error { get; private set; }
    /// <summary>
    /// Serializes EnsureAsync so overlapping calls can neither interleave cache updates nor start
    /// two recorders.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    public BackgroundRecorderClient(string directory)
    {
        this.directory = directory;
        settings = new(Path.Combine(directory, "recorder-settings.dat"));
    }
    public async Task EnsureAsync(BackgroundRecorderConfiguration configuration, ScheduledProgramme[] plans)
    {
        await gate.WaitAsync();
        try
        {
            var json = JsonSerializer.Serialize(configuration);
            if (json != lastConfiguration)
            {
                await settings.SaveAsync(configuration); lastConfiguration = json;
            }
            var relevant = plans.Where(p => !p.Manual && p.Action == ProgrammeAction.Recording &&
                (p.State is ProgrammeState.Scheduled or ProgrammeState.Active or ProgrammeState.Finalizing)).ToArray();
            // StartEarlyMinutes is appended to the key, so changing the lead time re-plans the
            // wake even when the programmes are unchanged.
            var key = JsonSerializer.Serialize(relevant.Select(p => new { p.Id, p.State, p.Programme.Start, p.Programme.Stop })) + configuration.Recording.StartEarlyMinutes;
            if (key != lastPlan)
            {
                try
                {
                    if (!BackgroundRecordingRuntime.TestMode)
                        await Task.Run(() => RecordingWakeTask.Update(directory, BackgroundRecordingRuntime.ExecutablePath,
                            NextWake(relevant, configuration.Recording), relevant.Length > 0));
                    // The key is stored only after success, so a failed wake update is retried on
                    // the next call.
                    lastPlan = key; Error = null;
                }
                catch { Error = "Windows-Aufweckplanung nicht verfügbar. Aufnahme nur bei laufendem PC möglich."; }
            }
            // The 5000 ms throttle covers the gap before a freshly started worker holds its lock
            // file; pause, disable or a held lock also stop a launch.
            if (relevant.Length > 0 && Environment.TickCount64 - lastStart > 5000 && !IsPaused(directory) && !IsWorkerRunning(directory))
            {
                var startInfo = new ProcessStartInfo(BackgroundRecordingRuntime.ExecutablePath) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory };
                startInfo.ArgumentList.Add("--background-recorder");
                startInfo.ArgumentList.Add("--recorder-data"); startInfo.ArgumentList.Add(directory);
                // The process handle is disposed at once; the client keeps no reference to the
                // child.
                Process.Start(startInfo)?.Dispose(); lastStart = Environment.TickCount64;
            }
        }
        catch { Error = "Hintergrundrecorder konnte nicht vorbereitet werden. Aufnahmeplan prüfen."; }
        finally { gate.Release(); }
    }
    public static bool IsDisabled(string directory) => File.Exists(Path.Combine(directory, "recorder-disabled"));
    public static async Task DisableAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "recorder-disabled"), "1");
        RecordingWakeTask.Update(directory, Environment.ProcessPath, null, false);
        // Waits up to 20 seconds for the worker to release its lock, then returns whether or not
        // it has exited.
        var until = Environment.TickCount64 + 20000;
        while (IsWorkerRunning(directory) && Environment.TickCount64 < until) await Task.Delay(100);
    }
    public static bool IsPaused(string directory)
    {
        // Disabled counts as paused. Otherwise the pause file must hold UTC ticks later than now;
        // unparsable text or any exception means not paused.
        try { return IsDisabled(directory) || File.Exists(Path.Combine(directory, "recorder-pause-until.txt")) &&
            long.TryParse(File.ReadAllText(Path.Combine(directory, "recorder-pause-until.txt")), out var t) && t > DateTimeOffset.UtcNow.UtcTicks; }
        catch { return false; }
    }
    public static void Resume(string directory)
    {
        try { File.Delete(Path.Combine(directory, "recorder-pause-until.txt")); File.Delete(Path.Combine(directory, "recorder-disabled")); }
        catch (IOException) { }
    }
    public static async Task SuspendForUpdateAsync(string directory, CancellationToken token)
    {
        var plans = await new ProgrammePlanStore(directory).LoadAsync(token) ?? [];
        // Refuses only while a plan with an execution owner is active or finalizing.
        if (plans.Any(p => p.ExecutionOwner != null && p.State is ProgrammeState.Active or ProgrammeState.Finalizing))
            throw new InvalidOperationException("Update erst nach Abschluss der laufenden Hintergrundaufnahme installieren.");
        var marker = Path.Combine(directory, "recorder-pause-until.txt");
        // The two-minute pause is written as invariant-culture ticks, the format IsPaused parses.
        await File.WriteAllTextAsync(marker, DateTimeOffset.UtcNow.AddMinutes(2).UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture), token);
        try
        {
            var until = Environment.TickCount64 + 15000;
            while (IsWorkerRunning(directory))
            {
                if (Environment.TickCount64 > until) throw new InvalidOperationException("Hintergrundrecorder ist noch beschäftigt. Update später erneut versuchen.");
                await Task.Delay(100, token);
            }
        }
        catch { Resume(directory); throw; }
    }
    /// <summary>
    /// Only scheduled plans count. For a 20:00 start with a two-minute StartEarly, the wake is
    /// 19:57:15. With no scheduled plans, Min returns null.
    /// </summary>
    public static DateTimeOffset? NextWake(IEnumerable<ScheduledProgramme> plans, RecordingPreferences preferences)
        => plans.Where(p => p.State == ProgrammeState.Scheduled).Select(p => p.Programme.Start - preferences.StartEarly - TimeSpan.FromSeconds(45))
               .Cast<DateTimeOffset?>().Min();
    public static bool IsWorkerRunning(string directory)
    {
        // The open creates the file if it is missing. An IOException from FileShare.None means
        // another process holds the lock.
        try { using var _ = new FileStream(Path.Combine(directory, "recorder-process.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); return false; }
        catch (IOException) { return true; }
    }
    public async Task<BackgroundRecorderStatus?> ReadStatusAsync()
    { try { return await new PrivateJsonStore<BackgroundRecorderStatus>(Path.Combine(directory, "recorder-status.dat")).LoadAsync(); } catch { return null; } }
}
