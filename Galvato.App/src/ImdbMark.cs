/*
 * Draws a fixed-size rounded yellow badge whose text is turned into frozen geometry once and then
 * scaled to fit at each render.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

// IMDb's yellow badge, with its lettering drawn as geometry.
public sealed class ImdbMark : FrameworkElement
{
    /// <summary>
    /// Built once per process and frozen, so every instance shares it without shaping the text
    /// again.
    /// </summary>
    private static readonly Geometry Lettering = CreateLettering();
    private static readonly Brush Yellow =
        new SolidColorBrush(Color.FromRgb(0xF5, 0xC5, 0x18));

    public ImdbMark()
    {
        Width = 36;
        Height = 18;
        // Gives assistive tools a localized name, because the drawn geometry carries no text of
        // its own.
        AutomationProperties.SetName(this, Loc.T("IMDb"));
    }

    private static Geometry CreateLettering()
    {
        var text = new FormattedText(
            "IMDb",
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(
                new FontFamily("Arial Black"),
                FontStyles.Normal,
                FontWeights.Black,
                FontStretches.Normal),
            14,
            Brushes.Black,
            1d);
        // Built at the origin, but glyph bounds still start at an offset, which OnRender
        // compensates for through Bounds.X and Bounds.Y.
        Geometry geometry = text.BuildGeometry(new Point());
        geometry.Freeze();
        return geometry;
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRoundedRectangle(Yellow, null, new Rect(RenderSize), 2, 2);
        Rect bounds = Lettering.Bounds;
        // Uniform scale that fits the lettering inside a 4px horizontal and 3px vertical margin on
        // each side; for a 36x18 badge and glyph bounds of 40x14 it is min(28/40, 12/14) = 0.7.
        double scale = Math.Min((ActualWidth - 8) / bounds.Width,
            (ActualHeight - 6) / bounds.Height);
        // When the width is 8 or less or the height 6 or less, only the yellow background is drawn
        // and no zero or negative scale is applied.
        if (scale <= 0) return;
        // The translation centres the scaled bounds and subtracts the scaled bounds origin, so the
        // glyphs land in the middle even though their geometry does not start at zero.
        dc.PushTransform(new MatrixTransform(
            scale, 0, 0, scale,
            (ActualWidth - bounds.Width * scale) / 2 - bounds.X * scale,
            (ActualHeight - bounds.Height * scale) / 2 - bounds.Y * scale));
        dc.DrawGeometry(Brushes.Black, null, Lettering);
        dc.Pop();
    }
}
