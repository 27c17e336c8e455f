using System.Globalization;

namespace Galvato.App;

/// <summary>
/// Matches track languages against a saved preference: a two-letter code such as "de", or
/// "name:" plus the track name for tracks without a language.
/// </summary>
internal static class LanguageSelection
{
    /// <summary>ISO 639-2/B codes that differ from the 639-2/T codes .NET knows.</summary>
    private static readonly Dictionary<string, string> Bibliographic = new(StringComparer.Ordinal)
    {
        ["ger"] = "de", ["fre"] = "fr", ["dut"] = "nl", ["chi"] = "zh", ["cze"] = "cs", ["gre"] = "el",
        ["per"] = "fa", ["rum"] = "ro", ["slo"] = "sk", ["alb"] = "sq", ["arm"] = "hy", ["baq"] = "eu",
        ["bur"] = "my", ["geo"] = "ka", ["ice"] = "is", ["mac"] = "mk", ["mao"] = "mi", ["may"] = "ms",
        ["tib"] = "bo", ["wel"] = "cy",
    };

    private static readonly Lazy<Dictionary<string, string>> Cultures = new(() =>
    {
        var codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
        {
            var code = culture.TwoLetterISOLanguageName;
            if (code.Length != 2) continue;
            codes.TryAdd(culture.ThreeLetterISOLanguageName, code);
            codes.TryAdd(culture.EnglishName, code);
        }
        return codes;
    });

    /// <summary>No preference matches nothing, so the provider's default track stays.</summary>
    public static bool Matches(string? preferred, string? language, string? name)
    {
        if (string.IsNullOrEmpty(preferred)) return false;
        if (preferred.StartsWith("name:", StringComparison.Ordinal)) return preferred[5..] == name;
        var code = Normalize(language);
        return code.Length > 0 && code == Normalize(preferred);
    }

    /// <summary>
    /// Lower-case two-letter code, e.g. "deu", "ger", "de-DE" and "German" give "de"; unknown
    /// values stay as they are and undetermined ones give "".
    /// </summary>
    public static string Normalize(string? language)
    {
        var code = language?.Trim().ToLowerInvariant() ?? "";
        if (code is "und" or "mul" or "mis" or "zxx") return "";
        code = code.Split('-', '_')[0];
        if (code.Length <= 2) return code;
        return Bibliographic.GetValueOrDefault(code) ?? Cultures.Value.GetValueOrDefault(code) ?? code;
    }
}
