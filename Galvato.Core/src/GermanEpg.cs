/*
 * Reduces German channel names to comparison keys and cuts some downloaded guide feeds down to
 * fixed channel lists. Key strips a country tag and then a streaming-source tag, folds the text,
 * and maps known aliases onto one spelling. Keys and RequiresSpecificMatch build on Key for a
 * station's names and id. GermanEpgSupplement picks a whitelist by the exact feed URL, then keeps
 * only stations and programmes whose source channel id is listed, renaming them to the listed id
 * and names. Indexes from unlisted URLs pass through unchanged.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Galvato.Core;

public static partial class GermanEpgNames
{
    /// <summary>
    /// Matches a leading country tag such as "DE |" or "GERMANY:". The tag must be followed by a
    /// pipe or colon, so a name that merely starts with DE is left alone.
    /// </summary>
    [GeneratedRegex(@"^(?:DE|GER|GERMANY|DEUTSCHLAND)\s*[|:]\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Prefix();
    /// <summary>
    /// Stripped after the country tag, so "DE: WOW: X" loses both tags, while "WOW: DE: X" keeps
    /// its DE tag.
    /// </summary>
    [GeneratedRegex(@"^(?:WOW|JOYN|PRIME)\s*[|:]\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SourcePrefix();

    public static string Key(string value)
    {
        // Modifier letters and other-number characters are dropped before NFKD. Otherwise a
        // superscript such as ² would decompose into a plain digit and change the key.
        value = new string(SourcePrefix().Replace(Prefix().Replace(value.Trim(), ""), "")
            .Where(character => CharUnicodeInfo.GetUnicodeCategory(character) is not UnicodeCategory.ModifierLetter and not UnicodeCategory.OtherNumber).ToArray()).Normalize(NormalizationForm.FormKD);
        // Removing a trailing .de lets a station id and its display name reach the same key.
        if (value.EndsWith(".de", StringComparison.OrdinalIgnoreCase))
            value = value[..^3];
        // Turns + into a word so the key can carry it, as the RTLPLUS check in
        // RequiresSpecificMatch relies on.
        value = value.Replace("+", " PLUS ", StringComparison.Ordinal);
        var normalized = EpgIndex.Normalize(value);

        // Aliases fold onto one spelling, so PRO7 and PROSIEBEN, or ARD and DASERSTE, give equal
        // keys. Keys not listed here pass through unchanged.
        return normalized switch
        {
            "ARD" or "DASERSTE" => "DASERSTE",
            "PRO7" => "PROSIEBEN",
            "RTL2" => "RTLZWEI",
            "RTLNITRO" => "NITRO",
            "KABEL1" => "KABELEINS",
            "KABELEINSCLASSIC" => "KABELEINSCLASSICS",
            "ROMANCE" => "ROMANCETV",
            "QVCZWEI" => "QVC2",
            "WELTDERWUNDER" => "WELTDERWUNDERTV",
            "SONNENKLAR" => "SONNENKLARTV",
            "MTVGERMANY" => "MTV",
            "HOMEGARDENTV" or "HOMEGARTENTV" => "HGTV",
            "DEUTSCHMUSIKFERNSEHEN" => "DEUTSCHESMUSIKFERNSEHEN",
            "SRFERNSEHEN" => "SR",
            "EURONEWSGER" or "EURONEWSDEUTSCH" => "EURONEWS",
            _ => normalized
        };
    }

    /// <summary>
    /// A station counts as German by its .de id or by any name with a country tag. A source tag
    /// such as WOW alone does not qualify.
    /// </summary>
    public static bool IsGerman(EpgStation station) =>
        station.Id.EndsWith(".de", StringComparison.OrdinalIgnoreCase) || station.Names.Any(name =>
            Prefix().IsMatch(name));

    /// <summary>
    /// For a .de station, names are kept when ChannelCountries.Display reports no country code or
    /// DE, and the id itself is added as a key. Otherwise only names with a country tag are used.
    /// Empty keys are dropped and duplicates are removed by ordinal comparison.
    /// </summary>
    public static IEnumerable<string> Keys(EpgStation station) =>
        station.Names.Where(name => station.Id.EndsWith(".de", StringComparison.OrdinalIgnoreCase)
            ? ChannelCountries.Display(name).Code is "" or "DE" : Prefix().IsMatch(name)
        ).Concat(station.Id.EndsWith(".de", StringComparison.OrdinalIgnoreCase) ? [station.Id] : [])
        .Select(Key).Where(key => key.Length > 0).Distinct(StringComparer.Ordinal);

    public static bool RequiresSpecificMatch(string name)
    {
        var key = Key(name);
        // True for a plus sign, 24/7 or EVENT in the raw name, for the key RTLPLUS, or for a key
        // that extends one of the six regional abbreviations. For example, a key WDRESSEN is
        // flagged, but WDR alone is not.
        return name.Contains('+') || name.Contains("24/7", StringComparison.Ordinal) ||
               name.Contains("EVENT", StringComparison.OrdinalIgnoreCase) || key == "RTLPLUS" ||
               new[] { "WDR", "NDR", "MDR", "SWR", "RBB", "BR" }.Any(region =>
                   key.StartsWith(region, StringComparison.Ordinal) && key.Length > region.Length);
    }
}

public static class GermanEpgSupplement
{
    /// <summary>
    /// Keys are source station ids, compared ordinally. Each value is the id and the names the
    /// station gets after selection.
    /// </summary>
    private static readonly Dictionary<string, (string Id, string[] Names)> Additional =
        new(StringComparer.Ordinal)
        {
            ["DEUTSCHES MUSIK FERNSEHEN"] = ("Deutsches.Musik.Fernsehen.de", ["Deutsches Musik Fernsehen"]),
            ["FOLX"] = ("Folx.TV.de", ["Folx TV"]),
            ["MELODIE TV"] = ("Melodie.TV.de", ["Melodie TV"]),
            ["Volksmusik.TV"] = ("Volksmusik.TV.de", ["Volksmusik TV"]),
            ["SRFernsehen.de"] = ("SR.Fernsehen.de", ["SR Fernsehen"])
        };
    /// <summary>
    /// Built once at type initialization from fixed lists.
    /// </summary>
    private static readonly Dictionary<string, (string Id, string[] Names)> Regional = CreateRegional();
    private static readonly Dictionary<string, (string Id, string[] Names)> Servus =
        new(StringComparer.Ordinal) { ["Servus TV.de"] = ("ServusTV.de", ["Servus TV", "ServusTV", "Servus TV Deutschland"]) };

    public static bool IsSelective(string source) => Selection(source) != null;

    /// <summary>
    /// Chosen by exact string. Any other spelling of a URL, including a different scheme or case,
    /// gives null and no filtering.
    /// </summary>
    private static Dictionary<string, (string Id, string[] Names)>? Selection(string source) => source switch
    {
        "https://deswird.org/iptv/GuideFull.xml.gz" => Additional,
        "https://iptv-epg.org/files/epg-de.xml.gz" => Regional,
        "https://www.open-epg.com/files/germany4.xml.gz" => Servus,
        _ => null
    };

    private static Dictionary<string, (string Id, string[] Names)> CreateRegional()
    {
        var channels = new Dictionary<string, (string Id, string[] Names)>(StringComparer.Ordinal);
        // Each WDR city id keeps its own id and gets three names built from the city. For example,
        // WDRBonn.de gets WDR Bonn, WDR Fernsehen Bonn and WDR Lokalzeit Bonn.
        foreach (var (id, city) in new[]
        {
            ("WDRAachen.de", "Aachen"), ("WDRBielefeld.de", "Bielefeld"), ("WDRBonn.de", "Bonn"),
            ("WDRDortmund.de", "Dortmund"), ("WDRDuisburg.de", "Duisburg"), ("WDRDusseldorf.de", "Düsseldorf"),
            ("WDREssen.de", "Essen"), ("WDRFernsehenKöln.de", "Köln"), ("WDRMunster.de", "Münster"),
            ("WDRSiegen.de", "Siegen"), ("WDRWuppertal.de", "Wuppertal")
        })
            channels[id] = (id, [$"WDR {city}", $"WDR Fernsehen {city}", $"WDR Lokalzeit {city}"]);
        foreach (var (id, names) in new[]
        {
            ("NDRFernsehenNiedersachsen.de", new[] { "NDR Niedersachsen", "NDR Fernsehen Niedersachsen", "NDR Fernsehen NDS", "NDR NDS" }),
            ("NDRHamburg.de", new[] { "NDR Hamburg", "NDR Fernsehen Hamburg", "NDR Fernsehen HH", "NDR HH" }),
            ("NDRMecklenburg-Vorpommern.de", new[] { "NDR Mecklenburg-Vorpommern", "NDR Fernsehen Mecklenburg-Vorpommern", "NDR Fernsehen MV", "NDR MV" }),
            ("NDRSchleswig-Holstein.de", new[] { "NDR Schleswig-Holstein", "NDR Fernsehen Schleswig-Holstein", "NDR Fernsehen SH", "NDR SH" }),
            ("MDRSachsen.de", new[] { "MDR Sachsen", "MDR Fernsehen Sachsen" }),
            ("MDRSachsen-Anhalt.de", new[] { "MDR Sachsen-Anhalt", "MDR Fernsehen Sachsen-Anhalt" }),
            ("MDRThuringen.de", new[] { "MDR Thüringen", "MDR Fernsehen Thüringen" }),
            ("SWRBW.de", new[] { "SWR BW", "SWR Baden-Württemberg", "SWR Fernsehen BW", "SWR Fernsehen Baden-Württemberg" }),
            ("SWRRP.de", new[] { "SWR RP", "SWR Rheinland-Pfalz", "SWR Fernsehen RP", "SWR Fernsehen Rheinland-Pfalz" }),
            ("MSGOLF1.de", new[] { "MS Golf 1" }),
            ("MSGOLF2.de", new[] { "MS Golf 2" }),
            ("WaidwerkTV.de", new[] { "Waidwerk TV", "Waidwerk" }),
            ("LAUSITZWELLE.de", new[] { "Lausitzwelle", "Lausitzwelle Fernsehen" }),
            ("ProSiebenSat1UHD.de", new[] { "ProSiebenSat.1 UHD", "PRO7SAT.1" })
        })
            channels[id] = (id, names);
        return channels;
    }

    private static EpgIndex Select(EpgIndex source, Dictionary<string, (string Id, string[] Names)> channels)
    {
        // Stations get the listed id and names and keep their logo. Several source ids that map to
        // one target id collapse to the first, compared ignoring case.
        var stations = source.Data.Stations.Where(s => channels.ContainsKey(s.Id)).Select(s =>
        { var (id, names) = channels[s.Id]; return new EpgStation(id, names, s.LogoUrl); })
            .DistinctBy(s => s.Id, StringComparer.OrdinalIgnoreCase).ToArray();
        // Programmes pass the same filter and take the target id, so they stay linked to the
        // renamed station.
        var programmes = source.Data.Programmes.Where(p => channels.ContainsKey(p.ChannelId))
            .Select(p => p with { ChannelId = channels[p.ChannelId].Id }).ToArray();
        // The programme count and the latest stop are recomputed over the kept programmes. Max
        // over an empty sequence of nullable values gives null.
        return new(new(stations, programmes, programmes.Length, programmes.Select(p => (DateTimeOffset?)p.Stop).Max()));
    }

    /// <summary>
    /// Applies the Additional list regardless of which feed the index came from.
    /// </summary>
    public static EpgIndex Select(EpgIndex source) => Select(source, Additional);

    public static EpgIndex Select(string url, EpgIndex source) =>
        Selection(url) is { } channels ? Select(source, channels) : source;
}
