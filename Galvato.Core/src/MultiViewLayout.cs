/*
 * Works out where up to four 16:9 video views go in an area. HeightForWidth gives the height a
 * layout needs at a given width, and Arrange returns one rectangle per view for a given size. Both
 * use 8-unit gaps and the same column rule, and Fit letterboxes each rectangle's 16:9 frame,
 * centred in its cell.
 */
using System.Collections.Generic;
using System.Linq;
namespace Galvato.Core {
public readonly record struct MultiViewRect(double X, double Y, double Width, double Height);
public static class MultiViewLayout {
    public static double HeightForWidth(int count, double width, MultiViewArrangement arrangement) {
        if (count is < 1 or > 4 || width <= 0) return 0;
        if (count == 1) return width * 9 / 16;
        // Focus puts one large view in 70% of the width left after the gap and stacks the rest in
        // a 30% rail; for width 808 and three views the main view needs 315 and the rail
        // 2×135+8=278, so 315 is returned.
        if (arrangement == MultiViewArrangement.Focus && count > 2) return System.Math.Max((width - 8) * .70 * 9 / 16, (width - 8) * .30 * 9 / 16 * (count - 1) + 8 * (count - 2));
        // Rows gives one column, Columns puts every view side by side, and any other arrangement
        // uses two.
        var columns = arrangement == MultiViewArrangement.Rows ? 1 : arrangement == MultiViewArrangement.Columns ? count : 2;
        var rows = (int)System.Math.Ceiling(count / (double)columns);
        var cellWidth = System.Math.Max(1, (width - 8 * (columns - 1)) / columns);
        return cellWidth * 9 / 16 * rows + 8 * (rows - 1);
    }
    public static MultiViewRect[] Arrange(int count, double width, double height, MultiViewArrangement arrangement) {
        if (count < 1 || count > 4 || width <= 0 || height <= 0) return [];
        if (count == 1) return [Fit(0, 0, width, height)];
        if (arrangement == MultiViewArrangement.Focus && count > 2) {
            var rail = (width - 8) * .30; var main = Fit(0, 0, width - 8 - rail, height); var tiles = new List<MultiViewRect>{main}; var side = (height - 8 * (count - 2)) / (count - 1);
            for (var i = 1; i < count; i++) tiles.Add(Fit(width - rail, (i - 1) * (side + 8), rail, side));
            return tiles.ToArray();
        }
        var columns = arrangement == MultiViewArrangement.Rows ? 1 : arrangement == MultiViewArrangement.Columns ? count : 2;
        var rows = (int)System.Math.Ceiling(count / (double)columns);
        var cellWidth = System.Math.Max(1, (width - 8 * (columns - 1)) / columns);
        var cellHeight = System.Math.Max(1, (height - 8 * (rows - 1)) / rows);
        // Views fill row by row: with three views in two columns the third lands at column 0, row
        // 1.
        return Enumerable.Range(0, count).Select(i => Fit(i % columns * (cellWidth + 8), i / columns * (cellHeight + 8), cellWidth, cellHeight)).ToArray();
    }
    private static MultiViewRect Fit(double x, double y, double width, double height) {
        var renderWidth = System.Math.Min(width, height * 16 / 9); var renderHeight = renderWidth * 9 / 16;
        return new(x + (width - renderWidth) / 2, y + (height - renderHeight) / 2, renderWidth, renderHeight);
    }
}
}
