/*
 * Overlays a screen region with bitmap snapshots and animates a horizontal boundary between an old
 * and a new frame. Hold covers the area with one frozen frame. Start pairs two frames and animates
 * Progress from 0 to 1. Resume either drops a hold whose open state is unchanged or continues a
 * snapshotted in-flight animation in the requested direction. OnRender draws purely from the two
 * bitmaps, the reveal distance and Progress. A generation counter stops completion callbacks of
 * superseded animations from stopping a newer one.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Galvato.App;

public sealed class CategoryTransition : FrameworkElement
{
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(CategoryTransition), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    /// <summary>
    /// Two frames mean an animation; a before frame alone means a static cover.
    /// </summary>
    public bool IsRunning => before != null && after != null;
    public bool IsCovering => before != null;
    public event EventHandler? Started;

    BitmapSource? before, after;
    bool expanding;
    double reveal;
    int animationGeneration;
    Continuation? continuation;
    /// <summary>
    /// The open state recorded at hold time, which Resume compares against.
    /// </summary>
    bool? heldOpen;

    public void Hold(BitmapSource frame, Rect area, bool preserve = false, bool? sourceOpen = null)
    {
        // When one hold replaces another, the first hold's open state is kept, so Resume compares
        // against the state before any holds.
        heldOpen = preserve && IsCovering ? heldOpen : sourceOpen;
        // When preserving, a running animation is snapshotted with its current area, direction,
        // reveal and progress, and a bare cover keeps any earlier snapshot; a non-preserving hold
        // discards the snapshot.
        continuation = preserve
            ? before != null && after != null
                ? new(before, after, new(Margin.Left, Margin.Top, Width, Height), expanding, reveal, Progress)
                : continuation
            : null;
        ResetAnimation();
        before = frame;
        after = null;
        SetArea(area);
        UpdateLayout();
    }
    void SetArea(Rect area)
    {
        Width = area.Width;
        Height = area.Height;
        Margin = new Thickness(area.X, area.Y, 0, 0);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        VerticalAlignment = System.Windows.VerticalAlignment.Top;
        IsHitTestVisible = false;
        ClipToBounds = true;
        Visibility = Visibility.Visible;
        InvalidateVisual();
    }

    public void Start(BitmapSource oldFrame, BitmapSource newFrame, Rect area, bool open, double distance)
    {
        continuation = null;
        heldOpen = null;
        ResetAnimation();
        before = oldFrame;
        after = newFrame;
        expanding = open;
        // Clamps reveal to the range 1 to area height: distance 500 on a 300-high area gives 300,
        // and distance 0 gives 1.
        reveal = Math.Min(area.Height, Math.Max(1, distance));
        SetArea(area);
        Animate(0, 1);
    }
    public bool Resume(Rect area, bool open)
    {
        // A plain hold whose open state has not changed has nothing to animate, so the cover is
        // simply removed.
        if (continuation == null && heldOpen == open) { Stop(); return true; }
        // Only an identical area can continue; false lets the caller start fresh.
        if (continuation is not { } held || held.Area != area) return false;
        continuation = null;
        ResetAnimation();
        before = held.Before;
        after = held.After;
        expanding = held.Expanding;
        reveal = held.Reveal;
        SetArea(area);
        // Runs on toward 1 when the direction matches, and otherwise animates back toward 0,
        // reversing.
        Animate(held.Progress, open == expanding ? 1 : 0);
        return true;
    }
    void Animate(double from, double to)
    {
        // With client-area animations turned off in system settings, the transition ends at once.
        if (!SystemParameters.ClientAreaAnimation) { Stop(); return; }
        Progress = from;
        // Duration scales with the distance left: 0 to 1 takes 180 ms, and 0.4 to 1 takes 108 ms,
        // with a 1 ms minimum.
        var animation = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(Math.Max(1, 180 * Math.Abs(to - from))))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        var generation = animationGeneration;
        animation.Completed += (_, _) => { if (generation == animationGeneration && HasAnimatedProperties) Stop(); };
        BeginAnimation(ProgressProperty, animation);
        UpdateLayout();
        Started?.Invoke(this, EventArgs.Empty);
    }
    void ResetAnimation()
    {
        // Bumping the generation makes earlier Completed handlers ignore their callback.
        animationGeneration++;
        // Removing the animation clock lets the local value below take effect.
        BeginAnimation(ProgressProperty, null);
        Progress = 0;
    }
    public void Stop()
    {
        ResetAnimation();
        continuation = null;
        heldOpen = null;
        before = after = null;
        Visibility = Visibility.Collapsed;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        if (before == null) return;

        var full = new Rect(0, 0, Width, Height);
        if (after == null) { drawing.DrawImage(before, full); return; }

        var progress = Math.Clamp(Progress, 0, 1);
        if (progress == 0) { drawing.DrawImage(before, full); return; }
        if (progress == 1) { drawing.DrawImage(after, full); return; }

        var scale = VisualTreeHelper.GetDpi(this).DpiScaleY;
        // The boundary is snapped to device pixels. Example: reveal 200, expanding, progress 0.5
        // and scale 1.25 give round(125)/1.25 = 100 DIPs. When collapsing, 1 - progress shrinks it
        // from reveal to 0.
        var boundary = Math.Round(reveal * (expanding ? progress : 1 - progress) * scale) / scale;
        drawing.PushClip(new RectangleGeometry(full));
        // Below the boundary, the lower frame is drawn shifted down by the boundary so it slides;
        // above it, the other frame is drawn in place.
        drawing.PushClip(new RectangleGeometry(new Rect(0, boundary, Width, Math.Max(0, Height - boundary))));
        drawing.DrawImage(expanding ? before : after, new Rect(0, boundary, Width, Height));
        drawing.Pop();
        drawing.PushClip(new RectangleGeometry(new Rect(0, 0, Width, boundary)));
        drawing.DrawImage(expanding ? after : before, full);
        drawing.Pop();
        drawing.Pop();
    }

    public static BitmapSource Slice(BitmapSource frame, Rect area)
    {
        // Converts DIPs to pixels using the bitmap's DPI, then clamps width and height to the
        // frame edges and to at least one pixel.
        var x = (int)Math.Round(area.X * frame.DpiX / 96);
        var y = (int)Math.Round(area.Y * frame.DpiY / 96);
        var width = Math.Min(frame.PixelWidth - x, (int)Math.Round(area.Width * frame.DpiX / 96));
        var height = Math.Min(frame.PixelHeight - y, (int)Math.Round(area.Height * frame.DpiY / 96));
        var cropped = new CroppedBitmap(frame, new System.Windows.Int32Rect(x, y, Math.Max(1, width), Math.Max(1, height)));
        cropped.Freeze();
        return cropped;
    }
    public static BitmapSource Capture(FrameworkElement element, Rect area, Brush background)
    {
        element.UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(element);
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            var full = new Rect(0, 0, area.Width, area.Height);
            // The background goes down first, so transparent parts of the element come out opaque
            // in the snapshot.
            drawing.DrawRectangle(background, null, full);
            drawing.DrawRectangle(new VisualBrush(element)
            {
                AutoLayoutContent = false,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new(area.X + VisualTreeHelper.GetOffset(element).X, area.Y + VisualTreeHelper.GetOffset(element).Y, area.Width, area.Height),
                Stretch = Stretch.Fill
            }, null, full);
        }
        // Pixel size is the DIP size times the DPI scale, rounded up and at least 1.
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(area.Width * dpi.DpiScaleX)), Math.Max(1, (int)Math.Ceiling(area.Height * dpi.DpiScaleY)), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// In-flight state saved by a preserving Hold for Resume.
    /// </summary>
    sealed record Continuation(BitmapSource Before, BitmapSource After, Rect Area, bool Expanding, double Reveal, double Progress);
}
