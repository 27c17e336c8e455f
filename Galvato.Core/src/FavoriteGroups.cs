namespace Galvato.Core;

/// <summary>Channel/favorite group naming. Groups are bookmark metadata,
/// never provider-playlist data (which is read-only).</summary>
public static class FavoriteGroups
{
    /// <summary>The list/picker name: the bookmark's own group, or the
    /// channel's playlist group when unbookmarked.</summary>
    public static string Name(Channel channel, IReadOnlyDictionary<string, string>? groups) =>
        groups != null && groups.TryGetValue(channel.Url, out string? group) ? "★ " + group : channel.Group;

    public static string ValidateName(string name)
    {
        name = name.Trim();
        // The length is checked after trimming, so whitespace-only names are rejected; control
        // characters include line breaks.
        if (name.Length is < 1 or > 60 || name.Any(char.IsControl))
        {
            throw new InvalidDataException("Gruppenname: 1 bis 60 Zeichen ohne Zeilenumbrüche.");
        }
        return name;
    }

    /// <summary>Assigns (a trimmed, already valid name) or, with null,
    /// ungroups each source in one go with an existing name match taking
    /// precedence for spelling.</summary>
    public static Dictionary<string, string> Assign(IReadOnlyDictionary<string, string>? existing, IEnumerable<string> urls, string? group)
    {
        // A fresh ordinal-keyed copy is returned, and the existing dictionary is never changed.
        var result = new Dictionary<string, string>(existing ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        if (group != null)
        {
            group = ValidateName(group);
            // A case-insensitive match with an existing group reuses its spelling, so "news" joins
            // an existing "News" group.
            group = result.Values.FirstOrDefault(value => string.Equals(value, group, StringComparison.CurrentCultureIgnoreCase)) ?? group;
        }

        foreach (string url in urls)
        {
            if (group == null)
            {
                // Removing a URL that has no group is a no-op.
                result.Remove(url);
            }
            else
            {
                result[url] = group;
            }
        }

        return result;
    }
}
