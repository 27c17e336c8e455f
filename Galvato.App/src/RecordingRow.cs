/*
 * Wraps one ScheduledProgramme as a bindable card model. Every display property is computed on
 * each read from Item, Preview, Missing and CoverImage, and nothing is cached. Setting Preview,
 * Missing or CoverImage raises no event, so callers call Notify afterwards to refresh the card.
 * Update swaps in a new item, discards file-derived data when it may be stale, and raises one
 * change notification. Action flags and status texts are derived from the programme's Action and
 * State, from whether an execution owner is set, and from whether the file is still present.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Concurrent;
using LibVLCSharp.Shared;
using Velopack.Sources;
using Galvato.Core;
using MediaColor = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;

namespace Galvato.App;

/// <summary>
/// View model for a recording or reminder card: programme, station, timing,
/// file details, status text and the actions the card currently allows.
/// </summary>
public sealed class RecordingRow : System.ComponentModel.INotifyPropertyChanged
{
    public RecordingRow(ScheduledProgramme item) { Item = item; }
    public ScheduledProgramme Item { get; private set; }
    public MainWindow Host { get; init; } = null!;
    public RecordingPreview? Preview { get; set; }
    public bool Missing { get; set; }
    public ImageSource? CoverImage { get; set; }
    /// <summary>
    /// Uses the scheduled programme start, while CardDate prefers the actual start time when one
    /// was recorded.
    /// </summary>
    public System.DateTime Day => Galvato.Core.WatchHistory.InBerlin(Item.Programme.Start).Date;
    public string Title => Item.Programme.Title;
    public string CardProgramme =>
        // A title that merely repeats the station name is not shown; without a
        // title the state is shown only when no separate card status is visible.
        !string.Equals(Station, Galvato.Core.ChannelCountries.Display(
           Title, Item.Channel.Group).Display.TrimStart(' ', '|'),
            StringComparison.CurrentCultureIgnoreCase) && !string.IsNullOrWhiteSpace(Title) ? Title :
        !ShowCardStatus ? State : "";
    public string CardDate =>
        WatchHistory.InBerlin(Item.StartedAtUtc ?? Item.Programme.Start)
            .ToString("dd.MM.yyyy · HH:mm");
    public string RecordedAt => CardDate;
    public string DateLabel => Loc.T(Item.Action == ProgrammeAction.Reminder ? "Termin" :
        HasFile ? "Aufgenommen" : "Geplant für");
    public TimeSpan Duration
    {
        get
        {
            // The Math.Max below clamps a negative span, such as a stop time before the start, to
            // zero.
            double actual = (((Item.State == ProgrammeState.Active
                ? DateTimeOffset.UtcNow : Item.StoppedAtUtc ?? Item.Programme.Stop)
                - (Item.StartedAtUtc ?? Item.Programme.Start)).TotalSeconds);
            return TimeSpan.FromSeconds(Math.Max(0,
                Preview?.Seconds > 0 ? Preview.Seconds : actual));
        }
    }
    public string DurationLabel
    {
        get
        {
            if (Item.Action == ProgrammeAction.Reminder) return Loc.T("Erinnerung");
            // Short clips show seconds with one decimal in Loc.Culture, so 12.5 seconds is
            // formatted with N1.
            if (Duration.TotalSeconds < 60) return Loc.F("{0} Sek.", Duration.TotalSeconds.ToString("N1", Loc.Culture));
            // 3725 seconds gives 01:02:05, and 605 seconds gives 10:05.
            return Duration.TotalHours >= 1 ? $"{(int)Duration.TotalHours:00}:{Duration.Minutes:00}:{Duration.Seconds:00}" :
                $"{(int)Duration.TotalMinutes:00}:{Duration.Seconds:00}";
        }
    }
    /// <summary>
    /// Sizes below 1 GiB are shown in MiB, so 524288000 bytes gives 500.0 MB. A size of zero or no
    /// preview gives a dash.
    /// </summary>
    public string FileSize => Preview is { Bytes: > 0 } p ?
        p.Bytes < 1073741824 ? $"{p.Bytes / 1048576.0:N1} MB" : $"{p.Bytes / 1073741824.0:N1} GB" : "—";
    public string Resolution => Preview is { Width: > 0, Height: > 0 } p ? $"{p.Width} × {p.Height}" : "—";
    /// <summary>
    /// The extension is shown without its dot and uppercased, and a codec is appended when known.
    /// For example, file.ts with codec h264 gives TS · H264.
    /// </summary>
    public string Format => Item.FilePath is { } f ? System.IO.Path.GetExtension(f).TrimStart('.').ToUpperInvariant() +
        (Preview?.Codec is { Length: > 0 } c ? " · " + c.ToUpperInvariant() : "") : "—";
    public string FileName => Item.FilePath is { } f ? System.IO.Path.GetFileName(f) : "";
    public string Station => Galvato.Core.ChannelCountries.Display(Item.Channel.Name, Item.Channel.Group).Display.TrimStart(' ', '|');
    public ImageSource Flag => CountryFlags.Get(Galvato.Core.ChannelCountries.Display(Item.Channel.Name, Item.Channel.Group).Code);
    public string Placeholder => Loc.T(Item.Action == ProgrammeAction.Reminder ? "Erinnerung" :
        Item.State == ProgrammeState.Scheduled ? "Geplante Aufnahme" : "Keine Vorschau");
    public ImageSource? Thumbnail => Preview?.Image;
    public bool HasFile => Item.FilePath is not null && !Missing;
    /// <summary>
    /// Playing requires no execution owner, a present file and a state that is not pending or in
    /// progress.
    /// </summary>
    public bool CanPlay => Item.ExecutionOwner is null && HasFile && Item.State is not
        (ProgrammeState.Scheduled or ProgrammeState.Active or ProgrammeState.Finalizing);
    public bool CanRename => CanPlay;
    /// <summary>
    /// Unlike CanPlay, deleting does not need the file to exist, but it applies only to recordings.
    /// </summary>
    public bool CanDelete => Item.ExecutionOwner is null && Item.Action == ProgrammeAction.Recording && Item.State is not
        (ProgrammeState.Scheduled or ProgrammeState.Active or ProgrammeState.Finalizing);
    public bool CanStop => Item.State is ProgrammeState.Scheduled or ProgrammeState.Active;
    public string StopLabel => Loc.T(Item.State != ProgrammeState.Scheduled ? "Aufnahme stoppen" :
        Item.Action == ProgrammeAction.Reminder ? "Erinnerung abbrechen" : "Aufnahme abbrechen");
    /// <summary>
    /// A missing file marks the card failed even when the stored state is Completed. IsCompleted
    /// excludes that case for the same reason.
    /// </summary>
    public bool IsFailed => Item.State == ProgrammeState.Failed || (Missing && Item.FilePath is not null);
    public bool IsCanceled => Item.State == ProgrammeState.Canceled;
    public bool NeedsAttention => IsFailed || IsCanceled;
    public bool ShowCardStatus => NeedsAttention || Item.Action == ProgrammeAction.Reminder ||
        Item.State is ProgrammeState.Scheduled or ProgrammeState.Active or ProgrammeState.Finalizing;
    public bool IsCompleted => !(Missing && Item.FilePath is not null) &&
        (Item.State == ProgrammeState.Completed && Item.Action != ProgrammeAction.Reminder);
    /// <summary>
    /// The order of checks matters: a missing file outranks every state. Reminder-specific texts
    /// are tested before the generic Failed text and StateLabel.
    /// </summary>
    public string State => Loc.T(Missing && Item.FilePath is not null ? "Datei fehlt" :
        Item.State == ProgrammeState.Finalizing ? "Wird im Hintergrund gespeichert" :
        Item.Action == ProgrammeAction.Reminder && Item.State == ProgrammeState.Completed ? "Erinnerung erfolgt" :
        Item.Action == ProgrammeAction.Reminder && Item.State == ProgrammeState.Canceled ? "Erinnerung abgebrochen" :
        Item.State == ProgrammeState.Failed ? "Fehlgeschlagen" : Item.StateLabel);
    public string Error => Loc.T(Missing ? "Die Datei wurde verschoben oder gelöscht." : Item.Error ?? "");
    public string Details =>
        $"{Galvato.Core.WatchHistory.InBerlin(Item.Programme.Start):dd.MM.yyyy · HH:mm} · " +
        $"{(Item.Action == ProgrammeAction.Reminder ? "Erinnerung" : ((Func<string>)(() => { TimeSpan t = Preview?.Seconds > 0 ? TimeSpan.FromSeconds(Preview.Seconds) : ((Item.State == ProgrammeState.Active ? DateTimeOffset.UtcNow : Item.StoppedAtUtc ?? Item.Programme.Stop) - (Item.StartedAtUtc ?? Item.Programme.Start)); if (t < TimeSpan.Zero) t = TimeSpan.Zero; return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}"; }))())}" +
        (Preview is { Bytes: > 0 } p ? p.Bytes >= 1073741824 ? $" · {p.Bytes/1073741824.0:N1} GB" : $" · {p.Bytes/1048576.0:N1} MB" : "");
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public void Update(ScheduledProgramme value, bool preservePreview = false)
    {
        // Returns without notifying when the new value equals the current one under
        // ScheduledProgramme's == operator.
        if (Item == value) return;
        // Preview and cover are only reloaded when the file or the state changes.
        if ((Item.FilePath != value.FilePath && !preservePreview) || Item.State != value.State) { Preview = null; CoverImage = null; Missing = false; }
        Item = value; Notify();
    }
    /// <summary>
    /// A null property name tells WPF bindings that every property may have changed.
    /// </summary>
    public void Notify() => PropertyChanged?.Invoke(this, new(null));
}
