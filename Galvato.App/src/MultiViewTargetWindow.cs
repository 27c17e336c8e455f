/*
 * Shows a dialog with one button per tile of the given multiview surface, each marking which
 * stream and channel is in that slot. The buttons sit on a canvas and are sized by the surface's
 * own arrangement, so the picker mirrors the multiview's layout. Clicking a button stores its tile
 * in SelectedTile and closes the dialog with a true result; Cancel leaves it null.
 */
using System.Windows;
using System.Windows.Controls;
using Galvato.Core;

namespace Galvato.App;

/// <summary>Picks the multiview tile whose stream should be swapped for another channel.</summary>
public sealed class MultiViewTargetWindow : Window
{
    /// <summary>
    /// Buttons are placed by absolute coordinates here, and the choices list keeps them in tile
    /// order so each index matches the layout rectangle of the same index.
    /// </summary>
    private readonly Canvas positions = new();
    private readonly MultiViewSurface surface;
    private readonly List<Button> choices = [];
    public MultiViewTile? SelectedTile { get; private set; }

    public MultiViewTargetWindow(MultiViewSurface surface, Channel channel)
    {
        this.surface = surface;
        Title = "Stream ersetzen";
        Width = 620; Height = 440; MinWidth = 380; MinHeight = 360;
        MaxWidth = SystemParameters.WorkArea.Width; MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        SetResourceReference(StyleProperty, typeof(Window));
        // The red channel of the resolved background colour picks the native theme: a value of 30
        // counts as dark, 200 as light.
        SourceInitialized += (_, _) => NativeTheme.Apply(this, ((System.Windows.Media.SolidColorBrush)Background).Color.R < 128);

        var root = new Grid { Margin = new Thickness(20) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = Loc.T("Position auswählen"), FontSize = 22, FontWeight = FontWeights.SemiBold });
        var target = ChannelLabel(channel, 14);
        target.Margin = new Thickness(0, 8, 0, 16);
        header.Children.Add(target);
        root.Children.Add(header);
        Grid.SetRow(positions, 1);
        root.Children.Add(positions);
        foreach (var tile in surface.Tiles)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            // The number comes from the count of buttons already added, so the first tile reads as
            // stream 1.
            stack.Children.Add(new TextBlock { Text = Loc.T($"Stream {choices.Count + 1:N0}"), FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            var current = ChannelLabel(tile.Channel, 12);
            current.Margin = new Thickness(0, 5, 0, 0);
            stack.Children.Add(current);
            // ArrangeChoices casts this content back to a StackPanel, with the title at child 0
            // and the channel row at child 1, so that structure must stay as built here.
            var button = new Button { Content = UiText.O(stack), Padding = new Thickness(10), ToolTip = UiText.O($"{tile.Source.Name} · {tile.Channel.Name}"), Tag = tile };
            // Setting DialogResult closes a window opened with ShowDialog, so SelectedTile is
            // already set when the caller reads it.
            button.Click += (_, _) => { SelectedTile = tile; DialogResult = true; };
            choices.Add(button);
            positions.Children.Add(button);
        }
        var cancel = new Button { Content = UiText.O("Abbrechen"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), MinWidth = 100 };
        Grid.SetRow(cancel, 2);
        root.Children.Add(cancel);
        Content = root;

        // Layout is redone on every resize and again on Loaded, since the canvas has no real size
        // before then.
        positions.SizeChanged += (_, _) => ArrangeChoices();
        Loaded += (_, _) => { ArrangeChoices(); choices.FirstOrDefault()?.Focus(); };
    }

    private static DockPanel ChannelLabel(Channel channel, double fontSize)
    {
        // Leading bars and spaces are trimmed from the returned label before it is shown.
        var (country, label) = ChannelCountries.Display(channel.Name, channel.Group);
        var row = new DockPanel();
        row.Children.Add(new CountryFlagImage { Source = CountryFlags.Get(country), Width = 22, Height = 16, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = Loc.T(label.TrimStart('|', ' ')), FontSize = fontSize, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    private void ArrangeChoices()
    {
        // Sizes are clamped to at least 1 because ActualWidth and ActualHeight are 0 before the
        // first layout pass.
        var rects = MultiViewLayout.Arrange(choices.Count, Math.Max(1, positions.ActualWidth), Math.Max(1, positions.ActualHeight), surface.Arrangement);
        for (var index = 0; index < choices.Count; index++)
        {
            var rect = rects[index];
            var button = choices[index];
            Canvas.SetLeft(button, rect.X);
            Canvas.SetTop(button, rect.Y);
            button.Width = rect.Width;
            button.Height = rect.Height;
            // Tiles under 60 pixels high get less padding and lose the stream title; at 50 pixels
            // high, only the channel row stays.
            button.Padding = new Thickness(rect.Height < 60 ? 4 : 10);
            var stack = (StackPanel)button.Content;
            stack.Children[0].Visibility = rect.Height < 60 ? Visibility.Collapsed : Visibility.Visible;
            var row = (DockPanel)stack.Children[1];
            // The flag appears only when the tile is at least 125 pixels wide and a flag image was
            // found for the country.
            row.Children[0].Visibility = rect.Width >= 125 && ((CountryFlagImage)row.Children[0]).Source != null ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
