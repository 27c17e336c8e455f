using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Galvato.App;

/// <summary>
/// A veil over a view that changes: Begin snapshots what lies under the element and shows it on
/// top, the view changes underneath, and Reveal fades the snapshot out. Content placed inside the
/// element is laid out as in a Grid.
/// </summary>
public sealed class ViewTransition : Grid
{
    private readonly Image veil = new() { IsHitTestVisible = false, Stretch = Stretch.Fill, Visibility = Visibility.Collapsed };
    private int generation;

    public ViewTransition()
    {
        SetZIndex(veil, int.MaxValue);
        Loaded += (_, _) => { if (!Children.Contains(veil)) Children.Add(veil); };
    }

    /// <summary>Areas, in the element's own coordinates, that the veil leaves uncovered.</summary>
    public Func<IEnumerable<Rect>>? ExcludedAreas { get; set; }

    /// <summary>Shows the snapshot when <paramref name="animate"/> is set; returns the id that Reveal expects.</summary>
    public int Begin(bool animate, Brush? background = null)
    {
        Stop();
        if (!animate || VisualParent is not FrameworkElement parent || ActualWidth <= 0 || ActualHeight <= 0) return generation;
        var area = new Rect(TranslatePoint(new Point(), parent), RenderSize);
        veil.Source = CategoryTransition.Capture(parent, area, background ?? Brushes.Transparent);
        Geometry shape = new RectangleGeometry(new Rect(RenderSize));
        foreach (var hole in ExcludedAreas?.Invoke() ?? [])
            shape = new CombinedGeometry(GeometryCombineMode.Exclude, shape, new RectangleGeometry(hole));
        veil.Clip = shape;
        if (!Children.Contains(veil)) Children.Add(veil);
        SetRowSpan(veil, Math.Max(1, RowDefinitions.Count));
        SetColumnSpan(veil, Math.Max(1, ColumnDefinitions.Count));
        veil.Opacity = 1;
        veil.Visibility = Visibility.Visible;
        return generation;
    }

    /// <summary>Fades the veil out, unless a newer Begin or a Stop has taken it over.</summary>
    public void Reveal(int transition, TimeSpan? duration = null)
    {
        if (transition != generation || veil.Visibility != Visibility.Visible) return;
        var fade = new DoubleAnimation(1, 0, duration ?? TimeSpan.FromMilliseconds(180));
        fade.Completed += (_, _) => { if (transition == generation) Stop(); };
        veil.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>Removes the veil at once.</summary>
    public void Stop()
    {
        generation++;
        veil.BeginAnimation(OpacityProperty, null);
        veil.Visibility = Visibility.Collapsed;
        veil.Source = null;
    }
}
