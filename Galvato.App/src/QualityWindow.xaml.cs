/*
 * Shows a dialog for choosing one stream variant of a channel to play. Each Channel becomes an
 * Option row with a country-resolved display name, quality label, 1-based stream number and flag,
 * and the first row starts selected. Play hands the chosen channel back through SelectedChannel
 * and closes with a true DialogResult.
 */
using Galvato.Core;
using System.Linq;
using System.Windows;

namespace Galvato.App;

public partial class QualityWindow : Window
{
    public Channel SelectedChannel { get; private set; } = null!;

    public QualityWindow(Channel[] channels)
    {
        InitializeComponent();
        // The theme flag is true when the background's red component is under 128, so a red value
        // of 30 counts as dark.
        SourceInitialized += (_, _) => NativeTheme.Apply(this, ((System.Windows.Media.SolidColorBrush)Background).Color.R < 128);
        Variants.ItemsSource = channels.Select((c, i) => new Option(c,
            ChannelCountries.Display(ChannelBundles.BaseName(c.Name), c.Group).Display,
            ChannelBundles.QualityLabel(c.Name),
            $"Stream {i + 1:N0}",
            CountryFlags.Get(ChannelCountries.Display(c.Name, c.Group).Code))).ToList();
        Variants.SelectedIndex = 0;
    }

    void Play_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the dialog stays open and SelectedChannel stays unset.
        if (Variants.SelectedItem is not Option option)
            return;
        SelectedChannel = option.Channel;
        DialogResult = true;
    }

    private sealed record Option(Channel Channel, string Name, string Quality, string Variant, System.Windows.Media.ImageSource? Flag);
}
