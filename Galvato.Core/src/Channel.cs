namespace Galvato.Core;

using System.Text.Json.Serialization;

/// <summary>
/// A playable channel.
///
/// IMPORTANT: <see cref="Url"/> is a live stream URL, and very often a
/// credentialed Xtream playback endpoint. Never log, echo to subprocess command lines,
/// embed in diagnostics or send anywhere except the media engine.
/// </summary>
public sealed record Channel(
    string Name,
    string Group,
    [property: JsonConverter(typeof(PrivateStringConverter))] string Url,
    string? UserAgent = null,
    string? Referrer = null,
    string? LogoUrl = null,
    string? EpgId = null,
    string? TvgName = null)
{
    /// <summary>
    /// Variants are not serialized and exist only in memory.
    /// </summary>
    [JsonIgnore]
    public Channel[]? Variants { get; init; }
    public CatchupSource? Catchup { get; init; }

    /// <summary>
    /// This takes the first text element, so a combined character or emoji is not split.
    /// </summary>
    public string Initial =>
        string.IsNullOrEmpty(Name) ? "▶" :
        System.Globalization.StringInfo.GetNextTextElement(Name).ToUpperInvariant();
}
