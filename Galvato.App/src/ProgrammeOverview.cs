/*
 * Builds the "now" and "upcoming" EPG cards of the host window in code and refreshes them from
 * programme data. The constructor must run first. It empties both cards, then moves named host
 * controls into a current card made of a cover column and a six-row text column. It also builds
 * five reusable Row objects. Update filters the schedule to at most five entries, fills the
 * current card and the rows, and rebuilds the upcoming list only when its membership changes. It
 * then calls Layout, which switches between side-by-side and stacked cards by width. Cover image
 * changes call back into Layout through ArtworkChanged.
 */
using Galvato.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;

namespace Galvato.App;

internal sealed class ProgrammeOverview
{
    private readonly MainWindow host;
    private readonly Grid currentLayout = new();
    private readonly Grid currentText = new();
    private readonly TextBlock description = Text(14);
    private readonly Cover currentCover = new(true);
    /// <summary>
    /// The five rows are built once in the constructor and are only refilled afterwards; Update
    /// shows as many as there are entries in programmes.
    /// </summary>
    private readonly List<Row> rows = [];
    private readonly TextBlock empty = Text(14);
    private readonly StackPanel upcoming = new();
    /// <summary>
    /// Holds at most five entries, with the current programme at index 0 whenever one exists.
    /// </summary>
    private EpgProgramme[] programmes = [];
    /// <summary>
    /// Starting at -1 means the first positive width given to Layout never matches, so the first
    /// layout is always applied.
    /// </summary>
    private double lastWidth = -1;
    private bool lastCoverVisible;

