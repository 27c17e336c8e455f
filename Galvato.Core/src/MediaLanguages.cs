using System.Globalization;

namespace Galvato.Core;

/// <summary>
/// Represents an available language for a title: its ISO 639-1 code and the country code of its flag.
/// </summary>
/// <param name="Code">Lower-cased ISO 639-1 language code (e.g. "de", "en", "ar", "fa").</param>
/// <param name="CountryCode">Two-letter country code of the flag for this language, or empty if none fits.</param>
public sealed record MediaLanguage(string Code, string CountryCode);

/// <summary>
/// Language handling for titles: deriving a language from a country, enriching countries into
/// language entries, resolving a language's display name, and its flag.
/// </summary>
public static class MediaLanguages
{
    // Language (ISO 639-1) per country code. Besides ISO 3166 codes, region codes occur (ARAB, LAT, KU, EXYU).
    // Regions without a dominant language are intentionally absent.
    private static readonly Dictionary<string, string> CountryLanguage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DE"] = "de",
        ["AT"] = "de",
        ["CH"] = "de",
        ["LI"] = "de",
        ["GB"] = "en",
        ["US"] = "en",
        ["IE"] = "en",
        ["AU"] = "en",
        ["NZ"] = "en",
        ["CA"] = "en",
        ["AR"] = "ar",
        ["ARAB"] = "ar",
        ["SA"] = "ar",
        ["AE"] = "ar",
        ["EG"] = "ar",
        ["MA"] = "ar",
        ["DZ"] = "ar",
        ["TN"] = "ar",
        ["IQ"] = "ar",
        ["LB"] = "ar",
        ["SY"] = "ar",
        ["JO"] = "ar",
        ["IR"] = "fa",
        ["AF"] = "fa",
        ["IN"] = "hi",
        ["PK"] = "ur",
        ["BD"] = "bn",
        ["BE"] = "nl",
        ["BR"] = "pt",
        ["MX"] = "es",
        ["LAT"] = "es",
        ["KU"] = "ku", // Kurdish
        ["EXYU"] = "hr", // former Yugoslavia
        ["BA"] = "bs",
        ["RS"] = "sr",
        ["ME"] = "sr",
        ["CN"] = "zh",
        ["TW"] = "zh",
        ["HK"] = "zh",
        ["KR"] = "ko",
        ["JP"] = "ja",
        ["IL"] = "he",
        ["GR"] = "el",
        ["CY"] = "el",
        ["UA"] = "uk",
        ["BY"] = "be",
        ["KZ"] = "kk",
        ["PH"] = "tl",
        ["NL"] = "nl",
        ["FR"] = "fr",
        ["ES"] = "es",
        ["IT"] = "it",
        ["TR"] = "tr",
        ["PL"] = "pl",
        ["PT"] = "pt",
        ["RU"] = "ru",
        ["SE"] = "sv",
        ["NO"] = "no",
        ["DK"] = "da",
        ["FI"] = "fi",
        ["RO"] = "ro",
        ["HU"] = "hu",
        ["CZ"] = "cs",
        ["SK"] = "sk",
        ["AL"] = "sq",
        ["XK"] = "sq", // Kosovo
        ["BG"] = "bg",
        ["HR"] = "hr",
        ["SI"] = "sl",
        ["MK"] = "mk",
        ["IS"] = "is",
        ["LU"] = "fr",
    };

    // Language name in German per ISO 639-1 code, for a consistent German UI. Unlisted languages
    // show their native name.
    private static readonly Dictionary<string, string> GermanNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["de"] = "Deutsch",
        ["en"] = "Englisch",
        ["fr"] = "Französisch",
        ["es"] = "Spanisch",
        ["it"] = "Italienisch",
        ["tr"] = "Türkisch",
        ["nl"] = "Niederländisch",
        ["pl"] = "Polnisch",
        ["pt"] = "Portugiesisch",
        ["ar"] = "Arabisch",
        ["fa"] = "Persisch",
        ["ru"] = "Russisch",
        ["uk"] = "Ukrainisch",
        ["sq"] = "Albanisch",
        ["bg"] = "Bulgarisch",
        ["hr"] = "Kroatisch",
        ["sr"] = "Serbisch",
        ["bs"] = "Bosnisch",
        ["mk"] = "Mazedonisch",
        ["sl"] = "Slowenisch",
        ["el"] = "Griechisch",
        ["ro"] = "Rumänisch",
        ["hu"] = "Ungarisch",
        ["cs"] = "Tschechisch",
        ["sk"] = "Slowakisch",
        ["sv"] = "Schwedisch",
        ["no"] = "Norwegisch",
        ["nb"] = "Norwegisch",
        ["da"] = "Dänisch",
        ["fi"] = "Finnisch",
        ["is"] = "Isländisch",
        ["hi"] = "Hindi",
        ["ur"] = "Urdu",
        ["bn"] = "Bengalisch",
        ["pa"] = "Panjabi",
        ["ta"] = "Tamil",
        ["te"] = "Telugu",
        ["ku"] = "Kurdisch",
        ["he"] = "Hebräisch",
        ["zh"] = "Chinesisch",
        ["ja"] = "Japanisch",
        ["ko"] = "Koreanisch",
        ["th"] = "Thailändisch",
        ["vi"] = "Vietnamesisch",
        ["id"] = "Indonesisch",
        ["ms"] = "Malaiisch",
        ["tl"] = "Filipino",
        ["lt"] = "Litauisch",
        ["lv"] = "Lettisch",
        ["et"] = "Estnisch",
        ["ka"] = "Georgisch",
        ["hy"] = "Armenisch",
        ["az"] = "Aserbaidschanisch",
        ["kk"] = "Kasachisch",
        ["uz"] = "Usbekisch",
        ["be"] = "Belarussisch",
        ["am"] = "Amharisch",
        ["so"] = "Somali",
        ["sw"] = "Suaheli",
        ["af"] = "Afrikaans",
    };

    /// <summary>
    /// Language (ISO 639-1) for a country code: fixed mapping, otherwise derived from the country culture.
    /// Null if no language can be derived.
    /// </summary>
    public static string? Language(string? countryCode)
    {
        // Null, empty and whitespace-only codes yield no language.
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            return null;
        }

        // The fixed map is checked first so its choices (e.g. "BE" to "nl", "LU" to "fr") override
        // whatever the culture list would derive.
        if (CountryLanguage.TryGetValue(countryCode, out var mapped))
        {
            return mapped;
        }

        // Codes not in the fixed map and not two letters (region codes such as "ARAB" are handled
        // above) cannot be matched against a culture region, so they yield null.
        if (countryCode.Length != 2)
        {
            return null;
        }

        // Culture names end in "-" plus the region, so a two-letter code such as "FR" matches
        // "fr-FR" and any other culture with that region; cultures whose language code is not two
        // letters are dropped.
        var cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Where(c => c.Name.EndsWith("-" + countryCode, StringComparison.OrdinalIgnoreCase))
            .Select(c => c.TwoLetterISOLanguageName)
            .Where(c => c.Length == 2)
            .ToArray();

        // Several cultures can share a country, and an English culture may be among them, so a
        // non-English language wins over English and English is used only if nothing else matches,
        // e.g. a country with both "en" and a local culture yields the local code.
        return cultures.FirstOrDefault(c => c != "en") ?? cultures.FirstOrDefault();
    }

    /// <summary>
    /// Distinct language entries from a list of country codes, ordered German, then English, then by language name. For
    /// German, English and Arabic the flag country is the conventional one (DE, GB, SA); for other languages it is the
    /// first country code mapped to them.
    /// </summary>
    public static MediaLanguage[] FromCountries(IEnumerable<string> countryCodes)
    {
        var distinct = new Dictionary<string, MediaLanguage>(StringComparer.OrdinalIgnoreCase);
        foreach (var countryCode in countryCodes)
        {
            var language = Language(countryCode);
            // Only the first country per language is kept, so the flag of a non-conventional
            // language comes from its first country in input order; duplicates and countries
            // without a language are skipped.
            if (language != null && !distinct.ContainsKey(language))
            {
                distinct[language] = new MediaLanguage(language, Flag(language, countryCode));
            }
        }

        // German sorts first, English second, and the rest by display name, so the order follows
        // the current UI language through Name.
        return distinct.Values
            .OrderBy(l => l.Code == "de" ? 0 : l.Code == "en" ? 1 : 2)
            .ThenBy(l => Name(l.Code), StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Country code of a language's flag: conventional flag country for German, English and Arabic, otherwise the
    /// given country code (or empty if not two letters).
    /// </summary>
    private static string Flag(string language, string country) =>
        language switch
        {
            "de" => "DE",
            "en" => "GB",
            "ar" => "SA",
            _ => country.Length == 2 ? country : "",
        };

    /// <summary>
    /// Language's name for display: in the German UI the German name if known, otherwise the capitalized native name;
    /// in the English UI the English name. Falls back to the code for unknown codes.
    /// </summary>
    public static string Name(string code)
    {
        // The German table is consulted only in the German UI; the English UI always goes through
        // the culture's English name.
        if (!Loc.English && GermanNames.TryGetValue(code, out var german))
        {
            return german;
        }

        // GetCultureInfo throws CultureNotFoundException for codes it does not know, so the raw
        // code is shown instead.
        try
        {
            var culture = CultureInfo.GetCultureInfo(code);
            // Native names can start lower-case; only the first character is upper-cased, and an
            // empty native name falls back to the code.
            return Loc.English
                ? culture.EnglishName
                : culture.NativeName.Length > 0
                  ? char.ToUpper(culture.NativeName[0], CultureInfo.CurrentCulture) + culture.NativeName[1..]
                  : code;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    /// <summary>
    /// Country code for a language's flag: conventional flag country for common languages, otherwise the
    /// language code when it is itself a country code (or empty if none fits).
    /// </summary>
    public static string FlagCountry(string language) =>
        language switch
        {
            "de" => "DE",
            "en" => "GB",
            "ar" => "SA",
            "fr" => "FR",
            "es" => "ES",
            "it" => "IT",
            "tr" => "TR",
            "nl" => "NL",
            "pl" => "PL",
            "pt" => "PT",
            _ => Language(language.ToUpperInvariant()) == language ? language.ToUpperInvariant() : "",
        };
}
