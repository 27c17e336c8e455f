namespace Galvato.Core;

/// <summary>
/// Small value helpers for user-assigned category names. Source metadata is never mutated
/// here.
/// </summary>
public static class CategoryNames
{
    /// <summary>
    /// A blank stored alias counts as no alias.
    /// </summary>
    public static string? Find(IReadOnlyDictionary<string, string>? names, string category) =>
        names != null && names.TryGetValue(category, out string? name) &&
            !string.IsNullOrWhiteSpace(name) ? name : null;
    public static string Validate(string name)
    {
        name = name.Trim();
        // The name is checked after trimming. char.IsControl rejects line breaks and tabs as well.
        if (name.Length is < 1 or > 80 || name.Any(char.IsControl)) throw
            new InvalidDataException("Kategoriename: 1 bis 80 Zeichen ohne Zeilenumbrüche.");
        return name;
    }
    public static Dictionary<string, string> Set(
        IReadOnlyDictionary<string, string>? names, string category, string? name)
    {
        // The result is a copy with ordinal keys, and the input dictionary is left unchanged.
        var result = new Dictionary<string, string>(
            names ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        if (name != null) name = Validate(name);
        // An alias equal to the provider name or its display name is removed, so only real renames
        // are stored.
        if (name == null || name == category || name ==
            ChannelCountries.Display(category).Display.TrimStart('|', ' '))
            result.Remove(category);
        else result[category] = name;
        return result;
    }
    /// <summary>A search hit on the provider string and its effective alias is the same.</summary>
    public static string SearchText(
        IReadOnlyDictionary<string, string>? names, string category) =>
        Find(names, category) is { } name ? category + " " + name : category;
}
