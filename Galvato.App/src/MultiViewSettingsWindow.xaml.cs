using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// The multi-view part of the settings, opened from the multi-view channel selection: where
/// additional streams come from, and how many connections each account may use. Changes apply at
/// once, as on the settings page.
/// </summary>
public partial class MultiViewSettingsWindow : Window
{
    public MultiViewSettingsWindow(MainWindow host)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => NativeTheme.Apply(this, ((SolidColorBrush)Background).Color.R < 128);
        foreach ((MultiViewSourceMode mode, string label) in new[]
        {
            (MultiViewSourceMode.Choose, "Jedes Mal wählen"),
            (MultiViewSourceMode.Current, "Aktuelle Playlist"),
            (MultiViewSourceMode.Other, "Andere Playlist")
        })
        {
            RadioButton option = new() { Content = UiText.O(label), GroupName = "MultiViewSource", Margin = new Thickness(0, 0, 16, 0), IsChecked = host.MultiViewSettings.SourceMode == mode };
            option.SetResourceReference(ForegroundProperty, "Text");
            option.Checked += (_, _) => host.SetMultiViewPreferences(host.MultiViewSettings with { SourceMode = mode });
            SourceModes.Children.Add(option);
        }
        // Limits apply per account, so playlists sharing one identity are listed once, the first
        // of each group kept.
        PlaylistEntry[] playlists = host.Playlists.GroupBy(MultiViewSources.Identity).Select(group => group.First()).ToArray();
        if (playlists.Length == 0)
            Limits.Children.Add(new TextBlock { Text = Loc.T("Noch keine Playlist vorhanden.") });
        foreach (PlaylistEntry playlist in playlists)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var name = new TextBlock { Text = playlist.Name, Width = 180, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = playlist.Name };
            UiLocalizer.SetIgnore(name, true);
            row.Children.Add(name);
            row.Children.Add(new ConnectionLimitEditor(host, playlist));
            Limits.Children.Add(row);
        }
    }
}
