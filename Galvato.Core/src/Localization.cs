/*
 * Translates interface text between German and English using two catalogs built once from an
 * embedded tab-separated resource, where each line pairs a German phrase with its English
 * counterpart. A lookup tries an exact match, then a case-insensitive match for upper-case text,
 * then a cached result, then placeholder patterns such as {0}, then splitting on separators.
 * Captured values and split parts are translated recursively up to depth three. SetLanguage
 * switches a static flag that T, F and ToCurrent read on every call.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Galvato.Core;

public static partial class Loc
{
    /// <summary>
    /// Lazy runs Load once, and every thread sees the same pair of catalogs.
    /// </summary>
    private static readonly Lazy<(Catalog German, Catalog English)> Catalogs = new(Load);
    /// <summary>
    /// Guards only the Cache dictionaries; the other catalog maps are filled during Load and only
    /// read afterwards.
    /// </summary>
    private static readonly object Sync = new();

    public static bool English { get; private set; }
    public static string Language => English ? "en" : "de";
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(English ? "en-US" : "de-DE");
    public static event Action? Changed;

    public static void SetLanguage(string? code)
    {
        // Any value other than a case-insensitive "en", including null, selects German.
        var next = string.Equals(code, "en", StringComparison.OrdinalIgnoreCase);
        // Changed fires only on an actual switch, so repeating the current language notifies no
        // one.
        if (next == English)
        {
            return;
        }

        English = next;
        Changed?.Invoke();
    }

    /// <summary>
    /// German mode returns the text as given, with null becoming empty, because source phrases are
    /// already German; English mode maps through the German-to-English catalog.
    /// </summary>
    public static string T(string? text)
        => !English || text is null ? text ?? "" : Translate(text, Catalogs.Value.German);

    /// <summary>
    /// Maps German source text and English catalog translations into the current language.
    /// </summary>
    public static string ToCurrent(string text)
        => Translate(text, English ? Catalogs.Value.German : Catalogs.Value.English);

    /// <summary>
    /// The format string is translated before values are inserted. A placeholder entry matches the
    /// literal "{0}" as a capture, and a capture with no letters comes back unchanged, so the
    /// English format keeps its slots.
    /// </summary>
    public static string F(string german, params object?[] values)
        => string.Format(Culture, T(german), values);

    /// <summary>German source phrases and their English translations.</summary>
    public static IReadOnlyDictionary<string, string> Entries => Catalogs.Value.German.Exact;

    private static string Translate(string text, Catalog catalog, int depth = 0)
    {
        // Text without letters, such as numbers or punctuation, returns unchanged and is never
        // cached.
        if (text.Length == 0 || !text.Any(char.IsLetter))
        {
            return text;
        }

        if (catalog.Exact.TryGetValue(text, out var exact))
        {
            return exact;
        }

        // Some interface text is shown in fixed upper case while source phrases are
        // sentence case. Accept only complete letter-case variants of known translations;
        // unknown upper-case data remains untouched.
        if (IsUpper(text) && catalog.Folded.TryGetValue(text, out var folded))
        {
            return folded.ToUpper(Culture);
        }

        // The lock is released between the lookup and the store, so two threads may translate the
        // same text at once and store equal results.
        lock (Sync)
        {
            if (catalog.Cache.TryGetValue(text, out var cached))
            {
                return cached;
            }
        }

        // When nothing applies, the text itself is cached, so strings with no translation are not
        // examined again.
        var translated = TranslatePattern(text, catalog, depth)
            ?? TranslateSegments(text, catalog, depth)
            ?? text;
        lock (Sync)
        {
            // Past 8192 entries the whole cache is dropped at once, which bounds memory for
            // generated strings.
            if (catalog.Cache.Count > 8192)
            {
                catalog.Cache.Clear();
            }

            catalog.Cache[text] = translated;
        }

        return translated;
    }

    private static string? TranslatePattern(string text, Catalog catalog, int depth)
    {
        IEnumerable<Pattern> candidates = catalog.Open;
        var prefix = PrefixKey(text);
        if (prefix.Length > 0 && catalog.Prefixed.TryGetValue(prefix, out var prefixed))
        {
            // Prefix buckets are more specific, but not always the longest cover for a string.
            // Keep the open patterns as fallback so the result does not depend on prefix order.
            candidates = prefixed.Concat(catalog.Open);
        }

        foreach (var pattern in candidates)
        {
            // The anchor is the pattern's longest literal piece, and this plain substring test
            // skips most patterns before any regex runs.
            if (pattern.Anchor.Length > 0 && !text.Contains(pattern.Anchor, StringComparison.Ordinal))
            {
                continue;
            }

            var match = pattern.Expression.Match(text);
            if (!match.Success)
            {
                continue;
            }

            // Each {n} in the template takes the group named after placeholder {n} in the source; a
            // missing group becomes empty, and captured text is translated in turn.
            return Placeholder().Replace(pattern.Template, placeholder =>
            {
                var index = int.Parse(placeholder.Groups[1].Value, CultureInfo.InvariantCulture);
                var group = match.Groups["p" + index.ToString(CultureInfo.InvariantCulture)];
                var value = group.Success ? group.Value : "";
                // Beyond depth three, captured values are inserted untranslated.
                return depth < 3 ? Translate(value, catalog, depth + 1) : value;
            });
        }

        return null;
    }

    private static string? TranslateSegments(string text, Catalog catalog, int depth)
    {
        // Shares the depth limit with pattern captures, so the two recursions together stay
        // bounded.
        if (depth >= 3)
        {
            return null;
        }

        // Generated status strings carry separators. Translate the parts separately and
        // keep untranslatable parts as they are.
        foreach (var separator in new[] { "\n", " · ", " – ", ": " })
        {
            if (!text.Contains(separator, StringComparison.Ordinal))
            {
                continue;
            }

            // Example: "Pausiert · 3 MB" splits into two parts; if only the first has a
            // translation, "3 MB" and the separator are kept as they are.
            var parts = text.Split(separator);
            var translated = parts.Select(part => Translate(part, catalog, depth + 1)).ToArray();
            // A separator is used only if some part changed; otherwise the next separator is
            // tried, in the listed order.
            if (!translated.SequenceEqual(parts, StringComparer.Ordinal))
            {
                return string.Join(separator, translated);
            }
        }

        return null;
    }

    /// <summary>
    /// Digits and punctuation count as non-lower, so "TV 2" qualifies, while a single character
    /// never does.
    /// </summary>
    private static bool IsUpper(string text)
        => text.Length > 1 && text.All(c => !char.IsLower(c));

    /// <summary>
    /// Takes at most 24 leading letters, and fewer than two gives an empty key: "Noch {0}" gives
    /// "Noch", and "{0} MB" gives "".
    /// </summary>
    private static string PrefixKey(string text)
    {
        var length = 0;
        while (length < text.Length && length < 24 && char.IsLetter(text[length]))
        {
            length++;
        }

        return length < 2 ? "" : text[..length];
    }

    private static (Catalog German, Catalog English) Load()
    {
        var german = new Catalog();
        var english = new Catalog();
        // Without the resource both catalogs stay empty, so every lookup returns its input.
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream("Galvato.Core.Translations.tsv");
        if (stream is null)
        {
            return (german, english);
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (reader.ReadLine() is { } line)
        {
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }

            var split = line.IndexOf('\t');
            // Skips lines with no tab, an empty German side or an empty English side; any later
            // tab stays in the English text.
            if (split <= 0 || split == line.Length - 1)
            {
                continue;
            }

            // Turns written \n and \t into real newline and tab characters, so multi-line entries
            // fit on one line.
            var de = Unescape(line[..split]);
            var en = Unescape(line[(split + 1)..]);
            // Each line feeds both directions; the reversed entry is what ToCurrent uses to map
            // English text back to German.
            Add(german, de, en);
            Add(english, en, de);
        }

        // Prefer the most specific literal match. Without this, a short fallback can win
        // solely because two patterns share the same start.
        foreach (var catalog in new[] { german, english })
        {
            // Sorts by descending literal length, so a pattern with 20 literal characters is tried
            // before one with 5 even when both match.
            catalog.Open.Sort(static (a, b) => b.Literal.CompareTo(a.Literal));
            foreach (var bucket in catalog.Prefixed.Values)
            {
                bucket.Sort(static (a, b) => b.Literal.CompareTo(a.Literal));
            }
        }

        return (german, english);
    }

    private static void Add(Catalog catalog, string source, string target)
    {
        // A source without placeholders becomes an exact entry, and TryAdd keeps the first line
        // when a phrase repeats.
        if (!Placeholder().IsMatch(source))
        {
            catalog.Exact.TryAdd(source, target);
            catalog.Folded.TryAdd(source, target);
            return;
        }

        // Splitting on the capturing group alternates literal text with placeholder digits,
        // starting and ending with a literal. "Noch {0} Min." yields "Noch ", "0" and " Min.", so
        // even indexes are literals.
        var parts = Placeholder().Split(source);
        var pattern = new StringBuilder("^");
        var literal = true;

        foreach (var part in parts)
        {
            if (literal)
            {
                pattern.Append(Regex.Escape(part));
            }
            else
            {
                // Each capture is lazy and named p plus the parsed number, so "{01}" becomes p1,
                // the same name TranslatePattern builds from the template.
                pattern.Append("(?<p")
                    .Append(int.Parse(part, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture))
                    .Append(">.*?)");
            }

            literal = !literal;
        }

        pattern.Append('$');
        var literalParts = parts.Where((_, index) => index % 2 == 0).ToArray();
        // An all-placeholder source has only empty literals, so its anchor is empty and the
        // Contains check is skipped.
        var anchor = literalParts.OrderByDescending(p => p.Length).First();
        // Matching times out after 50 ms, and Literal holds the summed literal length used as the
        // sort key.
        var entry = new Pattern(
            new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)),
            target,
            anchor,
            literalParts.Sum(p => p.Length));
        // Patterns that start with a literal word go into a bucket keyed by that word;
        // all others stay in the open list, which is filtered by anchor.
        var prefix = PrefixKey(source);
        // Example: "Noch {0} Min." is bucketed under "Noch", and a later lookup of "Noch 5 Min."
        // reaches that bucket through the same key.
        if (prefix.Length > 0 && literalParts[0].Length >= prefix.Length)
        {
            if (!catalog.Prefixed.TryGetValue(prefix, out var prefixed))
            {
                catalog.Prefixed[prefix] = prefixed = [];
            }

            prefixed.Add(entry);
            return;
        }

        catalog.Open.Add(entry);
    }

    private static string Unescape(string value)
        => value.Replace("\\n", "\n", StringComparison.Ordinal).Replace("\\t", "\t", StringComparison.Ordinal);

    [GeneratedRegex(@"\{(\d+)\}", RegexOptions.CultureInvariant)]
    private static partial Regex Placeholder();

    /// <summary>
    /// Template is the target text, whose {n} markers are filled from the matching groups.
    /// </summary>
    private sealed record Pattern(Regex Expression, string Template, string Anchor, int Literal);

    /// <summary>
    /// Exact compares ordinally, while Folded holds the same entries but ignores case. Prefixed and
    /// Open hold pattern entries, and Cache stores finished lookups.
    /// </summary>
    private sealed class Catalog
    {
        public readonly Dictionary<string, string> Exact = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Folded = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<Pattern>> Prefixed = new(StringComparer.Ordinal);
        public readonly List<Pattern> Open = [];
        public readonly Dictionary<string, string> Cache = new(StringComparer.Ordinal);
    }
}
