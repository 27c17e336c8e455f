/*
 * Drives the playback helpers with explicit millisecond timestamps instead of a clock, so each
 * threshold can be hit exactly. The recovery tests chain Begin, Observe, TryReconnect and the
 * network and suspend setters on one instance. The remaining tests check buffering statistics,
 * paused-time totals, rate slider mapping, multi-view tile geometry and per-account connection
 * limits.
 */
namespace Galvato.Core.Tests;

public class PlaybackTests
{
    [Fact]
    public void WatchdogReconnectsStalledStreamsThreeTimesThenGivesUp()
    {
        var recovery = new PlaybackRecovery();
        recovery.Begin(0);

        // Startup gets 25 s; a changing buffering percentage counts as progress.
        Assert.Equal(RecoveryAction.None, recovery.Observe(20_000, 0, false, false, false, 40));
        Assert.Equal(RecoveryAction.None, recovery.Observe(44_000, 0, false, false, false, 40));
        // The percentage first reported at 20,000 counts as progress, so the 25 s window closes at
        // 20,000 + 25,000 = 45,000 rather than at 25,000.
        Assert.Equal(RecoveryAction.Reconnect, recovery.Observe(45_000, 0, false, false, false, 40));
        Assert.Equal(1, recovery.Attempts);
        // After frames arrived, 12 s without new frames is a stall.
        Assert.Equal(RecoveryAction.None, recovery.Observe(46_000, 10, false, false, false));
        // Measured from the reconnect at 45,000, not from Begin: frames first seen at 46,000 give
        // 1,000.
        Assert.Equal(1_000, recovery.FirstFrameMs);
        Assert.Equal(RecoveryAction.None, recovery.Observe(57_999, 10, false, false, false));
        // The frame count stays at 10 after 46,000, so the stall fires at exactly 46,000 + 12,000,
        // while 57,999 is still inside the window.
        Assert.Equal(RecoveryAction.Reconnect, recovery.Observe(58_000, 10, false, false, false));
        // A terminal player state waits 3 s into the attempt, then reconnects at once.
        Assert.Equal(RecoveryAction.None, recovery.Observe(60_000, 0, false, true, false));
        // The second attempt began at 58,000, so 61,000 is 3 s in, and this reconnect starts the
        // third attempt.
        Assert.Equal(RecoveryAction.Reconnect, recovery.Observe(61_000, 0, false, true, false));
        // Twenty-nine seconds without frames would reconnect, but three attempts are used, so the
        // result is Exhausted. After that nothing acts until Begin is called again.
        Assert.Equal(RecoveryAction.Exhausted, recovery.Observe(90_000, 0, false, false, false));
        Assert.Equal(RecoveryAction.None, recovery.Observe(200_000, 0, false, true, false));
        Assert.False(recovery.TryReconnect(200_000));

        recovery.Begin(300_000);
        Assert.Equal(0, recovery.Attempts);
        Assert.Null(recovery.FirstFrameMs);
        // With the third flag set, 100 s without any frames gives no action. With the fifth flag
        // set, a terminal state is ignored as well.
        Assert.Equal(RecoveryAction.None, recovery.Observe(400_000, 0, true, false, false));
        Assert.Equal(RecoveryAction.None, recovery.Observe(400_000, 0, false, true, true));
    }

    [Fact]
    public void WatchdogForgetsAttemptsAfterAMinuteOfStablePlayback()
    {
        var recovery = new PlaybackRecovery();
        recovery.Begin(0);
        Assert.True(recovery.TryReconnect(0));
        Assert.True(recovery.TryReconnect(0));

        recovery.Observe(1_000, 1, false, false, false);
        recovery.Observe(60_999, 2, false, false, false);
        Assert.Equal(2, recovery.Attempts);
        // Stable time counts from the first frame at 1,000, not from the reconnects at 0. At
        // 60,999 only 59,999 ms have passed and the count stays; at 61,000 the full 60,000 ms
        // clear it.
        recovery.Observe(61_000, 3, false, false, false);

        Assert.Equal(0, recovery.Attempts);
    }

