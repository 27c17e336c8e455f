/*
 * Lists the host's programme plans as recording rows, with a filter, a search box, a focused
 * detail card and preview images. Refresh rebuilds the list from Host.ProgrammePlans and reuses
 * one RecordingRow per programme id from `known`, so preview and cover state survive between
 * refreshes. It then filters and searches, swaps the result into `rows` with one reset
 * notification, and restores the selection by id. While the view is visible, a one-second timer
 * updates the buttons and active rows, and file checks run off the UI thread. Preview loads are
 * started by card events and by selection, allow one load per id at a time, use the shared
 * `previews` token and keep at most 48 cover images. User actions go through Run, which rejects
 * overlapping actions via `busy` and refreshes afterwards.
 */
using Galvato.Core;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Galvato.App;

public partial class RecordingsView : UserControl
{
    /// <summary>
    /// Attached string used as a resource key: Refresh gives the selected filter button a border
    /// brush by looking this key up with SetResourceReference, and uses "Outline" for every other
    /// button.
    /// </summary>
    public static readonly DependencyProperty TabColorProperty =
        DependencyProperty.RegisterAttached("TabColor", typeof(string), typeof(RecordingsView));
    public static string GetTabColor(DependencyObject element) => (string)element.GetValue(TabColorProperty);
    public static void SetTabColor(DependencyObject element, string value) => element.SetValue(TabColorProperty, value);

    private sealed class RecordingRows : ObservableCollection<RecordingRow>
    {
        /// <summary>
        /// Returns early when nothing is regrouped and the new sequence equals the current one
        /// under the default equality comparer. Otherwise it fills the protected Items list
        /// directly, so no per-item Add events fire, then raises Count, the indexer and one Reset.
        /// With regroup set, the Reset is raised even for an identical sequence, because some row's
        /// day has changed.
        /// </summary>
        public void Replace(RecordingRow[] values, bool regroup)
        {
            if (!regroup && this.SequenceEqual(values)) return;
            // Throws if a CollectionChanged handler is modifying the collection while it is being
            // raised, as the ObservableCollection methods do.
            CheckReentrancy();
            Items.Clear();
            foreach (RecordingRow row in values) Items.Add(row);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    private readonly RecordingRows rows = new();
    /// <summary>
    /// Rows keyed by programme id; Refresh adds new ids and removes ids that are gone from the
    /// host's plans.
    /// </summary>
    private readonly Dictionary<string, RecordingRow> known = [];
    /// <summary>
    /// Ids whose preview load is in flight; a failed Add makes a second LoadPreviewAsync for the
    /// same id return at once.
    /// </summary>
    private readonly HashSet<string> loading = [];
    /// <summary>
    /// Rows that hold a CoverImage, oldest first; LoadPreviewAsync moves a row to the end and
    /// clears covers from the front beyond 48.
    /// </summary>
    private readonly LinkedList<RecordingRow> coverCache = [];
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    public MainWindow? Host { get; set; }
    internal ListViewState CaptureView() => new(Search.Text, filter, null, null, ViewScroll.Offset(Rows));

    internal async Task RestoreViewAsync(ListViewState state, CancellationToken token)
    {
        // Any filter key outside the four known ones falls back to "all", so a stale or edited
        // state can't select a filter with no button.
        filter = state.Filter is "done" or "active" or "planned" or "failed" ? state.Filter : "all";
        // A null query becomes empty, and a longer one is cut to its first 512 characters.
        Search.Text = (state.Query ?? "")[..Math.Min(state.Query?.Length ?? 0, 512)];
        Refresh();
        // Scrolling is restored only after Refresh has placed the rows, so the offset applies to
        // the filtered list.
        await ViewScroll.RestoreAsync(Rows, state.Offset, token);
    }
    private string? renaming, deleting;
    private string filter = "all";
    /// <summary>
    /// busy is held by Run for the length of one user action; scanning stops a second
    /// ReconcileFilesAsync from starting while one runs.
    /// </summary>
    private bool busy, scanning;
    private int scanTick;
    /// <summary>
    /// Set around the collection swap so the SelectionChanged events it causes don't each call
    /// UpdateFocus.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Shared cancellation source for preview loads; cancelled when the view is hidden or unloaded,
    /// and replaced by Refresh once cancelled.
    /// </summary>
    private CancellationTokenSource previews = new();
    /// <summary>
    /// Starts at -1 so the first Refresh always writes the failed-filter label, even when the count
    /// is zero.
    /// </summary>
    private int displayedFailureCount = -1;
    private string displayedCountLanguage = "";

    public RecordingsView()
    {
        InitializeComponent();
        Rows.ItemsSource = rows;
        Loaded += (_, _) =>
        {
            if (Host is not null) Host.ProgrammesChanged += Refresh;
            if (IsVisible) { timer.Start(); Refresh(); }
        };
        Unloaded += (_, _) =>
        {
            if (Host is not null) Host.ProgrammesChanged -= Refresh;
            timer.Stop();
            // Cancelling stops preview loads in progress; the next Refresh creates a fresh source
            // for new loads.
            previews.Cancel();
            DetailsTransition.Stop();
        };
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { timer.Start(); Refresh(); }
            else { timer.Stop(); previews.Cancel(); DetailsTransition.Stop(); }
        };
        timer.Tick += (_, _) =>
        {
            UpdateControls();
            foreach (RecordingRow row in rows.Where(r => r.Item.State == ProgrammeState.Active))
                row.Notify();
            // With the one-second interval this checks recorder files every fifth second while the
            // timer runs.
            if (++scanTick % 5 == 0) _ = ReconcileFilesAsync();
        };
    }

