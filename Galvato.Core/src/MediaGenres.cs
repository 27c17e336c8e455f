/*
 * Maps free-text genre fields in any of the listed languages to canonical English keys, and turns
 * those keys into localized labels and filter facets. Key normalizes a field first. Resolve then
 * tries the whole text, each separator-delimited part and finally the longest matching word
 * sequences against Aliases, which is built from Known. Results are cached per exact input string
 * in Resolved, shared by all threads, which stops taking new entries once it holds 20,000.
 * Available and Matches read each title's CanonicalGenres instead of resolving again.
 */
using System.Collections.Concurrent;

namespace Galvato.Core;

/// Schlanke Laufzeit-Metadaten: deutsche, englische und fremdsprachige
/// Aliase werden kompakt ausgewertet und auf kanonische Genres normalisiert.
public static class MediaGenres
{
    /// <summary>
    /// Each row holds the canonical key, the German label and pipe-separated aliases. The key and
    /// German label are added as aliases automatically, and when two rows share an alias the
    /// earlier row wins.
    /// </summary>
    private static readonly (string Key, string De, string Aliases)[] Known =
    [
        ("Action","Action","action|akcja|acción|accion|azione|ação|acao|akcija|aksiyon|actie|حركة|أكشن|اکشن|экшн|боевик|אקשן|δράση"),
        ("Adventure","Abenteuer","adventure|aventure|abenteuer|przygoda|aventura|avventura|avontuur|äventyr|eventyr|avantura|macera|مغامرة|ماجراجویی|приключения|הרפתקאות|περιπέτεια"),
        ("Animation","Animation","animation|animacja|animación|animacion|animazione|animação|animacao|animatie|animerat|animeret|animasyon|animacija|zeichentrick|trickfilm|cartoon|رسوم متحركة|كرتون|انیمیشن|мультфильм|анимация|אנימציה|κινούμενα σχέδια"),
        ("Biography","Biografie","biography|biografie|biografia|biografía|biographie|biyografi|سيرة ذاتية|بیوگرافی|биография"),
        ("Comedy","Komödie","comedy|comédie|comedie|komödie|komedia|comedia|commedia|comédia|komedie|komedi|komedija|humor|humour|sitcom|sitkom|كوميديا|كوميدي|کمدی|طنز|комедия|קומדיה|κωμωδία"),
        ("Crime","Krimi","crime|krimi|kriminal|kryminał|crimen|crimine|misdaad|brott|kriminalitet|suç|policier|جريمة|پلیسی|جنایی|криминал|детектив|פשע|αστυνομική"),
        ("Documentary","Dokumentation","documentary|docu|doku|documentaire|dokumentation|dokumentarfilm|dokumentalny|documental|documentario|documentário|dokumentär|dokumentar|dokumentarni|belgesel|وثائقي|مستند|документальный|תיעודי|ντοκιμαντέρ"),
        ("Drama","Drama","drama|drame|dramat|dramma|dram|دراما|درام|драма|דרמה|δράμα"),
        ("Family","Familie","family|familie|familial|familijny|familia|famiglia|família|familj|aile|عائلي|خانوادگی|семейный|משפחה|οικογενειακή"),
        ("Fantasy","Fantasy","fantasy|fantastique|fantasía|fantasia|fantasi|fantastyka|فانتازيا|فانتزی|фэнтези|פנטזיה|φαντασίας"),
        ("History","Geschichte","history|histoire|geschichte|historia|historisch|storia|história|tarih|تاريخي|تاريخ|تاریخی|история|היסטוריה|ιστορική"),
        ("Horror","Horror","horror|épouvante|epouvante|terror|orrore|grusel|korku|رعب|ترسناک|ужасы|אימה|τρόμου"),
        ("Kids","Kinder","kids|kinder|enfants|niños|bambini|barn|børn|dzieci|çocuk|أطفال|کودک|детский|ילדים"),
        ("Music","Musik","music|musik|musique|muzyka|música|musica|muziek|müzik|موسيقى|موسیقی|музыка|מוזיקה"),
        ("Mystery","Mystery","mystery|mystère|mystere|mysterie|mysterium|mystik|misterio|mistero|mistério|tajemnica|misterija|gizem|غموض|معمایی|мистика|תעלומה|μυστηρίου"),
        ("News","Nachrichten","news|nachrichten|actualités|noticias|notizie|nyheter|أخبار|اخبار|новости|חדשות"),
        ("Politics","Politik","politics|politik|politique|polityczny|polityka|política|politica|politiek|politika|siyaset|سياسة|سیاسی|политика"),
        ("Reality-TV","Reality-TV","reality|reality-tv|reality tv|reality show|téléréalité|verklighet|virkelighed|realiteit|واقع|تلفزيون الواقع|реалити-шоу"),
        ("Romance","Romanze","romance|romanze|romantik|romantisch|liebesfilm|romantique|romans|romántico|romantico|romantiek|رومانسي|رومانسية|عاشقانه|мелодрама|רומנטיקה|ρομαντική"),
        ("Sci-Fi","Science-Fiction","sci-fi|science fiction|science-fiction|scifi|fantascienza|ciencia ficción|ficção científica|خيال علمي|علمی تخیلی|фантастика|нф|מדע בדיוני|επιστημονικής φαντασίας"),
        ("Soap","Soap","soap|soap opera|telenovela|såpa|sæbeopera|feuilleton|أوبرا صابونية|мыльная опера"),
        ("Sport","Sport","sport|sports|deporte|sportivo|esporte|spor|رياضة|ورزشی|спорт"),
        ("Talk-Show","Talkshow","talk|talk show|talk-show|talkshow|حوار|تاک شو|ток-шоу"),
        ("Game-Show","Spielshow","game show|game-show|gameshow|spielshow|quiz|مسابقات"),
        ("Thriller","Thriller","thriller|triler|suspense|gerilim|إثارة|تشويق|هیجان انگیز|триллер|מותחן|θρίλερ"),
        ("War","Krieg","war|krieg|guerre|wojenny|wojna|guerra|oorlog|krig|rat|savaş|حرب|جنگی|военный|מלחמה|πολεμική"),
        ("Western","Western","western|västern|vestern|غربي|وسترن|вестерн|מערבון"),
    ];