    [Fact]
    public void OfflineAndSuspendedTimeNeverCountsAsAStall()
    {
        var recovery = new PlaybackRecovery();
        recovery.Begin(0);
        recovery.Observe(1_000, 5, false, false, false);

        // Going offline blocks the watchdog. A 98 s stall and a terminal state then produce
        // nothing, and manual reconnects are refused.
        recovery.SetNetworkAvailable(false, 2_000);
        Assert.True(recovery.IsBlocked);
        Assert.Equal(RecoveryAction.None, recovery.Observe(100_000, 5, false, true, false));
        Assert.False(recovery.TryReconnect(100_000));
        recovery.SetSuspended(true, 100_000);
        recovery.SetNetworkAvailable(true, 150_000);
        // The two blocks are independent, so the suspension still holds after the network returns
        // at 150,000.
        Assert.True(recovery.IsBlocked);
        recovery.SetSuspended(false, 200_000);

        Assert.False(recovery.IsBlocked);
        Assert.Equal(RecoveryAction.None, recovery.Observe(200_001, 5, false, false, false));
        Assert.Equal(RecoveryAction.None, recovery.Observe(212_000, 5, false, false, false));
        // The 12 s window restarts at the first observation after unblocking, 200,001, not at the
        // unblock at 200,000. That is why 212,000 stays quiet and only 212,001 reconnects.
        Assert.Equal(RecoveryAction.Reconnect, recovery.Observe(212_001, 5, false, false, false));
        Assert.Equal(1, recovery.Attempts);
    }

    [Fact]
    public void DiagnosticsCountStallsAndTheirDuration()
    {
        var diagnostics = new PlaybackDiagnostics();
        diagnostics.Reset(0);

        // Buffering from 100 to 400 adds 300 ms. The spell opened at 500 is followed by the
        // earlier time 450, which adds nothing, so the total stays 300 over two spells.
        foreach (var (now, buffering) in new[] { (100L, true), (300L, true), (400L, false), (500L, true), (450L, false) }) diagnostics.Observe(now, buffering);

        Assert.Equal((2, 300L), (diagnostics.BufferingCount, diagnostics.BufferingMilliseconds));
    }

    [Fact]
    public void LivePauseDelaySumsPausedSpans()
    {
        var delay = new LivePauseDelay();

        Assert.Equal(0, delay.Observe(1_000, false));
        Assert.Equal(0, delay.Observe(2_000, true));
        // A pause reports its running length while it is still open: 5,000 − 2,000 = 3,000.
        Assert.Equal(3_000, delay.Observe(5_000, true));
        Assert.Equal(4_000, delay.Observe(6_000, false));
        Assert.Equal(4_000, delay.Observe(9_000, true));
        // Time running backwards to 8,000 adds nothing. Closing at 10,000 then adds only 10,000 −
        // 9,000 = 1,000, for 5,000 in all.
        Assert.Equal(4_000, delay.Observe(8_000, true));
        Assert.Equal(5_000, delay.Observe(10_000, false));
        Assert.True(delay.HasPaused);
        delay.Reset();
        Assert.Equal((0L, false), (delay.Observe(11_000, false), delay.HasPaused));
    }

    [Fact]
    public void RatesAndSliderPositionsConvertBothWays()
    {
        Assert.Equal(16, PlaybackRates.Values.Count);
        Assert.All(PlaybackRates.Values, rate => Assert.Equal(rate, PlaybackRates.FromPosition(PlaybackRates.ToPosition(rate))));
        // Fractional positions such as 4.4 still land on a listed rate. Positions beyond either
        // end clamp to the slowest rate, 0.25, and the fastest, 4.
        Assert.Equal([0.25f, 0.5f, 1f, 1.25f, 4f, 4f, 0.25f], new[] { 0, 4.4, 12, 13, 24, 99, -5 }.Select(PlaybackRates.FromPosition));
    }