    // Recovery renames only the recovered file. The logical recording keeps its own title, channel and plan.
    internal void PreserveRenamedRecording(ScheduledProgramme item)
    {
        if (known.TryGetValue(item.Id, out RecordingRow? row)) row.Update(item, true);
    }

    /// <summary>
    /// Failed and canceled plans sort to the end of the list, feed the "failed" filter and make up
    /// the count on its button.
    /// </summary>
    private static bool RequiresAttention(ScheduledProgramme item) =>
        item.State is ProgrammeState.Failed or ProgrammeState.Canceled;

    public void Refresh()
    {
        if (Host is null) return;
        // A cancelled token would end every new load at once, so the source is renewed here before
        // any card asks for one.
        if (previews.IsCancellationRequested)
        {
            previews.Dispose();
            previews = new();
        }
        // Plans that need attention go last, and each group is newest first; a failed programme
        // from today sorts after a completed one from last week.
        ScheduledProgramme[] recordings = Host.ProgrammePlans
            .OrderBy(p => RequiresAttention(p) ? 1 : 0)
            .ThenByDescending(p => p.Programme.Start)
            .ToArray();
        bool regroup = false;
        foreach (ScheduledProgramme item in recordings)
        {
            if (known.TryGetValue(item.Id, out RecordingRow? row))
            {
                // A changed calendar day for an existing row forces Replace to raise a Reset even
                // if the order is unchanged.
                regroup |= row.Day != WatchHistory.InBerlin(item.Programme.Start).Date;
                row.Update(item);
            }
            else known[item.Id] = new(item) { Host = Host };
        }
        // The ids are copied to an array first because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (string id in known.Keys.Except(recordings.Select(i => i.Id)).ToArray()) known.Remove(id);
        // Rows whose recorder file vanished are hidden unless the programme is still planned or running.
        recordings = recordings.Where(p => !known[p.Id].Missing || p.State is ProgrammeState.Scheduled or ProgrammeState.Active or ProgrammeState.Finalizing).ToArray();
        // An empty trimmed query matches every plan; otherwise the title or channel name must
        // contain it, ignoring case in the current culture.
        string query = Search.Text.Trim();
        ScheduledProgramme[] shown = recordings
            .Where(p => filter switch
            {
                "done" => p is { State: ProgrammeState.Completed, Action: ProgrammeAction.Recording },
                "active" => p.State is ProgrammeState.Active or ProgrammeState.Finalizing,
                "planned" => p.State == ProgrammeState.Scheduled,
                "failed" => RequiresAttention(p),
                _ => true,
            })
            .Where(p => query.Length == 0 || p.Programme.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || p.Channel.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
        // The selected id is taken before Replace, because the Reset clears the selection; if that
        // id is no longer shown, the first row is selected.
        string? selected = (Rows.SelectedItem as RecordingRow)?.Item.Id;
        refreshing = true;
        try
        {
            rows.Replace([.. shown.Select(item => known[item.Id])], regroup);
            Rows.SelectedItem = rows.FirstOrDefault(r => r.Item.Id == selected) ?? rows.FirstOrDefault();
        }
        finally { refreshing = false; }
        UpdateFocus();
        // The counts use the plans left after hiding missing files, before the filter and search,
        // so they don't change when the user picks a filter.
        Summary.Text = Loc.T($"{recordings.Count(p => p.Action == ProgrammeAction.Recording):N0} Aufnahmen · " +
            $"{recordings.Count(p => p.State is ProgrammeState.Active or ProgrammeState.Finalizing):N0} laufend · " +
            $"{recordings.Count(p => p.State == ProgrammeState.Scheduled):N0} geplant");
        Empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Separates an empty recording list from a list where only the filter or search hides
        // everything.
        EmptyTitle.Text = Loc.T(recordings.Length == 0 ? "Noch keine Aufnahmen" : "Keine passenden Aufnahmen");
        EmptyDescription.Text = Loc.T(recordings.Length == 0 ? "Starte eine Aufnahme im Player oder plane eine Sendung über das EPG." : "Passe die Suche oder den gewählten Filter an.");
        int failures = recordings.Count(RequiresAttention);
        foreach (Button button in Filters.Children)
        {
            // The failed button's label is rewritten only when the count or the language has
            // changed since it was last written.
            if (Equals(button.Tag, "failed") && (failures != displayedFailureCount || displayedCountLanguage != Loc.Language))
            {
                button.Content = UiText.O(Loc.F("Fehler / Abbruch ({0})", failures.ToString("N0", Loc.Culture)));
                displayedFailureCount = failures;
                displayedCountLanguage = Loc.Language;
            }
            bool selectedFilter = Equals(button.Tag, filter);
            if (selectedFilter) button.SetResourceReference(Control.BorderBrushProperty, GetTabColor(button));
            else button.SetResourceReference(Control.BorderBrushProperty, "Outline");
            AutomationProperties.SetItemStatus(button, selectedFilter ? "Ausgewählt" : "Nicht ausgewählt");
        }
        UpdateControls();
        if (IsVisible) _ = ReconcileFilesAsync();
    }

    // Checks recorder files off the UI thread and marks rows whose file has vanished.
    public async Task ReconcileFilesAsync()
    {
        // The scanning flag also covers the Refresh called at the end of a scan: that Refresh
        // calls back here and returns at once.
        if (Host is null || scanning) return;
        scanning = true;
        // The snapshot is taken on the UI thread before the background work, and skips planned,
        // running and finalizing plans and plans without a file path.
        ScheduledProgramme[] snapshot = [.. Host.ProgrammePlans.Where(p => p.FilePath is not null && p.State is not ProgrammeState.Scheduled and not ProgrammeState.Active and not ProgrammeState.Finalizing)];
        try
        {
            (string id, string path, bool missing)[] checks = await Task.Run(() =>
                snapshot.Select(p => (p.Id, p.FilePath!, FileMissing(p.FilePath!))).ToArray());
            // Results are applied only when the row still has the path that was checked and its
            // Missing flag differs, so a file renamed during the scan keeps its state.
            bool refresh = false;
            foreach ((string id, string path, bool missing) in checks)
                if (known.TryGetValue(id, out RecordingRow? row) && row.Item.FilePath == path && row.Missing != missing)
                {
                    row.Missing = missing;
                    // Clearing preview and cover makes a reappearing file load fresh images
                    // instead of showing old ones.
                    row.Preview = null; row.CoverImage = null;
                    row.Notify();
                    refresh = true;
                }
            if (refresh) Refresh();
        }
        finally { scanning = false; }
    }

    /// <summary>
    /// Reports a file as missing only when it is not found while its path root exists. A root that
    /// is gone, such as an unplugged drive, yields false, and so do access or I/O errors, so such
    /// recordings stay listed.
    /// </summary>
    private static bool FileMissing(string path)
    {
        try { File.GetAttributes(path); return false; }
        catch (FileNotFoundException) { return Directory.Exists(Path.GetPathRoot(path)); }
        catch (DirectoryNotFoundException) { return Directory.Exists(Path.GetPathRoot(path)); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Card_Loaded, Card_Visible and Card_ContextChanged all start a preview load, covering a card
    /// being created, becoming visible, or taking another row as its data context.
    /// </summary>
    private async void Card_Loaded(object sender, RoutedEventArgs e)
    {
        if (IsVisible && sender is FrameworkElement { DataContext: RecordingRow row })
            await LoadPreviewAsync(row, previews.Token);
    }

    private async void Card_Visible(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is true && sender is FrameworkElement { DataContext: RecordingRow row })
            await LoadPreviewAsync(row, previews.Token);
    }

    private async void Card_ContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible && e.NewValue is RecordingRow row) await LoadPreviewAsync(row, previews.Token);
    }