    public ProgrammeOverview(MainWindow host, RoutedEventHandler showDetails)
    {
        this.host = host;
        ((Grid)host.CurrentProgrammeCard.Child).Children.Clear();
        ((Grid)host.NextProgrammeCard.Child).Children.Clear();
        host.CurrentProgrammeCard.Padding = new Thickness(0);
        host.CurrentProgrammeCard.ClipToBounds = true;
        host.CurrentProgrammeCard.Child = currentLayout;
        // A RectangleGeometry keeps the size it was created with, so the rounded clip is rebuilt
        // on every resize; the 7-unit radius rounds the corners of the cover column too.
        currentLayout.SizeChanged += (_, _) => currentLayout.Clip = new RectangleGeometry(new Rect(currentLayout.RenderSize), 7, 7);
        // Column 0 holds the cover and column 1 the text; Layout sets both widths.
        currentLayout.ColumnDefinitions.Add(new());
        currentLayout.ColumnDefinitions.Add(new());
        currentLayout.Children.Add(currentCover.View);
        currentText.Margin = new Thickness(18);
        currentLayout.Children.Add(currentText);
        Grid.SetColumn(currentText, 1);
        // The rows hold badge, title, time, description, progress bar and meta line; only the
        // description row is star-sized, so it takes whatever height is left.
        foreach (GridLength height in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            currentText.RowDefinitions.Add(new() { Height = height });
        var badge = new Border { CornerRadius = new(3), Padding = new(8, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 12) };
        badge.Background = new SolidColorBrush(Color.FromRgb(96, 165, 250));
        var badgeText = Text(11);
        badgeText.Text = Loc.T("JETZT");
        badgeText.FontWeight = FontWeights.SemiBold;
        badgeText.Foreground = new SolidColorBrush(Color.FromRgb(9, 24, 39));
        badge.Child = badgeText;
        Add(currentText, badge, 0);
        Configure(host.NowProgramme, 21);
        host.NowProgramme.FontWeight = FontWeights.SemiBold;
        host.NowProgramme.MaxHeight = 56;
        host.NowProgramme.Margin = new(0, 0, 0, 8);
        Add(currentText, host.NowProgramme, 1);
        Configure(host.NowProgrammeTime, 13);
        host.NowProgrammeTime.Margin = new(0, 0, 0, 12);
        Add(currentText, host.NowProgrammeTime, 2);
        description.FontStyle = FontStyles.Italic;
        description.TextWrapping = TextWrapping.Wrap;
        description.TextTrimming = TextTrimming.CharacterEllipsis;
        // With a line height of 21, a cap of 88 fits four full lines (84), and trimming ends the
        // text with an ellipsis after that.
        description.MaxHeight = 88;
        description.LineHeight = 21;
        description.VerticalAlignment = VerticalAlignment.Top;
        Add(currentText, description, 3);
        // Registering the names lets these code-built elements be found by name in the host's
        // namescope.
        host.RegisterName("CurrentProgrammeDescription", description);
        host.RegisterName("CurrentProgrammeCover", currentCover.Image);
        host.CurrentProgrammeProgress.Margin = new(0, 12, 0, 10);
        host.CurrentProgrammeProgress.VerticalAlignment = VerticalAlignment.Center;
        Add(currentText, host.CurrentProgrammeProgress, 4);
        var meta = new Grid();
        meta.ColumnDefinitions.Add(new());
        meta.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Configure(host.ProgrammeRemaining, 13);
        host.ProgrammeRemaining.VerticalAlignment = VerticalAlignment.Center;
        // An element may have only one parent, so it is taken out of its old panel before being
        // added to the meta grid.
        Detach(host.ProgrammeRemaining);
        meta.Children.Add(host.ProgrammeRemaining);
        Detach(host.CurrentProgrammeDetails);
        ConfigureButton(host.CurrentProgrammeDetails);
        meta.Children.Add(host.CurrentProgrammeDetails);
        Grid.SetColumn(host.CurrentProgrammeDetails, 1);
        Grid.SetRow(host.CurrentProgrammeDetails, 0);
        Add(currentText, meta, 5);
        host.NextProgrammeCard.Padding = new Thickness(0);
        host.NextProgrammeCard.Child = upcoming;
        empty.Text = Loc.T("Keine weiteren Programmdaten verfügbar");
        empty.Margin = new(18);
        host.RegisterName("UpcomingProgrammeList", upcoming);
        // Row 0 reuses the host's existing next-programme controls and is not wired to showDetails
        // here, while rows 1 to 4 get fresh controls that are.
        for (int index = 0; index < 5; index++)
        {
            var row = new Row(index == 0 ? host.NextProgramme : Text(14),
                            index == 0 ? host.NextProgrammeTime : Text(13),
                            index == 0 ? host.NextProgrammeStarts : Text(13),
                            index == 0 ? host.NextProgrammeDetails : new Button(), index);
            if (index > 0) row.Details.Click += showDetails;
            rows.Add(row);
        }
    }

    public void Update(EpgProgramme? current, IEnumerable<EpgProgramme> schedule, DateTimeOffset now)
    {
        // Keeps only programmes that start after now and, when there is a current programme, not
        // before it ends; for a current 20:00–21:00 slot, an entry starting at 20:30 is dropped.
        // Distinct removes duplicates as judged by EpgProgramme's equality.
        var orderedSchedule = schedule.Where(p => p.Start > now && (current is null || p.Start >= current.Stop))
                                      .OrderBy(p => p.Start)
                                      .Distinct();
        // Prepending the current programme before Take(5) leaves room for at most four upcoming
        // entries when something is running.
        programmes = (current is null ? orderedSchedule : orderedSchedule.Prepend(current)).Take(5).ToArray();
        host.CurrentProgrammeCard.Visibility = host.NextProgrammeCard.Visibility = Visibility.Visible;
        host.NowProgramme.Text = Loc.T(current?.Title ?? "Keine Programmdaten verfügbar");
        host.NowProgramme.ToolTip = null;
        host.NowProgrammeTime.Text = current is null ? "" : Time(current);
        description.Text = Loc.T(string.IsNullOrWhiteSpace(current?.Description) ? "Keine Beschreibung im EPG verfügbar." : current.Description);
        // Reassigned on every update so that a cover image arriving later reruns Layout and can
        // reveal the artwork column.
        currentCover.Changed = ArtworkChanged;
        currentCover.Set(current?.IconUrl);

        host.CurrentProgrammeDetails.Tag = current;
        // Hidden rather than Collapsed keeps the button's space in the meta row, so the layout
        // does not shift when there is no current programme.
        host.CurrentProgrammeDetails.Visibility = current is null ? Visibility.Hidden : Visibility.Visible;
        host.CurrentProgrammeProgress.Visibility = current is null ? Visibility.Hidden : Visibility.Visible;
        ProgrammeProgressMotion.Track(host.CurrentProgrammeProgress, current, now);
        // Remaining minutes are rounded up and never below 1; with 90 seconds left, Ceiling(1.5)
        // gives "Noch 2 Min.", and a programme already past its stop still shows 1.
        host.ProgrammeRemaining.Text = current is null ? "" : Loc.T($"Noch {Math.Max(1, (int)Math.Ceiling((current.Stop - now).TotalMinutes)):N0} Min.");
        for (int index = 0; index < rows.Count; index++)
            rows[index].Set(index < programmes.Length ? programmes[index] : null, now, current is not null && index == 0);
        if (programmes.Length == 0)
        {
            if (!upcoming.Children.Contains(empty)) { upcoming.Children.Clear(); upcoming.Children.Add(empty); }
        }
        else if (upcoming.Children.Count != programmes.Length || upcoming.Children[0] != rows[0].View)
        {
            upcoming.Children.Clear();
            foreach (var row in rows.Take(programmes.Length)) upcoming.Children.Add(row.View);
        }
        // Closes the details panel when the programme it shows is neither current nor listed any
        // more.
        if (host.ProgrammeDetailsPanel.Tag is EpgProgramme selected && selected != current && !programmes.Contains(selected))
            host.ProgrammeDetailsPanel.Visibility = Visibility.Collapsed;
        Layout(host.ProgrammeSummary.ActualWidth);
    }

    public void Layout(double width)
    {
        // The cover needs both a wide summary (at least 1000) and a loaded image source.
        bool coverVisible = width >= 1000 && currentCover.Image.Source is not null;
        // The first render happens while both cards are still hidden and their available width is 0.
        // Track the cover visibility too, so that the artwork column appears once the image has loaded.
        if (width <= 0 || (Math.Abs(lastWidth - width) < .1 && lastCoverVisible == coverVisible)) return;
        lastWidth = width;
        lastCoverVisible = coverVisible;
        // At a width of 800 the cards sit side by side without a cover; at 1200 with a loaded
        // image, the cover column is shown as well.
        bool sideBySide = width >= 680;
        // Give the left column a slight advantage.
        host.ProgrammeCards.ColumnDefinitions[0].Width = new(sideBySide ? 1.1 : 1, GridUnitType.Star);
        host.ProgrammeCards.ColumnDefinitions[1].Width = new(1, GridUnitType.Star);
        // When stacked, the current card spans both columns in row 0 and the next card spans both
        // columns in row 1.
        Grid.SetColumnSpan(host.CurrentProgrammeCard, sideBySide ? 1 : 2);
        Grid.SetColumn(host.NextProgrammeCard, sideBySide ? 1 : 0);
        Grid.SetColumnSpan(host.NextProgrammeCard, sideBySide ? 1 : 2);
        Grid.SetRow(host.NextProgrammeCard, sideBySide ? 0 : 1);
        // Side by side, each card gives up 6 units to form a 12-unit gap; when stacked, the gap is
        // a 12-unit top margin on the lower card.
        host.CurrentProgrammeCard.Margin = sideBySide ? new(0, 0, 6, 0) : new(0);
        host.NextProgrammeCard.Margin = sideBySide ? new(6, 0, 0, 0) : new(0, 12, 0, 0);
        host.CurrentProgrammeCard.Height = host.NextProgrammeCard.Height = 300;
        // The split is 0.4 to 0.6 star; a zero-width cover column lets the text take the whole
        // card.
        currentLayout.ColumnDefinitions[0].Width = coverVisible ? new(.4, GridUnitType.Star) : new(0);
        currentLayout.ColumnDefinitions[1].Width = new(.6, GridUnitType.Star);
        currentCover.View.Visibility = coverVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Layout's early return also compares cover visibility, so a late-loading image is not skipped
    /// when the width is unchanged.
    /// </summary>
    private void ArtworkChanged() => Layout(host.ProgrammeSummary.ActualWidth);

    /// <summary>
    /// Formats as abbreviated local day plus start time, then the end time, for example
    /// "&lt;day&gt; 20:15–21:45".
    /// </summary>
    private static string Time(EpgProgramme p) => Loc.T($"{p.Start.ToLocalTime():ddd HH:mm}–{p.Stop.ToLocalTime():HH:mm}");
    /// <summary>
    /// Wraps an ArtworkImage in a clipping grid whose background follows the "Background" resource;
    /// UniformToFill crops the image to fill the frame.
    /// </summary>
    private sealed class Cover
    {
        public Grid View { get; }
        public ArtworkImage Image { get; }
        public Action? Changed { get; set; }
        /// <summary>
        /// Ensures the SourceChanged handler is attached only once, on the first Set.
        /// </summary>
        private bool observing;
        public Cover(bool large)
        {
            View = new Grid { ClipToBounds = true };
            Image = new ArtworkImage { Stretch = Stretch.UniformToFill };
            View.SetResourceReference(Panel.BackgroundProperty, "Background");
            View.Children.Add(Image);
        }

        public void Set(string? url)
        {
            Image.Stretch = Stretch.UniformToFill;
            Image.HorizontalAlignment = HorizontalAlignment.Center;
            Image.VerticalAlignment = VerticalAlignment.Center;
            if (!observing)
            {
                foreach (var fallback in View.Children.OfType<TextBlock>().ToArray()) View.Children.Remove(fallback);
                // Changed is read when the event fires, so later reassignments of Changed take
                // effect without resubscribing.
                Image.SourceChanged += (_, _) => Changed?.Invoke();
                observing = true;
            }
            // An unchanged URL is not reassigned to the image.
            if (Image.Url != url) Image.Url = url;
            // Invoked even when the source stays the same, so callers re-evaluate their layout on
            // every Set.
            Changed?.Invoke();
        }
    }
    private static TextBlock Text(double size) { var text = new TextBlock(); Configure(text, size); return text; }
    private static void Configure(TextBlock text, double size)
    {
        text.FontSize = size;
        // A resource reference rather than a fixed brush makes the colour follow later changes to
        // the "Text" resource.
        text.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        text.TextTrimming = TextTrimming.CharacterEllipsis;
    }
    private static void ConfigureButton(Button button)
    {
        button.Content = Loc.T("Details ›"); button.FontSize = 13; button.Padding = new(8, 4, 8, 4); button.Background = Brushes.Transparent; button.BorderThickness = new(0);
        button.SetResourceReference(Control.ForegroundProperty, "Text");
    }
    /// <summary>
    /// Only Panel parents are handled; an element whose visual parent is some other kind is left
    /// where it is.
    /// </summary>
    private static void Detach(UIElement element)
    {
        // WPF rejects cross-parent reparenting.
        if (VisualTreeHelper.GetParent(element) is Panel panel) panel.Children.Remove(element);
    }
    /// <summary>
    /// Places the child in column 0 of the given grid row, taking it out of any previous panel
    /// first.
    /// </summary>
    private static void Add(Grid grid, UIElement child, int row)
    {
        Detach(child);
        Grid.SetRow(child, row);
        Grid.SetColumn(child, 0);
        grid.Children.Add(child);
    }
    /// <summary>
    /// One line of the upcoming list, with columns for time (70), cover (60), title and start text
    /// (star), and the details button (auto).
    /// </summary>
    private sealed class Row
    {
        public Grid View { get; } = new() { Height = 59.6, Margin = new(0, 0, 12, 0) };
        public Button Details { get; }
        private readonly TextBlock title, time, starts;
        private readonly Cover cover = new(false);
        public Row(TextBlock title, TextBlock time, TextBlock starts, Button details, int index)
        {
            this.title = title; this.time = time; this.starts = starts; Details = details;
            View.ColumnDefinitions.Add(new() { Width = new(70) });
            View.ColumnDefinitions.Add(new() { Width = new(60) });
            View.ColumnDefinitions.Add(new());
            View.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            foreach (var text in new[] { title, time, starts })
            {
                Detach(text);
                text.Margin = new(0);
                // Clears margin and height limits so the reused host controls of row 0 carry no
                // earlier sizing into the row.
                text.MaxHeight = double.PositiveInfinity;
            }
            Configure(time, 13);
            time.TextAlignment = TextAlignment.Center;
            time.VerticalAlignment = VerticalAlignment.Center;
            View.Children.Add(time);
            Grid.SetRow(time, 0);
            // The 56-wide cover leaves a small gap inside its 60-unit column, and the column
            // collapses to 0 when there is no image.
            cover.View.Height = 40; cover.View.Width = 56; cover.View.HorizontalAlignment = HorizontalAlignment.Left; cover.View.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cover.View, 1);
            View.Children.Add(cover.View);
            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 6, 0) };
            Configure(title, 14); title.FontWeight = FontWeights.SemiBold; title.TextWrapping = TextWrapping.NoWrap;
            Configure(starts, 13); starts.Margin = new(0, 3, 0, 0);
            textStack.Children.Add(title); textStack.Children.Add(starts);
            Grid.SetColumn(textStack, 2);
            View.Children.Add(textStack);
            Detach(details);
            ConfigureButton(details); details.Content = "›"; details.FontSize = 20; details.MinWidth = 28; details.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(details, 0); Grid.SetColumn(details, 3); View.Children.Add(details);
            // Separators appear above every row except the first, span all four columns, and
            // ignore hit testing so clicks reach the row beneath.
            if (index > 0) { var line = new Border { Height = 1, Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false }; line.SetResourceReference(Border.BackgroundProperty, "Outline"); Grid.SetColumnSpan(line, 4); View.Children.Add(line); }
        }

