/*
 * Shows its child at a fraction of the child's natural height, given by Progress from 0 to 1, and
 * animates Progress to expand or collapse. SetExpanded updates the state and removes tab focus and
 * hit testing while collapsed. It then either finishes at once or runs a 220 ms eased animation.
 * Finish snaps Progress to its final value and collapses the control when it is hidden. A
 * transition counter makes completions of superseded animations do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Galvato.App;

/// <summary>
/// Animates its single content child between expanded and collapsed. It deliberately replaces
/// <c>Visibility.Collapsed</c> so that the EPG overview changes its height smoothly instead of
/// jumping between its collapsed and expanded layout.
/// </summary>
public sealed class ProgrammeReveal : Decorator
{
    public double Progress
    {
        get => (double)GetValue(ProgressProperty);
        set => SetValue(ProgressProperty, value);
    }

    /// <summary>
    /// Incremented by each new animation and by each Finish; a completion handler acts only if the
    /// count is unchanged since its animation started.
    /// </summary>
    private int transition;
    private bool expanded = true;

    public ProgrammeReveal()
    {
        ClipToBounds = true;
        Unloaded += (_, _) => Finish();
    }

    public void SetExpanded(bool value, bool animate)
    {
        if (expanded == value) return;
        expanded = value;
        KeyboardNavigation.SetTabNavigation(this, value ? KeyboardNavigationMode.Continue
                                                       : KeyboardNavigationMode.None);
        IsHitTestVisible = value;
        if (!animate || !SystemParameters.ClientAreaAnimation) { Finish(); return; }

        double from = Progress, to = value ? 1.0 : 0.0;
        int version = ++transition;
        Visibility = Visibility.Visible;
        // Setting the base value to the target first means Progress already rests on the final
        // value once the animation is removed.
        Progress = to;
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        animation.Completed += (_, _) => { if (version == transition) Finish(); };
        BeginAnimation(ProgressProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }

    private void Finish()
    {
        // Incrementing here invalidates any animation still pending, so its Completed handler will
        // not run Finish a second time.
        transition++;
        Progress = expanded ? 1.0 : 0.0;
        BeginAnimation(ProgressProperty, null);
        Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null) return default;
        // Measure at the content's natural height and clip it, so the reveal does not squeeze its rows.
        Child.Measure(new(constraint.Width, double.PositiveInfinity));
        // A child with a natural height of 200 at Progress 0.5 reports 100, and the clip hides the
        // rest.
        return new(Child.DesiredSize.Width, Child.DesiredSize.Height * Math.Clamp(Progress, 0, 1));
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // The child is arranged at its full measured height even when less space is reported, so
        // its rows keep their size and are clipped instead.
        Child?.Arrange(new(0, 0, arrangeSize.Width, Child.DesiredSize.Height));
        return arrangeSize;
    }

    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(ProgrammeReveal),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
}
