/*
 * Draws a speaker outline plus either two wave arcs or a cross by stroking fixed 24-unit path
 * geometries scaled to the element's actual size.
 */
using System.Windows;
using System.Windows.Media;

namespace Galvato.App;

/// <summary>
/// Draws the fixed speaker and, by IsMuted, sound waves or a cross, scaled
/// from a 24×24 design box. The icon's own stroke and width remain constant
/// while the button above it switches widths.
/// </summary>
public sealed class SpeakerIcon : FrameworkElement
{
    public static readonly DependencyProperty IsMutedProperty =
        DependencyProperty.Register(nameof(IsMuted), typeof(bool), typeof(SpeakerIcon),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(SpeakerIcon),
            new FrameworkPropertyMetadata(Brushes.White,
                FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Geometry Speaker = Geometry.Parse("M3,9 L7,9 L12,5 L12,19 L7,15 L3,15 Z");
    private static readonly Geometry Sound = Geometry.Parse("M16,8 C18,10 18,14 16,16 M19,5 C23,9 23,15 19,19");
    private static readonly Geometry Muted = Geometry.Parse("M16,9 L22,15 M22,9 L16,15");

    public bool IsMuted
    {
        get => (bool)GetValue(IsMutedProperty);
        set => SetValue(IsMutedProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public SpeakerIcon()
    {
        Width = Height = 22;
        // The resource reference overrides the White default, so the stroke follows the Text
        // brush.
        SetResourceReference(StrokeProperty, "Text");
        // Keeps the icon out of hit testing, so it never takes mouse input itself.
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext drawing)
    {
        // The pen passes through the scale too: at the default 22 pixels, 22/24 ≈ 0.92 turns the
        // 1.8 stroke into about 1.65 pixels.
        var pen = new Pen(Stroke, 1.8)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        // X and Y scale separately, so a non-square size stretches the drawing.
        drawing.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        drawing.DrawGeometry(null, pen, Speaker);
        // IsMuted is registered with AffectsRender, so toggling it reruns this method.
        drawing.DrawGeometry(null, pen, IsMuted ? Muted : Sound);
        drawing.Pop();
    }
}
