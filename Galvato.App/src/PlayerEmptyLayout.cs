/*
 * Rebuilds a supplied empty-state panel into a heading grid (symbol, title and description) above
 * a divider and an actions grid (keyboard hint and button). The constructor reparents the given
 * controls and fades the content in. Update then rearranges them for the available size and for
 * whether a playlist exists.
 */
namespace Galvato.App;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Controls = System.Windows.Controls;

/// <summary>Horizontal empty-state layout with one primary action on the right.</summary>
internal sealed class PlayerEmptyLayout
{
    readonly Controls.Image symbol;
    readonly Controls.Button button;
    readonly Controls.TextBlock title;
    readonly Controls.Grid heading = new();
    readonly Controls.Grid actions = new();
    readonly Controls.StackPanel copy = new();
    readonly Controls.StackPanel hint = new() { Orientation = Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    readonly TranslateTransform motion = new();

    public PlayerEmptyLayout(Controls.Border frame, Controls.StackPanel content, Controls.Image symbol,
        Controls.TextBlock title, Controls.TextBlock description, Controls.Button button)
    {
        (this.symbol, this.button, this.title) = (symbol, button, title);
        // Clearing content first detaches controls that were already its children, so they can be
        // added to the new grids without a parent conflict.
        content.Children.Clear();
        frame.MaxWidth = 560; frame.Padding = new(0); frame.BorderThickness = new(0); frame.Background = Brushes.Transparent;
        // The heading has an auto symbol column, a star text column and two auto rows; Update puts
        // copy beside the symbol in row 0 or under it in row 1.
        heading.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        heading.ColumnDefinitions.Add(new());
        heading.RowDefinitions.Add(new() { Height = GridLength.Auto });
        heading.RowDefinitions.Add(new() { Height = GridLength.Auto });
        symbol.Width = symbol.Height = 58; symbol.HorizontalAlignment = HorizontalAlignment.Left; symbol.VerticalAlignment = VerticalAlignment.Center;
        title.TextAlignment = TextAlignment.Left; title.FontSize = 25; title.Margin = new(0, 0, 0, 7);
        description.TextAlignment = TextAlignment.Left; description.FontSize = 14; description.LineHeight = 21;
        copy.VerticalAlignment = VerticalAlignment.Center; copy.Children.Add(title); copy.Children.Add(description);
        heading.Children.Add(symbol); heading.Children.Add(copy);
        // The actions grid has a star column for the hint and an auto column for the button; row 1
        // is used only in compact mode with a playlist.
        actions.ColumnDefinitions.Add(new());
        actions.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        actions.RowDefinitions.Add(new() { Height = GridLength.Auto });
        actions.RowDefinitions.Add(new() { Height = GridLength.Auto });
        hint.Children.Add(new Controls.TextBlock { Text = Galvato.Core.Loc.T("Doppelklick oder"), FontSize = 12, Foreground = description.Foreground,
            VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 7, 0) });
        hint.Children.Add(new Controls.Border { BorderBrush = new SolidColorBrush(Color.FromRgb(48, 58, 64)),
            BorderThickness = new(1), CornerRadius = new(4), Padding = new(7, 3, 7, 3), Child = new Controls.TextBlock { Text = "Enter ↵", FontSize = 12, Foreground = description.Foreground } });
        button.Margin = new(0); button.Padding = new(16, 9, 16, 9); button.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Children.Add(hint); actions.Children.Add(button);
        content.Children.Add(heading);
        content.Children.Add(new Controls.Border { BorderBrush = new SolidColorBrush(Color.FromRgb(48, 58, 64)),
            BorderThickness = new(0, 1, 0, 0), Margin = new(0, 24, 0, 0), Padding = new(0, 20, 0, 0), Child = actions });
        // The transform is kept in a field, so each Reveal animates X on the same instance.
        content.RenderTransform = motion;
        // Replays the fade-and-slide whenever the panel becomes visible; the call below covers the
        // panel's starting state.
        content.IsVisibleChanged += delegate(object _, DependencyPropertyChangedEventArgs e) { if (e.NewValue is bool visible && visible) Reveal(content); };
        Reveal(content);
    }

    void Reveal(Controls.StackPanel content)
    {
        // Does nothing while hidden or when client-area animation is off in system settings, so
        // the content then appears without motion.
        if (!content.IsVisible || !SystemParameters.ClientAreaAnimation) return;
        var duration = TimeSpan.FromMilliseconds(180);
        content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration));
        motion.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-5, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    public void Update(bool hasPlaylist, double width, double height)
    {
        ((Controls.TextBlock)hint.Children[0]).Text = Galvato.Core.Loc.T("Doppelklick oder");
        hint.Visibility = hasPlaylist ? Visibility.Visible : Visibility.Collapsed;
        button.Content = Galvato.Core.Loc.T(hasPlaylist ? "Sender auswählen" : "Playlist hinzufügen");
        // Example: 400 × 300 is compact and hides the symbol, while 500 × 400 keeps the
        // side-by-side layout with the symbol shown.
        var compact = width < 440; var hideSymbol = height < 330;
        symbol.Visibility = hideSymbol ? Visibility.Collapsed : Visibility.Visible;
        symbol.Margin = new(0, 0, compact ? 0 : 24, compact ? 14 : 0);
        Controls.Grid.SetColumn(copy, compact ? 0 : 1); Controls.Grid.SetRow(copy, compact ? 1 : 0); Controls.Grid.SetColumnSpan(copy, compact ? 2 : 1);
        // In compact mode with a playlist, the button moves to row 1 under the hint and spans both
        // columns. Without a playlist the hint is collapsed, so the button stays in row 0.
        Controls.Grid.SetColumn(button, compact ? 0 : 1); Controls.Grid.SetRow(button, compact && hasPlaylist ? 1 : 0); Controls.Grid.SetColumnSpan(button, compact ? 2 : 1);
        button.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        button.Margin = new(0, compact && hasPlaylist ? 14 : 0, 0, 0);
        title.FontSize = compact ? 23 : 25;
    }
}
