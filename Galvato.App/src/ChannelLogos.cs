namespace Galvato.App;

using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using Galvato.Core;

/// <summary>Statische Logo-Zuordnung für den gemeinsamen TV-/EPG-Kernbestand.</summary>
public static partial class ChannelLogos
{
    /// <summary>
    /// The catalog is parsed once, on first use, on a thread-pool thread; a failed parse stays
    /// cached in the Lazy, so every later FindAsync rethrows the same exception.
    /// </summary>
    private static readonly Lazy<Task<Index>> Catalog = new(() => Task.Run(ReadCatalog));
    /// <summary>
    /// One lazy decode task per logo id, so concurrent requests for the same id share a single
    /// resource read and decode.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<BitmapImage>>> Images = new(StringComparer.Ordinal);
    /// <summary>Wartet auf den lazily gestarteten Katalog, bevor Kanaleinträge aufgebaut werden.</summary>
    public static async Task<ChannelLogo?> FindAsync(Channel channel, CancellationToken token) => Find(await Catalog.Value.WaitAsync(token).ConfigureAwait(false), channel);

    /// <summary>
    /// Order matters: the brand override comes first, then the German name table, then the EPG id,
    /// then tvg-name and finally the display name. An earlier hit always wins.
    /// </summary>
    private static ChannelLogo? Find(Index index, Channel channel)
    {
        // Apple+ nutzt in DE/AT/CH zwei getrennte Lizenzlogos. Der App-Markenname geht in allen
        // Ländern vor, weil ein falsches Herkunftsland nur noch das Senderlogo wählt.
        if (channel.Name.Contains("APPLE", StringComparison.OrdinalIgnoreCase)
            && AppleTvPlus().IsMatch(channel.Name)
            && index.Ids.TryGetValue("AppleTVPlus.de", out var appleTvPlus)) return appleTvPlus;

        // An empty country code is a valid key here, because every catalog name is also stored
        // under "".
        var country = ChannelCountries.GetCode(channel);
        if (country == "DE")
        {
            // A null value in GermanNames marks an ambiguous key; TryGetValue still succeeds and
            // returns null, so the lookup stops here rather than falling through to the id or name
            // lookups.
            if (index.GermanNames.TryGetValue(GermanLogoKey(channel.Name), out var germanLogo)) return germanLogo;
            // RTL+ hat keinen eigenen IPTV-Kanal. Die Liste übergibt ihn gelegentlich ohne Plus,
            // während `RTLUP.de` das offizielle RTL+-Logo trägt.
            if (GermanLogoKey(channel.Name) == "RTLPLUS" && !channel.Name.Contains('+')
                && index.GermanNames.TryGetValue("RTLUP", out var rtlPlus)) return rtlPlus;
            // IPTV-org verwendet für `Das Erste (ARD) HD` denselben Alias wie für `Das Erste.de`.
            // Ein urheberrechtlich geschütztes Vollprogramm darf nicht unter diesem fremden Alias,
            // sondern nur über eine eindeutige Marken-ID (`ARD.de`) oder per kommerzieller Berechtigung kommen.
            if (GermanEpgNames.RequiresSpecificMatch(channel.Name)) return null;
        }

        // The EPG id is trimmed and matched case-insensitively, because the Ids dictionary uses
        // OrdinalIgnoreCase.
        if (!string.IsNullOrWhiteSpace(channel.EpgId) && index.Ids.TryGetValue(channel.EpgId.Trim(), out var byId)) return byId;
        // `tvg-name` ist der Kanalname zum verknüpften Programmfluss, `name` nur der
        // Anzeigename der Playlist. Daher nach diesem die Schlüssel ohne Programmfluss probieren.
        foreach (var text in new[] { channel.TvgName, channel.Name })
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            // Ambiguous names are stored as null, so they fail this pattern and the loop moves on
            // to the next text.
            if (index.Names.GetValueOrDefault((country, Normalize(text))) is { } byName) return byName;
        }
        return null;
    }

    /// <summary>Nicht blockierende Diagnose für Playlist-Kontextmenüs: `null` solange der Katalog lädt.</summary>
    public static bool? HasBundled(Channel channel) => Catalog.IsValueCreated && Catalog.Value.IsCompletedSuccessfully
        ? Find(Catalog.Value.Result, channel) is { Bundled: true }
        : null;

    /// <summary>Nicht blockierender Fallback für die bereits gerenderte Senderliste. Noch nicht decodierte Bytes
    /// oder noch nicht vollständig geladene Kataloge liefern kein Logo statt die Listendarstellung zu verzögern.</summary>
    public static BitmapImage? GetCachedFallback(Channel channel)
    {
        // This never starts or waits for the catalog, so it can be called from rendering code; it
        // returns null until the catalog has loaded successfully.
        if (!Catalog.IsValueCreated || !Catalog.Value.IsCompletedSuccessfully || Find(Catalog.Value.Result, channel) is not { } found)
            return null;
        // A bundled logo that is not decoded yet falls back to whatever LogoCache already holds
        // for the entry URL.
        return found.Bundled && Images.TryGetValue(found.Id, out var image) && image.IsValueCreated
            && image.Value.IsCompletedSuccessfully ? image.Value.Result : LogoCache.Shared.GetCached(found.Url);
    }

    public static async Task<BitmapImage?> GetBundledAsync(Channel channel, CancellationToken token)
    {
        var found = await FindAsync(channel, token).ConfigureAwait(false);
        // Only bundled entries have an embedded PNG; URL-only entries return null here and are
        // handled by GetFallbackAsync.
        if (found is not { Bundled: true }) return null;
        // Ressourcenzugriff und Decode dürfen nicht beliebig oft parallel starten, wenn die
        // Senderliste hunderte sichtbare Container auf einmal füllt.
        return await Images.GetOrAdd(found.Id, id => new Lazy<Task<BitmapImage>>(() => Task.Run(() => ReadImage(id)!)))
            .Value.WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>Liefert zuerst das statische Markenlogo, sonst die freigegebene URL (zu URL-Logos:
    /// ggf. noch nicht im EPG geladen, aber von der IPTV-org-Quelle zugeordnet → trotzdem zeigen).</summary>
    public static async Task<BitmapImage?> GetFallbackAsync(Channel channel, CancellationToken token)
    {
        // This resolves the channel twice, once inside GetBundledAsync and once here; both calls
        // await the same cached catalog task.
        if (await GetBundledAsync(channel, token).ConfigureAwait(false) is { } bundled) return bundled;
        return await FindAsync(channel, token).ConfigureAwait(false) is { } found
            ? await LogoCache.Shared.GetAsync(found.Url, token).ConfigureAwait(false) : null;
    }

    private static Index ReadCatalog()
    {
        using var stream = typeof(ChannelLogos).Assembly.GetManifestResourceStream("channel-logos.json")
            ?? throw new InvalidDataException("Logo-Katalog fehlt.");
        var entries = JsonSerializer.Deserialize<ChannelLogo[]>(stream) ?? [];
        // ToDictionary throws on duplicate ids, compared case-insensitively, so the catalog must
        // keep ids unique or loading fails.
        var ids = entries.ToDictionary(entry => entry.Id, StringComparer.OrdinalIgnoreCase);
        var names = new Dictionary<(string Country, string Name), ChannelLogo?>();
        void Add(string? country, string name, ChannelLogo entry)
        {
            // A null country is stored as a null tuple member. That key differs from the "" key
            // and can never be hit by a lookup, because GetCode results are compared against it.
            var key = (country!, Normalize(name));
            // A name claimed by two different ids becomes null and stays null; TryAdd then cannot
            // overwrite it, so any later third claimant is ignored.
            if (names.TryGetValue(key, out var existing) && existing?.Id != entry.Id) names[key] = null;
            else names.TryAdd(key, entry);
        }
        var germanNames = new Dictionary<string, ChannelLogo?>();
        foreach (var entry in entries)
        {
            // `Country` ist der Heimatmarkt einer Marke (z. B. NO für NRK1 HD), der IPTV-Kanalname
            // selbst ist aber der des Senderlandes. Deshalb wird zusätzlich immer unter "" hinterlegt.
            Add(entry.Country, entry.Name, entry);
            // Every name is stored twice, once under its own country and once under "", so a
            // channel whose country could not be determined still matches.
            Add("", entry.Name, entry);
            // `Countries` hält zusätzliche Empfangsländer (z. B. BR für CazéTV-Namen wie
            // `CAZÉTV.br (1080p) [Geo-blocked]`). Quelle unspezifischer Senderfamilien müssen in diesen
            // Varianten auftauchen, ohne die Länge des fachlich eindeutigen TV-Logo-Feldes zu ändern.
            foreach (var country in (entry.Countries ?? []).Append(entry.Country).Distinct())
                foreach (var alias in (entry.Aliases ?? []).Append(entry.Name)) Add(country, alias, entry);
            // Die deutsche EPG-Kanalnamenliste hat keine Länder-Matrix. Sie starten hier daher ausschließlich
            // für Kanäle mit deutschem Herkunftsland. Schweizer Kanäle behalten ihren eigenen Alias (`Country=CH`).
            if (entry.Country != "DE" && entry.Countries?.Contains("DE") != true) continue;
            // The id itself is also a German key, so a playlist name equal to an id such as
            // "RTLUP" resolves.
            foreach (var raw in (entry.Aliases ?? []).Append(entry.Name).Append(entry.Id))
            {
                var key = GermanLogoKey(raw);
                // Identische Namensschlüssel ohne gemeinsame Owner-Kennung sind Marken, die erst mit dem kommerziellen
                // Zugriff auflösen. Eine `null` entfernt den nicht belegbaren Stellvertreter aus der Senderliste.
                if (germanNames.TryGetValue(key, out var existing) && existing?.Id != entry.Id) germanNames[key] = null;
                else germanNames.TryAdd(key, entry);
            }
        }
        // Senderprofile nutzen oft andere TVG-IDs. Die native `Logo`-Spalte ist lizenzrechtlich das
        // Markenlogo der jeweiligen Marke/Sendergruppe, nicht das Logo eines einzelnen Landes/Timeshifts.
        // Namen selbst bleiben diskriminiert, weil identische Deutsch/Englisch-Aliase Land-/Owner-abhängig sind.
        foreach (var binding in new[] { ("ARD", "DasErste.de"), ("RTL2", "RTLZwei.de"), ("Kabel 1", "kabeleins.de"), ("Pro 7", "ProSieben.de") })
        {
            // A binding is skipped when its target id is absent from the catalog, so the catalog
            // may drop any of these brands.
            if (!ids.TryGetValue(binding.Item2, out var entry)) continue;
            Add(entry.Country, binding.Item1, entry);
            Add("", binding.Item1, entry);
        }
        // This throws KeyNotFoundException if the catalog lacks "DasErste.de". TryAdd keeps an
        // existing catalog entry for "ARD.de".
        ids.TryAdd("ARD.de", ids["DasErste.de"]);
        return new(ids, names, germanNames);
    }

    /// <summary>
    /// These rewrites run before GermanEpgNames.Key: live-only suffixes, resolution tags and a
    /// trailing RAW are removed, and UHD and 4K both become ULTRA. For example, "Sky Sport 4K
    /// (1080p)" becomes the same key as "Sky Sport UHD".
    /// </summary>
    private static string GermanLogoKey(string value)
    {
        // KD normalisiert NFD-zerlegte Zierzeichen.
        value = value.Normalize(NormalizationForm.FormKD);
        value = LiveAvailability().Replace(value, "");
        // Auflösungsschreibweisen wie `(1440P)` dürfen die Identität nicht blockieren.
        value = Regex.Replace(value, @"\b(?:480|576|720|1080|1440|2160|4320)[PI]\b", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        value = RawQuality().Replace(value, "");
        // 4K und UHD sind, anders als HD, nicht dieselbe Qualitätsvariante, sondern identische Senderprofile.
        value = UltraQuality().Replace(value, " ULTRA ");
        return GermanEpgNames.Key(value);
    }

    /// <summary>
    /// Only a suffix at the very end of the name is stripped; the same text in the middle of a name
    /// is kept.
    /// </summary>
    [GeneratedRegex(@"\s*(?:\(NUR WA\u0308HREND DER LIVE SPIELE\)|\(DURING GAMES ONLY\)|\[LIVE-EVENT\])\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LiveAvailability();
    // Beide Varianten liegen im amtlichen Register/IPTV-org-Bestand vor. Getrennte IDs verhindern, dass das
    // Logo der deutschen Sender-Lizenz versehentlich übernommen wird.
    [GeneratedRegex(@"(?<![\p{L}\d])APPLE\s*(?:TV\s*)?(?:\+|PLUS(?![\p{L}\d]))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AppleTvPlus();
    [GeneratedRegex(@"\s+RAW\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RawQuality();
    [GeneratedRegex(@"\b(?:UHD|4K)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UltraQuality();

    private static string Normalize(string value)
    {
        // The prefix is removed only when ChannelCountries recognises a country in the bare name,
        // and at most one prefix is removed, so "DE: ZDF" loses "DE: ". The same rule runs at
        // index time and at lookup time, so both sides produce the same key.
        if (ChannelCountries.GetCode(new(value, "", "", null, null, null, null, null)) is not "")
            value = CountryPrefix().Replace(value, "", 1);
        return EpgIndex.Normalize(value);
    }

    /// <summary>Unterscheidet Herkunftsland und führenden Anbieternamen (`Disney+`/`DAZN`), springt aber nicht in den Feldnamen.</summary>
    [GeneratedRegex(@"^\[?[\p{L}]{2,24}(?:\s*\]|\s*[|:/\-]|\s+)\s*", RegexOptions.CultureInvariant)]
    private static partial Regex CountryPrefix();

    /// <summary>
    /// Returns null when no PNG is embedded for the id. GetBundledAsync then yields null rather
    /// than throwing.
    /// </summary>
    private static BitmapImage? ReadImage(string id)
    {
        using var stream = typeof(ChannelLogos).Assembly.GetManifestResourceStream($"ChannelLogos.{id}.png");
        if (stream is null) return null;
        // `CopyTo` serialisiert größenunabhängig; `Length` wäre für erweiterbare Streams nicht als Puffergröße geeignet.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return LogoCache.Decode(memory.ToArray());
    }

    private sealed record Index(Dictionary<string, ChannelLogo> Ids, Dictionary<(string Country, string Name), ChannelLogo?> Names,
        Dictionary<string, ChannelLogo?> GermanNames);
}
