/*
 * Lays out exactly three children in one row: title on the left, actions on the right and a center
 * element between them. Measure gives actions unlimited width, then gives the title what remains
 * minus Gap. The center gets the width computed by Center. Arrange repeats this with the final
 * size and the arranged widths. QueueLabel is a separate helper that builds an icon, a translated
 * label and a count badge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galvato.Core;
using static Galvato.Core.Loc;

namespace Galvato.App;

/// <summary>
/// Places title, search and actions by priority: actions keep their natural width first, the title follows, and search
/// only keeps that width. When there is room, it is centered in the full header; otherwise it uses the free middle.
/// </summary>
public sealed class PageHeaderPanel : Panel
{
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(PageHeaderPanel), new FrameworkPropertyMetadata(16d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty CenterWidthProperty = DependencyProperty.Register(
        nameof(CenterWidth), typeof(double), typeof(PageHeaderPanel),
        new FrameworkPropertyMetadata(440d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty MinimumCenteredWidthProperty = DependencyProperty.Register(
        nameof(MinimumCenteredWidth), typeof(double), typeof(PageHeaderPanel),
        new FrameworkPropertyMetadata(260d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }
    public double CenterWidth { get => (double)GetValue(CenterWidthProperty); set => SetValue(CenterWidthProperty, value); }
    public double MinimumCenteredWidth { get => (double)GetValue(MinimumCenteredWidthProperty); set => SetValue(MinimumCenteredWidthProperty, value); }

    (double Left, double Width) Center(double width, double lead, double trail, bool present)
    {
        if (!present)
            return (lead, 0);
        // This is the room strictly between title and actions, with a Gap on each side, never
        // negative.
        var freeWidth = Math.Max(0, width - lead - trail - 2 * Gap);
        // This is the width left when both sides reserve the larger of the two side widths, so the
        // center stays centered in the whole header. Example with Gap 16: width 1000, lead 200,
        // trail 150 gives 1000 - 2*216 = 568.
        var symmetricWidth = width - 2 * (Math.Max(lead, trail) + Gap);
        if (symmetricWidth >= MinimumCenteredWidth)
        {
            var symmetricCenterWidth = Math.Min(CenterWidth, symmetricWidth);
            // Continuing the example, the width is min(440, 568) = 440 and the left edge is
            // round((1000 - 440) / 2) = 280.
            return (Math.Round((width - symmetricCenterWidth) / 2), symmetricCenterWidth);
        }
        var centerWidth = Math.Min(CenterWidth, freeWidth);
        // Fallback example: width 600 gives a symmetric width of 168, below 260. The free width is
        // 600 - 200 - 150 - 32 = 218, so the center is 218 wide at left 216.
        return (Math.Round(lead + Gap + (freeWidth - centerWidth) / 2), centerWidth);
    }

    protected override Size MeasureOverride(Size available)
    {
        if (InternalChildren.Count != 3)
            throw new InvalidOperationException("PageHeaderPanel expects title, search and actions.");
        var title = InternalChildren[0]!;
        var center = InternalChildren[1]!;
        var actions = InternalChildren[2]!;
        // Actions are measured first and unconstrained because they keep their natural width
        // before anything else.
        actions.Measure(new Size(double.PositiveInfinity, available.Height));
        title.Measure(new Size(Math.Max(0, available.Width - actions.DesiredSize.Width - Gap), available.Height));
        // Under infinite width, the desired width is the title and actions plus a full CenterWidth
        // and two gaps.
        var width = !double.IsInfinity(available.Width)
            ? available.Width
            : title.DesiredSize.Width + actions.DesiredSize.Width + CenterWidth + 2 * Gap;
        // A collapsed center is measured with zero width, because Center returns (lead, 0) when it
        // is absent.
        center.Measure(new Size(Center(width, title.DesiredSize.Width, actions.DesiredSize.Width, center.Visibility != Visibility.Collapsed).Width, available.Height));
        return new Size(width, Math.Max(title.DesiredSize.Height, Math.Max(center.DesiredSize.Height, actions.DesiredSize.Height)));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var title = InternalChildren[0]!;
        var center = InternalChildren[1]!;
        var actions = InternalChildren[2]!;
        // Actions are clamped to the final width, and the title gets only what is left, up to its
        // desired width. On a narrow header the title shrinks first.
        var actionWidth = Math.Min(final.Width, actions.DesiredSize.Width);
        var titleWidth = Math.Min(Math.Max(0, final.Width - actionWidth), title.DesiredSize.Width);
        title.Arrange(new Rect(0, 0, titleWidth, final.Height));
        actions.Arrange(new Rect(final.Width - actionWidth, 0, actionWidth, final.Height));
        // The layout is recomputed from the arranged widths rather than the desired ones, so
        // clamping above also shifts the center.
        var (centerLeft, centerWidth) = Center(final.Width, titleWidth, actionWidth, center.Visibility != Visibility.Collapsed);
        center.Arrange(new Rect(centerLeft, 0, centerWidth, final.Height));
        return final;
    }

    public static Grid QueueLabel(int count)
    {
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // The first column is fixed at 16 to match the icon's size, and the label and badge
        // columns size to their content.
        grid.ColumnDefinitions.Add(new() { Width = new(16) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var lines = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M1,2 L12,2 M1,6 L9,6 M1,10 L6,10 M10,8 L15,11 L10,14 Z"),
            Width = 16, Height = 16, StrokeThickness = 1.3, VerticalAlignment = VerticalAlignment.Center,
        };
        // A resource reference keeps the stroke following the "Muted" brush if that resource
        // changes.
        lines.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Muted");
        grid.Children.Add(lines);
        var label = new TextBlock
        {
            Text = T("Warteschlange"),
            FontSize = 14,
            Margin = new(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        // The N0 format adds the current culture's group separators and no decimals.
        var number = new TextBlock { Text = count.ToString("N0"), FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        number.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        var badge = new Border
        {
            CornerRadius = new(4), Padding = new(5, 2, 5, 2), Margin = new(8, 0, 0, 0),
            Child = number, VerticalAlignment = VerticalAlignment.Center,
        };
        badge.SetResourceReference(Border.BackgroundProperty, "Background");
        Grid.SetColumn(badge, 2);
        grid.Children.Add(badge);
        return grid;
    }
}
