/*
 * Watchdog that decides when a playing stream has stalled and should reconnect: Begin starts a
 * session, and Observe is polled with the decoded frame count, where a new frame count or a
 * changing initial-buffering percentage counts as progress. With no progress for 25 s before the
 * first frame or 12 s after it, or once a terminal state persists 3 s into an attempt, it returns
 * Reconnect up to three times, then Exhausted once and None afterwards. While the network is lost
 * or the PC is suspended, the clock is held.
 */
namespace Galvato.Core;

public sealed class PlaybackRecovery
{
    /// <summary>
    /// Starting at -1 makes any first positive frame count register as progress.
    /// </summary>
    private long lastProgress, stableSince, attemptStarted; private long lastFrames = -1;
    private bool hadFrames;
    private bool exhausted;
    private bool networkAvailable = true, suspended;
    private float lastInitialBuffering = 100;
    public int Attempts { get; private set; }
    /// <summary>While the network is down or the PC suspended, no stall is counted.</summary>
    public bool IsBlocked => !networkAvailable || suspended;
    public long? FirstFrameMs { get; private set; }
    public void Begin(long now) { Attempts = 0; FirstFrameMs = null; exhausted = false; Restart(now); }
    /// <summary>
    /// Restart keeps Attempts and FirstFrameMs, so each reconnect starts new timers without
    /// resetting the count.
    /// </summary>
    public void Restart(long now) { lastProgress = attemptStarted = stableSince = now; lastFrames = -1; lastInitialBuffering = 100; hadFrames = false; }
    public RecoveryAction Observe(long now, long frames, bool paused, bool terminal, bool finiteEnded, float initialBuffering = 100)
    {
        if (exhausted || finiteEnded) return RecoveryAction.None;
        if (IsBlocked) { stableSince = lastProgress = now; return RecoveryAction.None; }
        if (paused) { stableSince = lastProgress = now; return RecoveryAction.None; }
        if (initialBuffering < 100 && initialBuffering != lastInitialBuffering) lastProgress = now;
        lastInitialBuffering = initialBuffering;
        if (frames > 0 && frames != lastFrames)
        {
            lastFrames = frames; lastProgress = now;
            if (!hadFrames) { hadFrames = true; stableSince = now; FirstFrameMs ??= now - attemptStarted; }
            // Sixty seconds of frames since this attempt's first frame clear the attempt count.
            if (now - stableSince >= 60_000) Attempts = 0; // Transient outages must not persist until app restart.
            if (!terminal) return RecoveryAction.None;
        }
        var timeout = hadFrames ? 12_000 : 25_000;
        // Example after frames: progress 11 s ago and not terminal gives None; at 12 s it
        // reconnects.
        if (now - lastProgress < timeout && (!terminal || now - attemptStarted < 3_000)) return RecoveryAction.None;
        if (Attempts >= 3) { exhausted = true; return RecoveryAction.Exhausted; }
        Attempts++; Restart(now); return RecoveryAction.Reconnect;
    }

    /// <summary>Unblocking restarts the timers, so offline or suspended time never counts as a stall.</summary>
    public void SetNetworkAvailable(bool available, long now) { var was = IsBlocked; networkAvailable = available; if (was && !IsBlocked) Restart(now); }
    public void SetSuspended(bool value, long now) { var was = IsBlocked; suspended = value; if (was && !IsBlocked) Restart(now); }
    /// <summary>An immediate reconnect, counted like one the watchdog decides; none while blocked or after three.</summary>
    public bool TryReconnect(long now)
    {
        if (IsBlocked) return false;
        if (Attempts >= 3) { exhausted = true; return false; }
        Attempts++; Restart(now); return true;
    }
}
