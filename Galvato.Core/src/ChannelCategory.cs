/*
 * Immutable view model for one channel group header that derives its country, display name and
 * label text from the stored fields.
 */
namespace Galvato.Core;

public sealed record ChannelCategory(string Name, int Count,
    bool IsExpanded, bool IsPinned = false, string InferredCountry = "")
{
    public double ArrowAngle => IsExpanded ? 0 : -90;

    /// <summary>
    /// A country recognised in the group name wins over InferredCountry.
    /// </summary>
    public string CountryCode =>
        ChannelCountries.Display(Name).Code is { Length: > 0 } code ? code
            : InferredCountry;

    /// <summary>
    /// A custom name gets the "| " prefix only when a country is known.
    /// </summary>
    public string DisplayName => CustomName is null
        ? ChannelCountries.GroupDisplayName(Name, CountryCode)
        : (CountryCode.Length > 0 ? "| " : "") + CustomName;

    public string? CustomName { get; init; }

    // Anzeige ohne Playlist-Trennzeichen.
    public string VisibleDisplayName => DisplayName.TrimStart('|', ' ');

    public string CountText => Count.ToString("N0");

    public string Label => Loc.T(
        $"{CustomName ?? Name} · {CountText} Sender{(IsPinned ? " · Angepinnt" : "")}"
    );
}
