using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Galvato.App;

/// <summary>
/// Hairlines drawn over the enclosing ListBox: above category rows (or above
/// every row but the first when <c>BetweenEveryItem</c> is set), above history
/// day rows that carry a separator, and under the last item. Only lines that
/// fall inside the visible viewport are drawn.
/// </summary>
public sealed class SidebarDividers : Canvas
{
    public static readonly DependencyProperty BetweenEveryItemProperty = DependencyProperty.RegisterAttached(
        "BetweenEveryItem", typeof(bool), typeof(SidebarDividers), new PropertyMetadata(false));

    public static bool GetBetweenEveryItem(DependencyObject element)
        => (bool)element.GetValue(BetweenEveryItemProperty);
    public static void SetBetweenEveryItem(DependencyObject element, bool value)
        => element.SetValue(BetweenEveryItemProperty, value);

    private double[] positions = [];
    private double lineWidth;

    public SidebarDividers() => LayoutUpdated += UpdateDividers;

    /// <summary>
    /// Runs on every LayoutUpdated; the early comparison keeps it from rebuilding lines, and so
    /// from looping, when nothing changed.
    /// </summary>
    private void UpdateDividers(object? sender, EventArgs e)
    {
        if (ActualWidth <= 0) return;

        DependencyObject? at = this;
        while (at != null && at is not ListBox)
            at = VisualTreeHelper.GetParent(at);
        if (at is not ListBox list || list.Visibility != Visibility.Visible) return;

        var everyItem = GetBetweenEveryItem(list);
        // With BetweenEveryItem set, any items panel is used; otherwise the list must host a
        // ChannelPanel.
        var panel = everyItem && FindVisual<ItemsPresenter>(list) is { } items
            ? FindVisual<Panel>(items) : FindVisual<ChannelPanel>(list);
        if (panel == null) return;

        var scroll = FindVisual<ScrollContentPresenter>(list);
        if (scroll == null) return;
        var top = scroll.TranslatePoint(new Point(), this).Y;
        var bottom = top + scroll.ActualHeight;
        // WPF lays out in device-independent units; the device-pixel snap is ours.
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleY;
        // Rows above which a line goes: history days with a separator, and category rows (or every
        // row) except index 0. Each Y is snapped to whole device pixels; example at scale 1.5,
        // 10.2 becomes round(15.3)/1.5 = 10.
        var positions = panel.Children.OfType<ListBoxItem>()
            .Where(item => item.DataContext is HistoryDayRow { HasSeparator: true }
                || (everyItem || item.DataContext is Galvato.Core.ChannelCategory)
                    && list.ItemContainerGenerator.IndexFromContainer(item) > 0)
            .Select(item => Math.Round((item.TranslatePoint(new Point(), this).Y - item.Margin.Top) * scale) / scale)
            .Where(y => y >= top && y + 1 <= bottom).ToList();
        var last = panel.Children.OfType<ListBoxItem>()
            .FirstOrDefault(item => list.ItemContainerGenerator.IndexFromContainer(item) == list.Items.Count - 1);
        if (last != null)
        {
            // The bottom of the arranged slot, not the container: the
            // item's Margin lifts its painted bottom from Arrange +
            // DesiredSize one DP further up.
            var bottomLine = Math.Round(panel.TranslatePoint(
                new Point(0, LayoutInformation.GetLayoutSlot(last).Bottom), this).Y * scale) / scale;
            if (bottomLine >= top && bottomLine + 1 <= bottom) positions.Add(bottomLine);
        }
        // Rebuild only when width or positions differ; clearing children would otherwise
        // invalidate layout and fire this handler again.
        if (lineWidth == ActualWidth && positions.SequenceEqual(this.positions)) return;
        lineWidth = ActualWidth;
        this.positions = positions.ToArray();
        Children.Clear();
        foreach (var y in this.positions)
        {
            var line = new Border { Width = lineWidth, Height = 1 };
            // A resource reference, so the line color follows theme changes.
            line.SetResourceReference(Border.BackgroundProperty, "Outline");
            SetTop(line, y);
            Children.Add(line);
        }
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order, this element excluded.
    /// </summary>
    private static T? FindVisual<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;
            if (FindVisual<T>(child) is { } found) return found;
        }
        return null;
    }
}
