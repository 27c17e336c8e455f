/*
 * Holds one download's state as an immutable record and derives its display texts from it: a name,
 * speed, remaining time, percentage and a localized status line. The speed sample and the speed,
 * remaining-time and progress labels are excluded from JSON, while Name, Percent and Status are
 * written out as computed values.
 */
using System.Text.RegularExpressions;

namespace Galvato.Core;

public sealed record MediaDownload(
    string Id,
    string PlaylistId,
    OnDemandTitle Title,
    OnDemandEpisode? Episode,
    Channel? Channel,
    string Path,
    DownloadState State = DownloadState.Queued,
    long Bytes = 0,
    long? Total = null,
    string? Error = null,
    string? ETag = null)
{
    /// <summary>
    /// For episodes, a trailing year such as " (2019)" is removed from the title, and two-digit
    /// season and episode numbers plus the cleaned episode name follow, as in "Show - S01E02: …".
    /// </summary>
    public string Name => Episode is null
        ? Title.PosterTitle
        : $"{Regex.Replace(Title.PosterTitle, @"\s*\((?:19|20)\d{2}\)$", "", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))} - S{Episode.Season:00}E{Episode.Number:00}: {EpisodeNames.Clean(Episode.Name, Title.PosterTitle, Episode.Number)}";

    [System.Text.Json.Serialization.JsonIgnore]
    public double BytesPerSecond { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string SpeedLabel
        => BytesPerSecond >= 1024d * 1024
            ? $"{BytesPerSecond / 1024 / 1024:N1} MB/s"
            : $"{BytesPerSecond / 1024:N0} KB/s";

    [System.Text.Json.Serialization.JsonIgnore]
    public string RemainingLabel
    {
        get
        {
            if (State != DownloadState.Downloading)
            {
                return "";
            }

            // A positive total and a positive, finite speed are both needed for an estimate.
            if (Total is not > 0 || BytesPerSecond <= 0 || !double.IsFinite(BytesPerSecond))
            {
                return "Restzeit wird ermittelt …";
            }

            // Example: 100 MB left at 2 MB/s gives 50 seconds, shown as "Noch 50 Sek.". Rounding
            // up avoids showing zero while bytes remain, and the clamp covers Bytes beyond Total.
            var seconds = Math.Ceiling(Math.Max(0, Total.Value - Bytes) / BytesPerSecond);
            // Tiny transfer samples can make progress imply years or make the ratio
            // non-finite; show the pending text instead of an unrepresentable time.
            if (!double.IsFinite(seconds) || seconds > TimeSpan.MaxValue.TotalSeconds - 1)
            {
                return "Restzeit wird ermittelt …";
            }

            var remaining = TimeSpan.FromSeconds(seconds);
            // Hours print as the full total, so 26 hours stay 26 instead of wrapping into days.
            return remaining.TotalHours >= 1
                ? $"Noch {(long)remaining.TotalHours:N0} Std. {remaining.Minutes} Min."
                : remaining.TotalMinutes >= 1
                    ? $"Noch {remaining.Minutes} Min. {remaining.Seconds} Sek."
                    : $"Noch {remaining.Seconds} Sek.";
        }
    }

    /// <summary>
    /// Capped at 100 because Bytes can exceed the announced Total.
    /// </summary>
    public double Percent => Total is > 0 ? Math.Min(100d, Bytes * 100d / Total.Value) : 0;

    /// <summary>
    /// Without a known total, only the downloaded megabytes and the speed are shown.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ProgressLabel => (Total is > 0
        ? $"{Percent:0} % · {Bytes / 1024d / 1024:N1} / {Total / 1024d / 1024:N1} MB"
        : $"{Bytes / 1024d / 1024:N1} MB") + " · " + SpeedLabel;

    /// <summary>
    /// Loc.T splits the composed progress line on its separators and translates each piece; a
    /// failure shows the stored Error when there is one.
    /// </summary>
    public string Status => Loc.T(State switch
    {
        DownloadState.Queued => "Warteschlange",
        DownloadState.Downloading => ProgressLabel + " · " + RemainingLabel,
        DownloadState.Paused => "Pausiert",
        DownloadState.Completed => "Heruntergeladen",
        _ => Error ?? "Download fehlgeschlagen",
    });
}
