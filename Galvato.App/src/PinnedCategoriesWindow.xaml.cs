/*
 * Dialog for reordering or unpinning the pinned categories, showing each stored name under its
 * display label. One ObservableCollection is both the list's source and the result read through
 * Categories, so moves and removals show at once and are what the caller receives. UpdateButtons
 * enables Up, Down and Remove only where the current selection allows.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Galvato.Core;

namespace Galvato.App;

/// <summary>Orders or unpins the pinned categories of the active playlist.</summary>
public partial class PinnedCategoriesWindow : Window
{
    /// <summary>
    /// Each item keeps the stored name for the result and the label for display.
    /// </summary>
    private readonly ObservableCollection<Category> items;

    /// <summary>The stored category names in their new order; read after ShowDialog returns true.</summary>
    public IEnumerable<string> Categories => items.Select(item => item.Name);

    public PinnedCategoriesWindow(string[] pinned, string? selected, Dictionary<string, string>? categoryNames)
    {
        InitializeComponent();
        // A renamed category shows its own name; the stored name stays the provider's.
        items = new(pinned.Select(name => new Category(name,
            CategoryNames.Find(categoryNames, name) ?? ChannelCountries.Display(name).Display.TrimStart('|', ' '))));
        Pinned.ItemsSource = items;
        // Selects the passed category, else the first; an empty list leaves nothing selected.
        Pinned.SelectedItem = items.FirstOrDefault(item => item.Name == selected) ?? items.FirstOrDefault();
        UpdateButtons();
        Loaded += (_, _) => Pinned.Focus();
    }

    void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    void Pinned_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateButtons();
    void Up_Click(object sender, RoutedEventArgs e) => Move(-1);
    void Down_Click(object sender, RoutedEventArgs e) => Move(1);

    void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Pinned.SelectedIndex is not (>= 0 and var index)) return;
        items.RemoveAt(index);
        // Keeps the same position or the new last item: removing index 3 of 4 selects index 2;
        // removing the only item gives -1 and no selection.
        Pinned.SelectedIndex = Math.Min(index, items.Count - 1);
    }

    void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Move(int step)
    {
        var index = Pinned.SelectedIndex;
        // Moves past either end are ignored, such as index 0 with step −1.
        if (index < 0 || index + step < 0 || index + step >= items.Count) return;
        items.Move(index, index + step);
        // The moved item is selected again, so repeated clicks keep moving it.
        Pinned.SelectedIndex = index + step;
        Pinned.ScrollIntoView(Pinned.SelectedItem);
    }

    private void UpdateButtons()
    {
        // SelectionChanged can fire during InitializeComponent, before the buttons exist.
        if (UpButton == null || DownButton == null || RemoveButton == null) return;
        var index = Pinned.SelectedIndex;
        UpButton.IsEnabled = index > 0;
        // Down is off for the last item and with no selection.
        DownButton.IsEnabled = index >= 0 && index < Pinned.Items.Count - 1;
        RemoveButton.IsEnabled = index >= 0;
    }

    /// <summary>
    /// Name is the provider's stored name; Label is what the list shows.
    /// </summary>
    private sealed record Category(string Name, string Label);
}
