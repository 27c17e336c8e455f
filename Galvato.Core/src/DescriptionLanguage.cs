using System.Globalization;

namespace Galvato.Core;

/// <summary>
/// Useful result of a Catalog request.
/// </summary>
/// <param name="Titles">Matching titles.</param>
/// <param name="HasMore">More results are available.</param>
public sealed record DiscoveryPage(OnDemandTitle[] Titles, bool HasMore, int NextOffset = 0, int? TitleMatches = null)
{
    /// <summary>Titles whose name matches the search.</summary>
    public OnDemandTitle[] Named => Titles[..Math.Min(Titles.Length, TitleMatches ?? Titles.Length)];
    /// <summary>Titles found through cast, director, or writer only.</summary>
    public OnDemandTitle[] Credited => Titles[Math.Min(Titles.Length, TitleMatches ?? Titles.Length)..];
}

/// <summary>
/// Identifies a language from plain text without retaining its contents.
/// </summary>
public static class DescriptionLanguage
{
    /// <summary>Language code for German text.</summary>
    public const string German = "de";
    /// <summary>Language code for English text.</summary>
    public const string English = "en";
    /// <summary>Language code for text from an unsupported alphabet.</summary>
    public const string Other = "other";
    /// <summary>
    /// Duplicate words in a list collapse, so each distinct word counts once per token matched.
    /// </summary>
    private static HashSet<string> Words(string words) => new(
        words.Split(' ', StringSplitOptions.RemoveEmptyEntries),
        StringComparer.Ordinal);

    private static readonly (string Language, HashSet<string> Words)[] Languages = [
        (German, Words("der das und ist nicht mit sich ein eine einen einem einer dem den des zu auf für von im wird werden auch nach bei aus wie noch muss seine sein seinen seiner ihr ihre ihren ihm doch über vor durch sich wieder nur schon kann können dass wenn aber oder um sind hat haben wurde")),
        (English, Words("the and of to his her with that for on are be by from their who when this into after has have its they them he she which while must about only been will can")),
        ("nl", Words("de het een en van niet met zijn voor op dat te ook om aan bij naar hij zij ze wordt worden haar hem nog moet wat door over tijdens zich maar wel waar hun kan kunnen deze dit waarom")),
        ("fr", Words("le la les et est une des du pour dans qui que sur pas avec au son sa ses leur mais elle il lui aux ce cette sont")),
        ("es", Words("el los las y es una del para con que por su se lo como pero sus al más está son tiene")),
        ("it", Words("il gli è una del della per con che non si sono della nel alla suo sua dei le ma anche")),
        ("tr", Words("ve bir bu için ile olan da de çok daha kadar onun ama gibi")),
        ("pl", Words("i w na z się że do nie jest jak po ale jego jej od przez")),
    ];

    /// <summary>
    /// Returns the probable language of plain text.
    /// </summary>
    /// <param name="text">Text to inspect.</param>
    /// <returns>A language code, empty when unsure, or <see cref="Other"/> outside Latin letters.</returns>
    public static string Detect(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        // Letters at code point 592 and above fall outside the Latin ranges this detector scores;
        // text where they outnumber Latin letters is reported as Other before any word matching.
        var outside = text.Count(c => char.IsLetter(c) && c >= 592);
        var latin = text.Count(c => char.IsLetter(c) && c < 592);
        if (outside > latin)
            return Other;
        var tokens = Tokens(text).ToArray();
        // A score is the number of tokens found in a language's word list, so repeated words count
        // each time they occur.
        var scores = Languages.Select(language => (Language: language.Language, Score: tokens.Count(language.Words.Contains)))
            .OrderByDescending(score => score.Score)
            .ToArray();
        // The lists overlap (for example "de" is listed for Dutch and Turkish), so a tie leaves
        // the answer unsure.
        var best = scores[0];
        // The winner needs at least two hits and one and a half times the runner-up: scores 3 and
        // 2 give a language, 3 and 3 or 1 and 0 give empty.
        return best.Score >= 2 && best.Score >= scores[1].Score * 1.5 ? best.Language : "";
    }

    /// <summary>Checks text for probable German.</summary>
    public static bool IsGerman(string text) => Detect(text) == German;
    /// <summary>Checks text for probable English.</summary>
    public static bool IsEnglish(string text) => Detect(text) == English;
    /// <summary>Checks whether a title needs a better German description.</summary>
    /// <param name="text">Existing description.</param>
    /// <returns>True when text is empty or clearly not German.</returns>
    public static bool NeedsGerman(string text) => string.IsNullOrWhiteSpace(text) || Detect(text) is { Length: > 0 } language && language != German;
    /// <summary>Chooses the preferred description language.</summary>
    /// <param name="provider">Description from the catalog.</param>
    /// <param name="german">Available German description.</param>
    /// <param name="english">Supplementary description.</param>
    /// <returns>German text first, then English, then the supplied or unsure text.</returns>
    public static string Choose(string provider, string german, string english)
    {
        if (IsGerman(provider))
            return provider;
        if (IsGerman(german))
            return german;
        // With an empty provider text, English is used when present, otherwise the empty provider
        // text is returned unchanged.
        if (string.IsNullOrWhiteSpace(provider))
            return string.IsNullOrWhiteSpace(english) ? provider : english;
        // Provider text that is English or undetermined is kept over the supplementary text;
        // English replaces it only when the provider text is in another detected language.
        return IsEnglish(provider) || Detect(provider).Length == 0 ? provider : IsEnglish(english) ? english : provider;
    }

    private static IEnumerable<string> Tokens(string text)
    {
        var start = -1;
        // Running one step past the end flushes a word that ends the text.
        for (var index = 0; index <= text.Length; index++)
        {
            var letter = index < text.Length && char.IsLetter(text[index]);
            if (letter && start < 0)
                start = index;
            else if (!letter && start >= 0)
            {
                // Invariant lower-casing matches the lower-case word lists in any user culture.
                yield return text[start..index].ToLower(CultureInfo.InvariantCulture);
                start = -1;
            }
        }
    }
}
