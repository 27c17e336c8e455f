/*
 * Groups playlist channels that differ only in quality or delivery tags into bundles, and derives
 * quality levels and labels from channel names. Names are reduced by repeatedly stripping delivery
 * suffixes, quality tags and empty brackets until nothing changes. Build buckets channels by
 * group, country and an identity derived from that reduced name. Choose then picks one member for
 * a preferred quality, and Expand turns any entry back into its members.
 */
using System.Text.RegularExpressions;

namespace Galvato.Core;

/// <summary>Hilfsfunktionen für das Zusammenfassen von Qualitätsvarianten.</summary>
public static partial class ChannelBundles
{
    /// <summary>Beste eindeutig erkennbare HDR/Qualitätsstufe im Sendernamen.</summary>
    public static ChannelQuality Quality(string name) =>
        QualityTag().Matches(NormalizeTags(ReadableTags.Apply(name)))
            .Select(m => m.Value.Trim([' ', '[', ']', '(', ')', '-', '|', '*'])
                                .Replace(" ", "").ToUpperInvariant())
            .Select(t => t switch
            {
                "8K" => ChannelQuality.EightK,
                "4K" or "UHD" or "2160P" or "3840P" => ChannelQuality.UHD,
                "FHD" or "1080P" or "1080I" or "FULLHD" => ChannelQuality.FHD,
                "HD" or "720P" => ChannelQuality.HD,
                "SD" or "576P" or "480P" => ChannelQuality.SD, _ => ChannelQuality.Unknown
            })
            .DefaultIfEmpty(ChannelQuality.Unknown).Max();

    /// <summary>Beschreibender Text einer einzelnen Qualitätsstufe.</summary>
    public static string QualityName(ChannelQuality quality) => quality switch
    {
        ChannelQuality.UHD => "UHD / 4K",
        ChannelQuality.EightK => "8K",
        ChannelQuality.Unknown => "Ohne Angabe",
        _ => quality.ToString()
    };

    /// <summary>Benennung der Variante für die Hauptliste: Qualitätsstufe und Lieferart-Hinweise.</summary>
    public static string QualityLabel(string name)
    {
        // This is the same preprocessing as Quality, so tags written with compatibility
        // characters, such as full-width letters, are still found by the regexes.
        name = NormalizeTags(ReadableTags.Apply(name));
        var quality = Quality(name);
        // Exakte Gruppe: "4K*" darf nicht als "UHD" durchgehen.
        int stars = QualityTag().Matches(name)
            .Where(m => Quality(m.Value) == quality)
            .Select(m => m.Value.Length - m.Value.TrimEnd('*').Length)
            .DefaultIfEmpty(0).Max();
        // Lieferart darf erst nach der Stufe entfernt werden.
        var notes = new List<string>();
        // Example: "ZDF [SAT] HD (RAW)". Pass one cuts " (RAW)" and removes HD, leaving "ZDF
        // [SAT]". Pass two cuts " [SAT]", and pass three changes nothing. The result is "HD · SAT
        // · RAW".
        string old = name, current = name;
        do
        {
            old = current;
            var note = DeliverySuffix().Match(current);
            if (note.Success)
            {
                // Suffixes are taken from the end, so inserting at the front keeps them in the
                // order they appear in the name.
                notes.Insert(0, note.Value.Trim([' ', '(', ')', '[', ']', '-', '|']));
                current = current[..note.Index];
            }
            // Removing tags and empty brackets exposes a suffix that sat before them, so the next
            // pass can match it at the end.
            current = EmptyBrackets().Replace(QualityTag().Replace(current, " "), " ").Trim();
        } while (current != old);
        string label = QualityName(quality) + new string('*', stars);
        return notes.Count == 0 ? label
            : (quality == ChannelQuality.Unknown ? "" : label + " · ")
                + string.Join(" · ", notes);
    }

    private static string NormalizeTags(string name) =>
        name.Normalize(System.Text.NormalizationForm.FormKC);

    /// <summary>Sendername ohne Qualitätsmarker und übliche Klammer- und Trennzeichenreste.</summary>
    public static string BaseName(string name)
    {
        name = NormalizeTags(name);
        string old;
        do
        {
            // The loop repeats until nothing changes, because one removal can expose another. For
            // "ZDF [SAT] HD", pass one drops HD and pass two drops the now-final " [SAT]".
            old = name;
            name = DeliverySuffix().Replace(name, " ");
            name = QualityTag().Replace(name, " ");
            name = EmptyBrackets().Replace(name, " ");
            // Trims separators left at the edges, so "ZDF - HD" becomes "ZDF".
            name = Spaces().Replace(name, " ").Trim([' ', '-', '|']);
        } while (name != old);
        return name;
    }

    /// <summary>Erkennt den Sender RTL in UHD/4K.</summary>
    public static bool IsRtlUhd(string name) =>
        name.TrimStart([' ', '|']).StartsWith("RTL", StringComparison.OrdinalIgnoreCase) &&
        Quality(name) == ChannelQuality.UHD &&
        BaseName(name).TrimStart([' ', '|']).Equals("RTL", StringComparison.OrdinalIgnoreCase);

