using Galvato.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Galvato.App;

/// <summary>
/// The panel under each of two side-by-side multi-view tiles: the current broadcast of the tile's
/// channel with its time, progress and description, and the one after it. A small form of
/// ProgrammeOverview, built in code the same way; it sits on the multi-view's dark stage, so its
/// colours are fixed.
/// </summary>
internal sealed class MultiViewInformation : Border, IDisposable
{
    private readonly MainWindow host;
    private readonly MultiViewTile tile;
    private readonly TextBlock title = Text(15, Brushes.White);
    private readonly TextBlock time = Text(12, Muted);
    private readonly TextBlock description = Text(13, Muted);
    private readonly TextBlock next = Text(12, Muted);
    private readonly ProgressBar progress = new() { Height = 3, Maximum = 100, BorderThickness = new(0), Margin = new(0, 8, 0, 8), Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250)), Background = new SolidColorBrush(Color.FromRgb(58, 58, 62)) };
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(176, 176, 182));
    private EpgProgramme? current, upcoming;
    private bool shown;

    public MultiViewInformation(MainWindow host, MultiViewTile tile)
    {
        this.host = host;
        this.tile = tile;
        Background = new SolidColorBrush(Color.FromRgb(34, 34, 37));
        CornerRadius = new(10);
        Padding = new(14, 12, 14, 12);
        ClipToBounds = true;
        title.FontWeight = FontWeights.SemiBold;
        description.FontStyle = FontStyles.Italic;
        description.TextWrapping = TextWrapping.Wrap;
        next.Margin = new(0, 8, 0, 0);
        var layout = new DockPanel();
        foreach (var (element, dock) in new (UIElement, Dock)[] { (title, Dock.Top), (time, Dock.Top), (progress, Dock.Top), (next, Dock.Bottom) })
        {
            DockPanel.SetDock(element, dock);
            layout.Children.Add(element);
        }
        // The description takes the height left between the progress bar and the next broadcast.
        layout.Children.Add(description);
        Child = layout;
    }

    /// <summary>Runs on every refresh of the multi-view.</summary>
    public void Refresh()
    {
        var now = DateTimeOffset.UtcNow;
        var epg = host.GuideEpgFor(tile.Source);
        var station = epg?.Match(tile.Channel, tile.Source.EpgMappings);
        var playing = station is null ? null : epg!.Current(station.Id, now);
        // Like ProgrammeOverview: the next broadcast starts after now and not before the current one ends.
        var following = station is null ? null : epg!.Schedule(station.Id)
            .Where(p => p.Start > now && (playing is null || p.Start >= playing.Stop)).MinBy(p => p.Start);
        // The remaining minutes change on their own; everything else only with the broadcasts.
        time.Text = playing is null ? "" : Loc.T($"{playing.Start.ToLocalTime():HH:mm}–{playing.Stop.ToLocalTime():HH:mm} · Noch {Math.Max(1, (int)Math.Ceiling((playing.Stop - now).TotalMinutes)):N0} Min.");
        if (shown && playing == current && following == upcoming) return;
        shown = true;
        current = playing;
        upcoming = following;
        title.Text = Loc.T(playing?.Title ?? "Keine Programmdaten verfügbar");
        progress.Visibility = playing is null ? Visibility.Collapsed : Visibility.Visible;
        ProgrammeProgressMotion.Track(progress, playing, now);
        description.Text = playing is null ? "" : Loc.T(string.IsNullOrWhiteSpace(playing.Description) ? "Keine Beschreibung im EPG verfügbar." : playing.Description);
        next.Text = following is null ? "" : Loc.T($"Danach {following.Start.ToLocalTime():HH:mm} · {following.Title}");
    }

    /// <summary>Stops the progress animation, which would otherwise keep running for a removed panel.</summary>
    public void Dispose() => ProgrammeProgressMotion.Stop(progress);

    private static TextBlock Text(double size, Brush foreground) => new() { FontSize = size, Foreground = foreground, TextTrimming = TextTrimming.CharacterEllipsis };
}
