/*
 * Decides whether a channel has a usable catch-up archive, lists its archive-capable variants for
 * a tooltip, and turns a seek target into a CatchupRequest. Request clamps the target into a fixed
 * 24-hour window and builds a synthetic programme of at most two hours, ending no later than now.
 * It then hands that programme to CatchupSource.Playable, which checks availability again and
 * builds the archive stream.
 */
namespace Galvato.Core;

using System.Linq;

public static class CatchupNavigation
{
    /// <summary>
    /// Xtream and shift modes derive their address from the channel URL, so they need no template;
    /// the template-based modes are usable only when a template is present.
    /// </summary>
    public static bool Supports(Channel channel) =>
        channel.Catchup is { Days: > 0 } source && double.IsFinite(source.CorrectionHours) &&
        (source.Mode is "xc" or "shift" || source.Mode is "append" or "default" or "vod" && !string.IsNullOrWhiteSpace(source.Template));

    public static TimeSpan Window(Channel channel) => Supports(channel)
        ? TimeSpan.FromHours(24) : TimeSpan.Zero;

    public static string Tooltip(Channel channel)
    {
        Channel[] channels = channel.Variants is { Length: > 0 } && channel.Variants.Length > 0
            ? channel.Variants : [channel];
        // Stream numbers count every variant, so a variant without catch-up support leaves a gap
        // in the numbering.
        return string.Join("\n",
            channels.Select((c, i) => new { channel = c, stream = i + 1 })
                .Where(v => Supports(v.channel))
                .Select(v => $"Stream {v.stream:N0} · " +
                    $"{ChannelBundles.QualityLabel(v.channel.Name)} · " +
                    $"bis zu {v.channel.Catchup.Days:N0} Tage"));
    }

    public static CatchupRequest Request(Channel channel, DateTimeOffset target, DateTimeOffset now)
    {
        if (!Supports(channel)) throw new InvalidDataException(
            "Dieser Stream bietet kein unterstütztes Catch-up-Archiv.");
        var oldest = now - Window(channel);
        target = target < oldest ? oldest : target;
        if (target >= now) throw new InvalidDataException(
            "Für den aktuellen Zeitpunkt zur Live-Position wechseln.");
        // Xtream timeshift addresses have minute resolution, so the start is floored to a whole
        // minute in UTC.
        var start = channel.Catchup.Mode == "xc"
            ? DateTimeOffset.FromUnixTimeSeconds(target.ToUnixTimeSeconds()
                / 60 * 60) : target;
        // Flooring can push the start just before the allowed range when Days is 1. It is then
        // moved to the next full minute after the oldest point; for example, an oldest point of
        // 10:00:30 gives 10:01:00.
        if (start < now.AddDays(-Math.Clamp(channel.Catchup.Days, 1, 365)))
        {
            start = DateTimeOffset.FromUnixTimeSeconds((oldest.ToUnixTimeSeconds()
                / 60 + 1) * 60);
            target = start;
        }
        var stop = start.AddHours(2) < now ? start.AddHours(2) : now;
        var programme = new EpgProgramme(channel.EpgId ?? "", start, stop, "Archiv", null);
        return new CatchupRequest(
            channel, channel.Catchup.Playable(channel, programme, now), start, stop, target);
    }
}
