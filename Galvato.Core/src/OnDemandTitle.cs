/*
 * Holds one cached on-demand title: the positional properties are the serialized catalogue data,
 * while the JsonIgnore'd init properties carry per-view state (progress, watchlist, resume
 * episode) and computed display labels. Costly derived facts are memoized in a private slot
 * object. These are the country code, poster title, name key, poster year, enhanced flag and
 * library key. Each cached entry is checked against the current Name, Category, Id and Kind by
 * reference, and against ChannelCountries.AliasVersion, so stale entries are rebuilt. Genre
 * splitting is cached per genre string in tables shared by all records. PrepareFacts fills the
 * caches ahead of bulk filtering and sorting.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Galvato.Core;

/// <summary>
/// VOD title stored inside the persistent cache.
/// </summary>
public sealed record OnDemandTitle(
    string Id,
    OnDemandKind Kind,
    string Name,
    string Category,
    string? Cover = null,
    string? Year = null,
    string? Genre = null,
    double? Rating = null,
    string? Plot = null,
    string? Extension = null,
    string? ImdbId = null,
    bool IsImdbRating = false,
    DateTimeOffset? AddedAtUtc = null,
    string? Backdrop = null,
    string? Cast = null,
    string? Director = null,
    int DurationSeconds = 0,
    string? Logo = null)
{
    /// <summary>
    /// ConditionalWeakTable keys by reference identity, so two equal genre strings that are
    /// different instances are split separately, and an entry lives only as long as its key string.
    /// </summary>
    private static readonly ConditionalWeakTable<string, string[]> GenreValues = new();
    private static readonly ConditionalWeakTable<string, string[]> CanonicalValues = new();
    private readonly string _watchLabel = "";

    [JsonIgnore]
    public double ProgressPercent { get; init; }

    [JsonIgnore]
    public bool HasPlaybackProgress { get; init; }

    [JsonIgnore]
    public bool IsContinueCard { get; init; }

    [JsonIgnore]
    public bool IsWatched { get; init; }

    [JsonIgnore]
    public bool IsWatchlisted { get; init; }

    [JsonIgnore]
    public string? FallbackCover { get; init; }

    /// <summary>
    /// An explicit FallbackCover wins; otherwise a small poster URL is built from the IMDb id as
    /// normalized by TitleMetadataReader, and null results when neither exists.
    /// </summary>
    [JsonIgnore]
    public string? PosterFallback => FallbackCover
        ?? (TitleMetadataReader.ImdbId(ImdbId) is { } imdbId
            ? string.Concat("https://images.metahub.space/poster/small/", imdbId, "/img")
            : null);

    [JsonIgnore]
    public OnDemandEpisode? ResumeEpisode { get; init; }

    [JsonIgnore]
    public string EpisodeTitle => ResumeEpisode?.Name ?? "";

    /// <summary>
    /// For season 2, episode 5 this formats "S2 · F5" before localization; without a resume episode
    /// an empty string is passed to Loc.T.
    /// </summary>
    [JsonIgnore]
    public string EpisodeNumber => Loc.T(ResumeEpisode is { } episode ? $"S{episode.Season:N0} · F{episode.Number:N0}" : "");

    [JsonIgnore]
    public string WatchLabel { get => _watchLabel; init => _watchLabel = value; }

    /// <summary>
    /// A blank or whitespace-only label yields null rather than an empty tooltip.
    /// </summary>
    [JsonIgnore]
    public string? WatchToolTip => string.IsNullOrWhiteSpace(WatchLabel) ? null : WatchLabel;

    // The country of origin of the compilation this title came from
    // ("de", "us", ...). Null for titles without a known origin.
    public string? SourceCountry { get; init; }

    // When the upstream catalog says this title was released.
    public DateTimeOffset? ReleasedAtUtc { get; init; }

    /// <summary>
    /// SourceCountry wins; the fallback is the code parsed from Name and Category, which is an
    /// empty string rather than null when none is found.
    /// </summary>
    [JsonIgnore]
    public string? CountryCode => SourceCountry ?? Facts.Code;

    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            TitleFacts facts = Facts;
            // With a parsed code the poster title gets a "| " prefix, e.g. code "de" and poster
            // "Heat" give "| Heat"; the code text itself is not shown.
            return facts.Code.Length == 0 ? facts.Poster : $"| {facts.Poster}";
        }
    }

    [JsonIgnore]
    public string PosterTitle => Facts.Poster;

    [JsonIgnore]
    public string[] Genres => Genre is null
        ? Array.Empty<string>()
        : GenreValues.GetValue(Genre, SplitGenres);

    // Title-wide canonical facets, derived once per (immutable) record:
    // the localized, model-filterable tags for this title's genre string.
    [JsonIgnore]
    public string[] CanonicalGenres => Genre is null
        ? Array.Empty<string>()
        : CanonicalValues.GetValue(Genre, CanonicalOf);

    /// <summary>
    /// "Action, Drama; action / Thriller" becomes ["Action", "Drama", "Thriller"]: the first
    /// spelling of a case-insensitive duplicate is kept, at most 12 entries survive, and each is
    /// pooled.
    /// </summary>
    private static string[] SplitGenres(string genre) => genre
        .Split([',', ';', '/', '·'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .Take(12)
        .Select(StringPool.Get)
        .ToArray();

    /// <summary>
    /// Reuses the cached split for the same string instance, expands each genre to its canonical
    /// tags, and removes case-insensitive duplicates.
    /// </summary>
    private static string[] CanonicalOf(string genre) => GenreValues.GetValue(genre, SplitGenres)
        .SelectMany(MediaGenres.Canonicals)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    [JsonIgnore]
    internal string NameKey
    {
        get
        {
            TitleFacts facts = Facts;
            // Stored on the current facts object, so it is recomputed whenever Facts is rebuilt.
            return facts.NameKey ??= DiscoveryMatchIndex.Name(PosterTitle);
        }
    }

    /// <summary>
    /// Computes the cached facts up front so later filtering, sorting, and row construction read them
    /// from the cache.
    /// </summary>
    internal void PrepareFacts()
    {
        // The values are discarded; reading each getter is what stores it in the facts object.
        _ = NameKey;
        _ = PosterYear;
        _ = IsEnhancedVersion;
    }

    [JsonIgnore]
    internal bool IsEnhancedVersion
    {
        get
        {
            TitleFacts facts = Facts;
            // Enhanced is nullable so a cached false is distinct from not yet computed.
            if (facts.Enhanced is { } enhanced)
            {
                return enhanced;
            }

            bool value = OnDemandCountries.IsEnhancedVersion(Name, PosterTitle);
            facts.Enhanced = value;
            return value;
        }
    }

    [JsonIgnore]
    internal string? PosterYear
    {
        get
        {
            TitleFacts facts = Facts;
            // YearKnown separates "computed, no year found" (null) from "not computed yet".
            return facts.YearKnown ? facts.PosterYear : facts.StoreYear(StringPool.GetOptional(DiscoveryMatchIndex.YearFromTitle(PosterTitle)));
        }
    }

    /// <summary>
    /// Library key of this title ("Movie/..." or "Series/..."), cached per record.
    /// </summary>
    [JsonIgnore]
    internal string LibraryKey
    {
        get
        {
            TitleKey? key = slot.Key;
            // Movie with Id "42" gives "Movie/42"; every other kind gives the "Series/" prefix.
            if (key?.Kind == Kind && ReferenceEquals(key.Id, Id))
            {
                return key.Value;
            }

            string value = string.Concat(Kind == OnDemandKind.Movie ? "Movie/" : "Series/", Id);
            slot.Key = new TitleKey(Kind, Id, value);
            return value;
        }
    }

    private sealed record TitleKey(OnDemandKind Kind, string Id, string Value);

    private sealed class TitleFactsSlot
    {
        /// <summary>
        /// Both fields are replaced as whole objects, so a reader sees Name, Category, code and
        /// poster from one computation together.
        /// </summary>
        public volatile TitleFacts? Current;
        public volatile TitleKey? Key;

        // Cache only: every slot compares equal so record equality ignores it.
        public override bool Equals(object? obj) => obj is TitleFactsSlot;

        /// <summary>
        /// A constant hash matches Equals returning true for every slot.
        /// </summary>
        public override int GetHashCode() => 0;
    }

    // The record is shared across all threads. A single immutable owner cannot leave one property from a
    // previous catalogue entry paired with another property from the current one.
    private readonly TitleFactsSlot slot = new();

    /// <summary>
    /// Name, Category and the alias version are kept so Facts can tell whether this entry still
    /// matches the record.
    /// </summary>
    private sealed class TitleFacts(string name, string category, int aliases, string code, string poster)
    {
        public string? NameKey;
        public bool? Enhanced;
        public string? PosterYear;
        public bool YearKnown;

        public string? StoreYear(string? year)
        {
            PosterYear = year;
            YearKnown = true;
            return year;
        }

        public string Name { get; } = name;
        public string Category { get; } = category;
        public int Aliases { get; } = aliases;
        public string Code { get; } = code;
        public string Poster { get; } = poster;
    }

    private TitleFacts Facts
    {
        get
        {
            // A change of the alias version invalidates the facts of every title at once.
            int aliases = ChannelCountries.AliasVersion;
            if (slot.Current is { } facts && facts.Aliases == aliases && ReferenceEquals(facts.Name, Name) && ReferenceEquals(facts.Category, Category))
            {
                return facts;
            }

            (string code, string poster) = OnDemandCountries.Display(Name, Category);
            // Leading PosterTrim characters are stripped from the poster title before caching.
            return slot.Current = new TitleFacts(Name, Category, aliases, code, poster.TrimStart(OnDemandCountries.PosterTrim));
        }
    }

    /// <summary>
    /// Cast is split on commas and semicolons, deduplicated ignoring case, and capped at 12 names,
    /// without pooling; Directors below caps at 8.
    /// </summary>
    [JsonIgnore]
    public string[] CastMembers => Cast?.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .Take(12)
        .ToArray() ?? [];

    [JsonIgnore]
    public string[] Directors => Director?.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Distinct(StringComparer.CurrentCultureIgnoreCase)
        .Take(8)
        .ToArray() ?? [];

    /// <summary>
    /// Minutes round up: 5430 seconds is 90.5 minutes and shows "91 Min."; series and zero
    /// durations give an empty string.
    /// </summary>
    [JsonIgnore]
    public string DurationLabel => Loc.T(Kind == OnDemandKind.Movie && DurationSeconds > 0 ? $"{Math.Ceiling(DurationSeconds / 60d):N0} Min." : "");

    /// <summary>
    /// Always one decimal in the current culture, e.g. a rating of 8 shows "8.0".
    /// </summary>
    [JsonIgnore]
    public string RatingValue => Rating?.ToString("0.0", CultureInfo.CurrentCulture) ?? "";

    [JsonIgnore]
    public string Metadata => string.Join(" · ", new[] { Year, Genre }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// A rating of 7.8 marked as IMDb gives "★ 7.8 / 10 · IMDb"; no rating gives an empty string.
    /// </summary>
    [JsonIgnore]
    public string RatingLabel => Rating is { } value
        ? $"★ {value.ToString("0.0", CultureInfo.CurrentCulture)} / 10{(IsImdbRating ? " · IMDb" : "")}"
        : "";

    /// <summary>
    /// Blank parts are dropped, so a movie without a year shows only its duration label.
    /// </summary>
    [JsonIgnore]
    public string DetailMetadata => string.Join(" · ", new[] { Year, DurationLabel }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// An empty Cast gives an empty string, so no "Besetzung:" prefix appears alone; DirectorLabel
    /// below follows the same rule.
    /// </summary>
    [JsonIgnore]
    public string CastLabel => Loc.T(string.IsNullOrWhiteSpace(Cast) ? "" : $"Besetzung: {Cast}");

    [JsonIgnore]
    public string DirectorLabel => Loc.T(string.IsNullOrWhiteSpace(Director) ? "" : $"Regie: {Director}");
}
