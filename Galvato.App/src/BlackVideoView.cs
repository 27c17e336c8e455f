using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace Galvato.App;

/// <summary>
/// Video host with a black background and rounded corners. The picture is drawn in the view's
/// native video window; its Content is the overlay shown over the video in a window of its own
/// (the gesture surface with the player controls), which can be hidden while the view is moved or
/// resized and shown again afterwards.
/// </summary>
public class BlackVideoView : LibVLCSharp.WPF.VideoView
{
    const int GwChild = 5, GwHwndNext = 2;
    const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010, SwpAsyncWindowPos = 0x4000;
    double cornerRadius;
    /// <summary>Layouts still deferred, and the video window bounds the last of them held back.</summary>
    int deferredLayouts;
    Rect? deferredBounds;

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
    public NativeVideoLayout DeferLayout()
    {
        deferredLayouts++;
        return new(this);
    }

    /// <summary>While a layout is deferred, the video window stays where it is and only the bounds are kept.</summary>
    protected override void MoveVideoWindow(Rect bounds)
    {
        if (deferredLayouts > 0) deferredBounds = bounds;
        else base.MoveVideoWindow(bounds);
    }

    /// <summary>Ends one deferred layout; the last one moves the video window to the bounds held back.</summary>
    internal void EndLayout()
    {
        if (--deferredLayouts > 0 || deferredBounds is not { } bounds) return;
        deferredBounds = null;
        base.MoveVideoWindow(bounds);
    }

    /// <summary>Hides the overlay window; the Visibility of the overlay itself stays the caller's.</summary>
    public void SuspendOverlay() => ForegroundHidden = true;

    public void ResumeOverlay() => ForegroundHidden = false;

    /// <summary>Hides the overlay and lets go of it, so another view can take it as its Content.</summary>
    public void DetachOverlay()
    {
        SuspendOverlay();
        Content = null;
    }

    /// <summary>
    /// Fits the engine's picture to the view after a change of size or stream: the windows LibVLC
    /// draws in, inside the view's video window, are sized to it now rather than when LibVLC next
    /// compares them with it.
    /// </summary>
    public void SynchronizeOutput(PlaybackController engine)
    {
        if (engine.Headless || VideoWindow == 0 || !GetClientRect(VideoWindow, out var area)) return;
        for (var output = GetWindow(VideoWindow, GwChild); output != 0; output = GetWindow(output, GwHwndNext))
            if (GetClientRect(output, out var size) && (size.Right != area.Right || size.Bottom != area.Bottom))
                SetWindowPos(output, 0, 0, 0, area.Right, area.Bottom, SwpNoZOrder | SwpNoActivate | SwpAsyncWindowPos);
    }

    /// <summary>A disposed view gives up its overlay as well as its player.</summary>
    public override void Dispose()
    {
        Content = null;
        base.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)] struct Rectangle { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] static extern bool GetClientRect(nint window, out Rectangle rectangle);
    [DllImport("user32.dll")] static extern nint GetWindow(nint window, int command);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
}

/// <summary>
/// A native resize of one video view: its video window stays in place until Dispose, or until
/// Complete applies a batch of them together, in one pass after the layout change.
/// </summary>
public sealed class NativeVideoLayout(BlackVideoView view) : IDisposable
{
    BlackVideoView? view = view;

    public static void Complete(IEnumerable<NativeVideoLayout> layouts)
    {
        foreach (var layout in layouts) layout.Dispose();
    }

    public void Dispose()
    {
        view?.EndLayout();
        view = null;
    }
}
