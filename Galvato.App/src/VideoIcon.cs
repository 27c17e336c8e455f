/*
 * Draws one player glyph, chosen by Kind from two tables of path geometries laid out in a 24×24
 * box, scaled to the element's actual size. Glyphs in the filled table are painted with
 * Foreground; glyphs in the stroked table are outlined with a round-capped pen in the same brush.
 * A Kind found in neither table draws no glyph, but a Label is still drawn. All three properties
 * are registered with AffectsRender, so setting any of them makes WPF call OnRender again.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Galvato.App;

/// <summary>
/// Player control glyphs drawn in a 24×24 design box, like <see cref="SpeakerIcon"/>. Kind picks
/// the glyph; Label is drawn inside the seek arrows (the seconds of one skip).
/// </summary>
public sealed class VideoIcon : FrameworkElement
{
    /// <summary>
    /// The default "" is in neither table, so nothing is drawn until Kind is set.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(VideoIcon),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(VideoIcon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// FrameworkElement has no Foreground of its own, so one is registered here, white by default.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(VideoIcon),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Filled glyphs; the others are stroked.</summary>
    private static readonly Dictionary<string, Geometry> Filled = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Play"] = Geometry.Parse("M7,4 L20,12 L7,20 Z"),
        ["Pause"] = Geometry.Parse("M6,4 L10,4 L10,20 L6,20 Z M14,4 L18,4 L18,20 L14,20 Z"),
        ["Stop"] = Geometry.Parse("M6,6 L18,6 L18,18 L6,18 Z"),
        ["Record"] = Geometry.Parse("M12,5 A7,7 0 1 1 11.99,5 Z"),
        ["More"] = Geometry.Parse("M4,12 A2,2 0 1 1 8,12 A2,2 0 1 1 4,12 Z M10,12 A2,2 0 1 1 14,12 A2,2 0 1 1 10,12 Z M16,12 A2,2 0 1 1 20,12 A2,2 0 1 1 16,12 Z")
    };

    /// <summary>
    /// This table is only checked after a miss in Filled. Both tables compare keys ignoring case,
    /// so "play" finds "Play".
    /// </summary>
    private static readonly Dictionary<string, Geometry> Stroked = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Back"] = Geometry.Parse("M12,3 A9,9 0 1 1 3.5,9 M3,4 L3.5,9 L8.5,8.5"),
        ["Forward"] = Geometry.Parse("M12,3 A9,9 0 1 0 20.5,9 M21,4 L20.5,9 L15.5,8.5"),
        ["Close"] = Geometry.Parse("M6,6 L18,18 M18,6 L6,18"),
        ["Fullscreen"] = Geometry.Parse("M4,9 L4,4 L9,4 M15,4 L20,4 L20,9 M20,15 L20,20 L15,20 M9,20 L4,20 L4,15"),
        ["ExitFullscreen"] = Geometry.Parse("M9,4 L9,9 L4,9 M15,4 L15,9 L20,9 M20,15 L15,15 L15,20 M9,20 L9,15 L4,15"),
        ["Speaker"] = Geometry.Parse("M3,9 L7,9 L12,5 L12,19 L7,15 L3,15 Z M16,8 C18,10 18,14 16,16 M19,5 C23,9 23,15 19,19"),
        ["Mute"] = Geometry.Parse("M3,9 L7,9 L12,5 L12,19 L7,15 L3,15 Z M16,9 L22,15 M22,9 L16,15"),
        ["Episodes"] = Geometry.Parse("M4,6 L20,6 M4,12 L20,12 M4,18 L14,18"),
        ["Tracks"] = Geometry.Parse("M3,5 L21,5 L21,17 L9,17 L5,21 L5,17 L3,17 Z M7,11 L11,11 M13,11 L17,11"),
        ["Grid"] = Geometry.Parse("M4,4 L11,4 L11,11 L4,11 Z M13,4 L20,4 L20,11 L13,11 Z M4,13 L11,13 L11,20 L4,20 Z M13,13 L20,13 L20,20 L13,20 Z"),
        ["MultiView"] = Geometry.Parse("M4,4 L11,4 L11,11 L4,11 Z M13,4 L20,4 L20,11 L13,11 Z M4,13 L11,13 L11,20 L4,20 Z M16.5,13 L16.5,20 M13,16.5 L20,16.5"),
        ["Cinema"] = Geometry.Parse("M2,7 L22,7 L22,17 L2,17 Z M6,7 L6,17 M18,7 L18,17"),
        ["Popout"] = Geometry.Parse("M14,4 L20,4 L20,10 M20,4 L12,12 M10,5 L4,5 L4,20 L19,20 L19,14")
    };

    public VideoIcon()
    {
        // At 22 units the 24-unit box is scaled by 22/24 ≈ 0.917, so the 1.8 stroke comes out
        // about 1.65 pixels wide.
        Width = Height = 22;
        // Clicks go to the button that hosts the icon.
        IsHitTestVisible = false;
    }

    public string Kind
    {
        get => (string)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override void OnRender(DrawingContext drawing)
    {
        // Geometry, pen width and label size are all scaled by this transform.
        drawing.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        // Kind can be null if set so, and TryGetValue throws on a null key, hence the empty-string
        // fallback.
        if (Filled.TryGetValue(Kind ?? "", out var filled)) drawing.DrawGeometry(Foreground, null, filled);
        else if (Stroked.TryGetValue(Kind ?? "", out var stroked))
            drawing.DrawGeometry(null, new Pen(Foreground, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, stroked);
        // The label is drawn whether or not Kind matched a glyph.
        if (!string.IsNullOrEmpty(Label))
        {
            // Size 8 is in design-box units and shrinks with the scale; PixelsPerDip keeps the
            // text sharp on scaled displays.
            var text = new FormattedText(Label, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 8, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Centres the text on (12, 13), one unit below the middle; a 10×11 text block starts
            // at (7, 7.5).
            drawing.DrawText(text, new Point(12 - text.Width / 2, 13 - text.Height / 2));
        }
        // Pops the scale pushed at the top, so nothing drawn later inherits it.
        drawing.Pop();
    }
}
