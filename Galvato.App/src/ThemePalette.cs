/*
 * Builds one frozen solid brush per key in Defaults and stores it in the application resources
 * under that key, replacing any brush already there. Apply takes the dark or light default for
 * each key, then uses the user's override for the same mode in its place if TryColor accepts it.
 * TryColor parses both the defaults and the overrides. AlphaBrush makes a frozen brush from a
 * colour with a new alpha.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Writes the theme brushes into the application resources: the light or dark defaults, with the
/// user's colour overrides for that mode on top.
/// </summary>
internal static class ThemePalette
{
    /// <summary>
    /// Each key maps to its (Dark, Light) pair, and Apply writes every key on each call, so adding
    /// an entry here adds a resource.
    /// </summary>
    private static readonly Dictionary<string, (string Dark, string Light)> Defaults = new()
    {
        ["Accent"] = ("#60A5FA", "#1D6FD8"),
        ["OnAccent"] = ("#091827", "#FFFFFF"),
        ["Background"] = ("#101417", "#EFF3F1"),
        ["Surface"] = ("#181C1F", "#FFFFFF"),
        ["Raised"] = ("#252B2F", "#E2E8E6"),
        ["Outline"] = ("#303A40", "#C9D2D0"),
        ["Text"] = ("#F2F4F5", "#14191C"),
        ["Muted"] = ("#A7B6BD", "#5C6B72"),
        ["ProgrammeBlue"] = ("#60A5FA", "#1D6FD8"),
        ["ProgrammeBlueSurface"] = ("#14283D", "#E3EEFB"),
        ["ProgrammeBlueBorder"] = ("#2B5A8A", "#9CC2F0"),
        ["ProgrammeNowBackground"] = ("#60A5FA", "#1D6FD8"),
        ["ProgrammeNowForeground"] = ("#091827", "#FFFFFF"),
        ["ProgrammeNextBackground"] = ("#2A3136", "#DDE4E2"),
        ["ProgrammeNextForeground"] = ("#D5DDE1", "#2A3338"),
        ["ChannelCountForeground"] = ("#A7B6BD", "#5C6B72"),
    };

    /// <summary>An override that is not a valid #RRGGBB colour keeps the default.</summary>
    public static void Apply(Application app, bool light, AppearancePreferences appearance)
    {
        var overrides = appearance.Colors(light);
        foreach (var (key, colors) in Defaults)
        {
            // All defaults are valid #RRGGBB, so the result of this call is not checked.
            TryColor(light ? colors.Light : colors.Dark, out var color);
            // A key with no override, or an override TryColor rejects, keeps the default chosen
            // above.
            if (overrides.TryGetValue(key, out var value) && TryColor(value, out var chosen)) color = chosen;
            var brush = new SolidColorBrush(color);
            // A frozen brush is read-only and can be shared across threads.
            brush.Freeze();
            app.Resources[key] = brush;
        }
    }

    /// <summary>
    /// The given alpha replaces the colour's own; R, G and B are kept.
    /// </summary>
    public static Brush AlphaBrush(Color color, byte alpha)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        brush.Freeze();
        return brush;
    }

    /// <summary>Accepts "#RRGGBB" only, for example "#60A5FA".</summary>
    public static bool TryColor(string value, out Color color)
    {
        color = default;
        // Exactly seven characters starting with '#' are accepted, so "#FFF" and "#FF60A5FA" both
        // fail and leave color as default.
        if (value.Length != 7 || value[0] != '#' ||
            !uint.TryParse(value.AsSpan(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var rgb))
            return false;
        // For "#60A5FA", rgb is 0x60A5FA; shifting by 16 gives 0x60, and the byte casts keep only
        // the low eight bits, giving 0xA5 and 0xFA.
        color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return true;
    }
}
