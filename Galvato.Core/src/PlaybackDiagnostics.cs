/*
 * Counts buffering episodes and sums buffering time from timestamped samples passed to Observe
 * after Reset.
 */
namespace Galvato.Core;

public sealed class PlaybackDiagnostics
{
    private long last;
    private bool buffering;
    public int BufferingCount { get; private set; }
    public long BufferingMilliseconds { get; private set; }
    public void Reset(long now)
    {
        last = now; buffering = false; BufferingCount = 0; BufferingMilliseconds = 0;
    }
    public void Observe(long now, bool isBuffering)
    {
        // The gap since the last sample counts only if that sample was buffering.
        if (buffering) BufferingMilliseconds += Math.Max(0, now - last);
        if (isBuffering && !buffering) BufferingCount++;
        buffering = isBuffering; last = now;
    }
}