        public void Set(EpgProgramme? programme, DateTimeOffset now, bool isCurrent)
        {
            title.Text = Loc.T(programme?.Title ?? "Keine Programmdaten verfügbar");
            title.ToolTip = null;
            // Shows "Jetzt" for the current programme, otherwise the local start time, and an
            // empty string when the row has no programme.
            time.Text = isCurrent ? Loc.T("Jetzt") : programme?.Start.ToLocalTime().ToString("HH:mm") ?? "";
            // Elapsed minutes round down and never go below 0, so a start 12.7 minutes ago gives
            // "Läuft seit 12 Min."; minutes until start round up to at least 1, so 30 seconds away
            // gives "In 1 Min."
            starts.Text = programme is null ? "" : isCurrent ? Loc.T($"Läuft seit {Math.Max(0, (int)Math.Floor((now - programme.Start).TotalMinutes)):N0} Min.") : Loc.T($"In {Math.Max(1, (int)Math.Ceiling((programme.Start - now).TotalMinutes)):N0} Min.");
            // The cover column drops to 0 width when no image is loaded, which moves the title
            // text left.
            cover.Changed = () => View.ColumnDefinitions[1].Width = new(cover.Image.Source is null ? 0 : 60);
            cover.Set(programme?.IconUrl);
            Details.Tag = programme;
            // Gives the "›" glyph button an accessible name that includes the programme's title
            // and time span.
            AutomationProperties.SetName(Details, programme is null ? Loc.T("Details") : Loc.T($"Details: {programme.Title}, {Time(programme)}"));
        }
    }
}
