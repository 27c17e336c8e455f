namespace Galvato.Core;

/// <summary>
/// JsonIgnore keeps Watched, progress and the labels out of serialized output, so the playback
/// state is not restored from JSON and has to be set through init, for example with a
/// with-expression.
/// </summary>
public sealed record OnDemandEpisode(
    string Id,
    int Season,
    int Number,
    string Name,
    string Extension,
    string? Cover = null,
    string? Plot = null,
    int DurationSeconds = 0,
    string? Still = null)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Watched { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public double ProgressPercent { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasPlaybackProgress { get; init; }
    [System.Text.Json.Serialization.JsonIgnore]
    public string NumberLabel => Loc.T($"Folge {Number:N0}");
    /// <summary>
    /// A check mark is prefixed when Watched, and Number is zero-padded to two digits, so episode 7
    /// named Pilot gives "07 · Pilot" before Loc.T.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Label => Loc.T((Watched ? "✓ " : "") + $"{Number:00} · {Name}");
    /// <summary>
    /// Minutes round up, so 61 seconds gives 2 and 120 gives 2, while zero or negative seconds
    /// yield an empty string.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DurationLabel => Loc.T(DurationSeconds > 0 ? $"{Math.Ceiling(DurationSeconds / 60d):N0} Min." : "");
}

public sealed record OnDemandSeason(
    int Number,
    string Name,
    string? Cover,
    OnDemandEpisode[] Episodes)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public string Label => Loc.T($"{Name} · {Episodes.Length:N0} Folgen");
}

public sealed record OnDemandDetails(OnDemandTitle Title, OnDemandSeason[] Seasons);

public sealed record OnDemandCatalog(OnDemandTitle[] Titles, DateTimeOffset LoadedAtUtc);
