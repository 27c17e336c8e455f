/*
 * Delays a context menu's close so its surface can fade out. Coercion keeps IsOpen true during a
 * 200 ms fade, then a dispatcher timer forces the real close. A version counter makes stale timer
 * ticks do nothing, and allowClose lets the class's own close requests pass coercion.
 */
namespace Galvato.App;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Controls = System.Windows.Controls;
using Threading = System.Windows.Threading;

/// <summary>A menu whose surface remains visible while WPF dismisses the closing popup.</summary>
public sealed class PlayerContextMenu : Controls.ContextMenu
{
    FrameworkElement? surface;
    Threading.DispatcherTimer? closeTimer;
    bool opened;
    bool closing;
    bool allowClose;
    int closeVersion;
    /// <summary>
    /// Sends every IsOpen change through CoerceOpen, which can turn a false request back into true
    /// while the fade runs.
    /// </summary>
    static PlayerContextMenu() => IsOpenProperty.OverrideMetadata(typeof(PlayerContextMenu), new FrameworkPropertyMetadata(null, CoerceOpen));
    public PlayerContextMenu()
    {
        Opened += delegate { opened = true; ApplyTemplate(); Animate(true, true); };
        // If the popup closed another way while IsOpen still reads true, clears it with allowClose
        // set so coercion accepts false.
        Closed += delegate { StopClose(); opened = false; closing = false; IsHitTestVisible = true; if (IsOpen) { allowClose = true; SetCurrentValue(IsOpenProperty, false); allowClose = false; } };
    }
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        surface = GetTemplateChild("PART_Surface") as FrameworkElement;
        if (surface is null) return;
        surface.RenderTransform = Transform.Identity;
    }
    static object CoerceOpen(DependencyObject owner, object value)
    {
        var menu = (PlayerContextMenu)owner;
        if ((bool)value)
        {
            if (menu.closing)
            {
                menu.StopClose();
                menu.closing = false;
                menu.IsHitTestVisible = true;
                menu.Animate(true, false);
            }
            return true;
        }
        // Closes at once if the menu never opened, if the request comes from this class itself, or
        // if menu animation is turned off in system settings.
        if (!menu.opened || menu.allowClose || !SystemParameters.MenuAnimation) return false;
        if (!menu.closing)
        {
            menu.closing = true;
            menu.IsHitTestVisible = false;
            menu.Animate(false, false);
            // Each scheduled close captures a new version; StopClose increments it, so a tick from
            // a stopped timer mismatches in CompleteClose and is ignored.
            var version = ++menu.closeVersion;
            menu.closeTimer = new(Threading.DispatcherPriority.Render, menu.Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
            menu.closeTimer.Tick += delegate { menu.CompleteClose(version); };
            menu.closeTimer.Start();
        }
        return true;
    }
    void CompleteClose(int version)
    {
        if (version != closeVersion || !closing) return;
        StopClose();
        opened = false;
        closing = false;
        allowClose = true;
        SetCurrentValue(IsOpenProperty, false);
        allowClose = false;
    }
    void StopClose()
    {
        if (closeTimer is null) return;
        closeTimer.Stop();
        ++closeVersion;
        closeTimer = null;
    }
    void Animate(bool visible, bool initial)
    {
        if (surface is null) return;
        // An opening fade starts from 0, while a reversal starts from the current opacity, so an
        // interrupted fade carries on without a jump.
        var from = initial ? 0 : surface.Opacity;
        var duration = SystemParameters.MenuAnimation ? 200 : 0;
        surface.BeginAnimation(OpacityProperty, Motion(from, visible ? 1 : 0, duration));
    }
    static DoubleAnimationUsingKeyFrames Motion(double from, double to, double milliseconds)
    {
        var animation = new DoubleAnimationUsingKeyFrames();
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds)), new KeySpline(.25, .1, .25, 1)));
        return animation;
    }
}