    private async Task LoadPreviewAsync(RecordingRow row, CancellationToken token)
    {
        // Only the selected row needs the full-size image; other rows need only the 320-pixel
        // cover and the preview data.
        bool needImage = Rows.SelectedItem == row;
        // Returns when the recording can't be played, when the cover and preview are present and
        // either the row isn't selected or the full image is there, when there is no host, or when
        // this id is already loading.
        if (!row.CanPlay || (row.CoverImage is not null && row.Preview is not null && (!needImage || row.Preview.Image is not null)) || Host is null || !loading.Add(row.Item.Id)) return;
        ScheduledProgramme item = row.Item;
        try
        {
            RecordingPreview preview = await RecordingPreview.LoadAsync(item.FilePath!, Path.Combine(Host.DataDirectory, "recording-previews"), token, true, 320);
            // A result is dropped if the row's file path changed or the token was cancelled while
            // it loaded.
            if (row.Item.FilePath != item.FilePath || token.IsCancellationRequested) return;
            row.CoverImage = preview.Image;
            coverCache.Remove(row);
            coverCache.AddLast(row);
            // With 48 covers held, adding a 49th clears the cover of the row at the front and
            // notifies it so its card updates.
            while (coverCache.Count > 48)
            {
                RecordingRow oldest = coverCache.First!.Value;
                coverCache.RemoveFirst();
                oldest.CoverImage = null;
                oldest.Notify();
            }
            // The 320-pixel image lives only in CoverImage; Preview keeps the other data without
            // the image.
            row.Preview = preview with { Image = null };
            row.Notify();
            if (Rows.SelectedItem == row)
            {
                // The selected row gets a second load at 960 pixels, and it is applied only if the
                // row is still selected when it finishes.
                preview = await RecordingPreview.LoadAsync(item.FilePath!, Path.Combine(Host.DataDirectory, "recording-previews"), token, true, 960);
                if (row.Item.FilePath != item.FilePath || token.IsCancellationRequested) return;
                if (Rows.SelectedItem == row) { row.Preview = preview; row.Notify(); }
            }
            // A zero byte count starts a file check, which can mark the row missing.
            if (preview.Bytes == 0) await ReconcileFilesAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or NotSupportedException) { }
        finally
        {
            // The id is released before the retries below, otherwise each retry would fail the
            // loading check and return.
            loading.Remove(item.Id);
            // If the row's file path changed during the load, the load is run again for the new
            // path with the current token.
            if (row.Item.FilePath != item.FilePath && IsVisible && !previews.IsCancellationRequested) _ = LoadPreviewAsync(row, previews.Token);
            // A row that became selected during a cover-only load is loaded again for its
            // full-size image.
            if (!needImage && Rows.SelectedItem == row && !token.IsCancellationRequested) _ = LoadPreviewAsync(row, token);
            // A load cancelled with an old token is restarted with the newer token, for example
            // after the view was hidden and shown again.
            if (token.IsCancellationRequested && IsVisible && !previews.IsCancellationRequested && token != previews.Token) _ = LoadPreviewAsync(row, previews.Token);
        }
    }

