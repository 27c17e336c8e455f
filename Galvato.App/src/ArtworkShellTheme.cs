/*
 * Tints four shared colour brushes on a host element toward a dominant colour sampled from an
 * image, and fades them back when the image is removed. Apply samples the image, reusing the last
 * result for the same object, blends each app-level colour with it and puts the new brush on the
 * host, recording the host's own entry the first time. Reset fades back to those entries and
 * Restore writes them back. The shared transition counter lets a later Apply or Reset cancel the
 * restore that a fade-back's completion would otherwise do.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace Galvato.App;

public sealed class ArtworkShellTheme(FrameworkElement owner)
{
    static readonly string[] Keys = ["Background", "Surface", "Raised", "Outline"];
    readonly FrameworkElement host = owner;
    readonly Dictionary<string, object?> originals = [];
    BitmapSource? previous; Color tint; int transition;

    public void Apply(BitmapSource? image)
    {
        if (image is null) { Reset(); return; }
        // Bumping the counter stops an earlier Reset's completion callback from wiping this tint.
        transition++; if (!ReferenceEquals(previous, image)) { tint = Extract(image); previous = image; }
        // The theme counts as light when the app Background's red channel is above 128.
        bool light = ((SolidColorBrush)Application.Current.Resources["Background"]).Color.R > 128;
        foreach (var key in Keys)
        {
            // TryAdd keeps only the first value, so later calls never record a tint as the
            // original; null marks a key the host did not define locally.
            originals.TryAdd(key, host.Resources.Contains(key) ? host.Resources[key] : null);
            var basis = ((SolidColorBrush)Application.Current.Resources[key]).Color;
            var target = ((SolidColorBrush)host.FindResource(key)).Color;
            // Dark theme, basis (30,30,30), tint (200,100,0), amount .32: Mix gives (84,52,20).
            var amount = light ? .13 : key == "Outline" ? .25 : .32;
            var next = Mix(basis, tint, amount);
            var brush = new SolidColorBrush(next);
            // FillBehavior.Stop lets the brush settle on its own colour after the 280 ms fade.
            if (SystemParameters.ClientAreaAnimation) brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(target, next, TimeSpan.FromMilliseconds(280)) { FillBehavior = FillBehavior.Stop });
            host.Resources[key] = brush;
        }
    }

    public void Reset()
    {
        int generation = ++transition;
        previous = null;
        // Nothing was overridden, so there is nothing to fade back.
        if (originals.Count == 0) return;
        if (!SystemParameters.ClientAreaAnimation) { Restore(); return; }
        foreach (var (key, original) in originals)
        {
            var from = ((SolidColorBrush)host.FindResource(key)).Color;
            var to = ((SolidColorBrush)(original ?? Application.Current.Resources[key])).Color;
            var brush = new SolidColorBrush(SystemParameters.ClientAreaAnimation ? from : to);
            var animation = new ColorAnimation(from, to, TimeSpan.FromMilliseconds(280)) { FillBehavior = FillBehavior.Stop };
            // Only the Outline fade restores the originals, and only if no Apply or Reset has run
            // since.
            if (key == Keys[^1]) animation.Completed += (_, _) => { if (transition == generation) Restore(); };
            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
            host.Resources[key] = brush;
        }
    }

    void Restore()
    {
        foreach (var (key, original) in originals)
            if (original is null) host.Resources.Remove(key); else host.Resources[key] = original;
        // Clearing lets the next Apply capture the originals afresh.
        originals.Clear();
    }

    static Color Mix(Color basis, Color color, double amount) =>
        Color.FromRgb((byte)Math.Round(basis.R * (1 - amount) + color.R * amount), (byte)Math.Round(basis.G * (1 - amount) + color.G * amount), (byte)Math.Round(basis.B * (1 - amount) + color.B * amount));
    static Color Extract(BitmapSource image)
    {
        // Scales to at most 32 pixels per side and converts to Bgra32, so each pixel is blue,
        // green, red, alpha bytes.
        var source = new FormatConvertedBitmap(new TransformedBitmap(image, new System.Windows.Media.ScaleTransform(Math.Min(1, 32.0 / image.PixelWidth), Math.Min(1, 32.0 / image.PixelHeight))), PixelFormats.Bgra32, null, 0);
        var pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        var buckets = new Dictionary<int, (double Weight, double R, double G, double B)>();
        for (int index = 0; index < pixels.Length; index += 4)
        {
            byte b = pixels[index], green = pixels[index + 1], r = pixels[index + 2];
            int max = Math.Max(r, Math.Max(green, b)), min = Math.Min(r, Math.Min(green, b));
            // Skips mostly transparent, near-black and near-white pixels.
            if (pixels[index + 3] < 128 || max < 24 || min > 232) continue;
            // A grey pixel weighs .1, pure red 1.1; three bits per channel give 512 buckets, e.g.
            // (200,100,0) goes to (6<<6)|(3<<3)|0 = 408.
            double weight = .1 + (max - min) / 255.0, bucket = ((r / 32) << 6) | ((green / 32) << 3) | (b / 32);
            var total = buckets.GetValueOrDefault((int)bucket);
            buckets[(int)bucket] = (total.Weight + weight, total.R + r * weight, total.G + green * weight, total.B + b * weight);
        }
        if (buckets.Count == 0) return Color.FromRgb(70, 75, 85);
        var (Weight, R, G, B) = buckets.Values.MaxBy(bucket => bucket.Weight);
        // The result is the weighted mean colour of the heaviest bucket.
        return Color.FromRgb((byte)(R / Weight), (byte)(G / Weight), (byte)(B / Weight));
    }
}
