/*
 * Shows the programme airing now for a history channel row: a muted title, a thin progress bar and
 * a start–stop time range, all rebuilt from the DataContext. Refresh runs when the DataContext
 * changes, on load, and on each ChannelPresentation.Changed while loaded. The control collapses
 * when no programme is found.
 */
using System;
using System.Net.Http;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using Galvato.Core;

namespace Galvato.App;

public sealed class HistoryProgrammeDisplay : UserControl
{
    private readonly TextBlock title;
    private readonly ProgressBar progress;
    private readonly TextBlock times;

    public string Text => title.Text;
    public double Progress => progress.Value;

    public HistoryProgrammeDisplay()
    {
        title = new TextBlock { FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 2,
            BorderThickness = new Thickness(0) };
        times = new TextBlock { FontSize = 13, Margin = new Thickness(8, 0, 0, 0) };
        Focusable = false;
        title.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        times.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        progress.SetResourceReference(Control.BackgroundProperty, "Outline");
        progress.SetResourceReference(Control.ForegroundProperty, "ProgrammeBlue");
        var timeRow = new Grid { Margin = new Thickness(0, 5, 0, 0) };
        timeRow.ColumnDefinitions.Add(new ColumnDefinition());
        timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(times, 1);
        timeRow.Children.Add(progress);
        timeRow.Children.Add(times);
        Content = new StackPanel { Children = { title, timeRow } };
        DataContextChanged += (_, _) => Refresh();
        // The subscription is paired with the Unloaded removal so the static Changed event holds
        // no handler for a detached control; the immediate Refresh catches changes missed while
        // unloaded.
        Loaded += (_, _) => { ChannelPresentation.Changed += Refresh; Refresh(); };
        Unloaded += (_, _) => ChannelPresentation.Changed -= Refresh;
    }

    private void Refresh()
    {
        var now = DateTimeOffset.UtcNow;
        // A DataContext that is not a HistoryChannelRow, or a row with a null Host, yields no
        // programme.
        var programme = DataContext is HistoryChannelRow r
            ? r.Host?.GetHistoryProgramme(r.Entry, now)
            : null;
        title.Text = Loc.T(programme?.Title ?? "");
        times.Text = Loc.T(programme is null ? "" :
            $"{programme.Start.ToLocalTime():HH:mm}–{programme.Stop.ToLocalTime():HH:mm}");
        // A zero or negative duration gives 0 instead of dividing by zero. For 20:00–21:00 at
        // 20:15: 900 / 3600 × 100 = 25. The clamp holds 0 before the start and 100 after the stop.
        progress.Value = programme is null || programme.Stop <= programme.Start
            ? 0
            : Math.Clamp((now - programme.Start).TotalSeconds /
                         (programme.Stop - programme.Start).TotalSeconds * 100, 0, 100);
        ToolTip = programme is null ? null : $"{title.Text} · {times.Text}";
        Visibility = programme is null ? Visibility.Collapsed : Visibility.Visible;
    }
}

public sealed class HistoryChannelLogo : ChannelLogoImage { }
