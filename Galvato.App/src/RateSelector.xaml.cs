/*
 * Playback-rate picker that maps between slider positions and rates through PlaybackRates and
 * shows the current rate as text and tooltip. It raises RateChanged for user changes. SetRate is
 * the programmatic path: it sets a flag so the slider's change handler does not report the move
 * back as an event. The key and reset handlers call SetRate and then raise RateChanged themselves.
 */
using Galvato.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Galvato.App;

public partial class RateSelector : UserControl
{
    public event Action<float>? RateChanged;
    /// <summary>
    /// True only while SetRate moves the slider, so Rate_Changed skips that echo.
    /// </summary>
    bool updating;

    public RateSelector()
    {
        InitializeComponent();
    }

    public void SetRate(float rate)
    {
        // Returns without effect until the named elements are assigned.
        if (RateTrack == null || CurrentRate == null)
            return;
        updating = true;
        RateTrack.Value = PlaybackRates.ToPosition(rate);
        CurrentRate.Text = Loc.T($"{rate:0.##}×");
        RateTrack.ToolTip = UiText.O(CurrentRate.Text);
        updating = false;
    }

    void Rate_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (updating || RateTrack == null || CurrentRate == null)
            return;
        var rate = PlaybackRates.FromPosition(e.NewValue);
        CurrentRate.Text = Loc.T($"{rate:0.##}×");
        RateTrack.ToolTip = UiText.O(CurrentRate.Text);
        // Slider moves that keep the mapped rate the same raise no event.
        if (PlaybackRates.FromPosition(e.OldValue) != rate)
            RateChanged?.Invoke(rate);
    }

    void Rate_KeyDown(object sender, KeyEventArgs e)
    {
        var rate = PlaybackRates.FromPosition(RateTrack.Value);
        // Steps are 0.25 and clamped to 0.25–4, so Left at 1.0 gives 0.75 and Left at 0.25 stays
        // 0.25.
        var next = e.Key switch
        {
            Key.Left or Key.Down => Math.Max(0.25f, rate - 0.25f),
            Key.Right or Key.Up => Math.Min(4f, rate + 0.25f),
            Key.Home => 0.25f,
            Key.End => 4f,
            _ => 0f
        };
        // 0 marks any other key, which is left for the slider to handle.
        if (next == 0f)
            return;
        e.Handled = true;
        SetRate(next);
        RateChanged?.Invoke(next);
    }

    void Reset_Click(object sender, RoutedEventArgs e)
    {
        SetRate(1f);
        RateChanged?.Invoke(1f);
    }
}
