/*
 * Tracks which category header row the pointer is over and marks it through an attached flag. When
 * the item list is swapped it reuses the old category header containers and animates channel rows
 * from their old positions to their new ones. Hover state lives in hoveredContainer and
 * hoveredCategory, which the mouse handlers write and container preparation reads. A reorder is
 * two calls: AnimateNextReorder records positions, then ReplaceRows uses them once. ReplaceRows
 * also fills retainedCategories, which the container overrides draw on during generation, and its
 * finally block clears that dictionary.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galvato.Core;

namespace Galvato.App;

public sealed class ChannelListBox : ListBox
{
    /// <summary>
    /// Attached flag, set true only on the category container under the pointer and false on the
    /// one it leaves.
    /// </summary>
    public static readonly DependencyProperty IsCategoryHoveredProperty =
        DependencyProperty.RegisterAttached("IsCategoryHovered", typeof(bool), typeof(ChannelListBox),
            new PropertyMetadata(false));

    public static bool GetIsCategoryHovered(DependencyObject element) => (bool)element.GetValue(IsCategoryHoveredProperty);
    public static void SetIsCategoryHovered(DependencyObject element, bool value) => element.SetValue(IsCategoryHoveredProperty, value);

    /// <summary>
    /// Name of the hovered category, kept so that a container prepared later for the same name gets
    /// its hover flag back.
    /// </summary>
    string? hoveredCategory;
    ListBoxItem? hoveredContainer;
    /// <summary>
    /// Old category containers keyed by name with ordinal comparison; non-null only while
    /// ReplaceRows runs.
    /// </summary>
    Dictionary<string, ListBoxItem>? retainedCategories;
    /// <summary>
    /// Set in IsItemItsOwnContainerOverride and read by the GetContainerForItemOverride call that
    /// follows it for the same item.
    /// </summary>
    string? preparingCategory;
    /// <summary>
    /// Row top Y per channel, captured by AnimateNextReorder and used by the next ReplaceRows only.
    /// </summary>
    Dictionary<Channel, double>? reorderPositions;
    HashSet<Channel>? reorderedChannels;

    public ChannelListBox()
    {
        // MouseMove keeps the hit test fresh in ordinary use, but list changes
        // can replace the element that was last hovered, so recheck the pointer
        // after each layout pass.
        LayoutUpdated += (_, _) =>
        {
            // The pointer is rechecked only while it is inside the list or a hover is still set,
            // so a stale hover can be cleared.
            if (IsMouseOver || hoveredCategory != null)
                UpdateCategoryHover(Mouse.GetPosition(this));
        };
        Unloaded += (_, _) => SetCategoryHover(null);
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        UpdateCategoryHover(e.GetPosition(this));
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);

        // A real exit must leave the whole list area.
        var point = e.GetPosition(this);
        // Clears only when the reported point lies outside the list's own bounds.
        if (!new Rect(RenderSize).Contains(point)) SetCategoryHover(null);
    }

    void UpdateCategoryHover(Point point)
    {
        // Points outside the bounds give no hit without testing; ContainerFromElement walks up
        // from the hit element to its item container.
        DependencyObject? hit = new Rect(RenderSize).Contains(point) ? InputHitTest(point) as DependencyObject : null;
        var row = hit is null ? null : ContainerFromElement(this, hit) as ListBoxItem;
        SetCategoryHover(row?.DataContext is ChannelCategory ? row : null);
    }

    /// <summary>
    /// Unsets the old row only when it changes, and sets the new row only if its flag is not
    /// already true, so repeated calls for the same row change nothing.
    /// </summary>
    void SetCategoryHover(ListBoxItem? row)
    {
        if (hoveredContainer != null && hoveredContainer != row) SetIsCategoryHovered(hoveredContainer, false);
        hoveredContainer = row;
        hoveredCategory = (row?.DataContext as ChannelCategory)?.Name;
        if (row != null && !GetIsCategoryHovered(row)) SetIsCategoryHovered(row, true);
    }

    // Record the current render positions of the channel rows first; the
    // refreshed containers then transform from those positions back to
    // identity instead of snapping to the new order.
    public void AnimateNextReorder(Channel[] selected)
    {
        // The channels passed in are the ones lifted above their neighbours during the animation.
        reorderedChannels = [.. selected];
        // With client-area animation turned off or the list not loaded, positions stay null and
        // ReplaceRows does no animation. GroupBy keeps the first realized row when one Channel
        // appears in several rows.
        reorderPositions = SystemParameters.ClientAreaAnimation && IsLoaded
            ? RealizedContainers(this).Where(row => row.DataContext is Channel)
                .GroupBy(row => (Channel)row.DataContext!)
                .ToDictionary(group => group.Key, group =>
                {
                    return group.First().TranslatePoint(default, this).Y;
                })
            : null;
    }

    public void ReplaceRows(object[] rows)
    {
        // Both captures are taken and cleared at once, so one capture animates at most one
        // replacement.
        Dictionary<Channel, double>? positions = reorderPositions;
        reorderPositions = null;
        HashSet<Channel>? reordered = reorderedChannels;
        reorderedChannels = null;

        // ToDictionary throws if two realized category rows share a name, before ItemsSource is
        // changed.
        retainedCategories = RealizedContainers(this)
            .Where(row => row.DataContext is ChannelCategory)
            .ToDictionary(row => ((ChannelCategory)row.DataContext!).Name, StringComparer.Ordinal);

        try
        {
            ItemsSource = rows;
            // Forces container generation and arrangement now, so the new row positions can be
            // read straight away.
            UpdateLayout();

            if (positions is null) return;
            foreach (ListBoxItem row in RealizedContainers(this))
            {
                if (row.DataContext is not Channel channel || !positions.TryGetValue(channel, out double from))
                    continue;

                // Only an actual displacement should be visible.
                var to = row.TranslatePoint(default, this).Y;
                // Example: a row that was at Y=120 and is now at Y=40 gets delta 80. It starts
                // drawn 80 down, where it was, and eases to 0.
                double delta = from - to;
                // Shifts below 0.1 px are skipped, so unmoved rows get no transform.
                if (Math.Abs(delta) < 0.1) continue;

                var movement = new TranslateTransform(0, delta);
                row.RenderTransform = movement;

                // Keep the moved channels above their neighbours while they move.
                if (reordered?.Contains(channel) == true)
                    Panel.SetZIndex(row, 1);

                var animation = new DoubleAnimation(delta, 0, TimeSpan.FromMilliseconds(240))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                };
                // The z-index is cleared only if this transform is still on the row.
                animation.Completed += (_, _) =>
                {
                    // A newer reorder or container reuse may have replaced
                    // this transform while the old animation finished.
                    if (ReferenceEquals(row.RenderTransform, movement))
                        row.ClearValue(Panel.ZIndexProperty);
                };
                movement.BeginAnimation(TranslateTransform.YProperty, animation);
            }
        }
        finally
        {
            // Clearing here means no later container generation can hand out an old category
            // container.
            retainedCategories = null;
            preparingCategory = null;
        }
    }

    /// <summary>
    /// Depth-first walk of the visual tree that stops at each ListBoxItem. Only rows that have
    /// containers are returned, and results are produced lazily.
    /// </summary>
    internal static IEnumerable<ListBoxItem> RealizedContainers(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is ListBoxItem row) yield return row;
            else foreach (ListBoxItem descendant in RealizedContainers(child)) yield return descendant;
        }
    }

    /// <summary>
    /// A non-category item sets the name to null, which makes the next container request fall
    /// through to a new ListBoxItem.
    /// </summary>
    protected override bool IsItemItsOwnContainerOverride(object item)
    {
        // Pair exactly one old category container with one incoming item of
        // the same type. Rows are left to normal recycling, where any template
        // mismatch is handled by WPF.
        preparingCategory = (item as ChannelCategory)?.Name;
        return base.IsItemItsOwnContainerOverride(item);
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
        string? name = preparingCategory;
        // Remove hands out each old container at most once. With two incoming categories named
        // "News", the first gets the old container and the second a fresh one.
        if (name != null && retainedCategories?.Remove(name, out var container) == true)
            return container;
        return base.GetContainerForItemOverride();
    }

    /// <summary>
    /// Skipping cleanup for the retained container of that name keeps its header content until it
    /// is prepared again.
    /// </summary>
    protected override void ClearContainerForItemOverride(DependencyObject element, object? item)
    {
        // A category container retained for reuse keeps its content; any other
        // item change or removal runs the normal ListBox cleanup.
        if (item is ChannelCategory category
            && retainedCategories?.TryGetValue(category.Name, out var adopted) == true
            && ReferenceEquals(element, adopted))
        {
            return;
        }
        base.ClearContainerForItemOverride(element, item);
    }

    /// <summary>
    /// Exposes the protected ListBox multi-selection setter.
    /// </summary>
    public void RestoreSelection(object[] items) => SetSelectedItems(items);

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        // The current content is read before base preparation, which can replace Content with the
        // item.
        FrameworkElement? retained = (element as ContentControl)?.Content as FrameworkElement;
        base.PrepareContainerForItemOverride(element, item);
        if (element is not ListBoxItem row) return;
        // Drops a transform or z-index left by an earlier animation on a reused container;
        // ReplaceRows sets new ones after layout.
        row.ClearValue(UIElement.RenderTransformProperty);
        row.ClearValue(Panel.ZIndexProperty);

        if (item is ChannelCategory category)
        {
            // The old header element is reused only if it belonged to a category with the same
            // name. Otherwise one is built from the typed DataTemplate resource, and FindResource
            // throws if that resource is absent.
            FrameworkElement header = retained?.DataContext is ChannelCategory adopted
                && adopted.Name == category.Name ? retained!
                : (FrameworkElement)((DataTemplate)FindResource(new DataTemplateKey(typeof(ChannelCategory))))
                    .LoadContent();
            header.DataContext = category;
            row.Content = UiText.O(header);
            SetIsCategoryHovered(row, category.Name == hoveredCategory);
            // A row already using the category template is treated as fully set up for categories,
            // so the rest is skipped.
            if (ReferenceEquals(row.Template, TryFindResource("CategoryContainerTemplate"))) return;
            row.SetResourceReference(Control.TemplateProperty, "CategoryContainerTemplate");
            row.SetResourceReference(FrameworkElement.FocusVisualStyleProperty, "CategoryFocusVisual");
            row.Padding = new Thickness();
            row.Margin = new Thickness(0, 2, 0, 2);
            row.ClearValue(Control.BorderBrushProperty);
            row.ClearValue(Control.BackgroundProperty);
            return;
        }

        // Containers can be reused across item kinds, so a channel row resets every
        // category-specific setting and flag.
        row.Content = UiText.O(item);
        SetIsCategoryHovered(row, false);
        row.ClearValue(Control.TemplateProperty);
        row.ClearValue(FrameworkElement.FocusVisualStyleProperty);
        row.ClearValue(Control.PaddingProperty);
        row.ClearValue(FrameworkElement.MarginProperty);

        // These brushes reference dynamic theme resources, so use lightweight
        // resource references rather than rebuilding per-row styles or scopes.
        row.SetResourceReference(Control.BorderBrushProperty, "Outline");
        row.SetResourceReference(Control.BackgroundProperty, "Surface");
    }
}
