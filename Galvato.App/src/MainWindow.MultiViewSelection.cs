/*
 * Lets the user pick a playlist and channel to add to a running multi-view.
 * BeginMultiViewSelection saves the current browse state in multiViewPreviousBrowse, switches to
 * the channel list and opens a target playlist chosen by the multi-view source setting.
 * CancelMultiViewSelectionAsync restores that saved state. Playlist changes are serialized on the
 * multiViewSourceChanges semaphore, and request counters make a superseded
 * SelectMultiViewSourceAsync return without acting. The status line shows either a prompt or the
 * connection check result for the active playlist.
 */
using Galvato.Core;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Galvato.App;

public partial class MainWindow
{
    internal bool SelectingMultiViewStream { get; private set; }

    /// <summary>
    /// Does nothing while a selection is already running or when no multi-view is open.
    /// </summary>
    internal async void BeginMultiViewSelection()
    {
        if (SelectingMultiViewStream || multiView is null) return;
        SelectingMultiViewStream = true;
        // Playlist id, search text and category expansion are saved so a cancel can return the
        // list to exactly this state.
        multiViewPreviousBrowse = new(activeId, SearchInput.Text, allCategoriesExpanded,
            allCategoryExceptions.ToArray());
        cinema = false;
        ShowPlayerView(false);
        favoritesOnly = false;
        ShowChannels();
        MultiViewSelectionHeader.Visibility = MultiViewSelectionStatus.Visibility = Visibility.Visible;
        PlaylistSelector.ToolTip = UiText.O("Playlist für den zusätzlichen Stream auswählen");
        try
        {
            // The first tile's source serves as the reference when comparing libraries in Other
            // mode.
            var current = multiView.Tiles.FirstOrDefault()?.Source;
            // In Other mode, the first other library that passes connection validation against the
            // running tiles is chosen. If none does, the current list is filtered instead.
            var target = MultiViewSettings.SourceMode switch
            {
                MultiViewSourceMode.Current => current,
                MultiViewSourceMode.Other => libraries.FirstOrDefault(p => current is not null &&
                    MultiViewSources.Identity(p) != MultiViewSources.Identity(current) &&
                    ValidateMultiViewConnection(p, multiView.Tiles.Where(t => !t.Stopped).Select(t => t.Source)) is null),
                _ => ActiveEntry,
            };
            // Any mode other than Current and Other falls back to the active entry.
            if (target is not null) await SelectMultiViewSourceAsync(target.Id);
            else await FilterAsync(false, false);
            UpdateMultiViewSelectionStatus();
        }
        catch { MultiViewSelectionStatus.Text = Loc.T("Playlist konnte nicht geöffnet werden."); }
    }

    /// <summary>
    /// Only resets the flag and header UI; the browse state is put back by
    /// CancelMultiViewSelectionAsync, not here.
    /// </summary>
    internal void EndMultiViewSelection()
    {
        SelectingMultiViewStream = false;
        MultiViewSelectionHeader.Visibility = MultiViewSelectionStatus.Visibility = Visibility.Collapsed;
        PlaylistSelector.ToolTip = UiText.O("Playlist wechseln");
    }

    internal async Task CancelMultiViewSelectionAsync()
    {
        if (!SelectingMultiViewStream) return;
        var previous = multiViewPreviousBrowse;
        // Raising multiViewSourceRequest makes a queued SelectMultiViewSourceAsync return once it
        // gets the semaphore; the other two counters are raised with it and any running playlist
        // switch is cancelled.
        playlistMenuRequest++;
        multiViewSourceRequest++;
        playlistSwitchRequest++;
        playlistSwitchCancellation?.Cancel();
        // Selection ends before waiting, so a source change still holding the semaphore finds the
        // flag cleared and leaves the status line alone.
        EndMultiViewSelection();
        await multiViewSourceChanges.WaitAsync();
        try
        {
            // The saved playlist is switched back only when it differs from the active one.
            if (previous?.PlaylistId is { } id && id != activeId) await SwitchPlaylistAsync(id);
            if (previous is not null)
            {
                SearchInput.Text = previous.Query;
                allCategoriesExpanded = previous.Expanded;
                allCategoryExceptions.Clear();
                allCategoryExceptions.UnionWith(previous.Exceptions);
            }
            favoritesOnly = false;
            ShowChannels();
            await FilterAsync(false, false);
            // A multi-view left with a single tile after cancelling is closed back to the single
            // view.
            if (multiView?.Tiles.Count == 1) await CloseMultiViewAsync();
        }
        finally { multiViewSourceChanges.Release(); }
    }

    private async void CancelMultiViewSelection_Click(object sender, RoutedEventArgs e)
    {
        try { await CancelMultiViewSelectionAsync(); }
        catch { Status.Text = Loc.T("Die Senderauswahl konnte nicht zurückgesetzt werden."); }
    }

    private void MultiViewSettings_Click(object sender, RoutedEventArgs e)
    {
        new MultiViewSettingsWindow(this) { Owner = this }.ShowDialog();
        UpdateMultiViewSelectionStatus();
    }

    private void UpdateMultiViewSelectionStatus()
    {
        if (!SelectingMultiViewStream || multiView is null) return;
        // ValidateMultiViewConnection yields null for an acceptable playlist, which shows the add
        // prompt, or else a message that is shown instead.
        MultiViewSelectionStatus.Text = Loc.T(ActiveEntry is null
            ? "Playlist für den zusätzlichen Stream auswählen."
            : ValidateMultiViewConnection(ActiveEntry,
                multiView.Tiles.Where(t => !t.Stopped).Select(t => t.Source)) ?? "Sender mit Doppelklick oder Enter hinzufügen.");
    }

    /// <summary>
    /// Only the newest call acts: two quick calls take requests 1 and 2, and when call 1 gets the
    /// semaphore the counter is already 2, so it returns and only call 2 switches.
    /// </summary>
    internal async Task SelectMultiViewSourceAsync(string id)
    {
        playlistMenuRequest++;
        var request = ++multiViewSourceRequest;
        playlistSwitchRequest++;
        playlistSwitchCancellation?.Cancel();
        await multiViewSourceChanges.WaitAsync();
        try
        {
            if (request != multiViewSourceRequest || closing) return;
            // For the playlist already active, only the filter is reapplied.
            if (id != activeId) await SwitchPlaylistAsync(id);
            else await FilterAsync(false, false);
            UpdateMultiViewSelectionStatus();
        }
        finally { multiViewSourceChanges.Release(); }
    }
}
