/*
 * Drives a ProgressBar from a programme's elapsed percentage up to 100 with a single
 * low-frame-rate animation that lasts exactly the remaining airtime. Track computes the starting
 * percentage and the remaining time, and Stop clears any running animation and pins a fixed value.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Galvato.App;

/// <summary>Moves a finite playback range at a modest rate without leaving it animating indefinitely.</summary>
public static class ProgrammeProgressMotion
{
    /// <summary>Animation rate; 4 FPS keeps the playback path far below full-display-rate repaints.</summary>
    public static int FrameRate { get; set; } = 4;
    public static void Track(ProgressBar bar, Galvato.Core.EpgProgramme? programme, DateTimeOffset now)
    {
        if (programme is null || programme.Stop <= programme.Start) { Stop(bar); return; }
        double duration = (programme.Stop - programme.Start).TotalSeconds;
        // A 60-minute programme that is 15 minutes in starts the bar at 25.
        double current = Math.Clamp((now - programme.Start).TotalSeconds / duration * 100, 0, 100);
        var remaining = programme.Stop - now;
        // A finished programme, or disabled client-area animation, leaves the bar static at its
        // current percentage.
        if (remaining <= TimeSpan.Zero || current >= 100 || !SystemParameters.ClientAreaAnimation) { Stop(bar, current); return; }
        // HoldEnd keeps the bar at 100 after the end until the next Track or Stop.
        var animation = new DoubleAnimation(current, 100, remaining) { FillBehavior = FillBehavior.HoldEnd };
        Timeline.SetDesiredFrameRate(animation, FrameRate);
        bar.Value = current;
        bar.BeginAnimation(ProgressBar.ValueProperty, animation);
    }

    public static void Stop(ProgressBar bar, double value = 0)
    {
        bar.BeginAnimation(ProgressBar.ValueProperty, null);
        bar.Value = value;
    }
}
