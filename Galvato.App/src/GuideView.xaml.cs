/*
 * Shows one playlist's channels as rows grouped by category, each row drawing its programmes
 * against the time window held in Context. Context is shared with the rows: SetRange moves the
 * window and redraws the ruler, the 30-second clock updates Now, and every change of Context
 * raises Changed, which refreshes the details panel. ReloadAsync resolves the playlist, gets its
 * EPG and a built GuideData from the host's cache, then fills the country list and calls Render,
 * which flattens groups and channels into one item list filtered by the search. The constructor
 * sets a range before Resume starts the first load, and Suspend or Dispose stop the clock and
 * cancel any load in progress.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// The TV guide pane: the channels of a playlist, grouped by category, with their programmes on a
/// shared time line. Programmes can be played, recorded or remembered from the details below.
/// </summary>
public partial class GuideView : UserControl, IDisposable
{
    /// <summary>
    /// Each Durations item carries its minutes as Tag; SetRange selects the item with the same
    /// minutes, and a restored view only keeps a saved duration that is in this list.
    /// </summary>
    private static readonly (int Minutes, string Label)[] DurationChoices =
        [(60, "1 Std."), (120, "2 Std."), (180, "3 Std."), (360, "6 Std."), (720, "12 Std."), (1440, "24 Std.")];

    private readonly MainWindow host;
    /// <summary>
    /// Each tick sets Context.Now, which raises Changed, so UpdateDetails disables recording and
    /// reminders once the selected programme has ended.
    /// </summary>
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>Groups the user opened; with a scope or a search every group is open anyway.</summary>
    private readonly HashSet<string> expanded = new(StringComparer.Ordinal);
    /// <summary>
    /// Its PlaylistId picks the playlist and its Name becomes the heading; it is also part of the
    /// guide cache key.
    /// </summary>
    private GuideCategoryScope? scope;
    /// <summary>The playlist the guide shows; null follows the active playlist.</summary>
    private string? playlistId;
    /// <summary>
    /// Resolved again by each ReloadAsync: the playlist with playlistId, or else the host's active
    /// entry.
    /// </summary>
    private PlaylistEntry? entry;
    /// <summary>
    /// Kept from the previous load while a new one runs, so the loading message only appears when
    /// there is nothing to show yet; set to null when the playlist has no EPG.
    /// </summary>
    private GuideData? data;
    /// <summary>
    /// The selection that the current DetailsStatus message belongs to.
    /// </summary>
    private GuideChannel? shownRow;
    private EpgProgramme? shownProgramme;
    /// <summary>
    /// Token source of the newest ReloadAsync; Suspend cancels it, and a newer reload cancels it
    /// before replacing it.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// suspended makes FilterChanged ignore host changes; disposed makes Resume do nothing.
    /// </summary>
    private bool favoritesOnly, allDays, suspended, disposed;
    /// <summary>Set while controls are filled from code, so their change handlers do not act.</summary>
    private bool updating;

    public GuideContext Context { get; } = new();

    public GuideView(MainWindow host, GuideCategoryScope? scope)
    {
        this.host = host;
        InitializeComponent();
        UiLocalizer.SetIgnore(Heading, true);
        UiLocalizer.SetIgnore(PlaylistName, true);
        // The right margin equals the vertical scroll bar width, so the ruler spans the same width
        // as the rows, whose list loses that width to the scroll bar.
        Ruler.Margin = new Thickness(0, 0, SystemParameters.VerticalScrollBarWidth, 0);
        updating = true;
        foreach (var (minutes, label) in DurationChoices)
            Durations.Items.Add(new ComboBoxItem { Content = UiText.O(label), Tag = minutes });
        updating = false;
        // Fire-and-forget, since the event handler cannot await.
        Context.PlaybackRequested += row => _ = PlayAsync(row);
        Context.Changed += UpdateDetails;
        clock.Tick += (_, _) => Context.SetNow(DateTimeOffset.Now);
        // Removed again in Dispose; without that the host would keep calling this view.
        host.GuideFilterChanged += FilterChanged;
        // The range is set before Resume so that the first Render and the ruler already have a
        // window.
        SetRange(DefaultStart(DateTimeOffset.Now), Context.DurationMinutes);
        Resume(scope);
    }

    /// <summary>Shows the guide again, for the given category or, with null, for the whole playlist.</summary>
    public void Resume(GuideCategoryScope? scope)
    {
        if (disposed) return;
        this.scope = scope;
        playlistId = scope?.PlaylistId;
        suspended = false;
        // Now is refreshed at once because the clock was stopped while the pane was hidden.
        Context.SetNow(DateTimeOffset.Now);
        clock.Start();
        _ = ReloadAsync();
    }

    /// <summary>Stops the clock and any load while the pane is hidden.</summary>
    public void Suspend()
    {
        suspended = true;
        clock.Stop();
        loading?.Cancel();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Suspend();
        host.GuideFilterChanged -= FilterChanged;
    }

    public GuideViewState CaptureView()
    {
        var day = DateOnly.FromDateTime(Context.Start.LocalDateTime);
        // Saved as minutes after the start of the day, e.g. a start of 20:30 gives 1230.
        var minutes = (Context.Start - TvGuide.DayBounds(day, TimeZoneInfo.Local).Start).TotalMinutes;
        return new(entry?.Id ?? playlistId ?? "", day, minutes, Context.DurationMinutes, Search.Text, allDays, favoritesOnly,
            [.. expanded], scope?.Name ?? "", entry is null ? "" : host.GuideCountryFilterFor(entry) ?? "", ViewScroll.Offset(Rows));
    }

    public async Task RestoreViewAsync(GuideViewState state, CancellationToken token)
    {
        // A saved playlist that no longer exists is ignored and the current one stays.
        if (host.Playlists.Any(playlist => playlist.Id == state.PlaylistId)) playlistId = state.PlaylistId;
        favoritesOnly = state.Favorites;
        allDays = state.AllDays;
        expanded.Clear();
        expanded.UnionWith(state.ExpandedGroups);
        // The controls are filled under updating so Search_Changed does not render rows for the
        // old data; ReloadAsync below renders once.
        updating = true;
        FavoritesOnly.IsChecked = favoritesOnly;
        AllDays.IsChecked = allDays;
        Search.Text = state.Query;
        updating = false;
        // A saved day that has passed opens at the current time instead; the guide holds no past
        // days worth returning to.
        var start = state.Day >= DateOnly.FromDateTime(DateTime.Today)
            ? TvGuide.DayBounds(state.Day, TimeZoneInfo.Local).Start.AddMinutes(state.Minutes)
            : DefaultStart(DateTimeOffset.Now);
        SetRange(start, DurationChoices.Any(choice => choice.Minutes == state.Duration) ? state.Duration : Context.DurationMinutes);
        await ReloadAsync();
        // The scroll offset is only restored after the rows exist.
        token.ThrowIfCancellationRequested();
        await ViewScroll.RestoreAsync(Rows, state.Offset, token);
    }

    /// <summary>The guide opens at the current half hour.</summary>
    private static DateTimeOffset DefaultStart(DateTimeOffset now)
    {
        var local = now.ToLocalTime();
        // Rounds down to the half hour, e.g. 20:47:13.500 loses 17 minutes, 13 seconds and 500 ms
        // to give 20:30:00.000.
        return local.AddMinutes(-(local.Minute % 30)).AddSeconds(-local.Second).AddMilliseconds(-local.Millisecond);
    }

    /// <summary>
    /// A hidden pane skips the reload; Resume reloads anyway.
    /// </summary>
    private void FilterChanged() { if (!suspended) _ = ReloadAsync(); }

    /// <summary>
    /// Builds the rows from the shared guide cache. Each call cancels the previous one, so only
    /// the newest load fills the list.
    /// </summary>
    private async Task ReloadAsync()
    {
        // The previous load is cancelled first, so a slower earlier call cannot overwrite newer
        // rows.
        loading?.Cancel();
        using var cancellation = new CancellationTokenSource();
        loading = cancellation;
        var token = cancellation.Token;
        // Falls back to the active playlist when playlistId is null or names a playlist that is
        // gone.
        entry = host.Playlists.FirstOrDefault(playlist => playlist.Id == playlistId) ?? host.ActiveEntry;
        Heading.Text = scope?.Name ?? Loc.T("TV-Programm");
        PlaylistName.Text = entry?.Name ?? "";
        try
        {
            if (entry is null) { ShowState("Keine Playlist geladen."); return; }
            // Existing rows stay visible during a reload, so the message is only shown when there
            // is no data yet.
            if (data is null) ShowState("TV-Programm wird geladen …");
            // EPG that the host already has is used directly; otherwise it is loaded with this
            // call's token.
            var epg = host.GuideEpgFor(entry) ?? await host.LoadGuideEpgAsync(entry, token);
            // Checked after each await, because a newer ReloadAsync or Suspend may have cancelled
            // this one meanwhile.
            if (token.IsCancellationRequested) return;
            if (epg is null) { data = null; Rows.ItemsSource = null; ShowState("Für diese Playlist sind keine EPG-Daten vorhanden."); return; }
            // The cache key holds every input of the build, so changing favourites, country
            // filter, scope, mappings or alias version gives a different result; WaitAsync only
            // stops this call waiting when cancelled.
            var built = await host.GuideCache.Get(new(entry.Id, entry.Playlist.Channels, epg, entry.EpgMappings,
                host.GuideCountryFilterFor(entry), favoritesOnly ? host.GuideFavorites(entry) : null, host.BundleChannels, scope,
                ChannelCountries.AliasVersion)).WaitAsync(token);
            if (token.IsCancellationRequested) return;
            data = built;
            FillCountries();
            Render();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) when (error is InvalidDataException or IOException or HttpRequestException)
        { if (!token.IsCancellationRequested) ShowState("Das TV-Programm konnte nicht geladen werden."); }
        finally { if (loading == cancellation) loading = null; }
    }

    /// <summary>Lists the groups, and the channels of the open groups, that match the search.</summary>
    private void Render()
    {
        if (data is null) return;
        // Stays null when there is no search, which means every row of a group counts as visible.
        HashSet<GuideChannel>? found = null;
        if (!string.IsNullOrWhiteSpace(Search.Text))
        {
            // "Alle Tage" searches every programme the guide holds, otherwise only the shown period.
            var (start, stop) = allDays ? (DateTimeOffset.MinValue, DateTimeOffset.MaxValue) : (Context.Start, Context.Stop);
            // With all days on, the period is unbounded, so every programme the guide holds is
            // searched.
            found = TvGuide.Search(data.Rows, Search.Text.Trim(), start, stop, CancellationToken.None).Hits.Select(hit => hit.Row).ToHashSet();
        }
        var items = new List<object>();
        foreach (var (name, rows) in data.Groups)
        {
            var visible = found is null ? rows : rows.Where(found.Contains).ToArray();
            // A group with no matching channel gets no header at all.
            if (visible.Length == 0) continue;
            // Groups are forced open during a search and when there is only one group; otherwise
            // only those in expanded are open.
            var open = found is not null || data.Groups.Count == 1 || expanded.Contains(name);
            // The count is of visible channels, while the common country is taken from all
            // channels of the group.
            items.Add(new GuideCategoryRow(name, visible.Length, open, GuideCategoryRow.CommonCountry(rows)));
            if (open) items.AddRange(visible);
        }
        Rows.ItemsSource = items;
        // An empty text hides the state line; it is only empty when there is at least one item.
        ShowState(items.Count > 0 ? "" : found is not null ? "Keine Treffer." : "Keine Sender für diese Auswahl.");
    }

    private void ShowState(string text)
    {
        StateText.Text = Loc.T(text);
        StateText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void FillCountries()
    {
        if (data is null || entry is null) return;
        updating = true;
        Countries.Items.Clear();
        // This item has no Tag, so it matches a null filter from the host and is selected when no
        // country is set.
        Countries.Items.Add(new ComboBoxItem { Content = UiText.O("Alle Länder") });
        foreach (var code in data.Countries)
            Countries.Items.Add(new ComboBoxItem { Content = UiText.O(ChannelCountries.Name(code)), Tag = code });
        var selection = host.GuideCountryFilterFor(entry);
        Countries.SelectedItem = Countries.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == selection);
        // The country filter belongs to the main window's active playlist.
        Countries.IsEnabled = entry.Id == host.ActiveEntry?.Id;
        updating = false;
    }

    private void SetRange(DateTimeOffset start, int duration)
    {
        Context.SetRange(start, duration);
        updating = true;
        Durations.SelectedItem = Durations.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (int)item.Tag == duration);
        var today = DateOnly.FromDateTime(DateTime.Today);
        var day = DateOnly.FromDateTime(start.LocalDateTime);
        // The day list covers a week either side of today and the shown day.
        Days.Items.Clear();
        // Range(-7, 15) gives today minus 7 to today plus 7; the shown day is appended when
        // outside that, e.g. ten days ahead gives 16 entries, sorted.
        foreach (var date in Enumerable.Range(-7, 15).Select(today.AddDays).Append(day).Distinct().Order())
            Days.Items.Add(new ComboBoxItem
            {
                Tag = date,
                Content = UiText.O(date == today ? "Heute" : date == today.AddDays(1) ? "Morgen" : date == today.AddDays(-1) ? "Gestern"
                    : date.ToString("ddd dd.MM.", Loc.Culture))
            });
        // First always finds an item, because the shown day was added to the list above.
        Days.SelectedItem = Days.Items.OfType<ComboBoxItem>().First(item => (DateOnly)item.Tag == day);
        updating = false;
        RenderRuler();
        // A search limited to the shown period depends on it.
        if (!allDays && !string.IsNullOrWhiteSpace(Search.Text)) Render();
    }

    private void RenderRuler()
    {
        Ruler.Children.Clear();
        var width = Ruler.ActualWidth;
        // Before layout the ruler has no width; Ruler_SizeChanged draws it once it has.
        if (width <= 0) return;
        var duration = Context.DurationMinutes;
        // Mark spacing grows with the window: 30 minutes up to 3 hours, 60 up to 6, 120 up to 12,
        // and 180 for 24 hours.
        var step = duration <= 180 ? 30 : duration <= 360 ? 60 : duration <= 720 ? 120 : 180;
        var local = Context.Start.ToLocalTime();
        // The first mark is the first full step at or after the start, e.g. 20:30 for 20:14.
        var first = local.AddMinutes((step - (local.Hour * 60 + local.Minute) % step) % step).AddSeconds(-local.Second);
        for (var mark = first; mark < Context.Stop; mark = mark.AddMinutes(step))
        {
            // Position is the mark's share of the window times the width, e.g. 30 minutes into 180
            // on a 900 wide ruler gives 150.
            var left = (mark - Context.Start).TotalMinutes / duration * width;
            var line = new Rectangle { Width = 1, Height = 8 };
            line.SetResourceReference(Shape.FillProperty, "Outline");
            Canvas.SetLeft(line, left);
            Canvas.SetTop(line, 16);
            var label = new TextBlock { Text = mark.ToString("HH:mm", Loc.Culture), FontSize = 12 };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            Canvas.SetLeft(label, left + 4);
            Ruler.Children.Add(line);
            Ruler.Children.Add(label);
        }
    }

    private void UpdateDetails()
    {
        if (Context.SelectedRow is not { } row)
        {
            Details.Visibility = Visibility.Collapsed;
            return;
        }
        var programme = Context.Selected;
        // A message about an earlier selection is cleared once another one is shown.
        if (row != shownRow || programme != shownProgramme) DetailsStatus.Text = "";
        (shownRow, shownProgramme) = (row, programme);
        // Leading bars and spaces are trimmed from the display name before it is shown.
        var channelName = row.DisplayName.TrimStart('|', ' ');
        Details.Visibility = Visibility.Visible;
        DetailsTitle.Text = Loc.T(programme?.Title ?? channelName);
        DetailsTime.Text = Loc.T(programme is null ? channelName
            : $"{channelName} · {programme.Start.ToLocalTime():ddd HH:mm}–{programme.Stop.ToLocalTime():HH:mm}");
        DetailsDescription.Text = Loc.T(programme?.Description ?? "");
        // Only a programme that has not ended can be recorded or remembered; an ended one may be
        // in the channel's archive.
        var upcoming = programme is not null && programme.Stop > Context.Now;
        RecordButton.IsEnabled = RemindButton.IsEnabled = upcoming;
        // Catch-up is offered only when the feature is on, the programme has ended and the channel
        // has catch-up information.
        CatchupButton.Visibility = PlaybackFeatures.CatchupEnabled && programme is not null && !upcoming && row.Channel.Catchup is not null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task PlayAsync(GuideChannel row)
    {
        // Without a resolved playlist there is nothing to play from.
        if (entry is { } playlist) await host.PlayInGuideAsync(playlist.Id, row.Channel);
    }

    private async Task ScheduleAsync(ProgrammeAction action)
    {
        // Needs a playlist, a selected row and a selected programme; a channel-only selection does
        // nothing.
        if (entry is not { } playlist || Context.SelectedRow is not { } row || Context.Selected is not { } programme) return;
        // The schedule refuses a programme that has ended or lasts too long, with a message.
        try
        {
            await host.ScheduleProgrammeAsync(playlist.Id, row.Channel, programme, action);
            DetailsStatus.Text = Loc.T(action == ProgrammeAction.Reminder ? "Erinnerung gespeichert." : "Aufnahme geplant.");
        }
        catch (InvalidDataException error) { DetailsStatus.Text = Loc.T(error.Message); }
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (Context.SelectedRow is { } row) await PlayAsync(row);
    }

    private async void Record_Click(object sender, RoutedEventArgs e) => await ScheduleAsync(ProgrammeAction.Recording);
    private async void Remind_Click(object sender, RoutedEventArgs e) => await ScheduleAsync(ProgrammeAction.Reminder);

    private async void Catchup_Click(object sender, RoutedEventArgs e)
    {
        if (entry is not { } playlist || Context.SelectedRow is not { } row || Context.Selected is not { } programme) return;
        try { await host.PlayCatchupAsync(playlist.Id, row.Channel, programme); }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException) { DetailsStatus.Text = Loc.T(error.Message); }
    }

    private void Category_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not GuideCategoryRow category) return;
        // Toggles the group: Remove fails for a closed group, which is then added.
        if (!expanded.Remove(category.Name)) expanded.Add(category.Name);
        Render();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Also runs while typing, so the rows follow every keystroke.
        if (!updating) Render();
    }

    private void AllDays_Click(object sender, RoutedEventArgs e)
    {
        allDays = AllDays.IsChecked == true;
        Render();
    }

    private void FavoritesOnly_Click(object sender, RoutedEventArgs e)
    {
        favoritesOnly = FavoritesOnly.IsChecked == true;
        // The selected channel may not be among the favourites, so the selection is cleared before
        // the rows are rebuilt.
        Context.ClearSelection();
        _ = ReloadAsync();
    }

    private async void Country_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Selections made by FillCountries are ignored, since updating is set while it fills the
        // list.
        if (updating || Countries.SelectedItem is not ComboBoxItem item) return;
        // "Alle Länder" carries no code and clears the filter; the host raises GuideFilterChanged,
        // which reloads the rows.
        await host.SetGuideCountriesAsync((string?)item.Tag!);
    }

    /// <summary>
    /// Moves by half the window, e.g. 90 minutes for 3 hours; every listed duration is even, so
    /// nothing is lost to the integer division.
    /// </summary>
    private void Earlier_Click(object sender, RoutedEventArgs e) => SetRange(Context.Start.AddMinutes(-Context.DurationMinutes / 2), Context.DurationMinutes);
    private void Later_Click(object sender, RoutedEventArgs e) => SetRange(Context.Start.AddMinutes(Context.DurationMinutes / 2), Context.DurationMinutes);
    private void Now_Click(object sender, RoutedEventArgs e) => SetRange(DefaultStart(DateTimeOffset.Now), Context.DurationMinutes);

    private void Day_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (updating || Days.SelectedItem is not ComboBoxItem { Tag: DateOnly day }) return;
        // The time of day is kept when moving to another day.
        var current = DateOnly.FromDateTime(Context.Start.LocalDateTime);
        // The offset from the start of the current day is carried over, so 20:30 stays 20:30 on
        // the chosen day.
        var offset = Context.Start - TvGuide.DayBounds(current, TimeZoneInfo.Local).Start;
        SetRange(TvGuide.DayBounds(day, TimeZoneInfo.Local).Start + offset, Context.DurationMinutes);
    }

    private void Duration_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (updating || Durations.SelectedItem is not ComboBoxItem { Tag: int minutes }) return;
        SetRange(Context.Start, minutes);
    }

    private void Ruler_SizeChanged(object sender, SizeChangedEventArgs e) => RenderRuler();
}
