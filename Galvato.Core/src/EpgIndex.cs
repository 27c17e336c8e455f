/*
 * Builds lookup tables that match playlist channels to EPG stations and serve each station's
 * start-ordered programme schedule. The constructor fills three dictionaries (by station ID, by
 * normalized name and by German key), where a null value marks a key claimed by different
 * stations. Match tries explicit mappings, then German-specific rules, then the ID and normalized
 * names with a country check. Merge combines several indexes by uniting stations, appending only
 * non-overlapping programmes, sharing artwork between sources, and folding German duplicates into
 * the first station found per key.
 */
using System.Text;
using System.Text.RegularExpressions;
namespace Galvato.Core;

public sealed partial class EpgIndex
{
    /// <summary>
    /// IDs are compared case-insensitively; name keys are compared ordinally because Normalize has
    /// already uppercased them.
    /// </summary>
    private readonly Dictionary<string, EpgStation> ids = new(StringComparer.OrdinalIgnoreCase), names = new(StringComparer.Ordinal), germanNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by channel ID, each array sorted by start time; Merge replaces entries after
    /// construction.
    /// </summary>
    private readonly Dictionary<string, EpgProgramme[]> programmes;

    public EpgIndex(EpgData data)
    {
        Data = data;
        foreach (var station in data.Stations)
        {
            // With duplicate IDs the first station wins.
            ids.TryAdd(station.Id, station);
            // A German key that two different station IDs produce is set to null so that it can no
            // longer match either station.
            if (GermanEpgNames.IsGerman(station)) foreach (var name in GermanEpgNames.Keys(station))
                    if (germanNames.TryGetValue(name, out var prior)) { if (prior?.Id != station.Id) germanNames[name] = null!; }
                    else germanNames.TryAdd(name, station);
            // The station ID is indexed as a name as well, so a channel named after an ID can
            // match.
            foreach (var value in station.Names.Append(station.Id))
            {
                var key = Normalize(value);
                if (key.Length == 0) continue;
                // Once a key is null, prior?.Id is null and never equals a real ID, so the key
                // stays ambiguous for all later stations.
                if (names.TryGetValue(key, out var prior) && prior?.Id != station.Id) names[key] = null!;
                else names.TryAdd(key, station);
            }
        }
        programmes = data.Programmes.GroupBy(p => p.ChannelId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(p => p.Start).ToArray(), StringComparer.OrdinalIgnoreCase);
    }

    public EpgData Data { get; private set; }

    public EpgStation? Match(Channel channel, IReadOnlyDictionary<string, string>? mappings = null)
    {
        // A mapped URL is decisive: an unknown mapped ID returns null instead of falling back to
        // the heuristics below.
        if (mappings != null && mappings.TryGetValue(channel.Url, out var id)) return ids.GetValueOrDefault(id);
        var country = ChannelCountries.GetCode(channel);
        if (country == "DE")
        {
            if (channel.Name.Contains('|'))
            {
                var exact = names.GetValueOrDefault(Normalize(channel.Name));
                // The station is accepted only if one of its own names contains '|' and normalizes
                // to the channel's name, not merely a name colliding after normalization.
                if (exact != null && exact.Names.Any(name => name.Contains('|') && Normalize(name) == Normalize(channel.Name))) return exact;
            }
            // A channel's explicit EPG ID is trusted for German channels only when that station's
            // German keys include the channel name's key.
            if (!string.IsNullOrWhiteSpace(channel.EpgId) && ids.TryGetValue(channel.EpgId.Trim(), out var explicitStation)
                && GermanEpgNames.IsGerman(explicitStation) && GermanEpgNames.Keys(explicitStation).Contains(GermanEpgNames.Key(channel.Name), StringComparer.Ordinal))
                return explicitStation;
            if (germanNames.TryGetValue(GermanEpgNames.Key(channel.Name), out var german)) return german;
            // A channel whose key is RTLPLUS but whose name has no '+' character is matched
            // through the RTLUP German key instead.
            if (GermanEpgNames.Key(channel.Name) == "RTLPLUS" && !channel.Name.Contains('+') && germanNames.TryGetValue("RTLUP", out var rtl))
                return rtl;
            if (GermanEpgNames.RequiresSpecificMatch(channel.Name)) return null;
        }
        // From here on German and other channels share the generic lookup; ambiguous name keys
        // hold null and fall through.
        if (!string.IsNullOrWhiteSpace(channel.EpgId) && ids.TryGetValue(channel.EpgId.Trim(), out var byId)) return byId;
        if (!string.IsNullOrWhiteSpace(channel.TvgName) && names.GetValueOrDefault(Normalize(channel.TvgName)) is { } byTvgName && CountryMatches(byTvgName, country)) return byTvgName;
        var byName = names.GetValueOrDefault(Normalize(channel.Name));
        return byName != null && CountryMatches(byName, country) ? byName : null;
    }

