/*
 * Holds one IMDb rating check: id, optional rating, poster, check time.
 */
namespace Galvato.Core
{
    public sealed record ImdbRatingEntry(string ImdbId, double? Rating, DateTimeOffset CheckedAtUtc, string? Poster = null,
        int Lookup = 0);
}
