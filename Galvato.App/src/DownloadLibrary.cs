/*
 * View-model rows for the downloads view: a title row sums up one title's downloads and owns one
 * episode row per catalog episode, or a single row for a movie. DownloadTitleRow.Update merges the
 * catalog with the downloads and reuses existing episode rows by key. It pushes each row its
 * matching download and the online flag. If anything differs, it raises one change notification
 * for all properties. Select tracks selection and preview state, and Matches applies a state
 * filter.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Galvato.Core;

namespace Galvato.App;

public sealed class DownloadTitleRow(string playlistId, OnDemandDetails details, string playlistName) : INotifyPropertyChanged {
    public string PlaylistId { get; } = playlistId;
    /// <summary>
    /// Includes the playlist id, so the same title in two playlists gives two distinct keys.
    /// </summary>
    public string Key => PlaylistId + "/" + MediaLibrary.Key(Title);
    public string PlaylistName { get; set; } = playlistName;
    public OnDemandDetails Details { get; private set; } = details;
    public OnDemandTitle Title => Details.Title;
    public MediaDownload[] Downloads { get; private set; } = [];
    public DownloadEpisodeRow[] Episodes { get; private set; } = [];
    public bool Selected { get; private set; }
    public bool Previewed { get; private set; }
    public string KindLabel => Loc.T(Title.Kind == OnDemandKind.Series ? "Serie" : "Film");
    public int Completed => Downloads.Count(d => d.State == DownloadState.Completed);
    /// <summary>
    /// Counts every download that is not Completed, including Paused and Failed ones.
    /// </summary>
    public int Pending => Downloads.Length - Completed;
    public int Available => Episodes.Count(e => e.Item is null);
    /// <summary>
    /// Movies always count as known; a series counts only once its details carry at least one
    /// season.
    /// </summary>
    public bool CatalogKnown => Title.Kind == OnDemandKind.Movie || Details.Seasons.Length > 0;
    /// <summary>
    /// Needs a known, non-empty catalog; for example, 3 completed downloads for 3 episode rows
    /// gives true.
    /// </summary>
    public bool AllCompleted => CatalogKnown && Episodes.Length > 0 && Completed == Episodes.Length;
    public string CatalogHint => CatalogKnown ? "" : Loc.T("Die vollständige Folgenliste benötigt Online-Zugriff.");
    public long Bytes => Downloads.Sum(d => d.Bytes);
    /// <summary>
    /// Divides by 2^30 and shows one decimal; 1,610,612,736 bytes gives 1.5 GB.
    /// </summary>
    public string SizeLabel => Loc.T($"{Bytes / 1_073_741_824.0:N1} GB gespeichert");
    public string Summary => Loc.T(Title.Kind == OnDemandKind.Series
        ? CatalogKnown ? $"{Completed:N0} von {Episodes.Length:N0} Folgen heruntergeladen" : $"{Completed:N0} Folgen heruntergeladen"
        : Downloads.FirstOrDefault()?.Status ?? "Nicht heruntergeladen");
    /// <summary>
    /// For a series, counts the distinct seasons among the episode rows; empty parts are left out
    /// before joining.
    /// </summary>
    public string Metadata => string.Join(" · ", new[] { Title.Year, Title.Kind == OnDemandKind.Series ? Loc.T($"{Episodes.Select(e => e.Episode?.Season).Distinct().Count():N0} Staffeln") : Title.DurationLabel }
        .Where(v => !string.IsNullOrWhiteSpace(v)));
    /// <summary>
    /// Shows the first active download's status, otherwise the count of unfinished downloads,
    /// otherwise an empty string.
    /// </summary>
    public string TransferLabel => Downloads.FirstOrDefault(d => d.State == DownloadState.Downloading)?.Status
        ?? (Pending > 0 ? Loc.T($"{Pending:N0} nicht abgeschlossen") : "");
    /// <summary>
    /// Averages over episode rows, with completed rows counted as 100 and rows without a download
    /// as 0: four rows with one complete and one at 50 give (100+50)/4 = 37.5.
    /// </summary>
    public double Percent => Episodes.Length == 0 ? 0 : Episodes.Sum(e => e.Item?.State == DownloadState.Completed ? 100.0 : e.Item?.Percent ?? 0) / Episodes.Length;
    public bool HasDownloads => Downloads.Length > 0;
    public event PropertyChangedEventHandler? PropertyChanged;

    public void Select(bool selected, bool previewed) {
        // Returning early here means an unchanged selection sends no notifications.
        if (Selected == selected && Previewed == previewed) return;
        Selected = selected;
        Previewed = previewed;
        PropertyChanged?.Invoke(this, new(nameof(Selected)));
        PropertyChanged?.Invoke(this, new(nameof(Previewed)));
    }

    public void Update(OnDemandDetails value, MediaDownload[] downloads, bool canDownload) {
        // Details are compared with !=, and downloads are compared element by element in order.
        var changed = Details != value || !Downloads.SequenceEqual(downloads);
        Details = value;
        Downloads = downloads;
        // Lets rows that already exist survive an update under the same key, so bound row
        // instances stay the same.
        var previous = Episodes.ToDictionary(e => e.Key, StringComparer.Ordinal);
        // For non-movies, this joins the season episodes with the episodes that only appear on
        // downloads. It keeps the first entry for each Id and orders by season, number, then id. A
        // movie gets a single null entry, which maps to the key "movie".
        OnDemandEpisode?[] catalog = Title.Kind != OnDemandKind.Movie
            ? value.Seasons.SelectMany(s => s.Episodes).Concat(downloads.Select(d => d.Episode).OfType<OnDemandEpisode>())
                .DistinctBy(e => e.Id).OrderBy(e => e.Season).ThenBy(e => e.Number).ThenBy(e => e.Id, StringComparer.Ordinal).Cast<OnDemandEpisode?>().ToArray()
            : [null];
        // Downloads without an episode fall under "movie"; when several share a key, only the
        // first is kept.
        var indexed = downloads.GroupBy(d => d.Episode?.Id ?? "movie").ToDictionary(g => g.Key, g => g.First());
        Episodes = [.. catalog.Select(e => {
            var key = e?.Id ?? "movie";
            // Rows whose keys are no longer in the catalog are dropped, because only catalog
            // entries are kept.
            var row = previous.GetValueOrDefault(key) ?? new(this, e);
            // Every row is updated, and any row reporting a change marks the whole title as
            // changed.
            changed |= row.Update(e, indexed.GetValueOrDefault(key), canDownload);
            return row;
        })];
        // A null property name tells listeners that every property may have changed, which covers
        // all the derived totals.
        if (changed) PropertyChanged?.Invoke(this, new(null));
    }

    public bool Matches(string state) => state switch {
        "all" => true,
        "available" => Available > 0,
        _ when Enum.TryParse<DownloadState>(state, out var download) => Downloads.Any(d => d.State == download),
        _ => false,
    };
}

public sealed class DownloadEpisodeRow(DownloadTitleRow owner, OnDemandEpisode? episode) : INotifyPropertyChanged {
    public DownloadTitleRow Owner { get; } = owner;
    /// <summary>
    /// Uses the same key scheme as the title row's download index.
    /// </summary>
    public string Key => Episode?.Id ?? "movie";
    public OnDemandEpisode? Episode { get; private set; } = episode;
    public MediaDownload? Item { get; private set; }
    public bool Online { get; private set; }
    public bool Selected { get; set; }
    public string Name => Episode is { } episode ? EpisodeNames.Clean(episode.Name, Owner.Title.PosterTitle, episode.Number) : Owner.Title.PosterTitle;
    public string Metadata => Episode is { } e ? string.Join(" · ", new[] { e.NumberLabel, e.DurationLabel }.Where(s => s.Length > 0)) : Owner.Title.DetailMetadata;
    public string? Cover => Episode?.Still ?? Episode?.Cover ?? Owner.Title.Cover;
    public bool Available => Item is null;
    public bool CanPlay => Item?.State == DownloadState.Completed;
    /// <summary>
    /// A missing item still needs Online; a queued or downloading item can be paused even when
    /// offline.
    /// </summary>
    public bool CanChange => (Item?.State != DownloadState.Completed) && (Online || Item?.State is DownloadState.Queued or DownloadState.Downloading);
    public string ActionLabel => Loc.T(Item?.State switch {
        DownloadState.Queued or DownloadState.Downloading => "Pausieren",
        DownloadState.Paused => "Fortsetzen",
        DownloadState.Failed => "Erneut versuchen",
        _ => "Herunterladen",
    });
    /// <summary>
    /// Paused downloads show their size in MB (2^20 bytes), while completed downloads show GB.
    /// </summary>
    public string Status => Item is null ? Loc.T("Nicht heruntergeladen · Online-Zugriff erforderlich")
        : Item.State == DownloadState.Completed ? Loc.T($"{Item.Bytes / 1_073_741_824.0:N1} GB · Offline verfügbar")
        : Item.State == DownloadState.Paused ? Loc.T($"{Item.Percent:0} % gespeichert · {Item.Bytes / 1_048_576.0:N1} MB")
        : Item.State == DownloadState.Queued ? Loc.T("Startet nach dem laufenden Download")
        : Item.Status;
    public string StateLabel => Loc.T(Item?.State switch {
        DownloadState.Completed => "Heruntergeladen",
        DownloadState.Downloading => "Wird heruntergeladen",
        DownloadState.Queued => "Warteschlange",
        DownloadState.Paused => "Pausiert",
        DownloadState.Failed => "Fehlgeschlagen",
        _ => "Nur online verfügbar",
    });
    public double Percent => Item?.State == DownloadState.Completed ? 100 : Item?.Percent ?? 0;
    public bool CanRemove => Item is not null;
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool Update(OnDemandEpisode? episode, MediaDownload? item, bool online) {
        // The return value tells the owning title row whether to notify.
        if (Episode == episode && Item == item && Online == online) return false;
        Episode = episode;
        Item = item;
        Online = online;
        PropertyChanged?.Invoke(this, new(null));
        return true;
    }
}