    private void Rows_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // During Refresh this is skipped; Refresh calls UpdateFocus once after the swap.
        if (!refreshing) UpdateFocus();
    }

    private void UpdateFocus()
    {
        RecordingRow? row = Rows.SelectedItem as RecordingRow;
        RecordingRow? previous = FocusStage.DataContext as RecordingRow;
        bool changed = !ReferenceEquals(previous, row);
        // A transition starts only when the focused row changes; -1 stands for "no change", and
        // Reveal is then not called.
        int generation = changed
            ? DetailsTransition.Begin(previous is not null && row is not null && IsVisible && SystemParameters.ClientAreaAnimation, null)
            : -1;
        if (changed)
        {
            // Active recordings can update a preview rapidly. Drop the previous bitmap reference before assigning
            // the next one so WPF never samples two 960-pixel RGBA buffers while rotating this card.
            if (previous?.Preview is not null) previous.Preview = previous.Preview with { Image = null };
        }
        FocusStage.DataContext = row;
        FocusStage.Visibility = row is null ? Visibility.Collapsed : Visibility.Visible;
        int index = Rows.SelectedIndex;
        // Shows the position counted from one, such as index 2 in 10 rows giving "3 / 10".
        FocusPosition.Text = row is null ? "" : $"{index + 1:N0} / {rows.Count:N0}";
        PreviousRecording.IsEnabled = index > 0;
        NextRecording.IsEnabled = index >= 0 && index < rows.Count - 1;
        if (changed) DetailsTransition.Reveal(generation);
        // Selecting a row loads its full-size preview, which cards alone would not ask for.
        if (row is not null && IsVisible) _ = LoadPreviewAsync(row, previews.Token);
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => SelectRelative(-1);
    private void Next_Click(object sender, RoutedEventArgs e) => SelectRelative(1);
    private void SelectRelative(int offset)
    {
        int index = Rows.SelectedIndex + offset;
        // Stepping before the first or past the last row does nothing.
        if (index < 0 || index >= rows.Count) return;
        Rows.SelectedIndex = index;
        Rows.ScrollIntoView(Rows.SelectedItem);
    }

    private void RecordingActions_Click(object sender, RoutedEventArgs e)
    {
        // The context menu stays open after showing it. Dynamic items must use the row opening it, not an older DataContext.
        Button button = (Button)sender;
        button.ContextMenu!.DataContext = button.DataContext;
        MoreActions_Click(sender, e);
    }

    private void View_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Returns until the named element exists.
        if (FocusStage is null) return;
        // Keep the full action set reachable on narrow windows.
        bool wide = ActualWidth >= 820d;
        Grid.SetRow(HeaderTools, wide ? 0 : 1);
        Grid.SetColumn(HeaderTools, wide ? 1 : 0);
        Grid.SetColumnSpan(HeaderTools, wide ? 1 : 2);
        HeaderTools.HorizontalAlignment = wide ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left;
        Grid.SetRow(Filters, wide ? 0 : 1);
        Grid.SetColumn(Filters, wide ? 1 : 0);
        Grid.SetColumnSpan(Filters, wide ? 1 : 2);
        Filters.Margin = wide ? new Thickness(12, 0, 0, 0) : new Thickness(0, 10, 0, 0);
        // The last filter button's margin is set to zero in both layouts.
        Filters.Children.OfType<Button>().Last().Margin = new Thickness(0);
        Grid.SetColumnSpan(SearchField, wide ? 1 : 2);
        // Preserve 16:9, but keep the selectable row and its toolbar visible even in maximized 1080p.
        FocusStage.Height = Math.Clamp(Math.Min((ActualWidth * .52 - 26d) * 9d / 16d + 26d, ActualHeight - (wide ? 290 : 340)), ActualWidth < 720d ? 380d : 330d, 410d);
    }

