namespace Galvato.Core;

/// <summary>
/// User-visible connection limit policy for Multi-View.
/// The record stores zero as unlimited and one as the historical default.
/// </summary>
public sealed record MultiViewPreferences(
    MultiViewSourceMode SourceMode = MultiViewSourceMode.Choose,
    Dictionary<string, int>? ConnectionLimits = null)
{
    public const int Unlimited = 0;
    public const int MaximumLimit = 99;

    /// <summary>
    /// A missing dictionary or missing entry reads as 1, the default limit.
    /// </summary>
    private int Stored(PlaylistEntry entry) =>
        ConnectionLimits?.GetValueOrDefault(MultiViewSources.Identity(entry), 1) ?? 1;

    public bool IsLimited(PlaylistEntry entry) => Stored(entry) != 0;

    /// <summary>
    /// Zero means unlimited and is reported as int.MaxValue; stored values outside the range are
    /// clamped, so 150 becomes 99 and -3 becomes 1.
    /// </summary>
    public int Limit(PlaylistEntry entry) =>
        IsLimited(entry) ? Math.Clamp(Stored(entry), 1, MaximumLimit) : int.MaxValue;

    public string LimitLabel(PlaylistEntry entry) =>
        IsLimited(entry) ? Limit(entry).ToString("N0") : "unbegrenzt";

    /// <summary>
    /// Keeps limits for entries that are temporarily absent from the active playlist, e.g.
    /// while spanning discovery has not yet finished opening every playlist.
    /// </summary>
    public MultiViewPreferences WithLimit(PlaylistEntry entry, int limit) =>
        this with
        {
            ConnectionLimits = new(ConnectionLimits ?? []) {
                [MultiViewSources.Identity(entry)] = limit == Unlimited
                    ? Unlimited
                    : Math.Clamp(limit, 1, MaximumLimit)
            }
        };
}
