/*
 * Builds a playback-speed menu with a header showing the current rate, five marker buttons for
 * common rates, and an expandable section holding a fine slider for 0.25× to 4×. Every path goes
 * through SetRate, which clamps the rate, moves the slider, restyles the markers and opens the
 * extended section when the rate is not one of the five. While SetRate moves the slider, the
 * updating flag stops that move from raising RateChanged. Button clicks and arrow, Home and End
 * keys raise RateChanged through SelectRate, while dragging the slider raises it only when the
 * mapped rate actually changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Galvato.Core;

namespace Galvato.App;

/// <summary>Five fixed playback rates, with slower and faster rates behind More speeds.</summary>
public sealed class PlayerRateSelector : UserControl
{
    /// <summary>
    /// Rates are matched against these with a tolerance of 0.001, never by exact float equality.
    /// </summary>
    private static readonly float[] PrimaryRates = [.5f, .75f, 1, 1.25f, 1.5f];
    private readonly TextBlock currentRate;
    private readonly VolumeSlider track;
    private readonly StackPanel extended = new() { Margin = new Thickness(8, 8, 8, 0), Visibility = System.Windows.Visibility.Collapsed };
    private readonly Button expand;
    private readonly System.Windows.Shapes.Path expandIcon;
    private readonly List<(Button Button, Ellipse Marker, TextBlock Label, float Rate)> choices = [];
    /// <summary>
    /// Set only for the duration of SetRate, so slider changes made in code are ignored by the
    /// ValueChanged handler.
    /// </summary>
    private bool updating;

    public event Action<float>? RateChanged;

    public PlayerRateSelector()
    {
        PlayerMenuVisuals.Initialize(this);
        MaxWidth = 460;

        var panel = new StackPanel { Margin = new Thickness(16) };
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(PlayerMenuVisuals.Text("Geschwindigkeit", 17, FontWeights.SemiBold, new Thickness(0, 0, 12, 0)));
        currentRate = PlayerMenuVisuals.Text("1×", 16, FontWeights.SemiBold, default);
        Grid.SetColumn(currentRate, 1);
        head.Children.Add(currentRate);
        panel.Children.Add(head);

        var spectrum = new Grid { Margin = new Thickness(0, 18, 0, 8) };
        // The line sits behind the markers.
        spectrum.Children.Add(new Border { Background = PlayerMenuVisuals.Outline, Height = 2, Margin = new Thickness(24, 22, 24, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top });
        // One column per rate gives each marker button an equal share of the width along the line.
        var markers = new System.Windows.Controls.Primitives.UniformGrid { Columns = PrimaryRates.Length };
        foreach (var rate in PrimaryRates)
        {
            var button = PlayerMenuVisuals.Button(RateLabel(rate));
            button.Padding = new Thickness(0, 8, 0, 8);
            // Date-picker style marker over the line, with its readable value below the line.
            var item = new StackPanel();
            // A fixed track makes an oversized selected marker extend both above and below
            // the narrow line instead of changing the transport's visual center.
            var track = new Grid { Height = 28 };
            // A selected marker grows to 17; the fixed 28-high track absorbs that growth, so the
            // row keeps its height.
            var marker = new Ellipse { Width = 11, Height = 11, Fill = PlayerMenuVisuals.Muted, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            track.Children.Add(marker);
            item.Children.Add(track);
            var label = PlayerMenuVisuals.Text(RateLabel(rate), 12, FontWeights.Normal, new Thickness(0, 6, 0, 0));
            label.TextAlignment = System.Windows.TextAlignment.Center;
            item.Children.Add(label);
            button.Content = item;
            // Each foreach iteration has its own rate variable, so every button selects its own
            // rate.
            button.Click += (_, _) => SelectRate(rate);
            choices.Add((button, marker, label, rate));
            markers.Children.Add(button);
        }
        spectrum.Children.Add(markers);
        panel.Children.Add(spectrum);

        expand = PlayerMenuVisuals.Button("Weitere Geschwindigkeiten");
        var expandRow = new Grid();
        expandRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        expandRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        expandRow.Children.Add(PlayerMenuVisuals.Text("Weitere Geschwindigkeiten", 13, FontWeights.Normal, new Thickness(0, 0, 8, 0), muted: true));
        expandIcon = new() { Data = System.Windows.Media.Geometry.Parse("M 1,1 L 6,6 L 11,1"), Stroke = PlayerMenuVisuals.Muted, StrokeThickness = 1.5, Width = 12, Height = 7, VerticalAlignment = System.Windows.VerticalAlignment.Center, RenderTransformOrigin = new System.Windows.Point(.5, .5), RenderTransform = new System.Windows.Media.RotateTransform() };
        Grid.SetColumn(expandIcon, 1);
        expandRow.Children.Add(expandIcon);
        expand.Content = expandRow;
        expand.Click += (_, _) => SetExpanded(extended.Visibility != System.Windows.Visibility.Visible);
        panel.Children.Add(expand);

        // The slider works in positions from 0 to 24 rather than in rates; PlaybackRates converts
        // between positions and rates in both directions.
        track = new VolumeSlider { Minimum = 0, Maximum = 24, TrackMaximum = 24, RoundPointerValue = false, SmallChange = 1, LargeChange = 4 };
        AutomationProperties.SetName(track, Loc.T("Wiedergabegeschwindigkeit"));
        track.ValueChanged += (_, e) =>
        {
            if (updating) return;
            var rate = PlaybackRates.FromPosition(e.NewValue);
            UpdateLabels(rate);
            // Positions that map to the same rate raise nothing, so only a real rate change is
            // reported.
            if (PlaybackRates.FromPosition(e.OldValue) != rate) RateChanged?.Invoke(rate);
        };
        track.PreviewKeyDown += (_, e) =>
        {
            var current = PlaybackRates.FromPosition(track.Value);
            // Keys step by 0.25 within 0.25 to 4, starting from the rate mapped from the current
            // position. For example, Right at 1.5× gives 1.75×, while Right at 4× stays at 4×.
            float? rate = e.Key switch
            {
                System.Windows.Input.Key.Left or System.Windows.Input.Key.Down => Math.Max(.25f, current - .25f),
                System.Windows.Input.Key.Right or System.Windows.Input.Key.Up => Math.Min(4f, current + .25f),
                System.Windows.Input.Key.Home => .25f,
                System.Windows.Input.Key.End => 4f,
                _ => null,
            };
            if (rate is null) return;
            // Marking the key as handled keeps the slider's own key handling from moving the
            // position a second time.
            e.Handled = true;
            SelectRate(rate.Value);
        };
        // The fine slider is available when speeds are expanded. The selected
        // value remains visible above and does not become a second choice under the five dots.
        extended.Children.Add(track);
        var bounds = new Grid { Margin = new Thickness(0, 6, 0, 4) };
        bounds.Children.Add(PlayerMenuVisuals.Text(RateLabel(.25f), 12, FontWeights.Normal, default, muted: true));
        var fast = PlayerMenuVisuals.Text(RateLabel(4f), 12, FontWeights.Normal, default, muted: true);
        fast.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        bounds.Children.Add(fast);
        extended.Children.Add(bounds);
        panel.Children.Add(extended);
        Content = panel;
        // The initial rate of 1 is one of the five, so the extended section starts collapsed.
        SetRate(1);
    }

    public void SetRate(float rate)
    {
        // NaN and infinities become 1 before clamping, and the clamp then maps, for example, 6 to
        // 4 and 0.1 to 0.25.
        if (!float.IsFinite(rate)) rate = 1;
        rate = Math.Clamp(rate, .25f, 4f);
        updating = true;
        // Any ValueChanged raised by this assignment returns early because updating is set.
        track.Value = PlaybackRates.ToPosition(rate);
        UpdateLabels(rate);
        // A rate outside the five shortcuts opens the fine-grained controls.
        if (!PrimaryRates.Any(x => Math.Abs(x - rate) < .001)) SetExpanded(true);
        // A rate among the five leaves the expanded state unchanged, so an open section stays
        // open.
        updating = false;
    }

    private void SelectRate(float rate)
    {
        SetRate(rate);
        // This raises the event even when the rate equals the current one, unlike a slider drag.
        RateChanged?.Invoke(rate);
    }

    private void UpdateLabels(float rate)
    {
        currentRate.Text = RateLabel(rate);
        track.ToolTip = UiText.O(currentRate.Text);
        foreach (var choice in choices)
        {
            var selected = Math.Abs(choice.Rate - rate) < .001;
            choice.Marker.Fill = selected ? Brushes.White : PlayerMenuVisuals.Muted;
            choice.Marker.Width = choice.Marker.Height = selected ? 17 : 11;
            choice.Label.FontWeight = selected ? FontWeights.Bold : FontWeights.Normal;
            // Unselected buttons receive an empty item status, which clears any earlier "selected"
            // status.
            AutomationProperties.SetItemStatus(choice.Button, selected ? Loc.T("Ausgewählt") : "");
        }
    }

    private void SetExpanded(bool value)
    {
        extended.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ((System.Windows.Media.RotateTransform)expandIcon.RenderTransform).Angle = value ? 180 : 0;
        AutomationProperties.SetItemStatus(expand, Loc.T(value ? "Erweitert" : "Reduziert"));
    }
    /// <summary>
    /// Uses up to three decimals with trailing zeros dropped, so 1 becomes "1×" and 1.25 becomes
    /// "1.25×", using the culture's decimal separator.
    /// </summary>
    private static string RateLabel(float rate) => rate.ToString("0.###", Loc.Culture) + "×";
}
