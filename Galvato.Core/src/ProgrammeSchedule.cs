/*
 * Keeps an in-memory set of scheduled recordings and reminders keyed by Id, with a Revision
 * counter that goes up on each change so callers can tell when the set needs saving or
 * redisplaying. The constructor rebuilds the set from saved records and repairs runs that were cut
 * off. Add validates and deduplicates new entries. Due advances entries whose time has come and
 * returns the ones to act on. Update, Remove and Restore apply later edits. The class does no
 * locking of its own.
 */
#nullable enable
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Galvato.Core;
public sealed record ScheduledProgramme(string Id, string PlaylistId, Channel Channel, EpgProgramme Programme, ProgrammeAction Action, ProgrammeState State = ProgrammeState.Scheduled, string? FilePath = null, string? Error = null, bool Manual = false, DateTimeOffset? StartedAtUtc = null, DateTimeOffset? StoppedAtUtc = null, string? ExecutionOwner = null, int? UiProcessId = null, long? UiProcessStartedUtcTicks = null) {
    /// <summary>
    /// A recording is due at the programme start and a reminder two minutes before it, so a 20:15
    /// start gives a reminder due at 20:13.
    /// </summary>
    public DateTimeOffset DueAt => Action == ProgrammeAction.Recording ? Programme.Start : Programme.Start.AddMinutes(-2);
    public string Label => Loc.T((Action == ProgrammeAction.Recording ? "Aufnahme · " : "Erinnerung · ") + $"{WatchHistory.InBerlin(Programme.Start):dd.MM.yyyy HH:mm} · {Programme.Title} · {Channel.Name}");
    public string StateLabel => Loc.T(State switch {
        ProgrammeState.Scheduled => Action == ProgrammeAction.Recording ? "Geplante Aufnahme" : "Geplante Erinnerung",
        ProgrammeState.Active => "Aufnahme läuft",
        ProgrammeState.Finalizing => "MP4 wird erstellt",
        ProgrammeState.Completed => "Abgeschlossen",
        ProgrammeState.Failed => Error ?? "Fehlgeschlagen",
        _ => "Abgebrochen"
    });
}
public sealed class ProgrammeSchedule {
    private readonly Dictionary<string, ScheduledProgramme> items;
    public int Revision { get; private set; }
    /// <summary>
    /// Entries with duplicate Ids collapse to the last saved one. With recoverInterrupted, an entry
    /// still Active or Finalizing but with no ExecutionOwner becomes Failed with an error, because
    /// nothing is left to finish it. Entries that have an owner are kept as saved.
    /// </summary>
    public ProgrammeSchedule(IEnumerable<ScheduledProgramme>? saved = null, bool recoverInterrupted = true) => items = (saved ?? []).GroupBy(p => p.Id).ToDictionary(g => g.Key, g => {
        var old = recoverInterrupted ? g.Last() : null;
        return recoverInterrupted && old is { State: ProgrammeState.Active or ProgrammeState.Finalizing, ExecutionOwner: null } ? old with { State = ProgrammeState.Failed, Error = "Aufnahme unterbrochen, weil Simple TV beendet wurde" } : g.Last();
    });
    /// <summary>
    /// Copies the entries into an array ordered newest start first, so callers can iterate it while
    /// the schedule changes.
    /// </summary>
    public ScheduledProgramme[] Snapshot() => [.. items.Values.OrderByDescending(x => x.Programme.Start)];
    public ScheduledProgramme Add(string playlistId, Channel channel, EpgProgramme programme, ProgrammeAction action, DateTimeOffset now) {
        // Rejects programmes that have already ended, have zero or negative length, or run longer
        // than one day.
        if (programme.Stop <= now || programme.Stop <= programme.Start || programme.Stop - programme.Start > TimeSpan.FromDays(1)) throw new InvalidDataException("Die Sendung liegt in der Vergangenheit oder hat eine ungültige Dauer.");
        // A matching live entry (same playlist, channel URL, start and action, still Scheduled,
        // Active or Finalizing) is returned unchanged without bumping Revision, so repeated
        // requests are idempotent.
        var existing = items.Values.FirstOrDefault(p => p.PlaylistId == playlistId && p.Channel.Url == channel.Url && p.Programme.Start == programme.Start && p.Action == action && p.State is ProgrammeState.Scheduled or ProgrammeState.Active or ProgrammeState.Finalizing);
        if (existing != null) return existing;
        // The stored channel has Variants cleared, and the new Id is a 32-character hex GUID.
        var item = new ScheduledProgramme(Guid.NewGuid().ToString("N"), playlistId, channel with { Variants = null }, programme, action);
        items[item.Id] = item;
        Revision++;
        return item;
    }
    public ScheduledProgramme[] Due(DateTimeOffset now, TimeSpan startEarly = default, Func<ScheduledProgramme, bool>? holdEarlyStart = null, Func<ScheduledProgramme, bool>? include = null) {
        var due = new List<ScheduledProgramme>();
        // A recording becomes eligible startEarly before its start, and a reminder at DueAt. The
        // include filter can exclude entries. The list is materialised first because the loop
        // replaces dictionary entries.
        foreach (var p in items.Values.Where(p => p.State == ProgrammeState.Scheduled && (include?.Invoke(p) ?? true) && (p.Action == ProgrammeAction.Recording ? p.Programme.Start - startEarly : p.DueAt) <= now).OrderBy(p => p.Programme.Start).ToArray()) {
            // Example: with startEarly of one minute and a 20:15 start, the entry is eligible at
            // 20:14:30. A true holdEarlyStart keeps it Scheduled for a later call. From 20:15 on,
            // the hold is ignored.
            if (p.Action == ProgrammeAction.Recording && p.Programme.Start > now && holdEarlyStart?.Invoke(p) == true) continue;
            Revision++;
            // If the programme already ended before it was picked up, it is marked Failed and not
            // returned.
            if (p.Programme.Stop <= now) items[p.Id] = p with { State = ProgrammeState.Failed, Error = "Während der geplanten Zeit war Simple TV nicht aktiv" };
            else {
                // A recording turns Active with StartedAtUtc set, while a reminder completes at
                // once. Both are returned to the caller.
                var next = p.Action == ProgrammeAction.Recording ? p with { State = ProgrammeState.Active, StartedAtUtc = now } : p with { State = ProgrammeState.Completed };
                items[p.Id] = next;
                due.Add(next);
            }
        }
        return due.ToArray();
    }
    public void Update(ScheduledProgramme item) {
        // Unknown Ids are ignored, so a removed entry is not brought back by a late update.
        if (!items.ContainsKey(item.Id)) return;
        items[item.Id] = item;
        Revision++;
    }
    public bool Remove(string id) {
        // Revision changes only when something was actually removed.
        if (!items.Remove(id)) return false;
        Revision++;
        return true;
    }
    public void Restore(ScheduledProgramme item) {
        // Adds only if the Id is absent and never overwrites an existing entry.
        if (!items.TryAdd(item.Id, item)) return;
        Revision++;
    }
}
