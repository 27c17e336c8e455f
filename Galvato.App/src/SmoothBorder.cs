using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galvato.App;

/// <summary>
/// Chromium keeps a border's background and four-sided border on identical
/// anti-aliased geometry. The normal WPF border can render the background with
/// a visibly higher curve than that outline. Draw only this uniform-radius shape
/// ourselves and preserve the normal control for component templates/children.
/// </summary>
public sealed class SmoothBorder : Border
{
    protected override void OnRender(DrawingContext drawing)
    {
        var thickness = BorderThickness;
        var radius = CornerRadius;
        // Only a uniform thickness and uniform radius can be drawn as one rounded rectangle; any
        // other shape falls back to the standard Border rendering.
        if (thickness.Left != thickness.Top || thickness.Left != thickness.Right ||
            thickness.Left != thickness.Bottom || radius.TopLeft != radius.TopRight ||
            radius.TopLeft != radius.BottomRight || radius.TopLeft != radius.BottomLeft)
        {
            base.OnRender(drawing);
            return;
        }

        var rect = new Rect(RenderSize);
        if (rect.Width <= 0 || rect.Height <= 0) return;
        // The radius is capped at half the shorter side, e.g. radius 12 on a 40×16 box gives 8, so
        // the corners cannot overlap.
        var corner = Math.Min(radius.TopLeft, Math.Min(rect.Width, rect.Height) / 2);
        drawing.DrawRoundedRectangle(Background, null, rect, corner, corner);

        var stroke = Math.Min(thickness.Left, Math.Min(rect.Width, rect.Height));
        if (stroke <= 0 || BorderBrush is null) return;
        // A pen is centred on its path, so the rectangle is inset by half the stroke to keep the
        // outline inside RenderSize, and the radius shrinks by the same amount so the outline
        // follows the fill's curve.
        rect.Inflate(-stroke / 2, -stroke / 2);
        corner = Math.Max(0, corner - stroke / 2);
        drawing.DrawRoundedRectangle(null, new Pen(BorderBrush, stroke), rect,
            corner, corner);
    }
}
