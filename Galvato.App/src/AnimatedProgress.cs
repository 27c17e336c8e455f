/*
 * Holds a percentage in Value and draws from Shown, a copy that eases up toward Value with a cubic
 * ease-out over FillDuration. Shown animates only when the same title stays bound, the control is
 * loaded, the value grows, client-area animation is on and FillDuration is positive; in every
 * other case it jumps. While the control is hidden, the starting point is kept in pending and the
 * fill plays once the control becomes visible again. Subclasses render from Fraction.
 */
using System.Windows;
using System.Windows.Media.Animation;
using Galvato.Core;

namespace Galvato.App;

public abstract class AnimatedProgress : FrameworkElement
{
    public static TimeSpan FillDuration { get; set; } = TimeSpan.FromMilliseconds(700);

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(AnimatedProgress),
            new FrameworkPropertyMetadata(0d, (owner, e) => ((AnimatedProgress)owner).Update((double)e.OldValue, (double)e.NewValue)));

    public static readonly DependencyProperty ShownProperty =
        DependencyProperty.Register(nameof(Shown), typeof(double), typeof(AnimatedProgress), new FrameworkPropertyMetadata(0d,
            FrameworkPropertyMetadataOptions.AffectsRender));

    private string? identity;
    private double? pending;

    protected AnimatedProgress()
    {
        IsHitTestVisible = false;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && pending is { } value) { pending = null; Animate(value, Value); }
        };
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Shown
    {
        get => (double)GetValue(ShownProperty);
        private set => SetValue(ShownProperty, value);
    }

    /// <summary>
    /// Non-finite values become 0, and others are clamped and scaled, e.g. Shown 150 gives 1 and
    /// Shown 42 gives 0.42.
    /// </summary>
    protected double Fraction => double.IsFinite(Shown) ? Math.Clamp(Shown, 0, 100) / 100 : 0;

    private void Update(double previous, double next)
    {
        // identity remembers the key of the last bound title, so a new title or a non-title
        // DataContext makes same false and jumps instead of filling from the old title's progress.
        var key = DataContext is OnDemandTitle title ? MediaLibrary.Key(title) : null;
        var same = key is not null && key == identity;
        identity = key;
        var before = double.IsFinite(previous) ? previous : 0;
        // Any decrease also jumps, e.g. 80 to 30 never animates backwards.
        if (!same || !IsLoaded || next <= before || !SystemParameters.ClientAreaAnimation || FillDuration <= TimeSpan.Zero)
        {
            pending = null;
            Jump(next);
            return;
        }
        if (!IsVisible)
        {
            // ??= keeps the earliest starting point across several hidden updates, so the fill on
            // reveal starts where the user last saw it.
            pending ??= Shown;
            Jump(Shown);
            return;
        }
        Animate(Shown, next);
    }

    private void Animate(double from, double to)
    {
        var animation = new DoubleAnimation(from, to, FillDuration)
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        // Only if no newer Value arrived, the finished animation is replaced by a plain local
        // value.
        animation.Completed += (_, _) => { if (Value == to) Jump(to); };
        BeginAnimation(ShownProperty, animation);
    }

    private void Jump(double value)
    {
        // An active animation overrides local values, so it must be removed before Shown is
        // assigned.
        BeginAnimation(ShownProperty, null);
        Shown = value;
    }
}
