namespace Galvato.Core;

/// <summary>
/// Splits and joins comma-delimited region code lists, with ordinal semantics at every
/// boundary.
/// </summary>
public static class CountrySelection
{
    /// <summary>
    /// Parses a comma-delimited region code list. Null yields an empty set.
    /// </summary>
    public static HashSet<string> Codes(string? selection)
    {
        // Only null yields an empty set; an empty string splits into one empty code. Duplicates
        // collapse, and codes are kept untrimmed, so "de, at" holds " at".
        return selection is null
            ? []
            : selection.Split(',').ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Joins a region set into its canonical, duplicate-free delimited form.</summary>
    public static string? Encode(IEnumerable<string> codes)
    {
        // Ordinal sort makes the text independent of input order, so {"at","de"} and {"de","at"}
        // both encode as "at,de".
        var ordered = codes.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // An empty set encodes as null, and null parses back to an empty set.
        return ordered.Length == 0 ? null : string.Join(',', ordered);
    }
}
