/*
 * Turns the last observed millisecond position into a clock in 90 kHz units that advances with a
 * stopwatch while running, scaled by the rate; all state is read and written under one lock.
 */
namespace Galvato.App;
using System.Diagnostics;

public sealed class PlaybackTimeline
{
    readonly object gate = new();
    long? position;
    long observed;
    bool running;
    double rate = 1;

    public long? Position { get { lock (gate) { return position.HasValue ? Current(Stopwatch.GetTimestamp()) : null; } } }
    /// <summary>
    /// Elapsed stopwatch ticks are converted to 90 kHz units and scaled by the rate, so 2 s at rate
    /// 1.5 adds 270000; SetRunning and SetRate rebase first, so time already elapsed keeps the old
    /// rate.
    /// </summary>
    long Current(long now) => position!.Value + (running ? (long)((now - observed) * (90000.0 / Stopwatch.Frequency) * rate) : 0);
    public void Observe(long milliseconds) { if (milliseconds < 0) return; var now = Stopwatch.GetTimestamp(); lock (gate) { position = milliseconds * 90; observed = now; } }
    public void SetRunning(bool value) { var now = Stopwatch.GetTimestamp(); lock (gate) { if (position is not null) position = Current(now); observed = now; running = value; } }
    public void SetRate(double value) { var now = Stopwatch.GetTimestamp(); lock (gate) { if (position is not null) position = Current(now); observed = now; rate = value; } }
}
