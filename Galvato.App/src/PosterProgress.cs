using System.Windows;
using System.Windows.Media;

namespace Galvato.App;

/// <summary>A thin rounded progress bar: a muted track with an accent fill of the shown fraction.</summary>
public sealed class PosterProgress : AnimatedProgress
{
    protected override void OnRender(DrawingContext drawing)
    {
        var radius = ActualHeight / 2;
        drawing.DrawRoundedRectangle(TryFindResource("Outline") as Brush ?? Brushes.DimGray, null, new Rect(RenderSize), radius, radius);
        var width = ActualWidth * Fraction;
        if (width > 0)
            drawing.DrawRoundedRectangle(TryFindResource("Accent") as Brush ?? Brushes.DodgerBlue, null, new Rect(0, 0, width, ActualHeight), radius, radius);
    }
}