    /// <summary>
    /// Returns true when the country is unknown, the station is German for a DE channel, or the
    /// station ID has no recognizable two-letter country suffix.
    /// </summary>
    private static bool CountryMatches(EpgStation station, string country)
    {
        if (country.Length != 2) return true;
        if (country == "DE" && GermanEpgNames.IsGerman(station)) return true;
        var suffix = station.Id.Split('.').Last();
        // For an ID such as "foo.uk" the suffix "UK" is resolved through ChannelCountries and must
        // equal the channel's country when it yields a two-letter code.
        return suffix.Length != 2 || ChannelCountries.GetCode(new Channel("", suffix.ToUpperInvariant(), "")) is var code && (code.Length != 2 || code == country);
    }

    /// <summary>
    /// Because the schedule is sorted by start, the overlapping programme that starts latest wins.
    /// </summary>
    public EpgProgramme? Current(string stationId, DateTimeOffset now) =>
        Schedule(stationId).LastOrDefault(p => p.Start <= now && p.Stop > now);

    public static EpgIndex Merge(IReadOnlyList<EpgIndex> sources)
    {
        var stations = new Dictionary<string, EpgStation>(StringComparer.OrdinalIgnoreCase);
        var programmeRows = new Dictionary<string, List<EpgProgramme>>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            foreach (var station in source.Data.Stations)
            {
                // Stations with the same ID are combined: names are united case-insensitively and
                // the first non-null logo is kept.
                if (stations.TryGetValue(station.Id, out var prior))
                    stations[station.Id] = prior with
                    {
                        Names = prior.Names.Concat(station.Names).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                        LogoUrl = prior.LogoUrl ?? station.LogoUrl,
                    };
                else stations.Add(station.Id, station);
            }
            foreach (var group in source.Data.Programmes.GroupBy(p => p.ChannelId, StringComparer.OrdinalIgnoreCase))
            {
                // The first source for a channel is taken whole; later sources only fill gaps.
                if (!programmeRows.TryGetValue(group.Key, out var existing)){programmeRows[group.Key] = [.. group.OrderBy(p => p.Start)];continue;}
                // Artwork from the later source is copied onto existing rows before the gap check,
                // so a skipped overlapping row can still donate its image.
                existing = [.. EnrichArtwork(existing, group)];
                programmeRows[group.Key] = existing;
                // A provider can update overlapping/different truncations. Keep the
                // already accepted current EPG where it overlaps and append only
                // uncovered programmes.
                var prior = existing.OrderBy(p => p.Start).ToArray();
                // Both sequences are sorted, so the position only moves forward; with a prior row
                // from 10:00 to 11:00, a new 10:30 to 11:30 row is dropped and an 11:00 to 12:00
                // row is appended.
                var position = 0;
                foreach (var programme in group.OrderBy(p => p.Start))
                {
                    while (position < prior.Length && prior[position].Stop <= programme.Start) position++;
                    if (position == prior.Length || prior[position].Start >= programme.Stop) existing.Add(programme);
                }
            }
            // Limits are checked after each source so that an oversized input fails before the
            // next one is processed.
            if (stations.Count > 400_000 || programmeRows.Values.Sum(s => s.Count) > 3_000_000)
                throw new InvalidDataException("Die kombinierten EPG-Quellen enthalten zu viele Einträge.");
        }
        var programmesArray = programmeRows.Values.SelectMany(s => s).ToArray();
        // The constructor regroups and sorts the appended rows; the latest stop is the largest
        // value among the sources.
        var merged = new EpgIndex(new EpgData([.. stations.Values], programmesArray,
            programmesArray.Length, sources.Max(s => s.Data.LatestStop)));
        // Name maps are rebuilt from the source maps, keeping each source's ambiguity markers
        // rather than recomputing them from the combined names.
        merged.names.Clear();
        merged.germanNames.Clear();
        foreach (var source in sources)
        {
            // The first source to define a key wins, and each station is replaced by the merged
            // instance with the same ID.
            foreach (var (key, station) in source.names) merged.names.TryAdd(key, station == null ? null! : merged.ids[station.Id]);
            foreach (var (key, station) in source.germanNames)
            {
                var value = station == null ? null! : merged.ids[station.Id];
                // A key claimed later by another station does not become ambiguous; that station's
                // programmes are folded into the preferred station instead.
                if (merged.germanNames.TryAdd(key, value) || value == null) continue;
                var preferred = merged.germanNames[key];
                if (preferred != null && preferred.Id != value.Id)
                {
                    var existing = EnrichArtwork(merged.Schedule(preferred.Id), merged.Schedule(value.Id));
                    // A public feed can contain several independent sources for the
                    // same broadcaster; do not replace one time window just because
                    // a source has another row.
                    var additional = merged.Schedule(value.Id).Where(p => !existing.Any(prior => prior.Start < p.Stop && prior.Stop > p.Start))
                        .Select(p => p with { ChannelId = preferred.Id });
                    // Added rows are relabelled to the preferred ID; the other station's own
                    // schedule entry is left in place.
                    merged.programmes[preferred.Id] = existing.Concat(additional).OrderBy(p => p.Start).ToArray();
                }
            }
        }
        var combined = merged.programmes.Values.SelectMany(p => p).ToArray();
        if (combined.Length > 3_000_000) throw new InvalidDataException("Die kombinierten EPG-Quellen enthalten zu viele Einträge.");
        // Data is rebuilt from the per-station arrays so that it reflects the German folding done
        // above.
        merged.Data = merged.Data with { Programmes = combined, TotalProgrammes = combined.Length };
        return merged;
    }

    // Some feeds omit artwork that another matched source has for the same
    // programme. Reuse it regardless of source order, but only when the
    // programme's time and title point to a single image.
    private static EpgProgramme[] EnrichArtwork(IEnumerable<EpgProgramme> preferred, IEnumerable<EpgProgramme> additional)
    {
        // Two distinct URLs are enough to prove a key ambiguous, so at most two are collected.
        var images = additional.Where(p => !string.IsNullOrWhiteSpace(p.IconUrl))
            .GroupBy(ProgrammeKey).ToDictionary(group => group.Key, group => group.Select(p => p.IconUrl!).Distinct(StringComparer.Ordinal).Take(2).ToArray());
        return preferred.Select(programme => string.IsNullOrWhiteSpace(programme.IconUrl) && images.TryGetValue(ProgrammeKey(programme), out var found) && found.Length == 1
            ? programme with { IconUrl = found[0] } : programme).ToArray();
    }

    /// <summary>
    /// Comparing instants as UTC ticks lets the same broadcast match across feeds that use
    /// different offsets.
    /// </summary>
    internal static (long Start, long Stop, string Title) ProgrammeKey(EpgProgramme programme) =>
        (programme.Start.UtcTicks, programme.Stop.UtcTicks, programme.Title.Trim().ToUpperInvariant());

    /// <summary>
    /// Unknown IDs return an empty array, so callers never receive null.
    /// </summary>
    public EpgProgramme[] Schedule(string stationId) => programmes.GetValueOrDefault(stationId) ?? [];

    /// <summary>
    /// "Sat.1 Österreich HD" becomes "SAT.1 ÖSTERREICH " after removal, then compatibility
    /// decomposition splits Ö into O and a combining mark, and keeping only letters and digits
    /// gives "SAT1OSTERREICH".
    /// </summary>
    public static string Normalize(string name) =>
        new(Quality().Replace(name.ToUpperInvariant(), "").Normalize(NormalizationForm.FormKD).Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Word boundaries remove only whole tokens, so "HD" is stripped but "HDTV" is kept.
    /// </summary>
    [GeneratedRegex(@"\b(?:SD|HD|FHD|UHD|4K|8K|HEVC|H265|50FPS|60FPS)\b", RegexOptions.CultureInvariant)]
    private static partial Regex Quality();
}
