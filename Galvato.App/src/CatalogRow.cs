/*
 * Lays out one row of catalog cards from the CoverRow in its DataContext as a single-row
 * UniformGrid, and rebuilds its children lazily inside measure. While loaded it listens to the
 * row's Changed event. A new DataContext, a reload or a Changed signal clears the cached row and
 * requests a new measure, and that measure repopulates the children. Slots past the titles are
 * hidden rather than removed, so the cards keep their width, and the row's More button, when
 * present, takes the first slot after the titles.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Galvato.App;

public sealed class CatalogRow : UniformGrid
{
    /// <summary>
    /// displayed is the row the children currently show, and null forces a rebuild; observed is the
    /// row whose Changed event is subscribed.
    /// </summary>
    CoverRow? displayed, observed;

    public CatalogRow()
    {
        Rows = 1;
        DataContextChanged += (_, _) => { Observe(DataContext as CoverRow); InvalidateMeasure(); };
        Unloaded += (_, _) => Observe(null);
        // Unloaded dropped the subscription, so changes made while detached may have been missed;
        // clearing displayed forces a full rebuild.
        Loaded += (_, _) => { Observe(DataContext as CoverRow); displayed = null; InvalidateMeasure(); };
    }
    void Observe(CoverRow? row)
    {
        // Returning early keeps the same handler from being attached twice.
        if (row == observed) return;
        if (observed != null) observed.Changed -= RowChanged;
        observed = row;
        if (row != null) row.Changed += RowChanged;
    }
    void RowChanged() { displayed = null; InvalidateMeasure(); }

    protected override Size MeasureOverride(Size constraint)
    {
        if (DataContext is CoverRow row && row != displayed)
        {
            Columns = row.Columns;
            // Buttons tagged LoadMore are removed first, so the later cast to FrameworkElement
            // only ever meets template cards.
            foreach (var old in Children.OfType<Button>().Where(b => b.Tag is "LoadMore").ToArray()) Children.Remove(old);
            while (Children.Count > Columns) Children.RemoveAt(Children.Count - 1);
            var template = (DataTemplate)FindResource("CatalogCard");
            while (Children.Count < Columns) Children.Add((UIElement)template.LoadContent());
            for (var i = 0; i < Children.Count; i++)
            {
                // Example: with 3 titles and 5 columns, index 3 becomes the More button and index
                // 4 a hidden empty card. The button is detached from its old panel first, because
                // an element can have only one visual parent.
                if (i == row.Titles.Length && row.More is { } button)
                {
                    (VisualTreeHelper.GetParent(button) as Panel)?.Children.Remove(button);
                    Children.RemoveAt(i);
                    Children.Insert(i, button);
                    continue;
                }
                var card = (FrameworkElement)Children[i];
                card.DataContext = i < row.Titles.Length ? row.Titles[i] : null;
                // Hidden keeps the grid cell occupied, while Collapsed would be skipped by
                // UniformGrid.
                card.Visibility = i < row.Titles.Length ? Visibility.Visible : Visibility.Hidden;
            }
            displayed = row;
        }
        return base.MeasureOverride(constraint);
    }
}
