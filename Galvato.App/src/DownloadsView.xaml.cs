/*
 * Code-behind for the downloads page. It mirrors the download manager's snapshot into row
 * collections, groups the downloads by playlist and title into cover cards, and drives a side
 * preview, a details view with seasons and episodes, a queue pane and a removal confirmation
 * dialog. Refresh is the hub: it rebuilds rows, titles and the queue, then calls ApplyFilters,
 * UpdateEpisodes, UpdatePreviewActions and UpdateSelection. Most mutations go through
 * RunActionAsync, which calls Refresh after success. The handlers share state such as
 * selectedTitle, previewGeneration, removalIds and busyDownloads, and the initializing, refreshing
 * and removingDownloads flags make them return early while setup, a rebuild or a removal is under
 * way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Galvato.Core;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Threading.Tasks;
using Path = System.Windows.Shapes.Path;

namespace Galvato.App;

public partial class DownloadsView : UserControl
{
    /// <summary>
    /// Runs a mutation and calls Refresh only when it finishes without throwing, so the view picks
    /// up the new state. No exception escapes to the async void callers. An InvalidDataException
    /// shows its own message text, IO and access errors get fixed hints, and anything else gets a
    /// generic retry message, all written to Status.
    /// </summary>
    private async Task RunActionAsync(Func<Task> action)
    {
        try { await action(); Refresh(); }
        catch (InvalidDataException ex) { Status.Text = Loc.T(ex.Message); }
        catch (IOException) { Status.Text = Loc.T("Die Änderung konnte nicht gespeichert werden. Datei und Downloadordner prüfen."); }
        catch (UnauthorizedAccessException) { Status.Text = Loc.T("Die Zugriffsrechte für Datei und Downloadordner prüfen."); }
        catch { Status.Text = Loc.T("Die Aktion konnte nicht abgeschlossen werden. Bitte erneut versuchen."); }
    }

    private async void EpisodeAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DownloadEpisodeRow row })
            await ChangeEpisodeAsync(row);
    }

    private async Task ChangeEpisodeAsync(DownloadEpisodeRow row)
    {
        // The key "ownerKey/episodeKey" marks an episode as busy. HashSet.Add returns false while
        // an earlier click for the same episode is still running, so the second click is dropped.
        // The same key string is rebuilt in the finally and in UpdateMovieActions, and all three
        // must stay identical.
        if (Host == null || !busyDownloads.Add($"{row.Owner.Key}/{row.Key}")) return;
        try { await RunActionAsync(async () =>
        {
            // The item's state picks the action. Queued or downloading pauses, paused or failed
            // resumes, and an episode with no download yet gets queued. A completed item matches
            // none of these branches, so nothing is called for it.
            if (row.Item is { State: DownloadState.Queued or DownloadState.Downloading } queued) await Host.Downloads.PauseAsync(queued.Id);
            else if (row.Item is { State: DownloadState.Paused or DownloadState.Failed } stopped) await Host.Downloads.ResumeAsync(stopped.Id);
            else if (row.Item == null) await QueueEpisodeAsync(row);
        }); }
        finally { busyDownloads.Remove($"{row.Owner.Key}/{row.Key}"); UpdateMovieActions(); }
    }

    private async void MovieDownload_Click(object sender, RoutedEventArgs e)
    {
        // Only movie titles use this button, and a movie's one download lives on its first episode
        // row.
        if (selectedTitle is not { Title.Kind: OnDemandKind.Movie } || selectedTitle.Episodes.FirstOrDefault() is not { } episode)
            return;
        // For a finished movie the button acts as a delete. The confirmation opens for that single
        // id, and fileOnlyRemoval is set after BeginRemoval, which resets it to false.
        // UpdateRemovalTitle then switches to the file-only wording and hides the keep-entry
        // button.
        if (episode.Item is { State: DownloadState.Completed } completed)
        {
            BeginRemoval(new[] { completed.Id }); fileOnlyRemoval = true; UpdateRemovalTitle();
        }
        else await ChangeEpisodeAsync(episode);
    }

    private Task QueueEpisodeAsync(DownloadEpisodeRow row)
    {
        // Queuing needs the playlist the title came from and CanDownload. Without either, the user
        // gets a status message and a completed task, so a caller such as the season loop simply
        // carries on with the next episode.
        var source = Host?.Playlists.FirstOrDefault(entry => entry.Id == row.Owner.PlaylistId);
        if (source == null || !CanDownload(row.Owner))
        {
            Status.Text = Loc.T("Für diesen Download ist die ursprüngliche Playlist mit Online-Zugriff erforderlich.");
            return Task.CompletedTask;
        }
        return Host!.QueueDownloadAsync(source, row.Owner.Title, row.Episode);
    }

    private async void DownloadSeason_Click(object sender, RoutedEventArgs e)
    {
        // The selected title is copied up front, so the loop keeps working on the title selected
        // at click time even if the selection changes during the awaits.
        var row = selectedTitle;
        if (row == null || !CanDownload(row)) return;
        // The button stays disabled while the episodes are queued one after another.
        // UpdateEpisodes in the finally recomputes its enabled state rather than just switching it
        // back on.
        DownloadSeason.IsEnabled = false;
        try { await RunActionAsync(async () =>
        {
            // Queues only episodes of the current season that have no download or a failed one;
            // episodes without season data count as season 1. ToArray takes the list before any
            // await can change the rows.
            foreach (var episode in row.Episodes.Where(r => (r.Episode?.Season ?? 1) == season
                && (r.Item == null || r.Item.State == DownloadState.Failed)).ToArray())
                await QueueEpisodeAsync(episode);
        }); }
        finally { UpdateEpisodes(); }
    }

    private async void EpisodePlay_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DownloadEpisodeRow row } && row.Item is { } item)
            await PlayDownloadAsync(item);
    }

    private async Task PlayDownloadAsync(MediaDownload item)
    {
        // Only completed downloads play. The file is checked on disk first, so a moved or deleted
        // file gives a clear status message before the host is asked to play it.
        if (Host == null || item.State != DownloadState.Completed) return;
        if (!File.Exists(item.Path))
        {
            Status.Text = Loc.T("Die heruntergeladene Datei wurde verschoben oder gelöscht.");
            return;
        }
        await RunActionAsync(() => Host.PlayDownloadAsync(item, false));
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DownloadRow row })
            await PlayDownloadAsync(row.Item);
    }

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (Host is null || sender is not FrameworkElement { DataContext: DownloadRow row }) return;
        // Uses the same toggle as the episode rows, except that every state other than queued or
        // downloading goes to ResumeAsync.
        await RunActionAsync(() => row.Item.State is DownloadState.Queued or DownloadState.Downloading
            ? Host.Downloads.PauseAsync(row.Item.Id) : Host.Downloads.ResumeAsync(row.Item.Id));
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    { if (sender is FrameworkElement { DataContext: DownloadRow row }) BeginRemoval(new[] { row.Item.Id }); }
    private void EpisodeRemove_Click(object sender, RoutedEventArgs e)
    { if (sender is FrameworkElement { DataContext: DownloadEpisodeRow { Item: { } item } }) BeginRemoval(new[] { item.Id }); }
    /// <summary>
    /// Collects every download id of every title whose key is in the selection set.
    /// </summary>
    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
        => BeginRemoval(titles.Values.Where(t => selection.Contains(t.Key)).SelectMany(t => t.Downloads)
            .Select(d => d.Id));
    /// <summary>
    /// Episode rows without a download yield a null id, and OfType&lt;string&gt; drops those.
    /// </summary>
    private void RemoveEpisodes_Click(object sender, RoutedEventArgs e)
        => BeginRemoval(Episodes.SelectedItems.Cast<DownloadEpisodeRow>().Select(r => r.Item?.Id).OfType<string>());
    private void RemoveQueueSelected_Click(object sender, RoutedEventArgs e)
        => BeginRemoval(Rows.SelectedItems.Cast<DownloadRow>().Select(r => r.Item.Id));
    /// <summary>
    /// Passes unfinished = true, so the dialog shows the wording that keeps completed downloads and
    /// RemoveManyAsync receives the flag. ClearQueued_Click below does the same.
    /// </summary>
    private void RemoveUnfinished_Click(object sender, RoutedEventArgs e)
        => BeginRemoval(rows.Where(r => r.Item.State != DownloadState.Completed).Select(r => r.Item.Id), true);
    private void ClearQueued_Click(object sender, RoutedEventArgs e)
        => BeginRemoval(rows.Where(r => r.Item.State == DownloadState.Queued).Select(r => r.Item.Id), true);

    /// <summary>
    /// Opens the confirmation for a set of download ids. The request is ignored while a removal
    /// runs. Duplicate ids are dropped with ordinal comparison, and an empty set returns before the
    /// dialog is touched.
    /// </summary>
    private void BeginRemoval(IEnumerable<string> ids, bool unfinished = false)
    {
        if (removingDownloads) return;
        removalIds = ids.Distinct(StringComparer.Ordinal).ToArray();
        if (removalIds.Length == 0) return;
        // Focus is remembered only while the dialog is hidden. Reopening it over itself therefore
        // keeps the element that had focus before the first opening, and CancelRemoval later
        // restores that element.
        if (RemoveConfirmation.Visibility != Visibility.Visible) removalFocus = Keyboard.FocusedElement;
        RemoveError.Text = "";
        // Every new request starts as a normal removal; the movie delete path sets fileOnlyRemoval
        // again afterwards.
        fileOnlyRemoval = false;
        unfinishedRemoval = unfinished;
        UpdateRemovalTitle();
        RemoveConfirmation.Visibility = Visibility.Visible;
        CloseMenu();
        // Focus lands on Cancel, so an Enter or Space pressed right away cancels rather than
        // removing anything.
        CancelRemoveButton.Focus();
    }

    /// <summary>
    /// Rewrites the dialog texts from removalIds and the two flags. Refresh also calls it after
    /// pruning the ids, so the count follows downloads that disappear. Names are looked up in rows,
    /// and an id that is no longer there interpolates as an empty name.
    /// </summary>
    private void UpdateRemovalTitle()
    {
        RemoveEntryButton.Visibility = fileOnlyRemoval ? Visibility.Collapsed : Visibility.Visible;
        if (fileOnlyRemoval)
        {
            RemoveTitle.Text = Loc.T($"Datei „{rows.FirstOrDefault(row => row.Item.Id == removalIds.FirstOrDefault())?.Name}“ löschen?");
            RemoveDescription.Text = Loc.T("Die heruntergeladene Datei wird vom Gerät gelöscht und aus den Downloads entfernt.");
            DeleteFilesButton.Content = UiText.O("Datei löschen");
        }
        else
        {
            // One id shows that download's name. Several ids show a count with group separators,
            // for example three ids give "3 Downloads entfernen?".
            RemoveTitle.Text = Loc.T(removalIds.Length == 1 ? $"Download „{rows.FirstOrDefault(row => row.Item.Id == removalIds[0])?.Name}“ entfernen?"
                : $"{removalIds.Length:N0} Downloads entfernen?");
            RemoveDescription.Text = Loc.T(unfinishedRemoval
                ? "Nicht abgeschlossene Downloads werden gestoppt und entfernt. Abgeschlossene Downloads bleiben erhalten."
                : "Nur die Einträge entfernen oder auch die Dateien löschen. Laufende Downloads werden gestoppt.");
            RemoveEntryButton.Content = UiText.O(removalIds.Length == 1 ? "Nur Eintrag entfernen" : "Nur Einträge entfernen");
            DeleteFilesButton.Content = UiText.O(removalIds.Length == 1 ? "Datei und Eintrag löschen" : "Dateien und Einträge löschen");
        }
    }

    /// <summary>
    /// Clears the removal state and hides the dialog. Focus returns to the remembered element only
    /// if the dialog held keyboard focus and that element is still visible and enabled. A close
    /// triggered from Refresh therefore does not pull focus away from wherever the user is.
    /// </summary>
    private void CancelRemoval()
    {
        bool keyboardFocus = RemoveConfirmation.IsKeyboardFocusWithin;
        removalIds = Array.Empty<string>();
        unfinishedRemoval = fileOnlyRemoval = false;
        RemoveConfirmation.Visibility = Visibility.Collapsed;
        if (keyboardFocus && removalFocus is UIElement focus && focus.IsVisible && focus.IsEnabled) Keyboard.Focus(focus);
        removalFocus = null;
    }

    private void CancelRemove_Click(object sender, RoutedEventArgs e) => CancelRemoval();
    private async void RemoveEntry_Click(object sender, RoutedEventArgs e) => await RemoveDownloadAsync(false);
    private async void DeleteFile_Click(object sender, RoutedEventArgs e) => await RemoveDownloadAsync(true);

    /// <summary>
    /// Works on a copy of the ids. It sets removingDownloads and disables every pane, so Refresh,
    /// BeginRemoval, the selection buttons and the key handler stay out while RemoveManyAsync runs.
    /// </summary>
    private async Task RemoveDownloadAsync(bool deleteFile)
    {
        if (Host == null || removalIds.Length == 0 || removingDownloads) return;
        string[] ids = removalIds.ToArray();
        removingDownloads = true;
        QueuePane.IsEnabled = RemoveConfirmation.IsEnabled = DetailsGrid.IsEnabled = BrowseGrid.IsEnabled = false;
        try
        {
            var result = await Host.Downloads.RemoveManyAsync(ids, deleteFile, unfinishedRemoval);
            // After a partial failure the dialog stays open holding only the failed ids, so a
            // retry targets exactly those downloads.
            if (result.Failed.Length == 0) CancelRemoval();
            else removalIds = result.Failed;
            // For example, 4 removed and 1 failed produce "4 Downloads entfernt. 1 Download konnte
            // nicht entfernt werden." followed by the hint about open files and access rights.
            string removedText = result.Removed == 1 ? "1 Download" : $"{result.Removed:N0} Downloads";
            string failedText = result.Failed.Length == 1 ? "1 Download konnte nicht entfernt werden." : $"{result.Failed.Length:N0} Downloads konnten nicht entfernt werden.";
            Status.Text = Loc.T(result.Failed.Length == 0 ? deleteFile
                ? $"{removedText} und zugehörige Dateien entfernt."
                : $"{removedText} aus der Liste entfernt. Vorhandene Dateien bleiben erhalten."
                : $"{removedText} entfernt. {failedText} Geöffnete Dateien und Zugriffsrechte prüfen.");
        }
        catch (IOException) { Status.Text = Loc.T("Download konnte nicht entfernt werden. Die Datei ist möglicherweise noch geöffnet. Wiedergabe beenden und erneut versuchen."); }
        catch (UnauthorizedAccessException) { Status.Text = Loc.T("Download konnte nicht entfernt werden. Die Zugriffsrechte für Datei und Downloadordner prüfen."); }
        catch { Status.Text = Loc.T("Download konnte nicht entfernt werden. Bitte erneut versuchen."); }
        finally
        {
            // The flag has to be cleared before Refresh, because Refresh returns early while
            // removingDownloads is set.
            removingDownloads = false;
            QueuePane.IsEnabled = RemoveConfirmation.IsEnabled = DetailsGrid.IsEnabled = BrowseGrid.IsEnabled = true;
            Refresh();
            // If the dialog is still open, after failures or an exception, the status text is
            // copied into it and focus goes back to Cancel.
            if (RemoveConfirmation.Visibility == Visibility.Visible)
            {
                RemoveError.Text = Status.Text;
                CancelRemoveButton.Focus();
            }
        }
    }

    private async void Folder_Click(object sender, RoutedEventArgs e)
    {
        if (Host == null) return;
        // The picker starts in the current download folder. The new folder is applied only when
        // ShowDialog returns true.
        var dialog = new OpenFolderDialog { Title = Loc.T("Downloadordner wählen"), InitialDirectory = Host.DownloadDirectory };
        if (dialog.ShowDialog(Host) == true) await RunActionAsync(() => Host.SetDownloadDirectoryAsync(dialog.FolderName));
    }

    private void Manage_Click(object sender, RoutedEventArgs e)
    {
        // OpenMenu returns null when this button's menu was already open, which turns a second
        // click into a close.
        var menu = OpenMenu(ManageButton);
        if (menu == null) return;
        // Each choice reuses the matching button's click handler. The two removal choices are
        // enabled only when some row is in a matching state.
        AddChoice(menu, "Downloadordner wählen", () => Folder_Click(this, new RoutedEventArgs()), enabled: true);
        AddChoice(menu, "Alle auswählen", () => SelectAll_Click(this, new RoutedEventArgs()), enabled: visibleTitles.Length > 0);
        AddChoice(menu, "Nicht abgeschlossene entfernen", () => RemoveUnfinished_Click(this, new RoutedEventArgs()),
            enabled: rows.Any(r => r.Item.State != DownloadState.Completed));
        AddChoice(menu, "Nur Warteschlange leeren", () => ClearQueued_Click(this, new RoutedEventArgs()),
            enabled: rows.Any(r => r.Item.State == DownloadState.Queued));
        menu.IsOpen = true;
    }

    private void TitleMenu_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not bubble on to handlers of enclosing elements.
        e.Handled = true;
        if (sender is FrameworkElement anchor && anchor.DataContext is DownloadTitleRow row)
            ShowTitleMenu(anchor, row);
    }

    private void Title_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement anchor || anchor.DataContext is not DownloadTitleRow row) return;
        // Suppresses the default context menu and shows the same custom menu that the title menu
        // button shows.
        e.Handled = true;
        ShowTitleMenu(anchor, row);
    }

    private void ShowTitleMenu(FrameworkElement anchor, DownloadTitleRow row)
    {
        var menu = OpenMenu(anchor);
        if (menu == null) return;
        AddChoice(menu, "Details anzeigen", () => OpenDetails(row));
        AddChoice(menu, "Auswählen", () =>
        {
            selectionMode = true;
            selection.Add(row.Key);
            UpdateSelection();
        });
        AddChoice(menu, "Downloads entfernen", () => BeginRemoval(row.Downloads.Select(d => d.Id)),
            enabled: row.HasDownloads);
        // The anchor's Tag holds "open" only while this menu is open; the Closed handler clears it
        // again.
        anchor.Tag = "open";
        menu.Closed += (_, _) => anchor.Tag = null;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Shows a title in the side preview. Re-selecting the title already previewed returns at once
    /// after hiding the queue. Otherwise it cancels any running details load, captures the card
    /// positions before the preview column changes width, lays out, and animates the cards from
    /// their old to their new positions.
    /// </summary>
    private void SelectTitle(DownloadTitleRow row)
    {
        QueuePane.Visibility = Visibility.Collapsed;
        if (ReferenceEquals(selectedTitle, row) && previewOpen) return;
        detailCancellation?.Cancel();
        CloseMenu();
        // The slide depends on whether the preview was closed. Opening slides in from 60% of its
        // width over 280 ms, while switching titles shifts it only 24 pixels over 160 ms.
        bool showPreview = !previewOpen;
        var oldPositions = CaptureCards();
        selectedTitle = row;
        previewOpen = true;
        // Bumping the generation makes a pending close animation skip its callback, so it cannot
        // collapse the preview that is opening now.
        previewGeneration++;
        // The preview is 27% of the browse area, clamped to 320–400. For example 1400 px gives
        // 378, and the preview card is 12 px narrower at 366.
        double width = Math.Clamp(BrowseGrid.ActualWidth * .27, 320, 400);
        PreviewColumn.Width = new GridLength(width);
        Preview.Width = width - 12;
        Grid.SetColumn(Preview, 0);
        Grid.SetColumnSpan(Preview, 2);
        Preview.HorizontalAlignment = HorizontalAlignment.Right;
        Preview.DataContext = row;
        Preview.Visibility = Visibility.Visible;
        Preview.IsHitTestVisible = true;
        PreviewAvailability.Text = TitleDetails.Availability = Loc.T(MediaCenter.FormatAvailableLanguages(new[] { row.Title }, row.Title.CountryCode));
        PreviewState.Text = "";
        // The task is discarded on purpose: the language text arrives in the background and is
        // applied only if this title is still selected.
        _ = UpdateLanguagesAsync(row);
        AnimatePreview(showPreview ? width * .6 : 24, 0, showPreview ? 280 : 160);
        // UpdateLayout forces the new column width into effect now, so AnimateCards reads the
        // cards' final positions.
        BrowseGrid.UpdateLayout();
        AnimateCards(oldPositions);
        UpdateSelection();
        UpdatePreviewActions();
        Host?.MoveMiniPlayerAwayFrom(Preview);
        // Details load once per title key and only when downloading is possible; PreviewReady
        // exposes the running task.
        if (!loadedDetails.Contains(row.Key) && CanDownload(row)) PreviewReady = LoadDetailsAsync(row);
    }

    /// <summary>
    /// Each load gets its own 25-second token, stored in detailCancellation. Selecting another
    /// title, closing the preview or hiding the view can then cancel it.
    /// </summary>
    private async Task LoadDetailsAsync(DownloadTitleRow row)
    {
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        detailCancellation = cancellation;
        try
        {
            var work = Host!.LoadDownloadDetailsAsync(row.PlaylistId, row.Title, cancellation.Token);
            // The loading text appears only if the fetch takes longer than 300 ms, so fast loads
            // do not flash it, and only while this title is still selected.
            if (await Task.WhenAny(work, Task.Delay(300, cancellation.Token)) != work
                && ReferenceEquals(selectedTitle, row) && !cancellation.IsCancellationRequested)
                PreviewState.Text = Loc.T("Titeldetails werden geladen …");
            var details = await work;
            // A result that arrives after cancellation or the timeout is thrown away through the
            // OperationCanceledException handler.
            cancellation.Token.ThrowIfCancellationRequested();
            if (details == null) return;
            // The key is marked loaded and the row updated even if the user has moved on, so a
            // later selection skips the fetch. Only the UI refresh below is limited to the
            // selected title.
            loadedDetails.Add(row.Key);
            row.Update(details, row.Downloads, CanDownload(row));
            if (!ReferenceEquals(selectedTitle, row)) return;
            PreviewState.Text = "";
            UpdateEpisodes();
            ApplyFilters();
            UpdatePreviewActions();
        }
        catch (OperationCanceledException)
        {
            if (ReferenceEquals(selectedTitle, row)) PreviewState.Text = "";
        }
        catch
        {
            if (ReferenceEquals(selectedTitle, row)) PreviewState.Text = Loc.T("Zusätzliche Details sind derzeit nicht verfügbar. Gespeicherte Downloads bleiben abspielbar.");
        }
        finally { if (ReferenceEquals(detailCancellation, cancellation)) detailCancellation = null; }
    }
    /// <summary>
    /// Slides the preview horizontally between two offsets while fading it. An end offset of 0
    /// fades in, and any other end fades out. With client-area animations turned off, it sets the
    /// final opacity at once and calls finished directly. Otherwise finished runs on completion
    /// only if previewGeneration is unchanged, so a newer open or close suppresses it.
    /// </summary>
    private void AnimatePreview(double from, double to, int milliseconds, Action? finished = null)
    {
        int generation = previewGeneration;
        if (!SystemParameters.ClientAreaAnimation)
        {
            Preview.Opacity = to == 0 ? 1 : 0;
            finished?.Invoke();
            return;
        }
        var shift = new TranslateTransform();
        Preview.RenderTransform = shift;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(milliseconds)) { EasingFunction = ease });
        var opacity = new DoubleAnimation(to == 0 ? 0 : 1, to == 0 ? 1 : 0, TimeSpan.FromMilliseconds(milliseconds));
        opacity.Completed += (_, _) =>
        {
            if (generation == previewGeneration) finished?.Invoke();
        };
        Preview.BeginAnimation(OpacityProperty, opacity);
    }

    private void ClosePreview_Click(object sender, RoutedEventArgs e)
    {
        // Mirrors SelectTitle. It captures the cards, collapses the column to zero, relays out,
        // animates the cards, then slides the preview out by 60% of its width. The callback
        // collapses the preview and removes the opacity animation, so the next opening starts from
        // full opacity.
        if (!previewOpen) return;
        var old = CaptureCards();
        previewGeneration++;
        previewOpen = false;
        Preview.IsHitTestVisible = false;
        detailCancellation?.Cancel();
        PreviewColumn.Width = new GridLength(0);
        BrowseGrid.UpdateLayout();
        AnimateCards(old);
        UpdateSelection();
        AnimatePreview(0, Preview.ActualWidth * .6, 280, () =>
        {
            Preview.Visibility = Visibility.Collapsed;
            // BeginAnimation with null removes the animation, so the local Opacity value of 1
            // takes effect again.
            Preview.BeginAnimation(OpacityProperty, null);
            Preview.Opacity = 1;
        });
    }

    /// <summary>
    /// Walks the visual tree depth-first and yields every Border bound to a title row whose Width
    /// is exactly 185, treating those as the cover cards. It does not search inside a matching
    /// card.
    /// </summary>
    private IEnumerable<Border> CardBorders(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Border { DataContext: DownloadTitleRow, Width: 185 } card) yield return card;
            else foreach (var found in CardBorders(child)) yield return found;
        }
    }
    /// <summary>
    /// Maps each title key to its card's top-left point relative to Covers. If a title has several
    /// cards, the first one wins.
    /// </summary>
    private Dictionary<string, Point> CaptureCards() => CardBorders(Covers).GroupBy(b => ((DownloadTitleRow)b.DataContext!).Key)
        .ToDictionary(g => g.Key, g => g.First().TranslatePoint(default, Covers));
    /// <summary>
    /// Each card that moved by at least one pixel gets a transform that starts at its old offset
    /// and eases to zero over 280 ms, so it appears to glide from where it was. Cards missing from
    /// the captured positions are not animated.
    /// </summary>
    private void AnimateCards(Dictionary<string, Point> old)
    {
        if (!SystemParameters.ClientAreaAnimation) return;
        foreach (var border in CardBorders(Covers))
        {
            if (!old.TryGetValue(((DownloadTitleRow)border.DataContext!).Key, out var oldPosition)) continue;
            var current = border.TranslatePoint(default, Covers);
            var delta = oldPosition - current;
            if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 1) continue;
            var shift = new TranslateTransform();
            border.RenderTransform = shift;
            var duration = TimeSpan.FromMilliseconds(280);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            shift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(delta.X, 0, duration) { EasingFunction = ease });
            // The vertical part is animated only when the move is less than half the card's
            // height. A card that wrapped to another line just slides sideways.
            if (Math.Abs(delta.Y) < border.ActualHeight / 2)
                shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(delta.Y, 0, duration) { EasingFunction = ease });
        }
    }

    private void UpdatePreviewActions()
    {
        if (selectedTitle == null || Host == null) return;
        // The pair of title key and host MediaRevision acts as a cache key, so the buttons are
        // rebuilt only when the title or the revision changes, although Refresh calls this often.
        if (previewActions == (selectedTitle.Key, Host.MediaRevision)) return;
        previewActions = (selectedTitle.Key, Host.MediaRevision);
        var bookmark = Host.GetMediaLibrary(selectedTitle.PlaylistId).Bookmark(selectedTitle.Title);
        bool watchlisted = bookmark?.Watchlisted ?? false;
        bool watched = Host.GetMediaLibrary(selectedTitle.PlaylistId).Watched(selectedTitle.Title);
        PreviewWatchlist.Content = UiText.O(MediaCenter.BookmarkContent(watchlisted));
        PreviewWatchlist.ToolTip = UiText.O(watchlisted ? "Aus Merkliste entfernen" : "Zur Merkliste hinzufügen");
        MovieWatchlist.Content = UiText.O(MediaCenter.BookmarkContent(watchlisted));
        MovieWatchlist.ToolTip = PreviewWatchlist.ToolTip;
        MovieWatched.Content = UiText.O(watched ? "Als ungesehen markieren" : "Als angesehen markieren");
        DownloadWatchedRibbon.Visibility = watched ? Visibility.Visible : Visibility.Collapsed;
        PreviewWatched.Content = UiText.O(new TextBlock { Text = Loc.T(watched ? "Ungesehen markieren" : "Gesehen markieren"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
    }

    private async void Watchlist_Click(object sender, RoutedEventArgs e)
    {
        var row = selectedTitle;
        if (row == null || Host == null) return;
        await RunActionAsync(async () =>
        {
            // Flips the watchlist flag. A title without a bookmark counts as not watchlisted, so
            // the first click adds it. null goes in for the watched argument.
            await Host.SetMediaBookmarkAsync(row.PlaylistId, row.Title,
                Host.GetMediaLibrary(row.PlaylistId).Bookmark(row.Title)?.Watchlisted != true, null);
            UpdatePreviewActions();
        });
    }

    private async void Watched_Click(object sender, RoutedEventArgs e)
    {
        var row = selectedTitle;
        if (row == null || Host == null) return;
        await RunActionAsync(async () =>
        {
            // Flips the watched flag the same way, with null for the watchlist argument.
            // UpdatePreviewActions runs inside the action, before RunActionAsync's Refresh.
            await Host.SetMediaBookmarkAsync(row.PlaylistId, row.Title, null,
                !Host.GetMediaLibrary(row.PlaylistId).Watched(row.Title));
            UpdatePreviewActions();
        });
    }

    private void UpdateEpisodes()
    {
        // Runs only while the details view is open. If the current season is not among the title's
        // seasons, the lowest season is used instead.
        if (!detailsOpen || selectedTitle is not { } row) return;
        var seasons = row.Episodes.Select(e => e.Episode?.Season ?? 1).Distinct().Order().ToArray();
        if (seasons.Length > 0 && !seasons.Contains(season)) season = seasons[0];
        bool series = row.Title.Kind == OnDemandKind.Series;
        EpisodePanel.Visibility = series ? Visibility.Visible : Visibility.Collapsed;
        MovieFooter.Visibility = series ? Visibility.Collapsed : Visibility.Visible;
        UpdateDetailLayout();
        DetailsArtwork.CornerRadius = series ? new CornerRadius(12, 0, 0, 12) : new CornerRadius(12);
        UpdateMovieActions();
        SeasonControls.Visibility = SeriesTools.Visibility = EpisodeSelectionFooter.Visibility = series ? Visibility.Visible : Visibility.Collapsed;
        EpisodePanelHeading.Text = Loc.T(series ? "Folgen" : "Download");
        SetDropdown(SeasonButton, $"Staffel {season:N0}");
        PreviousSeason.IsEnabled = seasons.Any(s => s < season);
        NextSeason.IsEnabled = seasons.Any(s => s > season);
        var seasonEpisodes = row.Episodes.Where(e => (e.Episode?.Season ?? 1) == season).ToArray();
        string query = EpisodeSearch.Text.Trim();
        // Filters the season's episodes by search text, case-insensitive in the current culture,
        // and by episodeFilter. "available" uses the row's Available flag, and every other id is
        // compared with the item's state name, for example "Paused".
        Sync(episodeRows, seasonEpisodes.Where(e => query.Length == 0
            || e.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .Where(e => episodeFilter == "all" || (episodeFilter == "available" && e.Available)
                || e.Item?.State.ToString() == episodeFilter).ToArray());
        EpisodeCount.Text = series ? Loc.T(episodeRows.Count == 1 ? "1 Folge" : $"{episodeRows.Count:N0} Folgen") : "";
        SetDropdown(EpisodeFilter, episodeFilter == "all" ? "Alle Folgen" : Filters.First(f => f.Id == episodeFilter).Label);
        // Uses the same rule DownloadSeason_Click uses to pick episodes, so the button is enabled
        // exactly when a click would queue at least one of them.
        DownloadSeason.IsEnabled = CanDownload(row) && seasonEpisodes.Any(e => e.Item == null || e.Item.State == DownloadState.Failed);
        SelectEpisodes.IsEnabled = episodeRows.Any(e => e.Item != null);
        UpdateSelection();
    }

    /// <summary>
    /// Started from SelectTitle without awaiting. The result is written only if the title is still
    /// selected, so a slow reply for an earlier title cannot overwrite the current one.
    /// </summary>
    private async Task UpdateLanguagesAsync(DownloadTitleRow row)
    {
        if (Host == null) return;
        string available = await Host.DownloadLanguagesAsync(row.PlaylistId, row.Title);
        if (ReferenceEquals(selectedTitle, row)) PreviewAvailability.Text = TitleDetails.Availability = Loc.T(available);
    }

    /// <summary>
    /// The backdrop image is exposed only while the details view is visible.
    /// </summary>
    internal BitmapSource? DetailImage => DetailsGrid.IsVisible ? DetailBackdrop.Source as BitmapSource : null;
    private void DetailTheme_SourceChanged(object sender, EventArgs e) => Host?.RefreshArtworkTheme();
    private void DetailTheme_VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => Host?.RefreshArtworkTheme();
    private void Details_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateDetailLayout();
    /// <summary>
    /// The layout is compact when a series view is narrower than 1100 px, or any details view is
    /// shorter than 550 px, because &amp;&amp; binds tighter than ||. The episode column is 32% of
    /// the root width clamped to 350–470 for series and zero for movies. For example a 1200 px root
    /// gives 384.
    /// </summary>
    private void UpdateDetailLayout()
    {
        if (TitleDetails == null || !detailsOpen) return;
        bool series = selectedTitle?.Title.Kind == OnDemandKind.Series;
        bool compact = series && DetailsGrid.ActualWidth < 1100 || DetailsGrid.ActualHeight < 550;
        DetailContent.Margin = compact ? new Thickness(24, 18, 24, 18) : new Thickness(42, 34, 42, 34);
        TitleDetails.SetCompact(compact);
        EpisodeColumn.Width = new GridLength(series ? Math.Clamp(Root.ActualWidth * .32, 350, 470) : 0);
    }
    /// <summary>
    /// The movie footer mirrors the first episode row. A playable row shows the downloaded check
    /// and turns the button into a file delete; otherwise the row's action label shows. The button
    /// is disabled while ChangeEpisodeAsync holds the same busy key.
    /// </summary>
    private void UpdateMovieActions()
    {
        if (selectedTitle is not { Title.Kind: OnDemandKind.Movie } || selectedTitle.Episodes.FirstOrDefault() is not { } episode) return;
        MovieFooter.DataContext = episode;
        MovieDownloadedCheck.Visibility = episode.CanPlay ? Visibility.Visible : Visibility.Collapsed;
        MovieDownloadLabel.Text = episode.CanPlay ? Loc.T("Heruntergeladen") : episode.ActionLabel;
        MovieDownload.ToolTip = Loc.T(episode.CanPlay ? "Heruntergeladene Datei löschen" : episode.ActionLabel);
        // The automation name follows the tooltip, so assistive tools announce the same action.
        AutomationProperties.SetName(MovieDownload, MovieDownload.ToolTip as string);
        MovieDownload.IsEnabled = !busyDownloads.Contains($"{selectedTitle.Key}/{episode.Key}") && (episode.CanPlay || episode.CanChange);
        MovieTransferStatus.Visibility = episode.Item is { State: not DownloadState.Completed } ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// The label text is kept in Tag, and the content is rebuilt only when it differs, so repeated
    /// UpdateEpisodes calls do not create new visuals.
    /// </summary>
    private static void SetDropdown(Button button, string label)
    {
        string text = Loc.T(label);
        if (Equals(button.Tag, text)) return;
        button.Tag = text;
        button.Content = UiText.O(DropdownLabel(text));
    }
    private void EpisodeSearch_Changed(object sender, TextChangedEventArgs e) { if (!initializing) UpdateEpisodes(); }

    private void Season_Click(object sender, RoutedEventArgs e)
    {
        if (selectedTitle is not { } row) return;
        var menu = OpenMenu(SeasonButton);
        if (menu == null) return;
        // Only rows with episode data appear in this menu, grouped and ordered by season number.
        // Picking a season clears the episode selection before the list is rebuilt.
        foreach (var group in row.Episodes.Where(r => r.Episode != null).GroupBy(r => r.Episode!.Season).OrderBy(g => g.Key))
            AddChoice(menu, $"Staffel {group.Key:N0} · {group.Count():N0} Folgen", () =>
            {
                season = group.Key;
                Episodes.UnselectAll();
                UpdateEpisodes();
            }, selected: season == group.Key);
        menu.IsOpen = true;
    }
    private void PreviousSeason_Click(object sender, RoutedEventArgs e)
    {
        if (selectedTitle is not { } row) return;
        // Picks the largest season below the current one. With none, DefaultIfEmpty keeps the
        // current season. For example seasons 1, 3 and 5 with 3 current give 1.
        season = row.Episodes.Select(c => c.Episode?.Season ?? 1).Where(s => s < season).DefaultIfEmpty(season).Max();
        UpdateEpisodes();
    }

    private void NextSeason_Click(object sender, RoutedEventArgs e)
    {
        if (selectedTitle is not { } row) return;
        // Picks the smallest season above the current one, or keeps the current one. For example
        // seasons 1, 3 and 5 with 3 current give 5.
        season = row.Episodes.Select(c => c.Episode?.Season ?? 1).Where(s => s > season).DefaultIfEmpty(season).Min();
        UpdateEpisodes();
    }

    private void EpisodeFilter_Click(object sender, RoutedEventArgs e)
    {
        var menu = OpenMenu(EpisodeFilter);
        if (menu == null) return;
        foreach (var (id, label) in Filters)
            AddChoice(menu, id == "all" ? "Alle Folgen" : label, () =>
            {
                episodeFilter = id;
                UpdateEpisodes();
            }, selected: episodeFilter == id);
        menu.IsOpen = true;
    }

    private void SelectEpisodes_Click(object sender, RoutedEventArgs e)
    {
        Episodes.UnselectAll();
        // Only episode rows that have a download are selected, since the bulk actions work on
        // download ids.
        foreach (var episode in episodeRows.Where(r => r.Item != null))
            Episodes.SelectedItems.Add(episode);
    }

    internal ListViewState CaptureView() => new(Search.Text, stateFilter, typeFilter, sorting, ViewScroll.Offset(Covers));

    /// <summary>
    /// Restores a saved view and accepts only known values. An unknown type, filter or sort falls
    /// back to "all" or "recent", and the query is cut to at most 512 characters.
    /// </summary>
    internal async Task RestoreViewAsync(ListViewState state, CancellationToken token)
    {
        typeFilter = state.Type is "Series" or "Movie" ? state.Type : "all";
        stateFilter = Filters.Any(filter => filter.Id == state.Filter) ? state.Filter : "all";
        sorting = state.Sort is "name" or "size" ? state.Sort : "recent";
        SortButton.Content = UiText.O(SortLabel(sorting switch { "name" => "Titel A–Z", "size" => "Speicherbedarf", _ => "Zuletzt hinzugefügt" }));
        // For a null query both sides give an empty string, so the slice is always in range.
        Search.Text = (state.Query ?? "")[..Math.Min(state.Query?.Length ?? 0, 512)];
        Refresh();
        ApplyFilters();
        await ViewScroll.RestoreAsync(Covers, state.Offset, token);
    }

    public MainWindow? Host { get; set; }
    /// <summary>
    /// The last title key and media revision applied by UpdatePreviewActions; null until the first
    /// run.
    /// </summary>
    private (string, int)? previewActions;
    private DownloadTitleRow? selectedTitle;
    private string? selectionAnchor;
    private bool selectionMode, detailsOpen, previewOpen, refreshing;
    private int coverColumns, previewGeneration, queueCount;
    private ContextMenu? menu;
    private CancellationTokenSource? detailCancellation;
    private IInputElement? removalFocus;
    private bool unfinishedRemoval, removingDownloads, fileOnlyRemoval;
    /// <summary>
    /// rows holds every download in snapshot order. queueRows holds the unfinished ones for the
    /// queue pane, sharing the same row objects.
    /// </summary>
    private readonly ObservableCollection<DownloadRow> rows = new(), queueRows = new();
    private readonly ObservableCollection<DownloadCoverLine> coverLines = new();
    private readonly ObservableCollection<DownloadEpisodeRow> episodeRows = new();
    /// <summary>
    /// Keyed by TitleKey, that is the playlist id and the library key joined by "/".
    /// </summary>
    private readonly Dictionary<string, DownloadTitleRow> titles = new(StringComparer.Ordinal);
    private readonly HashSet<string> selection = new(StringComparer.Ordinal);
    private readonly HashSet<string> loadedDetails = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of episodes whose pause, resume or queue action is still running.
    /// </summary>
    private readonly HashSet<string> busyDownloads = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ToggleButton> statusButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// Filtered and sorted titles in display order. Shift-range selection, select-all and the
    /// default preview use this order.
    /// </summary>
    private DownloadTitleRow[] visibleTitles = Array.Empty<DownloadTitleRow>();
    private string typeFilter = "all", stateFilter = "all", episodeFilter = "all", sorting = "recent";
    private bool initializing = true;
    /// <summary>
    /// The season shown in details; episodes with no season data belong to season 1.
    /// </summary>
    private int season = 1;
    private string[] removalIds = Array.Empty<string>();
    public Task PreviewReady { get; private set; } = Task.CompletedTask;
    /// <summary>
    /// Ids are either the special "all" and "available" or DownloadState names, because
    /// ApplyFilters and UpdateEpisodes compare them with State.ToString(). The same list feeds the
    /// status buttons, the episode filter menu and RestoreViewAsync's check.
    /// </summary>
    private static readonly (string Id, string Label)[] Filters =
    {
        ("all", "Alle"), ("Completed", "Heruntergeladen"), ("Queued", "Warteschlange"), ("Downloading", "Laufend"),
        ("Paused", "Pausiert"), ("Failed", "Fehlgeschlagen"), ("available", "Nicht heruntergeladen")
    };

    public DownloadsView()
    {
        // initializing stays true until the filter buttons and labels exist, so TextChanged and
        // other handlers raised during setup return early. ApplyFilters then runs once at the end.
        InitializeComponent();
        Covers.ItemsSource = coverLines;
        Rows.ItemsSource = queueRows;
        Episodes.ItemsSource = episodeRows;
        foreach (var (id, label) in Filters)
        {
            var button = new ToggleButton { Tag = id, Content = Loc.T(label), Style = (Style)FindResource("FilterButton") };
            button.Click += Filter_Click;
            statusButtons[id] = button;
            StatusFilters.Children.Add(button);
        }
        SortButton.Content = SortLabel("Zuletzt hinzugefügt");
        QueueButton.Content = PageHeaderPanel.QueueLabel(0);
        initializing = false;
        ApplyFilters();
    }

    public void Refresh()
    {
        // Rebuilds everything from Host.Downloads.Snapshot(). It is skipped while a removal runs,
        // and the refreshing flag makes nested calls return at once.
        if (Host?.Downloads == null || removingDownloads || refreshing) return;
        refreshing = true;
        try
        {
        Folder.Text = Host.DownloadDirectory;
        var downloads = Host.Downloads.Snapshot();
        // Existing row objects are reused by id and updated in place, so Sync sees the same
        // references and only moves, adds or removes items.
        var previousRows = rows.ToDictionary(r => r.Item.Id, StringComparer.Ordinal);
        Sync(rows, downloads.Select(item =>
        {
            var row = previousRows.GetValueOrDefault(item.Id) ?? new DownloadRow(item);
            row.Update(item);
            return row;
        }).ToArray());
        // The queue shows unfinished items: downloading first, then queued, then the rest. OrderBy
        // is stable, so snapshot order holds within each group.
        Sync(queueRows, rows.Where(r => r.Item.State != DownloadState.Completed)
            .OrderBy(r => r.Item.State == DownloadState.Downloading ? 0 : r.Item.State == DownloadState.Queued ? 1 : 2).ToArray());
        var groups = downloads.GroupBy(d => TitleKey(d.PlaylistId, d.Title)).ToArray();
        var keys = groups.Select(g => g.Key).ToHashSet(StringComparer.Ordinal);
        foreach (string key in titles.Keys.Where(k => !keys.Contains(k)).ToArray()) titles.Remove(key);
        foreach (var group in groups)
        {
            var titleDownloads = group.ToArray();
            var first = titleDownloads[0];
            if (!titles.TryGetValue(group.Key, out var title))
            {
                // When the selected title reappears, that same object is reused, so the preview
                // and details keep pointing at it. Otherwise a new row is built from saved details
                // and the playlist name, with a placeholder name when the playlist is gone.
                title = selectedTitle?.Key == group.Key ? selectedTitle : new DownloadTitleRow(first.PlaylistId, Host.SavedDownloadDetails(first.PlaylistId, first.Title),
                    Host.Playlists.FirstOrDefault(p => p.Id == first.PlaylistId)?.Name ?? Loc.T("Playlist nicht mehr vorhanden"));
                titles[group.Key] = title;
            }
            title.Update(title.Details, titleDownloads, CanDownload(title));
        }
        // A selected title whose downloads are all gone stays selected but is updated with an
        // empty download list.
        if (selectedTitle is { } selected && !titles.ContainsKey(selected.Key))
            selected.Update(selected.Details, Array.Empty<MediaDownload>(), CanDownload(selected));
        // The selection and the pending removal ids are pruned to what still exists, and an
        // emptied removal set closes the dialog.
        selection.IntersectWith(keys);
        var downloadIds = downloads.Select(d => d.Id).ToHashSet(StringComparer.Ordinal);
        removalIds = removalIds.Where(downloadIds.Contains).ToArray();
        if (removalIds.Length == 0) CancelRemoval(); else UpdateRemovalTitle();
        TitleCount.Text = Loc.T($"{titles.Count:N0} Titel");
        if (queueCount != queueRows.Count)
        {
            queueCount = queueRows.Count;
            QueueButton.Content = UiText.O(PageHeaderPanel.QueueLabel(queueCount));
        }
        QueueEmpty.Visibility = queueRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Bytes are divided by 2^30. For example 3,221,225,472 bytes show as 3.0 GB, formatted for
        // the current culture.
        Storage.Text = Loc.T($"{downloads.Sum(d => d.Bytes) / 1_073_741_824.0:N1} GB gespeichert · 1 gleichzeitiger Download");
        ApplyFilters();
        UpdateEpisodes();
        UpdatePreviewActions();
        UpdateSelection();
        // With nothing selected, the first visible title is previewed. A selected title that
        // disappeared is replaced by the first visible one, or the preview closes when none
        // remain. While details are open no replacement happens.
        if (selectedTitle == null && visibleTitles.Length > 0) SelectTitle(visibleTitles[0]);
        else if (!detailsOpen && selectedTitle is { } stillSelected && !titles.ContainsKey(stillSelected.Key))
        {
            if (visibleTitles.Length > 0) SelectTitle(visibleTitles[0]);
            else
            {
                ClosePreview_Click(this, new RoutedEventArgs());
                selectedTitle = null;
            }
        }
        }
        finally { refreshing = false; }
    }

    private static string TitleKey(string playlistId, OnDemandTitle title) => $"{playlistId}/{MediaLibrary.Key(title)}";
    /// <summary>
    /// True only when the title's playlist still exists with source kind "xtream" and the system
    /// reports an available network. Both queuing and details loading depend on it.
    /// </summary>
    private bool CanDownload(DownloadTitleRow row) => Host?.Playlists.Any(p => p.Id == row.PlaylistId
        && p.Playlist.Source?.Kind == "xtream") == true && NetworkInterface.GetIsNetworkAvailable();

    /// <summary>
    /// Makes destination match source in order with few changes. It first removes unwanted items,
    /// then walks source and, at each index, keeps a match, appends, inserts a new item or moves an
    /// existing one. For example [A,B,C] synced to [C,A] drops B, then moves C to index 0.
    /// </summary>
    private static void Sync<T>(ObservableCollection<T> destination, IReadOnlyList<T> source) where T : class
    {
        var wanted = source.ToHashSet();
        for (int i = destination.Count - 1; i >= 0; i--)
            if (!wanted.Contains(destination[i])) destination.RemoveAt(i);
        for (int i = 0; i < source.Count; i++)
        {
            if (i < destination.Count && ReferenceEquals(destination[i], source[i])) continue;
            if (i == destination.Count) { destination.Add(source[i]); continue; }
            int existing = destination.IndexOf(source[i]);
            if (existing < 0) destination.Insert(i, source[i]); else destination.Move(existing, i);
        }
    }

    private void ApplyFilters()
    {
        if (initializing) return;
        string query = Search.Text.Trim();
        // Type and search narrow the titles first. The status counts below are computed over that
        // set, so they reflect the type and query but not the state filter.
        var all = titles.Values.Where(t => (typeFilter == "all" || t.Title.Kind.ToString() == typeFilter)
            && (query.Length == 0 || t.Title.PosterTitle.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || t.PlaylistName.Contains(query, StringComparison.CurrentCultureIgnoreCase))).ToArray();
        foreach (var filter in Filters)
        {
            // "all" counts episode rows, "available" sums each title's Available count, and every
            // other filter counts downloads in that state.
            int count = filter.Id == "all" ? all.Sum(t => t.Episodes.Length) : filter.Id == "available" ? all.Sum(t => t.Available)
                : all.Sum(t => t.Downloads.Count(d => d.State.ToString() == filter.Id));
            string label = Loc.T($"{filter.Label} ({count:N0})");
            if (!Equals(statusButtons[filter.Id].Content, label)) statusButtons[filter.Id].Content = UiText.O(label);
            statusButtons[filter.Id].IsChecked = stateFilter == filter.Id;
        }
        var filteredTitles = all.Where(t => t.Matches(stateFilter));
        // For "recent", each title ranks by the highest index any of its downloads has in rows, so
        // titles appearing later in the snapshot sort first. Titles without rows get -1 and go
        // last.
        var order = rows.Select((r, i) => (Key: TitleKey(r.Item.PlaylistId, r.Item.Title), Index: i)).GroupBy(v => v.Key)
            .ToDictionary(g => g.Key, g => g.Max(v => v.Index));
        IOrderedEnumerable<DownloadTitleRow> ordered = sorting switch
        {
            "name" => filteredTitles.OrderBy(t => t.Title.PosterTitle, StringComparer.CurrentCultureIgnoreCase),
            "size" => filteredTitles.OrderByDescending(t => t.Bytes),
            _ => filteredTitles.OrderByDescending(t => order.GetValueOrDefault(t.Key, -1))
        };
        visibleTitles = ordered.ToArray();
        ReflowCovers();
        Empty.Text = Loc.T(titles.Count == 0 ? "Keine Downloads vorhanden." : "Keine Titel für diese Auswahl.");
        Empty.Visibility = visibleTitles.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SelectionButton.IsEnabled = titles.Count > 0 || selectionMode;
        foreach (var child in TypeFilters.Children.OfType<ToggleButton>())
            child.IsChecked = Equals(child.Tag, typeFilter);
        UpdateSelection();
    }

    private void ReflowCovers()
    {
        if (initializing) return;
        // Columns are the cover width minus 18 divided by 201 px per card, at least 1; for example
        // 1000 px gives 4. The grid is rebuilt only when the column count or the visible title
        // sequence changed.
        int columns = Math.Max(1, (int)((Covers.ActualWidth - 18) / 201));
        if (columns == coverColumns && coverLines.SelectMany(r => r.Titles).SequenceEqual(visibleTitles)) return;
        coverColumns = columns;
        coverLines.Clear();
        // Splits the titles into lines of that many. For example 10 titles in 4 columns give lines
        // of 4, 4 and 2.
        for (int i = 0; i < visibleTitles.Length; i += columns) coverLines.Add(new(visibleTitles.Skip(i).Take(columns).ToArray()));
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => ApplyFilters();
    private void Filter_Click(object sender, RoutedEventArgs e) { stateFilter = (string)((ToggleButton)sender).Tag; ApplyFilters(); }
    private void Type_Click(object sender, RoutedEventArgs e) { typeFilter = (string)((ToggleButton)sender).Tag; ApplyFilters(); }
    private void Covers_SizeChanged(object sender, SizeChangedEventArgs e) => ReflowCovers();
    /// <summary>
    /// Keeps an open preview at the same clamped 27% width SelectTitle uses and keeps the queue
    /// pane between 260 and 460 px.
    /// </summary>
    private void Browse_SizeChanged(object sender, SizeChangedEventArgs e)
    { if (previewOpen) { double width = Math.Clamp(e.NewSize.Width * .27, 320, 400); PreviewColumn.Width = new GridLength(width); Preview.Width = width - 12; } UpdateDetailLayout(); QueuePane.Width = Math.Min(460, Math.Max(260, e.NewSize.Width)); CloseMenu(); }
    /// <summary>
    /// Becoming visible retries a details load the selected title still lacks. Becoming hidden
    /// closes the menu and the queue and cancels any load.
    /// </summary>
    private void Downloads_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            if (selectedTitle is { } selected && !loadedDetails.Contains(selected.Key) && CanDownload(selected))
            {
                detailCancellation?.Cancel();
                PreviewReady = LoadDetailsAsync(selected);
            }
            return;
        }
        CloseMenu();
        QueuePane.Visibility = Visibility.Collapsed;
        detailCancellation?.Cancel();
    }
    private void ClearSearch_Click(object sender, RoutedEventArgs e) { Search.Clear(); Search.Focus(); }

    /// <summary>
    /// Builds the sort button content: the text sits in the first column and an 8×4 arrow in a
    /// fixed 20 px column. The arrow's stroke is a resource reference to "Muted", so it follows
    /// resource changes.
    /// </summary>
    private static FrameworkElement SortLabel(string label)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = new GridLength(20) } },
            Children = { new TextBlock { Text = Loc.T(label), VerticalAlignment = VerticalAlignment.Center } }
        };
        var arrow = new Path
        {
            Data = Geometry.Parse("M0,0 L4,4 L8,0"), Width = 8, Height = 4, Stretch = Stretch.Fill, StrokeThickness = 1.3,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
        };
        arrow.SetResourceReference(Shape.StrokeProperty, "Muted");
        Grid.SetColumn(arrow, 1);
        grid.Children.Add(arrow);
        return grid;
    }

    /// <summary>
    /// The text sits between two 24 px columns, so it stays centred while the arrow occupies the
    /// right one.
    /// </summary>
    private static FrameworkElement DropdownLabel(string label)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(24) }, new ColumnDefinition(),
                new ColumnDefinition { Width = new GridLength(24) }
            },
            Children =
            {
                new TextBlock { Text = Loc.T(label), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }
            }
        };
        var arrow = new Path
        {
            Data = Geometry.Parse("M0,0 L4,4 L8,0"), Width = 8, Height = 4, Stretch = Stretch.Fill, StrokeThickness = 1.3,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
        };
        arrow.SetResourceReference(Shape.StrokeProperty, "Muted");
        Grid.SetColumn(grid.Children[0], 1);
        Grid.SetColumn(arrow, 2);
        grid.Children.Add(arrow);
        return grid;
    }

    private void CloseMenu()
    {
        if (menu != null) menu.IsOpen = false;
        menu = null;
    }

    /// <summary>
    /// Only one menu at a time lives in the menu field. Clicking the anchor of the open menu closes
    /// it and returns null, and callers must stop there. Any other open menu is closed before a new
    /// one is created and placed below the anchor.
    /// </summary>
    private ContextMenu? OpenMenu(FrameworkElement anchor)
    {
        if (menu is { IsOpen: true } open && Equals(open.PlacementTarget, anchor)) { CloseMenu(); return null; }
        CloseMenu();
        menu = new ContextMenu { MaxHeight = 420 };
        ChoiceMenu.Style(menu);
        ChoiceMenu.Below(menu, anchor, true);
        return menu;
    }

    private static void AddChoice(ContextMenu menu, string label, Action action, bool selected = false, bool enabled = true)
    {
        // A selected choice is made checkable and checked so it shows a check mark; the action
        // runs on Click.
        var item = new MenuItem { Header = UiText.O(label), IsCheckable = selected, IsChecked = selected, IsEnabled = enabled };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    private void Sort_Click(object sender, RoutedEventArgs e)
    {
        var menu = OpenMenu(SortButton);
        if (menu == null) return;
        foreach (var (id, label) in new[] { ("recent", "Zuletzt hinzugefügt"), ("name", "Titel A–Z"), ("size", "Speicherbedarf") })
            AddChoice(menu, label, () => { sorting = id; SortButton.Content = UiText.O(SortLabel(label)); ApplyFilters(); }, selected: sorting == id);
        menu.IsOpen = true;
    }
    private void Cover_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DownloadTitleRow row }) return;
        // In selection mode, or with Ctrl or Shift held, a click edits the selection instead of
        // previewing and also turns selection mode on.
        if (selectionMode || Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            selectionMode = true;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && selectionAnchor is { } key)
            {
                int first = Array.FindIndex(visibleTitles, t => t.Key == key), second = Array.IndexOf(visibleTitles, row);
                // Shift adds the whole visible range between the anchor and the clicked card,
                // inclusive, without moving the anchor. For example an anchor at index 5 and a
                // click at 2 add indexes 2 through 5.
                if (first >= 0 && second >= 0) foreach (var title in visibleTitles.Skip(Math.Min(first, second)).Take(Math.Abs(first - second) + 1)) selection.Add(title.Key);
            }
            else
            {
                // Add returning false means the key was already selected, so the click toggles it
                // off; the card becomes the new anchor either way.
                if (!selection.Add(row.Key)) selection.Remove(row.Key);
                selectionAnchor = row.Key;
            }
            UpdateSelection();
        }
        else SelectTitle(row);
    }
    private void Cover_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click opens details only outside selection mode and with no modifier keys held.
        if (!selectionMode && Keyboard.Modifiers == ModifierKeys.None && sender is FrameworkElement { DataContext: DownloadTitleRow row })
        { e.Handled = true; OpenDetails(row); }
    }
    private void TitleDetails_Click(object sender, RoutedEventArgs e)
    { if (sender is FrameworkElement { DataContext: DownloadTitleRow row }) OpenDetails(row); }
    private void PreviewDetails_Click(object sender, RoutedEventArgs e) { if (selectedTitle is { } row) OpenDetails(row); }

    /// <summary>
    /// SelectTitle runs first so selectedTitle and the preview are set before details read them.
    /// detailsOpen must be true before UpdateEpisodes, which returns early otherwise. The season
    /// starts at the first episode's season, and the filter and search are reset.
    /// </summary>
    private void OpenDetails(DownloadTitleRow row)
    {
        CloseMenu();
        QueuePane.Visibility = Visibility.Collapsed;
        SelectTitle(row);
        detailsOpen = true;
        season = row.Episodes.FirstOrDefault()?.Episode?.Season ?? 1;
        episodeFilter = "all";
        EpisodeSearch.Text = "";
        BrowseGrid.Visibility = Visibility.Collapsed;
        DetailsGrid.Visibility = Visibility.Visible;
        DetailsGrid.DataContext = row;
        BackButton.Visibility = Visibility.Visible;
        UpdateEpisodes();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        CloseMenu();
        detailsOpen = false;
        DetailsGrid.Visibility = Visibility.Collapsed;
        BrowseGrid.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Collapsed;
        Episodes.UnselectAll();
        // Refreshing after leaving details lets Refresh replace a selected title that lost all its
        // downloads, which it skips while details are open.
        Refresh();
        ApplyFilters();
    }

    private void Selection_Click(object sender, RoutedEventArgs e)
    {
        selectionMode = !selectionMode;
        if (!selectionMode) selection.Clear();
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        if (initializing) return;
        // Pushes the selection state and the preview highlight into every title row. Only the
        // previewed title gets the highlight, and only while the preview is open.
        foreach (var row in titles.Values) row.Select(selection.Contains(row.Key), previewOpen && ReferenceEquals(row, selectedTitle));
        SelectionActions.Visibility = selectionMode ? Visibility.Visible : Visibility.Collapsed;
        SelectionButton.Content = UiText.O(selectionMode ? "Auswahl beenden" : "Auswählen");
        SelectionCount.Text = Loc.T($"{selection.Count:N0} Titel ausgewählt");
        // Every bulk button is disabled while removingDownloads is set, so no second removal can
        // be requested during one.
        SelectAllButton.IsEnabled = !removingDownloads && visibleTitles.Length > 0;
        RemoveSelected.IsEnabled = !removingDownloads && selection.Count > 0;
        RemoveUnfinished.IsEnabled = !removingDownloads && rows.Any(r => r.Item.State != DownloadState.Completed);
        ClearQueued.IsEnabled = !removingDownloads && rows.Any(r => r.Item.State == DownloadState.Queued);
        RemoveQueueSelected.IsEnabled = !removingDownloads && Rows.SelectedItems.Count > 0;
        RemoveEpisodes.IsEnabled = !removingDownloads && Episodes.SelectedItems.Cast<DownloadEpisodeRow>().Any(r => r.Item != null);
    }
    private void SelectAll_Click(object sender, RoutedEventArgs e) { selectionMode = true; foreach (var title in visibleTitles) selection.Add(title.Key); UpdateSelection(); }
    private void Rows_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelection();
    private void Episodes_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateSelection();
    private void SelectQueue_Click(object sender, RoutedEventArgs e) => Rows.SelectAll();
    private void Queue_Click(object sender, RoutedEventArgs e) { CloseMenu(); QueuePane.Visibility = QueuePane.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; }
    private void CloseQueue_Click(object sender, RoutedEventArgs e) => QueuePane.Visibility = Visibility.Collapsed;

    private void Downloads_KeyDown(object sender, KeyEventArgs e)
    {
        // While the confirmation is open it behaves as modal. Escape cancels unless a removal is
        // running, and every key except Tab, Enter and Space is swallowed, so only moving between
        // and pressing the dialog's buttons works.
        if (RemoveConfirmation.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape && !removingDownloads) CancelRemoval();
            if (e.Key is not (Key.Tab or Key.Enter or Key.Space)) e.Handled = true;
            return;
        }
        // Keys typed into text boxes keep their normal editing meaning.
        if (removingDownloads || e.OriginalSource is TextBoxBase) return;
        if (e.Key == Key.Escape)
        {
            // Escape unwinds one layer per press, in this order: menu, dialog, queue pane,
            // selection mode, episode selection, details, and finally the preview.
            if (menu?.IsOpen == true) CloseMenu();
            else if (RemoveConfirmation.Visibility == Visibility.Visible) CancelRemoval();
            else if (QueuePane.Visibility == Visibility.Visible) QueuePane.Visibility = Visibility.Collapsed;
            else if (selectionMode) { selection.Clear(); selectionMode = false; UpdateSelection(); }
            else if (Episodes.SelectedItems.Count > 0) Episodes.UnselectAll();
            else if (detailsOpen) Back_Click(this, new RoutedEventArgs());
            else ClosePreview_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Ctrl+A targets the surface in front: the queue list, the episode list in details, or
            // the covers.
            if (QueuePane.Visibility == Visibility.Visible) Rows.SelectAll();
            else if (detailsOpen) SelectEpisodes_Click(this, new RoutedEventArgs());
            else SelectAll_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            // Delete follows the same order. Each path only opens the confirmation, and nothing is
            // removed until a dialog button is pressed.
            if (QueuePane.Visibility == Visibility.Visible) RemoveQueueSelected_Click(this, new RoutedEventArgs());
            else if (detailsOpen) RemoveEpisodes_Click(this, new RoutedEventArgs());
            else RemoveSelected_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new VisibleUserControlAutomationPeer(this);
}