    private static string BundleName(Channel channel)
    {
        string name = BaseName(channel.Name);
        var (code, display) = ChannelCountries.Display(name);
        // Pattern precedence makes this read code is ("" or "DE"): the channel must be German, and
        // the name must name either no country or DE.
        bool german = ChannelCountries.GetCode(channel) == "DE" && code is "" or "DE";
        // "RTL UHD(Events)" ist für EPG RTL UHD, nicht der lineare RTL-Kanal.
        if (german && Quality(channel.Name) == ChannelQuality.UHD)
        {
            string key = GermanEpgNames.Key(display.TrimStart([' ', '|']));
            // The appended text gives RTL UHD a name different from the other RTL variants, and
            // Build's key is derived from this name.
            if (key == "RTL") return name + " UHD (Events)";
            if (key is "SKYSPORT" or "SKYSPORTBUNDESLIGA") return name + " UHD";
        }
        return name;
    }

    private static string Identity(Channel channel, string name)
    {
        var (code, display) = ChannelCountries.Display(name);
        bool german = ChannelCountries.GetCode(channel) == "DE" && code is "" or "DE";
        // Names containing '+' or '*' keep their own identity and are never folded into one of the
        // keys below.
        if (german && !name.Contains('+') && !name.Contains('*'))
        {
            string key = GermanEpgNames.Key(display.TrimStart([' ', '|']));
            // Both keys collapse to RTLUP, so channels resolving to either one land in the same
            // bundle.
            if (key is "RTLPLUS" or "RTLUP") return "RTLUP";
            // For these stations the EPG key replaces the name, so different spellings meet in one
            // bucket.
            if (key is "DASERSTE" or "EURONEWS" or "PROSIEBEN" or "KABELEINS" or "ROMANCETV" or
                "RTLZWEI" or "NITRO" or "KABELEINSCLASSICS" or "QVC2" or "HGTV" or
                "WELTDERWUNDERTV" or "SONNENKLARTV" or "MTV" or "DEUTSCHESMUSIKFERNSEHEN" or "SR")
                return key;
        }
        return name.ToUpperInvariant();
    }

    /// <summary>
    /// Fasst Varianten gleicher Gruppe+Land+Sender zusammen; die erste dient als
    /// Vertretung, die Varianten sind nach Qualität absteigend sortiert.
    /// </summary>
    public static Channel[] Build(Channel[] channels, CancellationToken token,
        Func<Channel, string?>? group = null)
    {
        // Channels equal in upper-cased group, country code and identity become one bundle.
        var buckets = new Dictionary<(string Group, string Country, string Name), List<Channel>>();
        foreach (var channel in channels)
        {
            token.ThrowIfCancellationRequested();
            string clean = BundleName(channel);
            string sourceGroup = group?.Invoke(channel) ?? channel.Group;
            (string Group, string Country, string Name) key = (sourceGroup.ToUpperInvariant(),
                       ChannelCountries.GetCode(channel), Identity(channel, clean));
            // Separators and names that reduce to nothing are keyed by URL, so they only merge
            // with entries that have the same URL.
            if (PlaylistSeparators.IsSeparator(channel) || clean.Length == 0) key.Name = channel.Url;
            if (!buckets.TryGetValue(key, out var bucket))
                buckets[key] = bucket = [];
            bucket.Add(channel);
        }
        // A single-member bucket returns the original object, which ChannelBundleCache's reference
        // lookup depends on. Larger buckets become a copy of the first member whose Variants are
        // sorted by descending quality, with ties keeping list order.
        return buckets.Values
            .Select(v => v.Count == 1 ? v[0] : v[0] with
            {
                Name = BundleName(v[0]),
                Variants = v.OrderByDescending(c => Quality(c.Name)).ToArray()
            })
            .ToArray();
    }

    /// <summary>Bevorzugte Stufe oder die nächstniedrigere, sonst die niedrigste Variante.</summary>
    public static Channel Choose(IEnumerable<Channel> variants, ChannelQuality preferred)
    {
        var ordered = variants.OrderByDescending(c => Quality(c.Name)).ToArray();
        if (ordered.Length == 0) throw new ArgumentException("Keine Kanalvarianten vorhanden.");
        // Returns the highest variant at or below the preferred level that has a known quality. If
        // none qualifies, it returns the last, lowest-ranked element.
        return ordered.FirstOrDefault(c => Quality(c.Name) <= preferred &&
            Quality(c.Name) != ChannelQuality.Unknown) ?? ordered[^1];
    }

    /// <summary>Mitglieder eines Senderblocks; ein normaler Kanal ist sein eigener Block.</summary>
    public static IEnumerable<Channel> Expand(Channel channel) =>
        channel.Variants ?? [channel];

    // Vollständiges Qualitätswort ohne angrenzende Buchstaben oder Ziffern;
    // nachfolgende Sterne gehören zur Markierung.
    [GeneratedRegex(@"(?<![\p{L}\d])(?:FULL\s?HD|1080[PI]|2160P|3840P|720P|576P|480P|FHD|UHD|8K|4K|HD|SD)(?![\p{L}\d])\**",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QualityTag();
    // Lieferart-Hinweise am Namensende; als Hinweis behalten, nicht für die
    // Gruppierung verwenden.
    [GeneratedRegex(@"(?:\s+[\[(](?:LOW\s*BIT|SAT|KABEL|MOBIL(?:E)?|WEB(?:\s+(?:720P?|1080P?))?)[\])]|\s+[\[(]?(?:RAW|HEVC|LOW\s*BIT)[\])]?)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DeliverySuffix();
    // Nach Entfernung eines Tags verbleibende leere Gruppen.
    [GeneratedRegex(@"\(\s*\)|\[\s*\]")]
    private static partial Regex EmptyBrackets();
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
