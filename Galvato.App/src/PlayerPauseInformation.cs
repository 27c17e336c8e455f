/*
 * Builds the overlay shown over a paused player: a half-transparent dark grid holding a vertical
 * block of "watching", title, season, episode and synopsis lines, with a separate "paused" label
 * pinned to the bottom-right corner. SetMedia fills these lines either from an on-demand item or,
 * when there is none, from the channel name, and then re-runs the layout. Show and Hide fade the
 * opacity, and a shared generation counter ensures only the most recent Hide collapses the
 * overlay. Font sizes, margins and line caps are derived from the current size, both on every
 * arrange pass and after each SetMedia call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galvato.Core;

namespace Galvato.App;

public sealed class PlayerPauseInformation : Grid
{
    /// <summary>
    /// shown makes repeated Show or Hide calls no-ops; generation changes on every Show and Hide so
    /// a stale fade can detect that it was superseded.
    /// </summary>
    private bool shown;
    private int generation;
    private readonly StackPanel information = new() { VerticalAlignment = System.Windows.VerticalAlignment.Center };
    /// <summary>
    /// paused is not part of the information stack; it is added to the grid on its own so it can
    /// sit in the corner independently.
    /// </summary>
    private readonly TextBlock watching = Text("Du siehst", false), title = Text("", true), season = Text("", true), episode = Text("", true), synopsis = Text("", false), paused = Text("Pausiert", false);

    public PlayerPauseInformation()
    {
        // Starts collapsed and ignores hit testing, so input goes to whatever lies beneath the
        // overlay.
        Visibility = Visibility.Collapsed;
        IsHitTestVisible = false;
        Background = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0));
        ClipToBounds = true;
        foreach (var element in new[] { watching, title, season, episode, synopsis }) information.Children.Add(element);
        Children.Add(information);
        paused.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        paused.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
        Children.Add(paused);
    }

    public void SetMedia(OnDemandPlayback? media, string channel)
    {
        watching.Text = Loc.T("Du siehst");
        paused.Text = Loc.T("Pausiert");
        title.Text = media?.Title.PosterTitle ?? channel;
        var year = media?.Title.Year?.Trim();
        // Only a trimmed four-digit year is stripped from the title. Both suffix forms are tried
        // in order, so "X [1999] (1999)" with Year "1999" loses " (1999)" first and then "
        // [1999]", ending as "X".
        if (year is { Length: 4 } && year.All(char.IsDigit))
        {
            foreach (var suffix in new[] { " (" + year + ")", " [" + year + "]" })
            {
                if (title.Text.EndsWith(suffix, StringComparison.Ordinal))
                {
                    title.Text = title.Text[..^suffix.Length].TrimEnd();
                }
            }
        }
        // An episode turns the season line into a white medium-weight heading, while films show it
        // as a gray metadata line.
        season.FontWeight = media?.Episode is null ? FontWeights.Normal : FontWeights.Medium;
        season.Foreground = media?.Episode is null ? new SolidColorBrush(Color.FromRgb(204, 204, 204)) : Brushes.White;
        if (media?.Episode is { } current)
        {
            season.Text = Loc.F("Staffel {0}", current.Season.ToString("N0", Loc.Culture));
            episode.Text = string.IsNullOrWhiteSpace(current.Name) ? Loc.F("Folge {0}", current.Number.ToString("N0", Loc.Culture)) : current.Name + " · " + Loc.F("Folge {0}", current.Number.ToString("N0", Loc.Culture));
            // The synopsis falls back from the episode plot to the title plot, then to empty.
            synopsis.Text = current.Plot ?? media.Title.Plot ?? string.Empty;
        }
        else
        {
            // For films this line holds the year and the runtime in whole minutes, with blank
            // parts dropped before joining. For example, DurationSeconds 5430 becomes 90 through
            // integer division, and a duration of zero or less omits the runtime.
            season.Text = media is null ? string.Empty : string.Join(" · ", new[] { media.Title.Year, media.Title.DurationSeconds > 0 ? Loc.F("{0} Min.", (media.Title.DurationSeconds / 60).ToString("N0", Loc.Culture)) : null }.Where(value => !string.IsNullOrWhiteSpace(value)));
            episode.Text = string.Empty;
            synopsis.Text = media?.Title.Plot ?? string.Empty;
        }
        season.Visibility = string.IsNullOrWhiteSpace(season.Text) ? Visibility.Collapsed : Visibility.Visible;
        episode.Visibility = string.IsNullOrWhiteSpace(episode.Text) ? Visibility.Collapsed : Visibility.Visible;
        // Layout is redone immediately because the text and visibility changes above alter which
        // lines take space.
        LayoutInformation();
    }

    public void Show()
    {
        if (shown) return;
        shown = true;
        ++generation;
        // If a Hide fade is still running, the overlay is still Visible, so fading in starts from
        // the current opacity instead of jumping to 0.
        var from = Visibility == Visibility.Visible ? Opacity : 0;
        Visibility = Visibility.Visible;
        // The duration is zero when the system turns client-area animations off, which makes the
        // change effectively immediate.
        BeginAnimation(OpacityProperty, new DoubleAnimation(from, 1, TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 160 : 0)));
    }
    public void Hide()
    {
        if (!shown) return;
        shown = false;
        var current = ++generation;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 100 : 0));
        // Collapses only if no Show or Hide has run since this fade started; otherwise a later
        // Show would vanish when the old fade completes.
        fade.Completed += (_, _) => { if (current == generation) Visibility = Visibility.Collapsed; };
        BeginAnimation(OpacityProperty, fade);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // Sizes are applied from the arrange size before the base arranges the children, so the
        // new margins and fonts take effect in this same pass.
        LayoutInformation(arrangeSize);
        return base.ArrangeOverride(arrangeSize);
    }

    private void LayoutInformation(Size? available = null)
    {
        // SetMedia calls this without a size, so the last rendered size is used.
        var size = available ?? RenderSize;
        var width = size.Width;
        var height = size.Height;
        // The first band whose width or height bound is met wins, so the smaller dimension
        // decides. For example, 1920×600 fails every band until height 600 ≤ 648, which gives 8.0
        // and a title size of 43.2.
        var scale = width <= 426 || height <= 240 ? 4.8 : width <= 640 || height <= 360 ? 5.3 : width <= 854 || height <= 480 ? 6.0 : width <= 960 || height <= 540 ? 6.6 : width <= 1_024 || height <= 576 ? 7.2 : width <= 1_152 || height <= 648 ? 8.0 : width <= 1_280 || height <= 720 ? 9.0 : 10.0;
        // Below 240 high, only the title and the season line can remain visible.
        var compressed = height < 240;
        var horizontalInset = width * 0.12;
        information.Margin = new Thickness(horizontalInset, 16, horizontalInset, 16);
        title.FontSize = 5.4 * scale;
        watching.FontSize = paused.FontSize = synopsis.FontSize = Math.Max(11, 1.8 * scale);
        season.FontSize = episode.FontSize = 2.4 * scale;
        foreach (var element in new[] { watching, title, season, episode, synopsis, paused })
        {
            // A fixed block line height makes the MaxHeight multiples below exact line caps: two
            // lines for the title and episode, and three for the synopsis.
            element.LineHeight = element.FontSize * 1.2;
            element.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }
        title.MaxHeight = title.FontSize * 2.4;
        season.Margin = new Thickness(0, Math.Max(6, 0.4 * scale), 0, 0);
        episode.Margin = new Thickness(0, 2.4 * scale, 0, 1.2 * scale);
        watching.Margin = new Thickness(0.4 * scale, 0, 0, 0);
        watching.Visibility = compressed ? Visibility.Collapsed : Visibility.Visible;
        episode.Visibility = compressed || string.IsNullOrWhiteSpace(episode.Text) ? Visibility.Collapsed : Visibility.Visible;
        // The extra gap above the synopsis replaces the episode's bottom margin when that line is
        // hidden.
        synopsis.Margin = new Thickness(0, episode.Visibility == Visibility.Visible ? 0 : 1.2 * scale, 0, 0);
        synopsis.Width = Math.Max(0, width - horizontalInset * 2) * 0.6;
        synopsis.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        synopsis.MaxHeight = synopsis.FontSize * 3.6;
        synopsis.Visibility = compressed || string.IsNullOrWhiteSpace(synopsis.Text) ? Visibility.Collapsed : Visibility.Visible;
        episode.MaxHeight = episode.FontSize * 2.4;
        // The paused label is inset 10% of the width from the right and 10% of the height from the
        // bottom.
        paused.Margin = new Thickness(0, 0, width * 0.1, height * 0.1);
        paused.Visibility = compressed ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Headings are white and medium weight, other lines light gray and normal weight; all of them
    /// wrap and trim with an ellipsis at their height cap.
    /// </summary>
    private static TextBlock Text(string text, bool heading) => new() { Text = Loc.T(text), FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), Foreground = heading ? Brushes.White : new SolidColorBrush(Color.FromRgb(204, 204, 204)), FontWeight = heading ? FontWeights.Medium : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis };
}
