/*
 * Stores scheduled programmes in an encrypted file shared by several writers and merges each save
 * programme by programme. An in-process gate and an exclusive lock file serialise access, and
 * baseline holds the plans this instance last loaded or saved. SaveAsync compares that baseline,
 * the caller's new list and the file's current contents per Id, so unrelated changes by others
 * survive; UpdateAsync instead applies a function to the file's contents under the same lock.
 */
using System.Text.Json;

namespace Galvato.Core;

/// <summary>Encrypted programme plan storage with per-programme merging on save.</summary>
public sealed class ProgrammePlanStore
{
    private readonly string directory;
    private readonly PrivateJsonStore<ScheduledProgramme[]> store;
    private readonly SemaphoreSlim gate = new(1, 1);
    private ScheduledProgramme[] baseline = [];

    public ProgrammePlanStore(string directory)
    {
        this.directory = directory;
        store = new(Path.Combine(directory, "programme-plans.dat"), keepUnreadable: true);
    }

    private async Task<FileStream> LockAsync(CancellationToken token)
    {
        Directory.CreateDirectory(directory);
        var until = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Opening with FileShare.None fails while another holder has the file; it retries
            // every 30 ms for 20 s, then the IOException propagates.
            try { return new(Path.Combine(directory, "programme-plans.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < until) { await Task.Delay(30, token).ConfigureAwait(false); }
        }
    }

    public async Task<ScheduledProgramme[]> LoadAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var _ = await LockAsync(token).ConfigureAwait(false);
            // Unlike saves, a load failure propagates here and baseline is left unchanged.
            baseline = await store.LoadAsync(token).ConfigureAwait(false) ?? [];
            return baseline;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The file's plans for a save or update. An unreadable file counts as empty, so the write
    /// replaces it; the store keeps a copy of it first.
    /// </summary>
    private async Task<ScheduledProgramme[]> LoadCurrentAsync(CancellationToken token)
    {
        try { return await store.LoadAsync(token).ConfigureAwait(false) ?? []; }
        catch (Exception exception) when (exception is not OperationCanceledException) { return []; }
    }

    /// <summary>
    /// Compares serialized JSON, so two nulls match and a null never matches a plan.
    /// </summary>
    private static bool Same(ScheduledProgramme? left, ScheduledProgramme? right) =>
        JsonSerializer.Serialize(left) == JsonSerializer.Serialize(right);

    public async Task SaveAsync(ScheduledProgramme[] next, CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var _ = await LockAsync(token).ConfigureAwait(false);
            // Duplicate Ids in any of the three lists make ToDictionary throw.
            var current = (await LoadCurrentAsync(token).ConfigureAwait(false))
                .ToDictionary(p => p.Id);
            var before = baseline.ToDictionary(p => p.Id);
            var after = next.ToDictionary(p => p.Id);
            // Only Ids in the baseline or the new list are examined; plans added to the file by
            // others stay as they are.
            foreach (var id in before.Keys.Union(after.Keys))
            {
                before.TryGetValue(id, out var expected);
                after.TryGetValue(id, out var wanted);
                current.TryGetValue(id, out var latest);
                // Skipped when this caller left the plan unchanged or the file already holds the
                // wanted version.
                if (Same(expected, wanted) || Same(latest, wanted)) continue;
                // When the file changed since the baseline, a cancellation is applied to the
                // file's version, for example to a plan rescheduled elsewhere that this caller
                // cancels; any other change fails. If the plan was deleted elsewhere, the caller's
                // version is written back.
                if (!Same(expected, latest) && latest is not null)
                {
                    // Scheduler and UI can race; the stricter action wins without losing
                    // an independent plan that did not exist in either snapshot.
                    if (wanted?.State == ProgrammeState.Canceled) wanted = latest with { State = ProgrammeState.Canceled };
                    else throw new IOException("Der Aufnahmeplan wurde gleichzeitig geändert. Ansicht aktualisieren und erneut versuchen.");
                }
                // A null wanted means the caller removed the plan.
                if (wanted is null) current.Remove(id); else current[id] = wanted;
            }
            await store.SaveAsync([.. current.Values], token).ConfigureAwait(false);
            // The baseline becomes the caller's list, not the merged file contents.
            baseline = next;
        }
        finally { gate.Release(); }
    }

    public async Task<ScheduledProgramme[]> UpdateAsync(Func<ScheduledProgramme[], ScheduledProgramme[]> update, CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            using var _ = await LockAsync(token).ConfigureAwait(false);
            var current = await LoadCurrentAsync(token).ConfigureAwait(false);
            var next = update(current);
            // Writes only when the result differs in JSON from what was read.
            if (JsonSerializer.Serialize(current) != JsonSerializer.Serialize(next)) await store.SaveAsync(next, token).ConfigureAwait(false);
            baseline = next;
            return next;
        }
        finally { gate.Release(); }
    }
}