    private void UpdateControls()
    {
        if (Host is null) return;
        RecorderHint.Text = Loc.T(Host.BackgroundRecordingHint);
        RecordButton.Content = UiText.O(Host.ManualRecording is null ? "Live-TV aufnehmen" : "Aufnahme stoppen");
        // While a manual recording runs, the button stays enabled even without a playable source,
        // so the recording can still be stopped.
        RecordButton.IsEnabled = !busy && (Host.CanRecordPlayback || Host.ManualRecording is not null);
        TimeshiftButton.Content = UiText.O(Host.TimeShiftActive ? "Zurück zu Live" : "Timeshift starten");
        TimeshiftButton.IsEnabled = !busy && Host.CanCaptureLive;
        // The tooltip tells stopping, starting, a Timeshift block, and no live source apart in
        // that order.
        RecordButton.ToolTip = UiText.O(Host.ManualRecording is not null
            ? "Beendet die laufende Direktaufnahme und speichert sie als MP4."
            : RecordButton.IsEnabled
                ? "Nimmt den laufenden Live-Sender ab jetzt auf, bis die Aufnahme gestoppt wird."
                : Host.TimeShiftActive
                    ? "Im Timeshift-Modus nicht verfügbar. Zuerst „Zurück zu Live“ wählen."
                    : "Nimmt den laufenden Live-Sender auf. Verfügbar, sobald ein Live-Sender läuft.");
        TimeshiftButton.ToolTip = UiText.O(Host.TimeShiftActive
            ? "Springt zum aktuellen Live-Bild zurück und beendet den Puffer."
            : "Puffert den laufenden Live-Sender, damit er pausiert und zurückgespult werden kann. Verfügbar, sobald ein Live-Sender läuft.");
        BufferStatus.Text = Loc.T("Timeshift: " + Host.TimeShiftStatus);
    }

