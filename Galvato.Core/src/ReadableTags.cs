/*
 * Rewrites runs of superscript and modifier-letter characters as bracketed plain uppercase tags
 * and leaves the rest of the text untouched. Apply scans for runs with IsSmall and passes each run
 * of two or more characters to Plain, which normalizes and uppercases it. Apply also adds spacing
 * around each bracket. Text with no such character is returned as the same instance.
 */
using System.Text;

namespace Galvato.Core;

/// <summary>Compact superscript tags rendered more legibly.</summary>
public static class ReadableTags
{
    public static string Apply(string text)
    {
        var start = FirstSmall(text);
        if (start < 0) return text;

        var result = new StringBuilder(text.Length + 8);
        result.Append(text, 0, start);
        for (var index = start; index < text.Length;)
        {
            if (!IsSmall(text[index]))
            {
                result.Append(text[index++]);
                continue;
            }

            var tagStart = index;
            // A '/' or superscript minus joins the run only when another small character follows
            // it, so a trailing slash stays outside the tag.
            while (index < text.Length && (IsSmall(text[index]) ||
                ((text[index] == '/' || text[index] == '⁻') &&
                    index + 1 < text.Length && IsSmall(text[index + 1])))) index++;
            var raw = text[tagStart..index];
            // A lone small character such as a single ² is kept as it is; only runs of two or more
            // become tags.
            if (raw.Length < 2)
            {
                result.Append(raw);
                continue;
            }
            // A space separates the tag from its neighbours unless a bracket, parenthesis, space
            // or comma already does, so "x²³y" becomes "x [23] y".
            if (result.Length > 0 &&
                result[^1] is not (' ' or '(' or '['))
                result.Append(' ');
            result.Append('[').Append(Plain(raw)).Append(']');
            if (index < text.Length && text[index] is not (' ' or ')' or ',' or ']'))
                result.Append(' ');
        }
        return result.ToString();
    }

    private static int FirstSmall(string text)
    {
        for (var index = 0; index < text.Length; index++)
            if (IsSmall(text[index])) return index;
        return -1;
    }

    private static bool IsSmall(char c) =>
        c is >= '\u1d2c' and <= '\u1d6a' or >= '\u1d9b' and <= '\u1dbf' or
            >= '\u2070' and <= '\u207a' or >= '\u207c' and <= '\u209c' or '\u2c7d' or
            >= '\u02b0' and <= '\u02b8' or >= '\u02e0' and <= '\u02e4' or '¹' or '²' or '³';

    private static string Plain(string word)
    {
        var output = new StringBuilder(word.Length + 1);
        // NFKC turns superscript forms into ordinary characters; the switch maps characters that
        // stay special afterwards (the minus sign and the listed small capitals) to ASCII.
        foreach (var value in word.Normalize(NormalizationForm.FormKC))
            output.Append(value switch
            {
                '\u2212' => '-',
                'ɪ' or 'Ɪ' => 'I',
                'ɴ' => 'N',
                'ʟ' => 'L',
                'ᴜ' => 'U',
                _ => char.ToUpperInvariant(value)
            });
        var result = output.ToString();
        // A digit directly before a trailing FPS gets a space, so "60FPS" becomes "60 FPS".
        if (result.EndsWith("FPS", StringComparison.Ordinal) && result.Length > 3 && char.IsAsciiDigit(result[^4]))
            result = result[..^3] + " FPS";
        return result;
    }
}
