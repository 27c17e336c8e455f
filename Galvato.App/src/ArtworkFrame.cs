/*
 * Border that rounds off its content. By default it clips itself to its corner radius. With
 * ClipChild set, it clips only the child instead, using a radius shrunk by the border and padding
 * so the inner curve follows the outer one. The clip is rebuilt when the size or corner radius
 * changes and, for ClipChild, after each arrange, because the child's render size is known only
 * then.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galvato.App;

public sealed class ArtworkFrame : Border
{
    /// <summary>
    /// AffectsArrange makes toggling the flag trigger a new arrange pass, which is where the child
    /// clip gets applied.
    /// </summary>
    public static readonly DependencyProperty ClipChildProperty = DependencyProperty.Register(
        nameof(ClipChild), typeof(bool), typeof(ArtworkFrame),
        new FrameworkPropertyMetadata(false,
            FrameworkPropertyMetadataOptions.AffectsArrange));

    public bool ClipChild
    {
        get => (bool)GetValue(ClipChildProperty);
        set => SetValue(ClipChildProperty, value);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var result = base.ArrangeOverride(arrangeSize);
        if (ClipChild) UpdateClip();
        return result;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == CornerRadiusProperty) UpdateClip();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        UpdateClip();
    }

    private void UpdateClip()
    {
        var radius = CornerRadius;
        var size = RenderSize;
        Geometry clip;
        if (ClipChild)
        {
            // The frame's own clip is dropped so that only the child is clipped.
            Clip = null;
            if (Child == null) return;
            size = Child.RenderSize;
            var border = BorderThickness;
            // Each corner loses a quarter of its two adjoining border widths and half of its two
            // adjoining paddings, floored at zero; e.g. radius 12, borders 2 and 2, paddings 4 and
            // 4 give 12 - 1 - 4 = 7.
            radius = new CornerRadius(
                Math.Max(0, radius.TopLeft - (border.Left + border.Top) / 4 - (Padding.Left + Padding.Top) / 2),
                Math.Max(0, radius.TopRight - (border.Right + border.Top) / 4 - (Padding.Right + Padding.Top) / 2),
                Math.Max(0, radius.BottomRight - (border.Right + border.Bottom) / 4 - (Padding.Right + Padding.Bottom) / 2),
                Math.Max(0, radius.BottomLeft - (border.Left + border.Bottom) / 4 - (Padding.Left + Padding.Bottom) / 2));
        }
        // Equal corners fit a plain rounded rectangle; otherwise a path is drawn with each radius
        // capped at half the shorter side, so the arcs at both ends of a side fit along it.
        if (radius.TopLeft == radius.TopRight && radius.TopLeft == radius.BottomLeft && radius.TopLeft == radius.BottomRight)
        {
            clip = new RectangleGeometry(new Rect(size), radius.TopLeft, radius.TopLeft);
        }
        else
        {
            double width = size.Width, height = size.Height, maximum = Math.Min(width, height) / 2;
            var topLeft = Math.Min(radius.TopLeft, maximum);
            var topRight = Math.Min(radius.TopRight, maximum);
            var bottomLeft = Math.Min(radius.BottomLeft, maximum);
            var bottomRight = Math.Min(radius.BottomRight, maximum);
            var path = new StreamGeometry();
            using (var context = path.Open())
            {
                // A zero-size corner is drawn as a straight line to the corner point instead of an
                // arc.
                void Corner(Point end, double size)
                {
                    if (size > 0)
                        context.ArcTo(end, new Size(size, size), 0, false, SweepDirection.Clockwise, true, false);
                    else
                        context.LineTo(end, true, false);
                }
                // The figure starts where the top-left curve ends, runs clockwise, and closes with
                // the top-left arc back at its start.
                context.BeginFigure(new Point(topLeft, 0), true, true);
                context.LineTo(new Point(width - topRight, 0), true, false);
                Corner(new Point(width, topRight), topRight);
                context.LineTo(new Point(width, height - bottomRight), true, false);
                Corner(new Point(width - bottomRight, height), bottomRight);
                context.LineTo(new Point(bottomLeft, height), true, false);
                Corner(new Point(0, height - bottomLeft), bottomLeft);
                context.LineTo(new Point(0, topLeft), true, false);
                Corner(new Point(topLeft, 0), topLeft);
            }
            clip = path;
        }
        clip.Freeze();
        // A zero radius removes the child clip altogether.
        if (ClipChild) Child.Clip = radius == new CornerRadius(0) ? null : clip;
        else Clip = clip;
    }
}
