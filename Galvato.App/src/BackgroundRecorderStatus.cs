namespace Galvato.App;
/// <summary>Status reported by the background recorder.</summary>
public sealed record BackgroundRecorderStatus(string? Error, DateTimeOffset? NextWake, int ProcessId, DateTimeOffset UpdatedAt);
