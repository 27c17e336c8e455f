/*
 * Virtualizes a vertical list whose rows have different heights and does its own scrolling. A
 * prefix-sum array of row tops drives every lookup: IndexAt finds the row under a y coordinate,
 * MeasureOverride rebuilds the array when needed and realizes containers from the row at the
 * viewport top to one row past its bottom, and ArrangeOverride places them by subtracting
 * VerticalOffset. Scroll calls change VerticalOffset and request a new measure. Item changes and
 * ChannelPresentation.Changed mark the array dirty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

public sealed class ChannelPanel : VirtualizingPanel, IScrollInfo
{
    public static readonly DependencyProperty ChannelHeightProperty = DependencyProperty.Register(nameof(ChannelHeight),
        typeof(double), typeof(ChannelPanel), new FrameworkPropertyMetadata(100d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty CategoryHeightProperty = DependencyProperty.Register(nameof(CategoryHeight),
        typeof(double), typeof(ChannelPanel), new FrameworkPropertyMetadata(50d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double ChannelHeight
    {
        get => (double)GetValue(ChannelHeightProperty);
        set => SetValue(ChannelHeightProperty, value);
    }

    public double CategoryHeight
    {
        get => (double)GetValue(CategoryHeightProperty);
        set => SetValue(CategoryHeightProperty, value);
    }

    /// <summary>
    /// Prefix sums of row heights: offsets[i] is the top of item i and the last entry is the total
    /// extent. It starts as a single 0 so ExtentHeight is 0 and IndexAt returns 0 before the first
    /// measure.
    /// </summary>
    private double[] offsets = new double[1];
    private bool dirty = true;
    /// <summary>
    /// Item index of InternalChildren[0]; child k shows item firstIndex + k, so realized children
    /// must stay contiguous.
    /// </summary>
    private int firstIndex;
    // Ein frisch geladener Verlauf verhält sich wie ein erstelltes TV-Browsefenster: zuerst oben lesen.
    // Nur Berichtigungen bereits angezeigter Daten halten die Leseposition stabil.
    private bool preserveHistoryPosition;

    public ChannelPanel()
    {
        // ChannelPresentation.Changed is a static event, so the handler is added on Loaded and
        // removed on Unloaded to keep an unloaded panel from being held and refreshed.
        Loaded += (_, _) =>
        {
            // Shifted-Sender sind über mehrere Owner-Kennungen verknüpft. Der Owner-Source kennt den
            // Kanalnamen etwas später als der EPG (Hybridstart); daher das Anzeigebild neu auflösen.
            ChannelPresentation.Changed += RefreshHistoryLayout;
            RefreshHistoryLayout();
        };
        Unloaded += (_, _) => ChannelPresentation.Changed -= RefreshHistoryLayout;
    }

    private void RefreshHistoryLayout()
    {
        // Only lists that contain history rows are re-laid out; for them the rebuild keeps the
        // current reading position instead of jumping to the top.
        if (ItemsControl.GetItemsOwner(this) is not { } owner || !owner.Items.OfType<HistoryChannelRow>().Any())
            return;
        preserveHistoryPosition = true;
        dirty = true;
        InvalidateMeasure();
    }

    // IScrollInfo impl
    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }
    public double ExtentWidth => ViewportWidth;
    public double ExtentHeight => offsets[^1];
    public double ViewportWidth { get; private set; }
    public double ViewportHeight { get; private set; }
    public double HorizontalOffset => 0;
    public double VerticalOffset { get; private set; }
    public ScrollViewer? ScrollOwner { get; set; }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        dirty = true;
        preserveHistoryPosition = false;
        // A changed item list always starts at the top and drops any pending position
        // preservation.
        VerticalOffset = 0;
        if (args.Action is System.Collections.Specialized.NotifyCollectionChangedAction.Remove
            or System.Collections.Specialized.NotifyCollectionChangedAction.Replace && args.ItemUICount > 0)
            RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
        if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            RemoveInternalChildRange(0, InternalChildren.Count);
            firstIndex = 0;
        }
        InvalidateMeasure();
    }

    private int IndexAt(double y)
    {
        // A miss returns the complement of the insertion point, and the row containing y is the
        // one before it. With heights 50, 100, 100 the offsets are 0, 50, 150, 250; y = 120 gives
        // insertion point 2, so row 1. The clamp maps y past the end to the last row and an empty
        // list to 0.
        var index = Array.BinarySearch(offsets, y);
        return Math.Clamp(index >= 0 ? index : ~index - 1, 0, Math.Max(0, offsets.Length - 2));
    }

    protected override Size MeasureOverride(Size available)
    {
        if (ItemsControl.GetItemsOwner(this) is not { } items) return available;
        if (dirty || offsets.Length != items.Items.Count + 1)
        {
            // The anchor is the row at the viewport top and how far into it the view sits, read
            // from the old offsets before they are replaced.
            var anchor = IndexAt(VerticalOffset);
            var anchorOffset = VerticalOffset - offsets[anchor];
            offsets = new double[items.Items.Count + 1];
            for (var index = 0; index < items.Items.Count; index++)
            {
                var height = items.Items[index] is ChannelCategory or HistoryDayRow ? CategoryHeight : ChannelHeight;
                if (items.Items[index] is HistoryChannelRow)
                    height = 76;
                offsets[index + 1] = offsets[index] + height;
            }
            if (preserveHistoryPosition && anchor < items.Items.Count)
                VerticalOffset = offsets[anchor] + Math.Min(anchorOffset, offsets[anchor + 1] - offsets[anchor] - 1);
            preserveHistoryPosition = false;
            dirty = false;
        }
        // Under infinite constraints the panel falls back to a 340 by 600 viewport.
        ViewportWidth = double.IsInfinity(available.Width) ? 340 : available.Width;
        ViewportHeight = double.IsInfinity(available.Height) ? 600 : available.Height;
        VerticalOffset = Math.Clamp(VerticalOffset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        var first = IndexAt(VerticalOffset);
        // One extra row past the viewport bottom is realized; an empty list gives last = -1 and
        // nothing is generated.
        var last = items.Items.Count == 0 ? -1 : IndexAt(VerticalOffset + ViewportHeight) + 1;
        last = Math.Min(last, items.Items.Count - 1);

        // Reading InternalChildren first makes the base panel connect its ItemContainerGenerator
        // before the generator is used.
        _ = InternalChildren;
        var generator = ItemContainerGenerator;
        // Walks backwards so removing a child does not shift the indices of children still to be
        // checked.
        for (var child = InternalChildren.Count - 1; child >= 0; child--)
        {
            var index = firstIndex + child;
            if (index < first || index > last)
            {
                var position = new GeneratorPosition(child, 0);
                if (generator is IRecyclingItemContainerGenerator recycle) recycle.Recycle(position, 1);
                else generator.Remove(position, 1);
                RemoveInternalChildRange(child, 1);
            }
        }

        var startPosition = generator.GeneratorPositionFromIndex(first);
        // An offset of 0 means the item already has a container at that child index; otherwise the
        // new container goes after the nearest realized one.
        var childIndex = startPosition.Offset == 0 ? startPosition.Index : startPosition.Index + 1;
        using (generator.StartAt(startPosition, GeneratorDirection.Forward, true))
        {
            for (var itemIndex = first; itemIndex <= last; itemIndex++, childIndex++)
            {
                var child = (UIElement)generator.GenerateNext(out var isNew);
                if (isNew || !InternalChildren.Contains(child))
                {
                    if (childIndex >= InternalChildren.Count) AddInternalChild(child);
                    else InsertInternalChild(childIndex, child);
                    generator.PrepareItemContainer(child);
                }
                // Each container is measured with exactly its row height, so the offsets array
                // alone decides the layout.
                child.Measure(new Size(ViewportWidth, offsets[itemIndex + 1] - offsets[itemIndex]));
            }
        }
        firstIndex = first;
        ScrollOwner?.InvalidateScrollInfo();
        return new Size(ViewportWidth, ViewportHeight);
    }

    protected override Size ArrangeOverride(Size size)
    {
        for (var child = 0; child < InternalChildren.Count; child++)
        {
            var index = firstIndex + child;
            InternalChildren[child].Arrange(new Rect(0, offsets[index] - VerticalOffset, size.Width, offsets[index + 1] - offsets[index]));
        }
        Clip = new RectangleGeometry(new Rect(0, 0, size.Width, size.Height));
        var viewportBottom = VerticalOffset + size.Height;
        var partiallyVisibleIndex = IndexAt(viewportBottom);
        // The row cut by the viewport bottom gets a fade of at most 18 pixels, skipped at the end
        // of the list or when the bottom falls within half a pixel of a row top. A bottom at 620
        // with the row starting at 610 gives a 10 pixel fade.
        var mask = viewportBottom < ExtentHeight - 0.5 && viewportBottom > offsets[partiallyVisibleIndex] + 0.5 ? Math.Min(18d, viewportBottom - offsets[partiallyVisibleIndex]) : 0;
        for (var child = 0; child < InternalChildren.Count; child++)
        {
            var element = InternalChildren[child];
            if (mask > 0 && firstIndex + child == partiallyVisibleIndex)
            {
                // Converts the viewport bottom into the element's own coordinates, since the brush
                // uses absolute mapping.
                var bottom = size.Height - VisualTreeHelper.GetOffset(element).Y;
                var brush = new LinearGradientBrush(Colors.Black, Colors.Transparent,
                    new Point(0, bottom - mask), new Point(0, bottom)) { MappingMode = BrushMappingMode.Absolute };
                brush.Freeze();
                element.OpacityMask = brush;
            }
            else element.ClearValue(OpacityMaskProperty);
        }
        return size;
    }

    protected override void BringIndexIntoView(int index)
    {
        if (index < 0 || index >= offsets.Length - 1) return;
        // Scrolls the least distance: up to the row top if it lies above, otherwise just far
        // enough that its bottom touches the viewport bottom.
        if (offsets[index] < VerticalOffset) SetVerticalOffset(offsets[index]);
        else if (offsets[index + 1] > VerticalOffset + ViewportHeight) SetVerticalOffset(offsets[index + 1] - ViewportHeight);
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        if (ItemsControl.GetItemsOwner(this) is { } items)
        {
            var container = ItemsControl.ContainerFromElement(items, visual);
            // Resolves the visual to its item container and scrolls by item index; the rectangle
            // is returned unchanged.
            if (container is not null) BringIndexIntoView(items.ItemContainerGenerator.IndexFromContainer(container));
        }
        return rectangle;
    }

    public void SetVerticalOffset(double value)
    {
        value = Math.Clamp(value, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        // Changes under 0.01 pixels are ignored so repeated calls do not trigger a new measure.
        if (Math.Abs(value - VerticalOffset) < 0.01) return;
        VerticalOffset = value;
        InvalidateMeasure();
        ScrollOwner?.InvalidateScrollInfo();
    }

    public void SetHorizontalOffset(double value) { }
    public void LineUp() => SetVerticalOffset(VerticalOffset - 40);
    public void LineDown() => SetVerticalOffset(VerticalOffset + 40);
    public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - 120);
    public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + 120);
    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);
    public void LineLeft() { }
    public void LineRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
    public void PageLeft() { }
    public void PageRight() { }
}