    [Fact]
    public void MultiViewTilesFillTheAreaWithoutOverlap()
    {
        var grid = MultiViewLayout.Arrange(3, 808, 458, MultiViewArrangement.Grid);
        var focus = MultiViewLayout.Arrange(3, 808, 315, MultiViewArrangement.Focus);
        var rows = MultiViewLayout.Arrange(2, 400, 1000, MultiViewArrangement.Rows);

        // Grid tiles are 400×225 with 8-pixel gaps: 400 + 8 + 400 = 808 wide and 225 + 8 + 225 =
        // 458 high, with the third tile opening a second row.
        Assert.Equal([new(0, 0, 400, 225), new(408, 0, 400, 225), new(0, 233, 400, 225)], grid.Select(Round));
        // Focus gives one 560×315 tile and stacks the others in a 240-wide column at 560 + 8 =
        // 568, which fills the 808 width.
        Assert.Equal([new(0, 0, 560, 315), new(568, 9, 240, 135), new(568, 171, 240, 135)], focus.Select(Round));
        Assert.Equal(2, rows.Length);
        Assert.All(rows, tile => Assert.Equal(400, tile.Width));
        Assert.Empty(MultiViewLayout.Arrange(5, 800, 450, MultiViewArrangement.Grid));
        Assert.Empty(MultiViewLayout.Arrange(2, 0, 450, MultiViewArrangement.Grid));
        Assert.Equal(458, MultiViewLayout.HeightForWidth(3, 808, MultiViewArrangement.Grid));
        Assert.Equal(315, MultiViewLayout.HeightForWidth(3, 808, MultiViewArrangement.Focus));
        // Four full-width rows need 4 × 225 plus three 8-pixel gaps.
        Assert.Equal(225 * 4 + 24, MultiViewLayout.HeightForWidth(4, 400, MultiViewArrangement.Rows));
        Assert.Equal(0, MultiViewLayout.HeightForWidth(0, 808, MultiViewArrangement.Grid));

        static MultiViewRect Round(MultiViewRect r) => new(Math.Round(r.X), Math.Round(r.Y), Math.Round(r.Width), Math.Round(r.Height));
    }

    [Fact]
    public void MultiViewRefusesConnectionsAboveTheLimitOfTheSameAccount()
    {
        PlaylistEntry Entry(string id, string location, string user = "u") =>
            new(id, id, new Playlist([], id, 0, new PlaylistSource("xtream", location, user, "p")), []);
        var a = Entry("a", "http://127.0.0.1:9/panel/");
        var sameAccount = Entry("b", "http://127.0.0.1:9/panel?token=1");
        var otherUser = Entry("c", "http://127.0.0.1:9/panel/", "v");
        var unsourced = new PlaylistEntry("d", "d", new Playlist([], "d", 0), []);

        Assert.Equal(MultiViewSources.Identity(a), MultiViewSources.Identity(sameAccount));
        Assert.NotEqual(MultiViewSources.Identity(a), MultiViewSources.Identity(otherUser));
        var preferences = new MultiViewPreferences();
        // Validate returns null to allow a connection and a non-null refusal otherwise. By default
        // one connection per account identity is allowed, so a second one on a's account is
        // refused.
        Assert.NotNull(MultiViewSources.Validate(sameAccount, [a], preferences));
        Assert.Null(MultiViewSources.Validate(otherUser, [a], preferences));
        // Entries without a source are never limited, even when another entry shares the same
        // playlist.
        Assert.Null(MultiViewSources.Validate(unsourced, [unsourced with { Id = "e" }], preferences));

        // WithLimit returns new preferences keyed by account identity. A limit set through a
        // therefore also covers sameAccount, and two itself stays at 2 after the later calls.
        var two = preferences.WithLimit(a, 2);
        Assert.Null(MultiViewSources.Validate(sameAccount, [a], two));
        Assert.NotNull(MultiViewSources.Validate(sameAccount, [a, a], two));
        Assert.Equal(("2", "1"), (two.LimitLabel(sameAccount), two.LimitLabel(otherUser)));
        var unlimited = two.WithLimit(a, MultiViewPreferences.Unlimited);
        Assert.Null(MultiViewSources.Validate(a, Enumerable.Repeat(a, 50), unlimited));
        // Limits clamp into 1 to 99, and Unlimited shows a label of its own instead of a number.
        Assert.Equal(("unbegrenzt", 99, 1), (unlimited.LimitLabel(a), two.WithLimit(a, 150).Limit(a), two.WithLimit(a, -3).Limit(a)));
        Assert.Equal(2, two.Limit(a));
    }
}
