/*
 * Keeps a running total of paused time over timestamped observations: a pause span starts at the
 * first paused observation and ends at the next unpaused one.
 */
namespace Galvato.Core;

public sealed class LivePauseDelay
{
    private long accumulated;
    private long? pausedAt;

    public bool HasPaused { get; private set; }

    public long Observe(long now, bool paused)
    {
        if (paused)
        {
            HasPaused = true;
        }

        if (paused)
        {
            pausedAt ??= now;
        }

        if (!paused && pausedAt is { } start)
        {
            accumulated += Math.Max(0L, now - start);
            pausedAt = null;
        }

        // The total includes any span still open, so it keeps growing while paused; clamping stops
        // a clock that goes backwards from subtracting time.
        return accumulated + (pausedAt is { } current ? Math.Max(0L, now - current) : 0L);
    }

    public void Reset()
    {
        accumulated = 0L;
        pausedAt = null;
        HasPaused = false;
    }
}
