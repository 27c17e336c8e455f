using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Galvato.Core;

namespace Galvato.App;

/// <summary>Audio and subtitle tracks of the playing item, with a subtitle file as the last choice.</summary>
public sealed class PlayerTrackSelector : UserControl
{
    /// <summary>Raised with the track id and whether it is a subtitle track; id -1 turns subtitles off.</summary>
    public event Action<int, bool>? TrackSelected;
    public event Action? ExternalSubtitleRequested;

    public PlayerTrackSelector(MediaTrackChoices tracks)
    {
        PlayerMenuVisuals.Initialize(this);
        MaxWidth = 460;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(PlayerMenuVisuals.Text("Tonspur", 17, FontWeights.SemiBold, new Thickness(0, 0, 0, 8)));
        if (tracks.Audio.Length == 0)
            panel.Children.Add(PlayerMenuVisuals.Text("Keine Tonspuren verfügbar", 13, FontWeights.Normal, new Thickness(8, 4, 8, 4), muted: true));
        foreach (var track in tracks.Audio)
            panel.Children.Add(Choice(track.Name, track.Id == tracks.AudioId, track.Id, false));

        panel.Children.Add(PlayerMenuVisuals.Text("Untertitel", 17, FontWeights.SemiBold, new Thickness(0, 16, 0, 8)));
        // VLC's "disable" entry has the id -1 and is not among the listed tracks, so "Aus" stands
        // for it.
        panel.Children.Add(Choice("Aus", tracks.SubtitleId < 0, -1, true));
        foreach (var track in tracks.Subtitles)
            panel.Children.Add(Choice(track.Name, track.Id == tracks.SubtitleId, track.Id, true));

        var external = PlayerMenuVisuals.Button("Untertiteldatei laden");
        external.Margin = new Thickness(0, 8, 0, 0);
        external.Content = PlayerMenuVisuals.Text("Untertiteldatei laden …", 13, FontWeights.Normal, default, muted: true);
        external.Click += (_, _) => ExternalSubtitleRequested?.Invoke();
        panel.Children.Add(external);
        Content = panel;
    }

    private Button Choice(string name, bool selected, int id, bool subtitle)
    {
        var button = PlayerMenuVisuals.Button(name);
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The same marker as the rate selector: a larger white dot for the current track.
        row.Children.Add(new Ellipse
        {
            Width = selected ? 11 : 7, Height = selected ? 11 : 7,
            Fill = selected ? Brushes.White : PlayerMenuVisuals.Muted,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
        });
        var label = PlayerMenuVisuals.Text(name, 14,
            selected ? FontWeights.Bold : FontWeights.Normal, default);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        button.Content = row;
        AutomationProperties.SetItemStatus(button, selected ? Loc.T("Ausgewählt") : "");
        button.Click += (_, _) => TrackSelected?.Invoke(id, subtitle);
        return button;
    }
}
