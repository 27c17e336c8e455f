/*
 * Draws the menu icons as outline vector shapes. Every shape is parsed once into a frozen
 * Geometry, drawn on an 18-unit grid centred on 9,9, and stored in a dictionary keyed by Kind.
 * Create turns a shape into a non-interactive 18×18 Path whose brushes come from the "Text" and
 * "FavoriteGold" resources. Label and Attach then rebind the stroke to the surrounding foreground,
 * so the icon takes the text colour of its menu entry. GoldStar and MarkFavorite give the filled
 * star used for favorites.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Galvato.App;
/// <summary>
/// One consistent set of outline icons for every context and top-bar menu.
/// </summary>
internal static class MenuIcons
{
    /// <summary>
    /// Unpin and FavoriteRemove reuse the pin and star paths and lay the Strike slash over them, so
    /// the plain and crossed-out icons share identical outlines.
    /// </summary>
    private const string PinShape = "M6.5,2.5 L11.5,2.5 M7.6,2.5 L7.6,6.8 L5,10.2 L13,10.2 L10.4,6.8 L10.4,2.5 M9,10.2 L9,15.5";
    private const string StarShape = "M9,2.4 L10.7,7.05 L15.66,7.24 L11.76,10.3 L13.11,15.06 L9,12.3 L4.89,15.06 L6.24,10.3 L2.34,7.24 L7.3,7.05 Z";
    private const string Strike = "M3,3 L15,15";

    /// <summary>
    /// The clip is a square larger than the icon box, minus a thin band parallel to the Strike
    /// slash that sits about 1.3 to 3.7 units to its upper right. Used as a Clip, it erases the
    /// outline beside the slash so the slash reads as cutting through the shape. It is frozen, so
    /// one instance is shared by every crossed-out Path.
    /// </summary>
    private static readonly Geometry StrikeGap = Frozen(new CombinedGeometry(
        GeometryCombineMode.Exclude,
        new RectangleGeometry(new Rect(-2, -2, 22, 22)),
        Geometry.Parse("M0.64,-0.64 L18.64,17.36 L19.84,16.16 L1.84,-1.84 Z")));

    /// <summary>
    /// Each value needs an entry in Shapes, because Create indexes the dictionary directly and a
    /// missing key throws KeyNotFoundException. Bookmark, BookmarkRemove and Favorite draw the same
    /// star and differ only in the brushes Create assigns.
    /// </summary>
    public enum Kind
    {
        Watched, Unwatched, Remove, Bookmark, BookmarkRemove, Download, Movie, Series, AllMedia,
        Pin, Unpin, Reorder, Guide, Play, Favorite, FavoriteRemove, GroupAssign, Restore, Live, Record, Settings, Add, Rename
    }

    /// <summary>
    /// The dictionary is built once when the type initializes, and every Path returned by Create
    /// points at these same geometry instances.
    /// </summary>
    private static readonly Dictionary<Kind, Geometry> Shapes = new()
    {
        [Kind.Watched] = Group(Circle(), Geometry.Parse("M5.6,9.3 L8,11.6 L12.4,6.9")),
        [Kind.Unwatched] = Group(
            Geometry.Parse("M1.8,9 C3.8,5.3 6.2,3.7 9,3.7 C11.8,3.7 14.2,5.3 16.2,9 C14.2,12.7 11.8,14.3 9,14.3 C6.2,14.3 3.8,12.7 1.8,9 Z"),
            new EllipseGeometry(new Point(9, 9), 2.3, 2.3),
            Geometry.Parse("M3.2,14.8 L14.8,3.2")),
        [Kind.Remove] = Group(Circle(), Geometry.Parse("M6.5,6.5 L11.5,11.5 M11.5,6.5 L6.5,11.5")),
        [Kind.Bookmark] = Geometry.Parse(StarShape),
        [Kind.BookmarkRemove] = Geometry.Parse(StarShape),
        [Kind.Download] = Geometry.Parse("M9,2.5 L9,11 M5.6,7.7 L9,11 L12.4,7.7 M3,12.6 L3,15.5 L15,15.5 L15,12.6"),
        [Kind.Movie] = Geometry.Parse("M3,3.5 L15,3.5 L15,14.5 L3,14.5 Z M6,3.5 L6,14.5 M12,3.5 L12,14.5 M3,6.3 L6,6.3 M3,9 L6,9 M3,11.7 L6,11.7 M12,6.3 L15,6.3 M12,9 L15,9 M12,11.7 L15,11.7"),
        [Kind.Series] = Geometry.Parse("M2.5,5 L15.5,5 L15.5,13.5 L2.5,13.5 Z M6.5,2 L9,5 L11.5,2 M6,16 L12,16"),
        [Kind.AllMedia] = Geometry.Parse("M3,3 L7.8,3 L7.8,7.8 L3,7.8 Z M10.2,3 L15,3 L15,7.8 L10.2,7.8 Z M3,10.2 L7.8,10.2 L7.8,15 L3,15 Z M10.2,10.2 L15,10.2 L15,15 L10.2,15 Z"),
        [Kind.Pin] = Geometry.Parse(PinShape),
        [Kind.Unpin] = Group(Geometry.Parse(PinShape), Geometry.Parse(Strike)),
        [Kind.Reorder] = Geometry.Parse("M6,3 L6,15 M3.5,5.5 L6,3 L8.5,5.5 M12,15 L12,3 M9.5,12.5 L12,15 L14.5,12.5"),
        [Kind.Guide] = Geometry.Parse("M2.5,3.5 L15.5,3.5 L15.5,14.5 L2.5,14.5 Z M2.5,7.2 L15.5,7.2 M2.5,10.8 L15.5,10.8 M7,3.5 L7,7.2 M11,7.2 L11,10.8 M6,10.8 L6,14.5 M11.5,10.8 L11.5,14.5"),
        [Kind.Play] = Geometry.Parse("M6,3.6 L14.2,9 L6,14.4 Z"),
        [Kind.Favorite] = Geometry.Parse(StarShape),
        [Kind.FavoriteRemove] = Group(Geometry.Parse(StarShape), Geometry.Parse(Strike)),
        [Kind.GroupAssign] = Geometry.Parse("M2.5,4.5 L6.8,4.5 L8.3,6.3 L15.5,6.3 L15.5,14 L2.5,14 Z M9,8.4 L9,12.2 M7.1,10.3 L10.9,10.3"),
        [Kind.Live] = Group(
            new EllipseGeometry(new Point(9, 9), 1.4, 1.4),
            Geometry.Parse("M6.4,6.4 A3.68,3.68 0 0 0 6.4,11.6 M11.6,6.4 A3.68,3.68 0 0 1 11.6,11.6 M4,4 A7.07,7.07 0 0 0 4,14 M14,4 A7.07,7.07 0 0 1 14,14")),
        [Kind.Record] = Group(Circle(), new EllipseGeometry(new Point(9, 9), 2, 2)),
        [Kind.Settings] = Group(
            Geometry.Parse("M14.31,7.58 L16.21,7.86 L16.21,10.14 L14.31,10.42 A5.5,5.5 0 0 1 13.76,11.75 L14.91,13.29 L13.29,14.91 L11.75,13.76 A5.5,5.5 0 0 1 10.42,14.31 L10.14,16.21 L7.86,16.21 L7.58,14.31 A5.5,5.5 0 0 1 6.25,13.76 L4.71,14.91 L3.09,13.29 L4.24,11.75 A5.5,5.5 0 0 1 3.69,10.42 L1.79,10.14 L1.79,7.86 L3.69,7.58 A5.5,5.5 0 0 1 4.24,6.25 L3.09,4.71 L4.71,3.09 L6.25,4.24 A5.5,5.5 0 0 1 7.58,3.69 L7.86,1.79 L10.14,1.79 L10.42,3.69 A5.5,5.5 0 0 1 11.75,4.24 L13.29,3.09 L14.91,4.71 L13.76,6.25 A5.5,5.5 0 0 1 14.31,7.58 Z"),
            new EllipseGeometry(new Point(9, 9), 2.4, 2.4)),
        [Kind.Add] = Geometry.Parse("M9,3.5 L9,14.5 M3.5,9 L14.5,9"),
        [Kind.Rename] = Geometry.Parse("M3,11.8 L3,15 L6.2,15 L14.7,6.5 L11.5,3.3 Z M10.5,4.3 L13.7,7.5 M3,11.8 L6.2,15 M12.2,2.6 L13,1.8 Q13.6,1.2 14.2,1.8 L16.2,3.8 Q16.8,4.4 16.2,5 L15.4,5.8"),
        [Kind.Restore] = Geometry.Parse("M6.2,3.8 L3,7 L6.2,10.2 M3,7 L11,7 C13.4,7 15,8.7 15,10.8 C15,12.9 13.4,14.5 11,14.5 L7.5,14.5")
    };

    /// <summary>
    /// This returns a new ellipse on each call, because each one ends up as a child of a separate
    /// group. The radius of 7.2 around 9,9 leaves room for the 1.5-wide stroke inside the 18-unit
    /// box.
    /// </summary>
    private static Geometry Circle() => new EllipseGeometry(new Point(9, 9), 7.2, 7.2);

    private static Geometry Frozen(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    private static Geometry Group(params Geometry[] parts)
    {
        var group = new GeometryGroup();
        foreach (var part in parts) group.Children.Add(part);
        // Freezing the group also freezes its children, including the unfrozen ellipses from
        // Circle. This lets the shared result sit in the static dictionary and be used by any
        // Path.
        group.Freeze();
        return group;
    }

    public static StackPanel Label(Kind kind, string text)
    {
        var icon = Create(kind);
        icon.Margin = new Thickness(0, 0, 8, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The stroke binds to the Path's own inherited TextElement.Foreground, which is the same
        // value the TextBlock beside it inherits, so the icon and label change colour together.
        // This binding replaces the "Text" resource reference from Create; for Bookmark it also
        // replaces the gold stroke, while the gold fill stays.
        icon.SetBinding(Shape.StrokeProperty, new Binding
        {
            Path = new PropertyPath(TextElement.ForegroundProperty),
            RelativeSource = RelativeSource.Self
        });
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                icon,
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
            }
        };
    }

    public static void Attach(MenuItem item, Kind kind)
    {
        var icon = Create(kind);
        // The stroke follows whatever Foreground the menu item's style or state sets, and this
        // replaces the resource-based stroke set in Create.
        icon.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { Source = item });
        item.Icon = icon;
    }

    /// <summary>
    /// Favorites use one star outline with a gold stroke and fill.
    /// </summary>
    public static FrameworkElement GoldStar()
    {
        var star = Create(Kind.Favorite);
        // SetResourceReference keeps both brushes in step with later changes to the "FavoriteGold"
        // resource. It also overrides the "Text" stroke that Create applied.
        star.SetResourceReference(Shape.StrokeProperty, "FavoriteGold");
        star.SetResourceReference(Shape.FillProperty, "FavoriteGold");
        return star;
    }

    /// <summary>
    /// This replaces any icon that Attach set earlier, so the gold star no longer follows the
    /// item's Foreground.
    /// </summary>
    public static void MarkFavorite(MenuItem item) => item.Icon = GoldStar();

    public static FrameworkElement Create(Kind kind)
    {
        // With Stretch.None the geometry is drawn at its own coordinates, so the 18-unit grid maps
        // one-to-one onto the 18×18 box. Setting IsHitTestVisible to false lets clicks fall
        // through to the menu item. Only the two crossed-out kinds get the StrikeGap clip.
        var icon = new Path
        {
            Data = Shapes[kind],
            Width = 18,
            Height = 18,
            Stretch = Stretch.None,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            SnapsToDevicePixels = true,
            IsHitTestVisible = false,
            Clip = kind == Kind.Unpin || kind == Kind.FavoriteRemove ? StrikeGap : null
        };
        // Every kind starts with the "Text" stroke. Bookmark then switches stroke and fill to
        // gold, and BookmarkRemove keeps the "Text" stroke but gets a white fill.
        icon.SetResourceReference(Shape.StrokeProperty, "Text");
        if (kind == Kind.Bookmark)
        {
            icon.SetResourceReference(Shape.FillProperty, "FavoriteGold");
            icon.SetResourceReference(Shape.StrokeProperty, "FavoriteGold");
        }
        else if (kind == Kind.BookmarkRemove)
            icon.Fill = Brushes.White;
        return icon;
    }
}
