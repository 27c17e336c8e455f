/*
 * A Grid that turns left-button presses on its video area into click, double-click and drag
 * events. Presses on Controls or on elements marked with ExcludeGestures are ignored. A press
 * captures the mouse, and movement past the system drag thresholds marks it as a drag; with
 * AllowDrag this raises VideoDrag with incremental screen deltas. A release without movement
 * inside the bounds raises VideoClick when CanTogglePlayback is set. Unload, hiding, key presses,
 * capture loss and outside presses clear the pending state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Galvato.App;

/// <summary>
/// Carries the movement since the previous drag event, in screen coordinates.
/// </summary>
public sealed class VideoDragEventArgs(System.Windows.Vector delta) : RoutedEventArgs { public System.Windows.Vector ScreenDelta { get; } = delta; }

/// Video-Mausgesten. Ein Klick wird beim Loslassen ausgelöst, ein Doppelklick ersetzt ihn vollständig.
public class VideoGestureSurface : Grid
{
    public static readonly DependencyProperty ExcludeGesturesProperty =
        DependencyProperty.RegisterAttached("ExcludeGestures", typeof(bool), typeof(VideoGestureSurface), new(false));

    public static bool GetExcludeGestures(DependencyObject target) => (bool)target.GetValue(ExcludeGesturesProperty);
    public static void SetExcludeGestures(DependencyObject target, bool value) => target.SetValue(ExcludeGesturesProperty, value);

    public event EventHandler? NativePointerMoved;
    internal void ReportNativePointerMoved() => NativePointerMoved?.Invoke(this, EventArgs.Empty);
    public event RoutedEventHandler? VideoClick;
    public event RoutedEventHandler? VideoDoubleClick;
    public event RoutedEventHandler? VideoDrag;
    /// <summary>
    /// The total screen displacement since the press; it is updated only while AllowDrag is set.
    /// </summary>
    public System.Windows.Vector DragOffset { get; private set; }
    public bool AllowDrag { get; set; }
    public bool CanTogglePlayback { get; set; }

    /// <summary>
    /// screenPressedAt holds surface coordinates when AllowDrag is off, matching the subtraction
    /// used in OnPreviewMouseMove.
    /// </summary>
    private System.Windows.Point pressedAt, screenPressedAt;
    private bool pressed, moved, clickApplied;

    public VideoGestureSurface()
    {
        Unloaded += (_, _) => CancelPendingClick();
        IsVisibleChanged += (_, _) => { if (!IsVisible) CancelPendingClick(); };
    }

    /// <summary>
    /// Virtual hooks let subclasses supply positions, capture and click count instead of live mouse
    /// state.
    /// </summary>
    protected virtual System.Windows.Point PointerPosition(MouseEventArgs e) => e.GetPosition(this);
    protected virtual System.Windows.Point ScreenPointerPosition(MouseEventArgs e) => PointToScreen(PointerPosition(e));
    protected virtual bool CapturePointer() => CaptureMouse();
    protected virtual void ReleasePointer() => ReleaseMouseCapture();
    protected virtual int ClickCount(MouseButtonEventArgs e) => e.ClickCount;

    /// <summary>
    /// Walks up from the hit element, using the logical parent for non-visuals such as text runs;
    /// reaching null means the source lies outside this surface.
    /// </summary>
    private bool IsVideoSurface(DependencyObject? target)
    {
        while (target is not null && target != this)
        {
            // Controls und explizit markierte Overlays sind keine Video-Klickflächen.
            if (target is Control || GetExcludeGestures(target)) return false;
            target = target is Visual ? VisualTreeHelper.GetParent(target) : LogicalTreeHelper.GetParent(target);
        }
        return target == this;
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (!IsVideoSurface(e.OriginalSource as DependencyObject)) { CancelPendingClick(); base.OnPreviewMouseLeftButtonDown(e); return; }
        if (ClickCount(e) == 2)
        {
            // Read before CancelPendingClick clears it: if the first click already raised
            // VideoClick, a second one is raised to offset it.
            var toggleFirst = clickApplied && CanTogglePlayback;
            CancelPendingClick();
            if (toggleFirst) VideoClick?.Invoke(this, new RoutedEventArgs());
            VideoDoubleClick?.Invoke(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Any click count other than 2, including the third press of a triple click, starts a
        // fresh press.
        clickApplied = false;
        Focus();
        pressedAt = PointerPosition(e);
        // Drag deltas use screen coordinates so they stay valid if the surface itself moves while
        // dragging.
        screenPressedAt = AllowDrag ? ScreenPointerPosition(e) : pressedAt;
        // If capture fails, pressed stays false and the release produces no click.
        moved = false; pressed = CapturePointer();
        e.Handled = true;
    }
    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        if (pressed)
        {
            var drag = AllowDrag ? ScreenPointerPosition(e) - screenPressedAt : PointerPosition(e) - pressedAt;
            // Once the threshold is crossed, every later move counts as a drag.
            if (moved || Math.Abs(drag.X) >= SystemParameters.MinimumHorizontalDragDistance
                      || Math.Abs(drag.Y) >= SystemParameters.MinimumVerticalDragDistance)
            {
                if (AllowDrag)
                {
                    // The first event's delta is the whole offset, e.g. (5,0); a later move to
                    // (8,1) reports (3,1).
                    var previous = moved ? DragOffset : new System.Windows.Vector();
                    DragOffset = drag;
                    VideoDrag?.Invoke(this, new VideoDragEventArgs(drag - previous));
                }
                moved = true;
            }
        }
        base.OnPreviewMouseMove(e);
    }
    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!pressed) { base.OnPreviewMouseLeftButtonUp(e); return; }
        // A release outside the bounds cancels the click.
        var click = !moved && new Rect(RenderSize).Contains(PointerPosition(e));
        pressed = false;
        ReleasePointer();
        if (click && CanTogglePlayback) { clickApplied = true; VideoClick?.Invoke(this, new RoutedEventArgs()); }
        e.Handled = true;  // Sonst zweiter Play/Pause-Toggle vom Control-Bubbling
    }
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        if (pressed) CancelPendingClick();
        base.OnLostMouseCapture(e);
    }
    protected override void OnPreviewKeyDown(KeyEventArgs e) { CancelPendingClick(); base.OnPreviewKeyDown(e); }
    public void CancelPendingClick()
    {
        var wasPressed = pressed;
        pressed = false;
        moved = false;
        clickApplied = false;
        // Releases capture only if it was held; the resulting LostMouseCapture finds pressed
        // already false.
        if (wasPressed) ReleasePointer();
    }
}
