/*
 * Builds the channel and category context menus and carries out the actions they offer: pinning
 * channels within a category, pinning categories, marking favorites and assigning favorite groups.
 * The pin actions replace the active entry in libraries with an updated record copy, increment
 * playlistViewVersion, queue a save and run FilterAsync again. The favorite actions change the
 * favorites set and refresh the indicators, and they filter again only while favoritesOnly is on.
 * The rest wires cinema-mode hover: mouse, focus and context-menu events decide whether the
 * header, footer and sidebar are shown, and a timer re-checks after leave events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Velopack;
using Galvato.Core;
using LibVLCSharp.Shared;
namespace Galvato.App;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the menu from scratch on each call. When a category is passed, the category menu is
    /// built instead. Otherwise each entry acts on the selected channels.
    /// </summary>
    public void PopulateChannelMenu(ContextMenu menu, Channel[] selected, ChannelCategory? category = null)
    {
        menu.Background = (Brush)FindResource("Surface");
        menu.Foreground = (Brush)FindResource("Text");
        menu.BorderBrush = (Brush)FindResource("Outline");
        menu.SetResourceReference(FrameworkElement.StyleProperty, category is null ? "ChannelContextMenu" : "CategoryContextMenu");
        menu.Items.Clear();
        // Category menus are built elsewhere and return early, so none of the channel items below
        // are added to them.
        if (category is not null)
        {
            PopulateCategoryMenu(menu, selected, category);
            return;
        }

        // The playlist id is captured when the menu is built. Each click compares it with
        // activeId, so a click made after switching playlists does nothing.
        var id = activeId;
        // A disabled header shows the selection count. The empty 18×18 Border stands in for an
        // icon so the text lines up with the other items.
        menu.Items.Add(new MenuItem
        {
            Header = UiText.O($"{selected.Length:N0} {(selected.Length == 1 ? "Kanal" : "Kanäle")} ausgewählt"),
            IsEnabled = false,
            Icon = new Border { Width = 18, Height = 18 },
            Style = (Style)FindResource("ChannelMenuItem")
        });
        // Local helper that creates an item, attaches its icon and style, appends it to the menu
        // and returns it so the caller can adjust it further.
        MenuItem MenuItem(MenuIcons.Kind icon, string header, Func<Task> action, bool enabled = true)
        {
            var item = new MenuItem { Header = UiText.O(header), IsEnabled = enabled };
            MenuIcons.Attach(item, icon);
            item.Style = (Style)FindResource("ChannelMenuItem");
            item.Click += async (_, _) =>
            {
                if (activeId == id)
                    await action();
            };
            menu.Items.Add(item);
            return item;
        }
        // Play needs exactly one channel because it always plays selected[0].
        MenuItem(
            MenuIcons.Kind.Play,
            "Abspielen",
            () => PlayChannelAsync(selected[0]),
            selected.Length == 1);

        // Pin acts as a toggle for the whole selection. It offers unpin only when every channel is
        // already pinned. For example, if two of three selected channels are pinned, pinned is
        // false and all three get pinned.
        var pinned = selected.All(IsChannelKeptAtTop);
        MenuItem(
            pinned ? MenuIcons.Kind.Unpin : MenuIcons.Kind.Pin,
            pinned ? "Anpinnen in der Kategorie aufheben" : "In der Kategorie oben anpinnen",
            () => SetChannelsKeptAtTopAsync(selected, !pinned));

        menu.Items.Add(new Separator { Style = (Style)FindResource("ChannelMenuSeparator") });

        // Bundles are expanded to their variants. Marking is enabled while any variant URL is not
        // yet a favorite.
        var favoriteItem = MenuItem(MenuIcons.Kind.Favorite, "Als Favoriten markieren", () => SetChannelFavoritesAsync(selected, true),
            selected.SelectMany(ChannelBundles.Expand).Any(c => !favorites.Contains(c.Url)));
        // When every variant is already a favorite, the disabled item is still given the marked
        // look.
        if (!favoriteItem.IsEnabled)
            MenuIcons.MarkFavorite(favoriteItem);
        MenuItem(MenuIcons.Kind.FavoriteRemove, "Aus Favoriten entfernen", () => SetChannelFavoritesAsync(selected, false),
            selected.SelectMany(ChannelBundles.Expand).Any(c => favorites.Contains(c.Url)));

        menu.Items.Add(new Separator { Style = (Style)FindResource("ChannelMenuSeparator") });
        MenuItem(MenuIcons.Kind.GroupAssign, "Eigener Favoritengruppe zuordnen …", () => ChooseFavoriteGroupAsync(selected));
        // Offered only when at least one variant currently has a favorites group assigned.
        MenuItem(MenuIcons.Kind.Restore, "Ursprüngliche Gruppe verwenden",
            () => AssignFavoriteGroupAsync(selected, null),
            selected.SelectMany(ChannelBundles.Expand).Any(HasFavoriteGroup));

        menu.Items.Add(new Separator { Style = (Style)FindResource("ChannelMenuSeparator") });
        // Clearing the selection is synchronous, so it returns a completed task to fit the
        // Func<Task> signature.
        MenuItem(MenuIcons.Kind.Remove, "Auswahl aufheben", () => { ChannelList.SelectedItems.Clear(); return Task.CompletedTask; });
    }

    // Category the channel is pinned within: its own group, or its assigned favorites
    // group while showing favorites only.
    private string ChannelPinCategory(Channel channel) => favoritesOnly
        ? FavoriteGroups.Name(channel, ActiveEntry?.FavoriteGroups)
        : channel.Group;

    /// <summary>
    /// A channel counts as pinned when any of its bundle variants' URLs appears among the pins of
    /// its pin category. Pin entries that share a category are merged first.
    /// </summary>
    private bool IsChannelKeptAtTop(Channel channel)
    {
        var category = ChannelPinCategory(channel);
        var urls = (ActiveEntry?.PinnedChannels ?? [])
            .Where(pin => pin.Category == category)
            .SelectMany(pin => pin.Urls)
            .ToHashSet(StringComparer.Ordinal);
        return ChannelBundles.Expand(channel).Any(variant => urls.Contains(variant.Url));
    }

    public async Task SetChannelsKeptAtTopAsync(Channel[] selected, bool pinned)
    {
        // Does nothing while closing, while a playlist is being prepared, or when no playlist is
        // active.
        if (closing || preparingPlaylist || ActiveEntry is not { } entry)
            return;
        // ActiveEntry is read again after StoreActiveEntry, so the copy written below builds on
        // the stored state.
        StoreActiveEntry();
        entry = ActiveEntry!;
        // Only URLs that exist in the current playlist are added or removed. Existing pins for
        // other URLs are carried over unchanged.
        var channelUrls = entry.Playlist.Channels.Select(channel => channel.Url).ToHashSet(StringComparer.Ordinal);
        // Merges every pin record with the same category into one ordinal URL set.
        var pinsByCategory = (entry.PinnedChannels ?? [])
            .GroupBy(pin => pin.Category)
            .ToDictionary(group => group.Key, group => group.SelectMany(pin => pin.Urls).ToHashSet(StringComparer.Ordinal), StringComparer.Ordinal);

        // Separators are skipped. Grouping by ChannelPinCategory means that in favorites-only view
        // the pin lands in the channel's favorites group, not its source group.
        foreach (var selectedGroup in selected.Where(channel => !PlaylistSeparators.IsSeparator(channel)).GroupBy(ChannelPinCategory))
        {
            if (!pinsByCategory.TryGetValue(selectedGroup.Key, out var urls))
                pinsByCategory[selectedGroup.Key] = urls = new(StringComparer.Ordinal);
            foreach (var url in selectedGroup.SelectMany(ChannelBundles.Expand).Select(channel => channel.Url)
                         .Where(channelUrls.Contains))
            {
                if (pinned)
                    urls.Add(url);
                else
                    urls.Remove(url);
            }
        }
        // Pin indicators are prepared before the reorder animation and the re-filter that moves
        // the channels.
        foreach (var channel in selected)
            PinIndicator.Prepare(this, channel, pinned);
        ChannelList.AnimateNextReorder(selected);
        // Categories left with no URLs are dropped. For example, unpinning the only pinned channel
        // in "News" removes the "News" record entirely.
        libraries[libraries.IndexOf(entry)] = entry with
        {
            PinnedChannels = pinsByCategory
                .Where(pair => pair.Value.Count > 0)
                .Select(pair => new CategoryChannelPin(pair.Key, pair.Value.ToArray()))
                .ToArray()
        };
        playlistViewVersion++;
        QueueSave();
        await FilterAsync();
    }

    public async Task SetCategoryPinnedAsync(string name, bool pinned)
    {
        if (ActiveEntry is not { } entry || closing || preparingPlaylist)
            return;
        // Pinning a category that currently has no channels is ignored.
        if (pinned && GetCategoryChannels(new ChannelCategory(name, 0, false)).Length == 0)
            return;
        // The existing pins are normalized and this name is removed. Unpinning therefore drops it,
        // and pinning appends it at the end.
        var names = ChannelCategories.NormalizePins(entry.PinnedCategories)
            .Where(existing => existing != name)
            .ToList();
        if (pinned)
        {
            // This check uses the raw stored list, so a name that is already present leaves
            // everything unchanged.
            if (entry.PinnedCategories?.Contains(name, StringComparer.Ordinal) == true)
                return;
            names.Add(name);
        }
        await SavePinnedCategoriesAsync(entry.Id, names);
        // After a pin, the list scrolls to the top, but only if the same playlist is still active.
        if (pinned && activeId == entry.Id)
            SidebarScrollbarTransition.FindScrollViewer(ChannelList)?.ScrollToTop();
    }

    private async Task SavePinnedCategoriesAsync(string playlistId, IEnumerable<string> names)
    {
        // The playlist id is checked again, so a save started before a playlist switch, for
        // example from the dialog, is dropped.
        if (closing || preparingPlaylist || activeId != playlistId)
            return;
        StoreActiveEntry();
        if (ActiveEntry is not { } entry)
            return;
        var normalized = ChannelCategories.NormalizePins(names);
        // Every category that was pinned or will be pinned gets its indicator prepared with its
        // new state, so both removals and additions are covered.
        foreach (var category in (entry.PinnedCategories ?? []).Concat(normalized).Distinct(StringComparer.Ordinal))
            PinIndicator.Prepare(this, new ChannelCategory(category, 0, false), normalized.Contains(category, StringComparer.Ordinal));
        libraries[libraries.IndexOf(entry)] = entry with
        {
            PinnedCategories = normalized
        };
        playlistViewVersion++;
        QueueSave();
        await FilterAsync();
    }

    private async Task EditPinnedCategoriesAsync(string? selected)
    {
        if (ActiveEntry is not { } entry || preparingPlaylist)
            return;
        // The dialog starts from the current pins and the available category names. The result is
        // saved only when the user confirms.
        var window = new PinnedCategoriesWindow(entry.PinnedCategories ?? [], selected, entry.CategoryNames) { Owner = this };
        if (window.ShowDialog() == true)
            await SavePinnedCategoriesAsync(entry.Id, window.Categories);
    }

    public async Task SetChannelFavoritesAsync(Channel[] selected, bool marked)
    {
        if (ActiveEntry is not { } entry || closing) return;
        var known = entry.Playlist.Channels.Select(c => c.Url).ToHashSet(StringComparer.Ordinal);
        // Variants are expanded, separators and URLs not in the playlist are removed, and
        // duplicates are dropped. The count reported later is this number of distinct URLs. For
        // example, one selected bundle with three variants reports 3.
        var urls = selected.SelectMany(ChannelBundles.Expand).Where(c => !PlaylistSeparators.IsSeparator(c) && known.Contains(c.Url))
            .Select(c => c.Url).Distinct(StringComparer.Ordinal).ToArray();
        foreach (var url in urls)
            if (marked) favorites.Add(url); else favorites.Remove(url);
        StoreActiveEntry();
        UpdateFavorite();
        QueueSave();
        RefreshFavoriteIndicators(true);
        // The filtered list depends on favorites only in favorites-only view.
        if (favoritesOnly)
            await FilterAsync();
        Status!.Text = Loc.T(marked ? $"{urls.Length:N0} Sender als Favoriten markiert" : $"{urls.Length:N0} Sender aus Favoriten entfernt");
    }

    // Moves the selected channels into their own favorites group, or back to their
    // original one (name = null).
    public async Task AssignFavoriteGroupAsync(Channel[] selected, string? name)
    {
        // The current state is stored before ActiveEntry is read, so the update below builds on
        // it.
        StoreActiveEntry();
        if (ActiveEntry is not { } entry || closing) return;
        var known = entry.Playlist.Channels.Select(c => c.Url).ToHashSet(StringComparer.Ordinal);
        var urls = selected.SelectMany(ChannelBundles.Expand).Where(c => !PlaylistSeparators.IsSeparator(c) && known.Contains(c.Url))
            .Select(c => c.Url).Distinct(StringComparer.Ordinal).ToArray();
        // A null name clears the group for these URLs; a non-null name assigns them to it.
        var groups = FavoriteGroups.Assign(entry.FavoriteGroups, urls, name);
        // Assigning a group also makes the channels favorites. Restoring the original group leaves
        // their favorite status as it is.
        if (name is not null)
            foreach (var url in urls) favorites.Add(url);
        libraries[libraries.IndexOf(entry)] = entry with
        {
            FavoriteGroups = groups,
            Favorites = favorites.ToArray()
        };
        UpdateFavorite();
        QueueSave();
        RefreshFavoriteIndicators(true);
        if (favoritesOnly)
            await FilterAsync();
        Status!.Text = Loc.T(name is null
            ? $"{urls.Length:N0} Sender verwenden ihre ursprüngliche Gruppe"
            : $"{urls.Length:N0} Sender der Favoritengruppe zugeordnet");
    }

    private void UpdateSelectionHint()
    {
        if (SelectionHint is null) return;
        // The history view shows a fixed playback hint instead of the selection count.
        if (historyVisible)
        {
            SelectionHint.Text = Loc.T("Kanal per Doppelklick oder Enter abspielen");
            return;
        }
        var count = SelectedChannels.Length;
        SelectionHint.Text = Loc.T(count > 0
            ? $"{count:N0} ausgewählt · Rechtsklick für Aktionen"
            : "Strg/Umschalt: Mehrfachauswahl · Rechtsklick: Aktionen");
    }

    /// <summary>
    /// Read from the dependency property that the sidebar animation drives. The animation is
    /// detached when the window closes.
    /// </summary>
    private double CinemaSidebarProgress => (double)GetValue(CinemaSidebarProgressProperty);

    private void InitializeCinema()
    {
        // The timer fires once, because its tick stops it before the hover is re-evaluated.
        cinemaHoverTimer.Tick += (_, _) =>
        {
            cinemaHoverTimer.Stop();
            RefreshCinemaHover();
        };
        MouseMove += Cinema_MouseMove;
        VideoOverlay.MouseMove += Cinema_MouseMove;
        // Entering or focusing a region re-evaluates at once. Leaving only schedules a delayed
        // re-check, so moving between regions does not flicker.
        foreach (var region in new FrameworkElement[] { Header, Footer, PlaybackInformation, Sidebar })
        {
            region.MouseEnter += (_, _) => RefreshCinemaHover();
            region.MouseLeave += (_, _) => ScheduleCinemaHover();
            region.GotKeyboardFocus += (_, _) => RefreshCinemaHover();
            region.LostKeyboardFocus += (_, _) => ScheduleCinemaHover();
        }
        MouseLeave += (_, _) => ScheduleCinemaHover();
        // A mouse press ends keyboard navigation, so keyboard focus alone no longer keeps a region
        // visible. Pressing Tab turns it back on.
        PreviewMouseDown += (_, _) => cinemaKeyboardNavigation = false;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Tab)
            {
                cinemaKeyboardNavigation = true;
                RefreshCinemaHover();
            }
        };
        // The opening flag is set only in cinema mode, and hover updates pause while a menu is
        // open.
        Root.AddHandler(ContextMenuService.ContextMenuOpeningEvent,
            new ContextMenuEventHandler((_, _) => cinemaMenuOpen = cinemaActive), false);
        // The closing handler is registered with handledEventsToo set to true, so it runs even
        // when the event was already handled and the flag is always cleared.
        Root.AddHandler(ContextMenuService.ContextMenuClosingEvent,
            new ContextMenuEventHandler((_, _) =>
            {
                cinemaMenuOpen = false;
                ScheduleCinemaHover();
            }), true);
        Closed += (_, _) =>
        {
            cinemaHoverTimer.Stop();
            // Passing null removes the running sidebar animation.
            BeginAnimation(CinemaSidebarProgressProperty, null);
        };
    }

    private void Cinema_MouseMove(object sender, MouseEventArgs e)
    {
        if (!cinemaActive || cinemaMenuOpen || Mouse.Captured is not null)
            return;
        // A Y value at or below the grid's height means the pointer is under the content area,
        // where the fullscreen controls are shown.
        var point = e.GetPosition(ContentGrid);
        if (point.Y >= ContentGrid.ActualHeight)
            ShowFullscreenControls();
        RefreshCinemaHover(point);
    }

    private void ScheduleCinemaHover()
    {
        if (!cinemaActive)
            return;
        // Stopping and starting again restarts the interval, so repeated leave events delay a
        // single re-check.
        cinemaHoverTimer.Stop();
        cinemaHoverTimer.Start();
    }

    private void RefreshCinemaHover(Point? pointer = null)
    {
        bool Active(FrameworkElement region) =>
            region.IsMouseOver || region.IsMouseCaptureWithin
            || (cinemaKeyboardNavigation && region.IsKeyboardFocusWithin);
        if (!cinemaActive || closing || cinemaMenuOpen)
            return;
        // A captured click/drag (e.g. the video slider) must never be interrupted:
        // re-checking later keeps the chrome around instead of yanking the control away.
        if (Mouse.Captured is not null)
        {
            ScheduleCinemaHover();
            return;
        }
        var point = pointer ?? Mouse.GetPosition(ContentGrid);
        // The header shows when the header region is active, or when the pointer is over the
        // window or the video and above the grid (Y < 0).
        var overVideoRegion = IsMouseOver || VideoOverlay.IsMouseOver;
        var overDeckArea = (cinemaControlsOverlay?.IsMouseOver ?? false)
            || point.Y >= ContentGrid.ActualHeight;
        // The footer is suppressed while the pointer is over the controls deck or below the grid.
        var footerRegion = !overDeckArea
            && (Active(Footer) || Active(PlaybackInformation));
        UpdateCinemaHover(Active(Header) || (overVideoRegion && point.Y < 0), footerRegion,
            Active(Sidebar), point);
    }

    private void UpdateCinemaHover(bool header, bool footer, bool sidebar, Point point)
    {
        if (!cinemaActive || closing || cinemaMenuOpen)
            return;
        SetCinemaChromeShown(Header, header, ref cinemaHeaderShown);
        SetCinemaChromeShown(Footer, footer, ref cinemaFooterShown);
        // Measures the distance from whichever edge the sidebar is on, so the same band works for
        // both layouts.
        var distanceFromSidebarTrigger = Experience.SidebarRight
            ? ContentGrid.ActualWidth - point.X
            : point.X;
        // The sidebar opens when it is active, or when the pointer is within −20 to 14 px of the
        // edge and vertically inside the grid. With a left sidebar, X = 10 and Y = 200 open it,
        // and X = 30 hides it if it is shown.
        if (sidebar || (distanceFromSidebarTrigger is >= -20 and <= 14 &&
                        point.Y is >= 0 && point.Y <= ContentGrid.ActualHeight))
        {
            SetCinemaSidebarShown(true);
        }
        else if (cinemaSidebarShown && (distanceFromSidebarTrigger > 14 ||
                                        distanceFromSidebarTrigger < -20 ||
                                        point.Y < 0 || point.Y > ContentGrid.ActualHeight))
        {
            SetCinemaSidebarShown(false);
        }
    }
}
