/*
 * Converts between playback rates, 0.25 to 4 in quarter steps, and slider positions 0 to 24.
 */
namespace Galvato.Core;

public static class PlaybackRates
{
    public static IReadOnlyList<float> Values { get; } = Array.AsReadOnly(Enumerable.Range(1, 16).Select(v => v / 4f).ToArray());
    /// <summary>
    /// Position 8 gives 0.75; position 20 gives 3.
    /// </summary>
    public static float FromPosition(double position) => position <= 12 ? (float)(Math.Clamp(Math.Round(position / 4), 0, 3) + 1) / 4 : (float)(Math.Clamp(Math.Round(position), 12, 24) - 8) / 4;
    public static double ToPosition(float rate) => rate <= 1f ? (rate * 4 - 1) * 4 : rate * 4 + 8;
}
