/*
 * Reads release dates for on-demand titles and classifies titles as upcoming or released on a
 * given day. It falls back to the DiscoveryMatchIndex year when a title has no exact date.
 */
using System.Globalization;

namespace Galvato.Core;

/// <summary>Conservative release-date reading for on-demand titles.</summary>
public static class ReleaseDates
{
    /// <summary>
    /// Strings under 10 characters are rejected, so a bare year never parses; text without an
    /// offset is read as UTC.
    /// </summary>
    public static DateTimeOffset? Parse(string? value) =>
        value is { Length: >= 10 } && DateTimeOffset.TryParse(
            value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var result) ? result : null;

    public static DateTimeOffset? SortValue(OnDemandTitle title)
    {
        var exact = title.ReleasedAtUtc;
        if (exact is not null) return exact;
        return int.TryParse(DiscoveryMatchIndex.Year(title), out var year) && year is >= 1_888 and <= 9_999
            ? new DateTimeOffset(year, 1, 1, 0, 0, 0, TimeSpan.Zero) : null;
    }

    public static bool IsUpcoming(OnDemandTitle title, DateOnly today)
    {
        var release = SortValue(title);
        // The year test also marks a title upcoming when its year is above today's but outside
        // SortValue's range, such as year 10000.
        return release is not null && DateOnly.FromDateTime(release.Value.UtcDateTime) > today ||
            int.TryParse(DiscoveryMatchIndex.Year(title), out var year) && year > today.Year;
    }

    public static bool IsReleased(OnDemandTitle title, DateOnly today) =>
        SortValue(title) is not null && !IsUpcoming(title, today);
}
