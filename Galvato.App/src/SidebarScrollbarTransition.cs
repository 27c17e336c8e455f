/*
 * Animates the vertical scrollbar thumb of a ListBox from a previously measured rectangle to its
 * new one. Callers take Bounds before the list content changes and pass that rectangle to Animate
 * after layout; both rectangles are in the same surface's coordinates. Animate swaps the thumb
 * template once for a Canvas holding a Border named Grip. It then eases the grip's height and a
 * vertical offset while the Track keeps arranging the real thumb. Reset clears whatever a previous
 * run left behind.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galvato.App;

/// <summary>
/// Switching between short and very long channel lists can change the auto-size
/// scrollbar thumb from dozens of pixels to nearly the whole track. Animate only
/// that native thumb's measured mapping so track arithmetic, dragging, page
/// clicks and scrolling remain exactly the same while the rendered jump is brief.
/// </summary>
internal static class SidebarScrollbarTransition
{
    /// <summary>
    /// Follows PART_VerticalScrollBar and then PART_Track through the templates, and gives null
    /// when any part is missing.
    /// </summary>
    private static Thumb? Thumb(ListBox? list)
    {
        if (list is null) return null;
        var viewer = FindScrollViewer(list);
        var scrollBar = viewer?.Template.FindName("PART_VerticalScrollBar", viewer) as ScrollBar;
        return (scrollBar?.Template.FindName("PART_Track", scrollBar!) as Track)?.Thumb;
    }

    public static void Reset(ListBox? list)
    {
        var thumb = Thumb(list);
        if (thumb is null) return;
        thumb.RenderTransform = Transform.Identity;
        if (thumb.Template.FindName("Grip", thumb) is Border grip)
        {
            grip.BeginAnimation(FrameworkElement.HeightProperty, null);
            grip.ClearValue(FrameworkElement.HeightProperty);
            grip.VerticalAlignment = VerticalAlignment.Stretch;
        }
    }

    /// <summary>
    /// Gives Rect.Empty while the grip has no laid-out height, which Animate treats as nothing to
    /// animate from.
    /// </summary>
    public static Rect Bounds(ListBox? list, FrameworkElement surface)
    {
        var thumb = Thumb(list);
        var grip = thumb?.Template.FindName("Grip", thumb) as FrameworkElement ?? thumb;
        if (grip is null || grip.ActualHeight <= 0) return Rect.Empty;
        return grip.TransformToAncestor(surface).TransformBounds(new Rect(grip.RenderSize));
    }

    public static void Animate(ListBox? list, FrameworkElement surface, Rect before)
    {
        Reset(list);
        var thumb = Thumb(list);
        if (thumb is null) return;
        // Swaps only a Border grip that is not yet inside a Canvas, so repeat calls reuse the new
        // template; the Canvas leaves the grip's height free of the thumb's arrangement.
        if (thumb.Template.FindName("Grip", thumb) is Border { Parent: not Canvas })
        {
            var gripHost = new FrameworkElementFactory(typeof(Canvas));
            var gripFactory = new FrameworkElementFactory(typeof(Border), "Grip");
            gripFactory.SetValue(Canvas.LeftProperty, 4.0);
            // A 20-pixel thumb gives a 12-pixel grip at left 4, leaving 4 pixels on each side.
            gripFactory.SetValue(FrameworkElement.WidthProperty, Math.Max(0, thumb.ActualWidth - 8));
            gripFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            gripFactory.SetResourceReference(Border.BackgroundProperty, "Muted");
            gripFactory.SetBinding(FrameworkElement.HeightProperty,
                new Binding("ActualHeight") { RelativeSource = new(RelativeSourceMode.TemplatedParent) });
            gripHost.AppendChild(gripFactory);
            var template = new ControlTemplate(typeof(Thumb)) { VisualTree = gripHost };
            var dragging = new Trigger
            {
                Property = System.Windows.Controls.Primitives.Thumb.IsDraggingProperty, Value = true
            };
            dragging.Setters.Add(new Setter(Border.BackgroundProperty,
                new DynamicResourceExtension("Accent"), "Grip"));
            template.Triggers.Add(dragging);
            thumb.Template = template;
            thumb.ApplyTemplate();
        }
        if (thumb.Template.FindName("Grip", thumb) is not Border grip) return;
        if (!SystemParameters.ClientAreaAnimation || before.IsEmpty || thumb.ActualHeight <= 0) return;

        var after = thumb.TransformToAncestor(surface).TransformBounds(new Rect(thumb.RenderSize));
        // Changes under a tenth of a pixel count as no movement.
        if (Math.Abs(before.Height - after.Height) < .1 && Math.Abs(before.Top - after.Top) < .1)
            return;

        var position = new TranslateTransform();
        thumb.RenderTransform = position;
        grip.VerticalAlignment = VerticalAlignment.Top;
        var duration = TimeSpan.FromMilliseconds(240);
        // For example, with before at Top 100, Height 40 and after at Top 20, Height 300, the
        // height runs from 40 to 300 while the offset eases from 80 to 0 over 240 ms.
        var height = new DoubleAnimation(before.Height, after.Height, duration)
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        height.Completed += (_, _) =>
        {
            // A later Animate or Reset replaces the RenderTransform, so a stale completion must
            // not clear the newer run's height.
            if (!ReferenceEquals(thumb.RenderTransform, position))
            {
                return;
            }
            grip.BeginAnimation(FrameworkElement.HeightProperty, null);
            grip.ClearValue(FrameworkElement.HeightProperty);
            grip.VerticalAlignment = VerticalAlignment.Stretch;
        };
        // FillBehavior.Stop releases the property at the end, which leaves this local value in
        // place until the completion handler clears it.
        grip.Height = after.Height;
        grip.BeginAnimation(FrameworkElement.HeightProperty, height);
        position.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(before.Top - after.Top, 0, duration)
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            });
    }

    /// <summary>
    /// Searches depth-first and returns the first ScrollViewer found, including the parent itself.
    /// </summary>
    public static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        if (parent is ScrollViewer viewer) return viewer;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            if (FindScrollViewer(VisualTreeHelper.GetChild(parent, i)) is { } found)
                return found;
        return null;
    }
}