    private async Task Run(Func<Task> action)
    {
        // A second action started while one is running is ignored, not queued.
        if (busy) return;
        busy = true;
        UpdateControls();
        Status.Text = "";
        try { await action(); }
        catch (Exception exception) { Status.Text = Loc.T(exception is InvalidDataException ? exception.Message : "Die Aktion konnte nicht ausgeführt werden. Datei und Speicherort prüfen."); }
        finally { busy = false; Refresh(); }
    }

    private void MoreActions_Click(object sender, RoutedEventArgs e)
    {
        Button button = (Button)sender;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = PlacementMode.Bottom;
        // The menu may be as tall as the work area less 32 pixels, but never under 120; a
        // 1040-pixel work area gives 1008.
        button.ContextMenu.MaxHeight = Math.Max(120, SystemParameters.WorkArea.Height - 32);
        button.ContextMenu.IsOpen = true;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Refresh is the explicit way to retry a recorder file that was updating during the last preview attempt.
        foreach (RecordingRow row in known.Values)
        {
            // Clearing Missing shows hidden rows again until the file check marks them once more.
            row.Preview = null; row.CoverImage = null;
            row.Missing = false;
        }
        Refresh();
        // When the view is visible, Refresh has already started a scan and this call returns
        // because of the scanning flag; otherwise this call does the check.
        _ = ReconcileFilesAsync();
    }
    /// <summary>
    /// Rows is null until InitializeComponent has assigned it, so text events raised before that
    /// are ignored.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e) { if (Rows is not null) Refresh(); }
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag is the filter key compared in Refresh.
        filter = (string)((Button)sender).Tag;
        Refresh();
    }
    private async void Record_Click(object sender, RoutedEventArgs e) { if (Host is not null) await Run(Host.ToggleRecordingAsync); }
    private async void Timeshift_Click(object sender, RoutedEventArgs e) { if (Host is not null) await Run(() => Host.TimeShiftActive ? Host.ReturnToLiveAsync() : Host.StartTimeShiftAsync()); }
    private async void Play_Click(object sender, RoutedEventArgs e) { if (Host is not null && sender is FrameworkElement { DataContext: RecordingRow row }) await Run(() => Host.PlayRecordingAsync(row.Item)); }
    private async void Stop_Click(object sender, RoutedEventArgs e) { if (Host is not null && sender is FrameworkElement { DataContext: RecordingRow row }) await Run(() => Host.CancelProgrammeAsync(row.Item.Id)); }
    private void Settings_Click(object sender, RoutedEventArgs e) => Host?.OpenSettings("Aufnahmen");
    /// <summary>
    /// The folder is created first so the shell has something to open on first use.
    /// </summary>
    private async void Folder_Click(object sender, RoutedEventArgs e) { if (Host is not null) await Run(() => { Directory.CreateDirectory(Host.RecordDirectory); OpenFolder(Host.RecordDirectory); return Task.CompletedTask; }); }
    private async void FileFolder_Click(object sender, RoutedEventArgs e)
    {
        // Only rows with a file path match; other rows ignore the click.
        if (sender is FrameworkElement { DataContext: RecordingRow { Item: { FilePath: { } path } } })
            await Run(() => { OpenFolder(Path.GetDirectoryName(path)); return Task.CompletedTask; });
    }
    /// <summary>
    /// Shell execution opens the path with its default handler.
    /// </summary>
    private static void OpenFolder(string? path) => Process.Start(new ProcessStartInfo(path!) { UseShellExecute = true });
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The delete only starts a confirmation; it holds the id and closes any open rename panel.
        if (busy || sender is not FrameworkElement { DataContext: RecordingRow row } || !row.CanDelete) return;
        deleting = row.Item.Id;
        DeleteText.Text = Loc.T($"„{row.Title}“ löschen? Die Aufnahme wird aus der Liste entfernt und die zugehörige Datei dauerhaft gelöscht.");
        DeletePanel.Visibility = Visibility.Visible;
        RenamePanel.Visibility = Visibility.Collapsed;
    }
    private void CancelDelete_Click(object sender, RoutedEventArgs e)
    {
        deleting = null;
        DeletePanel.Visibility = Visibility.Collapsed;
    }
    private async void ConfirmDelete_Click(object sender, RoutedEventArgs e)
    {
        if (Host is null || deleting is not { } id || busy) return;
        // The list and panel are disabled during the delete so the selection and the confirmation
        // can't change midway.
        Rows.IsEnabled = DeletePanel.IsEnabled = false;
        try
        {
            // deleting is cleared and the panel closed only on success; on failure Run shows the
            // error and the panel stays open.
            await Run(async () => { await Host.DeleteRecordingAsync(id); deleting = null; DeletePanel.Visibility = Visibility.Collapsed; Status.Text = Loc.T("Aufnahme gelöscht."); });
        }
        finally { Rows.IsEnabled = DeletePanel.IsEnabled = true; }
    }
    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: RecordingRow row }) return;
        renaming = row.Item.Id;
        // The input starts with the current file name without its extension.
        RenameInput.Text = Path.GetFileNameWithoutExtension(row.Item.FilePath);
        RenamePanel.Visibility = Visibility.Visible; RenameInput.Focus(); RenameInput.SelectAll();
    }
    private void CancelRename_Click(object sender, RoutedEventArgs e) { renaming = null; RenamePanel.Visibility = Visibility.Collapsed; }
    private async void SaveName_Click(object sender, RoutedEventArgs e)
    {
        if (Host is null || renaming is null) return;
        // The name is sent as typed; the panel closes only on success, and Run shows any error.
        await Run(async () => { await Host.RenameRecordingAsync(renaming, RenameInput.Text); renaming = null; RenamePanel.Visibility = Visibility.Collapsed; });
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new VisibleUserControlAutomationPeer(this);
}
