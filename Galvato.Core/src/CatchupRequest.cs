namespace Galvato.Core
{
    /// <summary>
    /// Describes a catchup: a channel's live <paramref name="Source"/> stream and
    /// the <paramref name="Playback"/> channel, with the <paramref name="Start"/>,
    /// <paramref name="Stop"/> and <paramref name="Target"/> times.
    /// </summary>
    public sealed record CatchupRequest(
        Channel Source,
        Channel Playback,
        DateTimeOffset Start,
        DateTimeOffset Stop,
        DateTimeOffset Target);
}
