/*
 * Builds a multi-line status text for a stream: its label and the size it gets when fitted
 * uniformly into the viewport, adjusted for non-square pixels and rotation. It also gives the
 * per-axis scale and a fixed note that the capture resolution is unknown.
 */
using System;

namespace Galvato.App;

public static class VideoDisplayInformation
{
    public static string Describe(VideoInformation? video, double viewportWidth, double viewportHeight)
    {
        // A zero dimension yields the unavailable message before any division.
        if (video is null || video.Width == 0 || video.Height == 0)
            return "Stream-Informationen sind noch nicht verfügbar.";
        var text = "Stream: " + video.Label;
        if (double.IsFinite(viewportWidth) && double.IsFinite(viewportHeight) && viewportWidth > 0 && viewportHeight > 0)
        {
            // A non-finite or non-positive pixel aspect falls back to 1.
            var pixelAspect = double.IsFinite(video.PixelAspectRatio) && video.PixelAspectRatio > 0 ? video.PixelAspectRatio : 1;
            var sourceWidth = video.Width * pixelAspect;
            var sourceHeight = (double)video.Height;
            if (video.Rotated) (sourceWidth, sourceHeight) = (sourceHeight, sourceWidth);
            // Uniform fit, e.g. 1920×1080 into 960×720 gives min(0.5, 0.667) = 0.5, so 960×540 at
            // 50 %.
            var scale = Math.Min(viewportWidth / sourceWidth, viewportHeight / sourceHeight);
            var displayWidth = Math.Max(1, Math.Round(sourceWidth * scale));
            var displayHeight = Math.Max(1, Math.Round(sourceHeight * scale));
            // Each axis is compared with its stored pixel count, so the two values differ only
            // when the pixel aspect is not 1; a pixel aspect of 2 makes the horizontal value twice
            // the vertical one.
            var horizontalScale = sourceWidth * scale / (video.Rotated ? video.Height : video.Width) * 100;
            var verticalScale = sourceHeight * scale / (video.Rotated ? video.Width : video.Height) * 100;
            text += $"\nDarstellung im Player (berechnet): {displayWidth:N0} × {displayHeight:N0} Pixel";
            // A difference above 0.1 percentage points reports both axes; otherwise one value is
            // given, with ±0.05 counted as original size.
            if (Math.Abs(horizontalScale - verticalScale) > .1)
                text += $"\nSkalierung durch Simple TV: {horizontalScale:0.#} % horizontal · {verticalScale:0.#} % vertikal\nNichtquadratische Quellpixel werden berücksichtigt.";
            else
                text += $"\nSkalierung durch Simple TV: {(horizontalScale > 100.05 ? "Vergrößerung auf" : horizontalScale < 99.95 ? "Verkleinerung auf" : "Originalgröße ·")} {horizontalScale:0.#} %";
        }
        else
        {
            text += "\nDarstellungsgröße ist noch nicht verfügbar.";
        }
        return text + "\n\nUrsprüngliche Aufnahmeauflösung: unbekannt.\nEine vorherige Hochskalierung durch den Anbieter lässt sich aus dem Stream nicht zuverlässig erkennen.";
    }
}
