/*
 * Draws flag images whose bitmap is a simple stripe pattern as pixel-aligned rectangles instead of
 * a scaled bitmap. Read scans each bitmap once to detect two or three opaque, uniform bands, and
 * Pattern caches that result, including null. OnRender then fits the bands into device pixels with
 * StripeBounds and paints them with DrawStripes. A bitmap with no pattern falls back to normal
 * image rendering. CountryFlags loads flag PNGs by two-letter code, caching both hits and
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvato.Core;

namespace Galvato.App;

/// An <see cref="System.Windows.Controls.Image"/> that draws a plain striped flag (two or three uniform stripes, horizontal or
/// vertical) as exact rectangles aligned to device pixels, so the stripe edges stay sharp. Any other source draws normally.
/// Each source bitmap is analysed once.
public sealed class CountryFlagImage : System.Windows.Controls.Image
{
    public CountryFlagImage()
    {
        SnapsToDevicePixels = true;
        // High-quality scaling only affects the fallback path for bitmaps that are not recognised
        // as stripes.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
    }

    internal static FlagStripePattern? Pattern(BitmapSource source)
    {
        if (!Patterns.TryGetValue(source, out var pattern))
            Patterns[source] = pattern = FlagStripePattern.Read(source);
        return pattern;
    }

    // The stripes' outer bounds: the render size in device pixels, fitted to the flag's aspect and floored to a multiple of
    // the weight total, centred with its offset rounded to whole device pixels so every stripe boundary lands on one.
    internal static Rect StripeBounds(Size size, DpiScale dpi, Point origin, FlagStripePattern pattern)
    {
        // Worked example: a 30×20 DIP element at 1.5× scale is 45×30 device pixels. A horizontal
        // pattern with aspect 1.5 and weights 1,2,1 (total 4) fits to min(30, 45/1.5) = 30, floors
        // to 28, and gets width round(28×1.5) = 42.
        var width = size.Width * dpi.DpiScaleX;
        var height = size.Height * dpi.DpiScaleY;
        var total = pattern.Weights.Sum();
        var fitted = pattern.Vertical ? Math.Min(width, height * pattern.Aspect) : Math.Min(height, width / pattern.Aspect);
        fitted = Math.Floor(fitted / total) * total;
        var devicePixels = pattern.Vertical ? new Size(fitted, Math.Round(fitted / pattern.Aspect)) : new Size(Math.Round(fitted * pattern.Aspect), fitted);
        // The centred offset is rounded in absolute screen coordinates, then converted back to
        // local DIPs. This puts the left and top edges on device pixels even when the element sits
        // at a fractional screen position.
        return new Rect(
            (Math.Round(origin.X + (width - devicePixels.Width) / 2) - origin.X) / dpi.DpiScaleX,
            (Math.Round(origin.Y + (height - devicePixels.Height) / 2) - origin.Y) / dpi.DpiScaleY,
            devicePixels.Width / dpi.DpiScaleX,
            devicePixels.Height / dpi.DpiScaleY);
    }

    protected override void OnRender(DrawingContext context)
    {
        if (Source is not BitmapSource bitmap || Pattern(bitmap) is not { } pattern)
        {
            base.OnRender(context);
            return;
        }
        var dpi = VisualTreeHelper.GetDpi(this);
        // PointToScreen needs a presentation source, so a detached element uses the zero origin.
        var origin = PresentationSource.FromVisual(this) is null ? default(Point) : PointToScreen(default);
        DrawStripes(context, StripeBounds(RenderSize, dpi, origin, pattern), pattern);
    }

    internal static void DrawStripes(DrawingContext context, Rect bounds, FlagStripePattern pattern)
    {
        // Because the band extent was floored to a multiple of the weight total, each unit is a
        // whole number of device pixels. In the example above, 28 / 4 gives 7 per weight.
        var unit = (pattern.Vertical ? bounds.Width : bounds.Height) / pattern.Weights.Sum();
        var advance = 0d;
        for (var index = 0; index < pattern.Weights.Length; index++)
        {
            var length = unit * pattern.Weights[index];
            var stripe = pattern.Vertical
                ? new Rect(bounds.Left + advance, bounds.Top, length, bounds.Height)
                : new Rect(bounds.Left, bounds.Top + advance, bounds.Width, length);
            // Guidelines on every edge make the renderer snap each stripe boundary to a pixel
            // rather than anti-alias it.
            context.PushGuidelineSet(new GuidelineSet(new[] { stripe.Left, stripe.Right }, new[] { stripe.Top, stripe.Bottom }));
            context.DrawRectangle(pattern.Brushes[index], null, stripe);
            context.Pop();
            advance += length;
        }
    }

    private static readonly Dictionary<BitmapSource, FlagStripePattern?> Patterns = new();
}

internal sealed record FlagStripePattern(bool Vertical, double Aspect, int[] Weights, SolidColorBrush[] Brushes)
{
    internal static FlagStripePattern? Read(BitmapSource source)
    {
        // In Bgra32, each pixel is four bytes. Read as a little-endian uint, that gives alpha in
        // the top byte, then red, green and blue.
        var readable = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = readable.PixelWidth;
        var height = readable.PixelHeight;
        // Bitmaps smaller than 6 or larger than 256 pixels on either side are never analysed.
        if (width < 6 || height < 6 || width > 256 || height > 256)
            return null;
        var pixels = new byte[width * height * sizeof(uint)];
        readable.CopyPixels(pixels, width * sizeof(uint), 0);

        // The horizontal-stripe interpretation is tried first; vertical is checked only if that
        // fails.
        foreach (var vertical in new[] { false, true })
        {
            var runs = new List<(uint Color, int Length)>();
            var count = vertical ? width : height;
            var span = vertical ? height : width;
            var uniform = true;
            for (var i = 0; i < count && uniform; i++)
            {
                uint Pixel(int j) => BitConverter.ToUInt32(pixels, ((vertical ? j : i) * width + (vertical ? i : j)) * sizeof(uint));
                var color = Pixel(0);
                // Every row (or column, for vertical stripes) must be fully opaque and one colour,
                // or this orientation is rejected. Adjacent identical lines merge into one run.
                if (color >> 24 != 255 || Enumerable.Range(1, span - 1).Any(j => Pixel(j) != color)) { uniform = false; break; }
                if (runs.Count > 0 && runs[^1].Color == color) runs[^1] = (color, runs[^1].Length + 1);
                else runs.Add((color, 1));
            }
            if (!uniform) continue;

            // One-pixel runs are treated as seams between bands. At most one seam is allowed per
            // band boundary, so runs 10,1,10,1,10 pass with three bands and two seams.
            var bands = runs.Where(run => run.Length > 1).ToArray();
            if (bands.Length is < 2 or > 3 || runs.Count - bands.Length > bands.Length - 1) continue;
            var minimum = bands.Min(band => band.Length);
            // Weights are relative to the thinnest band. Lengths 10,20,10 give weights 1,2,1 and a
            // unit of 40/4 = 10, and each band must lie within 1.5 pixels of unit × weight.
            var weights = bands.Select(band => (int)Math.Round((double)band.Length / minimum)).ToArray();
            var unit = (double)bands.Sum(band => band.Length) / weights.Sum();
            if (bands.Where((band, index) => Math.Abs(band.Length - unit * weights[index]) > 1.5).Any()) continue;
            // Alpha is dropped here because every accepted line was already fully opaque.
            var brushes = bands.Select(band => new SolidColorBrush(Color.FromRgb((byte)(band.Color >> 16), (byte)(band.Color >> 8), (byte)band.Color))).ToArray();
            // Frozen brushes cannot be modified, so the cached pattern's colours stay fixed when
            // shared.
            foreach (var brush in brushes)
                brush.Freeze();
            // Aspect comes from the whole bitmap, seams included. StripeBounds later uses it to
            // shape the drawn bands.
            return new FlagStripePattern(vertical, (double)width / height, weights, brushes);
        }
        return null;
    }
}

public static class CountryFlags
{
    /// <summary>
    /// Codes are matched ignoring case, and a null entry records a flag that failed to load, so it
    /// is not retried.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The flag for a <see cref="Galvato.Core.ChannelCountries" /> code, the shared globe image for a region
    /// (<see cref="Galvato.Core.ChannelCountries.IsRegion" />), or null when none matches.
    /// </summary>
    public static ImageSource? Get(string? code)
    {
        // Region codes are checked before the two-letter rule and always map to the shared globe
        // resource.
        if (code != null && ChannelCountries.IsRegion(code))
            return Application.Current.TryFindResource("WorldGlobe") as ImageSource;
        if (code is not { Length: 2 } || !code.All(char.IsAsciiLetter))
            return null;
        if (Cache.TryGetValue(code, out var cached))
            return cached;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/Simple TV;component/Assets/Flags/" + code.ToLowerInvariant() + ".png");
            // OnLoad decodes during EndInit, so a missing resource fails inside this try instead
            // of on first render.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            Cache[code] = cached = image;
            return cached;
        }
        catch (System.IO.IOException)
        {
            // Caching the failure as null means later lookups for the same code return
            // immediately.
            Cache[code] = null;
            return null;
        }
    }
}
