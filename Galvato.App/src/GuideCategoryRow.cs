/*
 * Builds the display values for a guide category row from its name through ChannelCountries, with
 * InferredCountry as the fallback country.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Galvato.Core;

namespace Galvato.App;

public sealed record GuideCategoryRow(string Name, int Count, bool Expanded, string InferredCountry = "")
{
    /// <summary>
    /// Entries are keyed by array identity rather than contents and go away once that array is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<GuideChannel[], Country> Countries = [];

    private sealed record Country(string Code);

    public string DisplayName
        => ChannelCountries.GroupDisplayName(Name, CountryCode).TrimStart('|', ' ');

    public string CountryCode
    {
        // An empty code from the name falls back to InferredCountry.
        get
            => ChannelCountries.Display(Name, null).Code is { Length: > 0 } code ? code : InferredCountry;
    }

    /// <summary>
    /// El país común de los miembros de un grupo de categoría; memoizado por grupo.
    /// </summary>
    public static string CommonCountry(GuideChannel[] members)
        => Countries.GetValue(members, rows
            => new Country(ChannelCountries.CommonCode(rows.Select(row => row.Channel)))).Code;

    /// <summary>
    /// Uses current-culture grouping, so 1234 shows as "1,234" under en-US.
    /// </summary>
    public string CountText => Count.ToString("N0");

    /// <summary>
    /// Collapsed rows turn the arrow a quarter-turn.
    /// </summary>
    public double ArrowAngle => Expanded ? 0 : -90;
}
