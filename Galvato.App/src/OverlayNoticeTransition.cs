/*
 * Fades an element in or out by animating its Opacity, with per-element state kept in a weak table
 * keyed by the element. Each Show or Hide increments that element's version, and every completion
 * handler checks the version it captured, so a superseded transition does nothing when it ends. If
 * client-area animation is off or the element is not shown on screen, the end state is applied at
 * once.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;
using Control = System.Windows.Controls.Control;

namespace Galvato.App;

/// <summary>
/// Fades transient overlay notices in and out; a newer transition on the same element supersedes an older one.
/// </summary>
public static class OverlayNoticeTransition
{
    public static void Show(FrameworkElement element)
    {
        var state = States.GetOrCreateValue(element);
        // A visible element that is mid-hide is not skipped: it fades back up from its current
        // opacity.
        if (element.Visibility == Visibility.Visible && !state.Hiding)
            return;
        // Bumping the version cancels a pending Hide, which then never collapses the element or
        // calls its onHidden.
        var version = ++state.Version;
        state.Hiding = false;
        var from = element.Visibility == Visibility.Visible ? element.Opacity : 0;
        element.Visibility = Visibility.Visible;
        element.BeginAnimation(UIElement.OpacityProperty, null);
        // IsVisible is false while an ancestor is hidden, so the fade is skipped and opacity goes
        // straight to 1.
        var animate = SystemParameters.ClientAreaAnimation && element.IsVisible;
        element.Opacity = animate ? from : 1;
        if (!animate)
            return;
        var opacity = new DoubleAnimation(from, 1, TimeSpan.FromMilliseconds(140))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        opacity.Completed += (_, _) =>
        {
            if (state.Version != version)
                return;                             // a newer transition owns the opacity now
            element.Opacity = 1;
            element.BeginAnimation(UIElement.OpacityProperty, null);
        };
        element.BeginAnimation(UIElement.OpacityProperty, opacity);
    }

    public static void Hide(FrameworkElement element, Action? onHidden = null)
    {
        var state = States.GetOrCreateValue(element);
        // A second Hide during a fade-out returns here, so only the first call's onHidden runs.
        if (element.Visibility != Visibility.Visible || state.Hiding)
            return;
        state.Hiding = true;
        var version = ++state.Version;
        if (!SystemParameters.ClientAreaAnimation || !element.IsVisible)
        {
            Finish();
            return;
        }
        var opacity = new DoubleAnimation(element.Opacity, 0, TimeSpan.FromMilliseconds(180))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        opacity.Completed += (_, _) => Finish();
        element.BeginAnimation(UIElement.OpacityProperty, opacity);
        void Finish()
        {
            if (state.Version != version)
                return;
            element.Visibility = Visibility.Collapsed;
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            state.Hiding = false;
            onHidden?.Invoke();
        }
    }

    /// <summary>
    /// Weak keys let an element be collected together with its state.
    /// </summary>
    static readonly ConditionalWeakTable<FrameworkElement, State> States = [];

    sealed class State
    {
        public int Version;
        public bool Hiding;
    }
}