    private static readonly Dictionary<string, string> Labels =
        Known.ToDictionary(g => g.Key, g => g.De, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only keys whose English label differs from the key need an entry, because Label falls back
    /// to the key itself.
    /// </summary>
    private static readonly Dictionary<string, string> EnglishLabels = new(StringComparer.OrdinalIgnoreCase)
    { ["Sci-Fi"] = "Science fiction", ["Talk-Show"] = "Talk show", ["Game-Show"] = "Game show" };

    /// <summary>
    /// Every alias passes through Key, so lookups compare normalized text ordinally.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = Known
        .SelectMany(g => g.Aliases.Split('|').Concat([g.Key.ToLowerInvariant(), g.De.ToLowerInvariant()]).Select(a => (Alias: Key(a), g.Key)))
        .DistinctBy(a => a.Alias, StringComparer.Ordinal)
        .ToDictionary(a => a.Alias, a => a.Key, StringComparer.Ordinal);
    /// <summary>
    /// Keyed ordinally by the raw field text, so differing case or spacing creates separate
    /// entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string[]> Resolved = new(StringComparer.Ordinal);
    private static readonly char[] Separators = [',', '،', '|', '.', '/', ';', '·'];

    public const int MinimumUnknownTitles = 100;

    /// Der eine gemeinsame kanonische Schlüssel für Suche, Filter und Statistik;
    /// bekannte englische Begriffe und lokale Labels werden angeglichen.
    public static string Canonical(string value) => Canonicals(value) is { Length: >= 1 } all ? all[0] : "";
    /// Alle kanonischen Genres eines vollständigen Feldes. Wiederholtes Suchen,
    /// Filtern und Sortieren großer Xtream-Quellen bleibt eine kleine Lookup-Arbeit.
    public static string[] Canonicals(string value)
        => Resolved.TryGetValue(value, out var found) ? found
        : Resolved.Count >= 20_000 ? Resolve(value) : Resolved.GetOrAdd(value, Resolve);

    /// Rein visuelle Kennung für feste Genres; alle anderen bleiben wörtlich.
    public static string Label(string value)
    {
        // Example: "Science Fiction" resolves to Sci-Fi, shown as Science-Fiction in German and
        // Science fiction in English; an unresolved value is returned exactly as passed in.
        var canonical = Canonical(value);
        if (!Labels.TryGetValue(canonical, out var label)) return value;
        return Loc.English ? EnglishLabels.GetValueOrDefault(canonical, canonical) : label;
    }

    /// Facetten aus den vorberechneten kanonischen Genres der Titel; unbekannte
    /// Genres erscheinen erst ab MinimumUnknownTitles Titeln.
    public static string[] Available(IEnumerable<OnDemandTitle> titles)
    {
        // Case-insensitive counting merges keys that differ only in case. A known genre appears
        // with a single title, while an unknown one needs MinimumUnknownTitles.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var title in titles)
            foreach (var genre in title.CanonicalGenres) counts[genre] = counts.GetValueOrDefault(genre) + 1;
        // Sorting by the displayed label in the current culture makes the order follow the UI
        // language.
        return counts.Where(p => Labels.ContainsKey(p.Key) || p.Value >= MinimumUnknownTitles)
            .Select(p => p.Key)
            .OrderBy(Label, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// Ohne Genre passt jeder Titel; sonst zählt der kanonische Schlüssel.
    public static bool Matches(OnDemandTitle title, string? genre)
        => genre is null || title.CanonicalGenres.Any(c => c.Equals(genre, StringComparison.OrdinalIgnoreCase));

    private static string[] Resolve(string value)
    {
        // A field that is empty after normalization, such as whitespace only, yields no genres,
        // which Canonical turns into an empty string.
        var key = Key(value);
        if (key.Length == 0) return [];
        if (Lookup(key) is { } whole) return [whole];
        var found = new List<string>();
        // Each part is looked up whole first; only parts that miss are scanned word by word.
        foreach (var part in key.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Lookup(part) is { } canonical) found.Add(canonical);
            else
            {
                // Manche Plattformen benennen Genres ganz ohne Trenner, etwa „Horror Thriller“.
                var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Greedy longest match: at each word, try the longest remaining phrase and shrink
                // it. A hit skips the matched words; no hit skips one word. Example "horror
                // thriller": the full phrase misses, "horror" hits at i=0, then "thriller" at i=1,
                // giving Horror and Thriller.
                for (var i = 0; i < words.Length;)
                {
                    var taken = words.Length - i;
                    for (; taken > 0; taken--)
                        if (Lookup(string.Join(' ', words, i, taken)) is { } phrase)
                        {
                            found.Add(phrase);
                            break;
                        }
                    // taken is 0 when nothing matched, so Math.Max guarantees progress.
                    i += Math.Max(taken, 1);
                }
            }
        }
        // Duplicates from several parts collapse. If nothing matched, the trimmed original text
        // becomes the single genre rather than the lowercased key, so unknown genres keep their
        // spelling.
        return found.Count > 0 ? [.. found.Distinct()] : [value.Trim()];
    }

    /// <summary>
    /// On a miss, a key longer than two characters that starts with either listed character is
    /// retried without that first character.
    /// </summary>
    private static string? Lookup(string key)
        => Aliases.TryGetValue(key, out var canonical) ? canonical
        : key.Length > 2 && key[0] is '\u05D5' or '\u0648' && Aliases.TryGetValue(key[1..], out canonical) ? canonical : null;

    private static string Key(string value)
    {
        var text = value.Trim();
        // NFKC normalization runs only when a non-ASCII character is present, so pure ASCII input
        // skips it.
        foreach (var c in text)
            if (c > 127) { text = text.Normalize(System.Text.NormalizationForm.FormKC); break; }
        var builder = new System.Text.StringBuilder(text.Length);
        var gap = false;
        foreach (var c in text)
        {
            // Whitespace runs collapse to one space. Leading ones are dropped because gap stays
            // false while the builder is empty, and trailing ones because a space is only written
            // before a following character. Example: "  Science   Fiction " becomes "science
            // fiction".
            if (char.IsWhiteSpace(c)) { gap = builder.Length > 0; continue; }
            // Characters in this range and the single listed one are dropped, so text with or
            // without them yields the same key.
            if (c is >= '\u064B' and <= '\u0652' or '\u0640') continue;
            if (gap) { builder.Append(' '); gap = false; }
            builder.Append(char.ToLowerInvariant(c));
        }
        return builder.ToString();
    }
}
