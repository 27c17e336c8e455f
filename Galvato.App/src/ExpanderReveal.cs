/*
 * Decorator that reveals its child vertically. It reports the child's natural height multiplied by
 * Progress, which runs from 0 to 1, while ArrowAngle runs from 0 to 90 for a bound arrow. A change
 * to IsExpanded animates both over 200 ms with a cubic ease-out. Loading, unloading, or animations
 * turned off in Windows make both jump straight to their end values. Arrange gives the child its
 * full height and clips to the reported size, so the content slides into view without reflowing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galvato.App;

/// <summary>
/// Vertical expander content with ease-out timing and a synchronized 90-degree arrow rotation.
/// Animations respect the Windows interface animation setting.
/// </summary>
public sealed class ExpanderReveal : Decorator
{
    public static readonly DependencyProperty IsExpandedProperty =
        DependencyProperty.Register(nameof(IsExpanded), typeof(bool), typeof(ExpanderReveal),
            new PropertyMetadata(false, ExpansionChanged));

    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(ExpanderReveal),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty ArrowAngleProperty =
        DependencyProperty.Register(nameof(ArrowAngle), typeof(double), typeof(ExpanderReveal), new PropertyMetadata(0d));

    public bool IsExpanded { get => (bool)GetValue(IsExpandedProperty); set => SetValue(IsExpandedProperty, value); }
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public double ArrowAngle { get => (double)GetValue(ArrowAngleProperty); set => SetValue(ArrowAngleProperty, value); }

    public ExpanderReveal()
    {
        ClipToBounds = true;
        Loaded += (_, _) => UpdateExpansion(false);
        Unloaded += (_, _) => UpdateExpansion(false);
    }

    private static void ExpansionChanged(DependencyObject target, DependencyPropertyChangedEventArgs args) =>
        ((ExpanderReveal)target).UpdateExpansion(true);

    private void UpdateExpansion(bool animate)
    {
        var target = IsExpanded ? 1 : 0;
        // Collapsed content takes no mouse input and is skipped by Tab.
        IsHitTestVisible = IsExpanded;
        KeyboardNavigation.SetTabNavigation(this, IsExpanded
            ? KeyboardNavigationMode.Continue : KeyboardNavigationMode.None);
        if (!animate || !IsLoaded || !SystemParameters.ClientAreaAnimation)
        {
            // Removing the running animation first lets the local value take effect, because an
            // animation's held value overrides local values.
            BeginAnimation(ProgressProperty, null); Progress = target;
            BeginAnimation(ArrowAngleProperty, null); ArrowAngle = target * 90;
            return;
        }
        var duration = TimeSpan.FromMilliseconds(200);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Each animation starts from the current value, so collapsing at Progress 0.4 animates
        // from 0.4 to 0 over the full 200 ms.
        BeginAnimation(ProgressProperty, new DoubleAnimation(Progress, target, duration)
        { EasingFunction = ease });
        BeginAnimation(ArrowAngleProperty, new DoubleAnimation(ArrowAngle, target * 90, duration)
        { EasingFunction = ease });
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null) return new Size();
        // An infinite height yields the child's natural height; for example, 300 at Progress 0.5
        // reports 150.
        Child.Measure(new Size(constraint.Width, double.PositiveInfinity));
        return new Size(Child.DesiredSize.Width,
            Child.DesiredSize.Height * Math.Clamp(Progress, 0, 1));
    }

    protected override Size ArrangeOverride(Size size)
    {
        Child?.Arrange(new Rect(0, 0, size.Width, Child.DesiredSize.Height));
        // The clip matches the reported size and hides the part of the full-height child below it.
        Clip = new RectangleGeometry(new Rect(size));
        return size;
    }
}
