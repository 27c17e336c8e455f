/*
 * Picks guide colours: programme cells get one of eight named surfaces chosen by a hash of the
 * title, and channels get a frozen gradient from a table of known station colours or a hash-picked
 * fallback. When a logo is passed, its tone is analysed once per bitmap and cached weakly; logos
 * judged to need a light background turn the brand colour pale.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galvato.Core;

namespace Galvato.App;

internal static class GuidePalette
{
    private sealed record LogoTone(bool LightBackground);
    /// <summary>
    /// Holds results without keeping bitmaps alive; GetValue runs Analyze only on an image's first
    /// lookup.
    /// </summary>
    private static readonly ConditionalWeakTable<BitmapSource, LogoTone> LogoTones = [];

    private static LogoTone Analyze(BitmapSource image)
    {
        if (LogoCache.BackgroundFor(image) is SolidColorBrush background && background.Color.R > 200)
            return new LogoTone(true);
        var bgra = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(pixels, bgra.PixelWidth * 4, 0);
        long alpha = 0, colouredAlpha = 0;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            alpha += pixels[i + 3];
            var high = Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2]));
            var low = Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2]));
            if (high - low > 70) colouredAlpha += pixels[i + 3];
        }
        // Light when total alpha is under 70% of fully opaque and coloured pixels (channel spread
        // over 70) carry over 60% of it. Example: 100 pixels, 50 opaque gives 12750 < 17850; if 35
        // are coloured, 8925 > 7650, so true.
        return new LogoTone(alpha < pixels.Length / 4.0 * 255 * .7 && colouredAlpha > alpha * .6);
    }
    private static readonly string[] Surfaces =
        ["GuideTeal", "GuidePurple", "GuideRose", "GuideAmber", "GuideBlue", "GuideViolet", "GuideForest", "GuideOlive"];

    private static uint Hash(string value)
    {
        // FNV-1a over the upper-cased text, so letter case never changes the pick; uint arithmetic
        // wraps.
        uint hash = 2166136261;
        foreach (var character in value.ToUpperInvariant()) hash = (hash ^ character) * 16777619;
        return hash;
    }

    public static string Programme(EpgProgramme programme) => Surfaces[Hash(programme.Title) % Surfaces.Length];

    public static Brush Brand(Channel channel, BitmapSource? logo = null)
    {
        var name = ChannelBundles.BaseName(ChannelCountries.Display(channel.Name, channel.Group).Display).ToUpperInvariant();
        var hex = name switch
        {
            "ZDF" => "#FA7D0F",
            "ARD" or "DAS ERSTE" => "#287EF0",
            "RTL" => "#B7AFF5",
            "RTLUP" => "#E15493",
            "PROSIEBEN" => "#D53648",
            "SAT.1" or "SAT1" => "#7465DA",
            "VOX" => "#E04D4D",
            "KIKA" => "#BDB0F3",
            "3SAT" => "#DF5245",
            "ARTE" => "#F48342",
            "WDR" => "#D4DBE4",
            "ZDFNEO" => "#C8D732",
            "ZDFINFO" => "#289BD1",
            _ => new[] { "#547AEA", "#B962BD", "#33A47F", "#DD8642", "#558AC3", "#A4A044" }[Hash(name) % 6],
        };
        var color = (Color)ColorConverter.ConvertFromString(hex);
        if (logo is not null && LogoTones.GetValue(logo, Analyze).LightBackground)
            color = Color.FromRgb((byte)(color.R * .22 + 198.9), (byte)(color.G * .22 + 198.9), (byte)(color.B * .22 + 198.9));
        // Runs from the colour lifted by 13 per channel, capped at 255, down to the colour itself
        // at 45 degrees.
        var brush = new LinearGradientBrush(
            Color.FromRgb((byte)Math.Min(255, color.R + 13), (byte)Math.Min(255, color.G + 13), (byte)Math.Min(255, color.B + 13)),
            color, 45);
        brush.Freeze();
        return brush;
    }
}
