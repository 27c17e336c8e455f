using System.Windows;
using System.Windows.Media;

namespace Galvato.App;

/// <summary>
/// Video host with a black background and rounded corners. Its Content is the overlay drawn over
/// the video (the gesture surface with the player controls); the overlay can be hidden while the
/// view is moved or resized and shown again afterwards.
/// </summary>
public class BlackVideoView : LibVLCSharp.WPF.VideoView
{
    double cornerRadius;
    bool overlaySuspended;

    static BlackVideoView() => BackgroundProperty.OverrideMetadata(typeof(BlackVideoView),
        new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public BlackVideoView() => SizeChanged += (_, _) => UpdateClip();

    /// <summary>Radius of the rounded clip; 0 gives square corners (fullscreen).</summary>
    public double CornerRadius
    {
        get => cornerRadius;
        set { cornerRadius = value; UpdateClip(); }
    }

    void UpdateClip() => Clip = new RectangleGeometry(new Rect(RenderSize), cornerRadius, cornerRadius);

    protected override void OnRender(DrawingContext drawingContext) =>
        drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));

    /// <summary>
    /// Starts a layout change whose native resize of the video is applied once, when the returned
    /// layout is disposed or completed (see NativeVideoLayout).
    /// </summary>
    public NativeVideoLayout DeferLayout() => new();

    public void SuspendOverlay()
    {
        overlaySuspended = true;
        ApplyOverlay();
    }

    public void ResumeOverlay()
    {
        overlaySuspended = false;
        ApplyOverlay();
    }

    /// <summary>Hides the overlay and lets go of it, so another view can take it as its Content.</summary>
    public void DetachOverlay()
    {
        SuspendOverlay();
        Content = null;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        ApplyOverlay();
    }

    /// <summary>The overlay is hidden through the template's content presenter, so the Visibility of the overlay itself stays the caller's.</summary>
    void ApplyOverlay()
    {
        if (VisualTreeHelper.GetChildrenCount(this) > 0 && VisualTreeHelper.GetChild(this, 0) is UIElement presenter)
            presenter.Visibility = overlaySuspended ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>
    /// Fits the engine's picture to the view after a change of size or stream. The stand-in view
    /// hands the player its window, and the player fits the picture to it by itself, so nothing is
    /// left to apply.
    /// </summary>
    public void SynchronizeOutput(PlaybackController engine) { }

    /// <summary>A disposed view gives up its overlay as well as its player.</summary>
    public override void Dispose()
    {
        Content = null;
        base.Dispose();
    }
}

/// <summary>
/// A native resize of one video view, held back until Dispose, or until Complete applies a batch
/// of them together. The stand-in video view has no native window of its own that could be
/// resized, so there is nothing to hold back.
/// </summary>
public sealed class NativeVideoLayout : IDisposable
{
    public static void Complete(IEnumerable<NativeVideoLayout> layouts)
    {
        foreach (var layout in layouts) layout.Dispose();
    }

    public void Dispose() { }
}
