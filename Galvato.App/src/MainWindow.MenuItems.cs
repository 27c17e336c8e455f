/*
 * Builds the window's context-menu entries and wires their clicks to actions, and holds the
 * helpers those menus call for favorite groups, the category guide, import progress and channel
 * search. Channel items check the shared `closing` flag and `activeId` when clicked, so a menu
 * built for an earlier entry does nothing. Import progress is shown only while its cancellation
 * source is still the one in `importCancellation`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Galvato.Core;

namespace Galvato.App;

public partial class MainWindow : Window
{
    private void AddPlayerAction(ContextMenu menu, string text, Action action, bool nextMenu = false)
    {
        // The "NextMenu" tag is set only when `nextMenu` is true, and the tag is null otherwise.
        MenuItem item = new() { Style = (Style)FindResource("PlayerActionMenuItem"), Header = UiText.O(text), Tag = nextMenu ? "NextMenu" : null };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    private MenuItem AddChannelMenuItem(ContextMenu menu, Style itemStyle, string id, ItemCollection items, MenuIcons.Kind icon, string text, Func<Task> action, bool enabled = true, string? style = null)
    {
        MenuItem item = new() { Header = UiText.O(text), IsEnabled = enabled, Style = style == null ? itemStyle : (Style)FindResource(style) };
        MenuIcons.Attach(item, icon);
        item.Click += async (_, _) =>
        {
            // Submenus and the menu are closed before the action is awaited. The action runs only
            // if the window isn't closing and `id` still matches the active entry.
            foreach (MenuItem open in menu.Items.OfType<MenuItem>()) open.IsSubmenuOpen = false;
            menu.IsOpen = false;
            if (!closing && id == activeId) await action();
        };
        items.Add(item);
        return item;
    }

    private MenuItem AddChannelSubmenu(ContextMenu menu, Style itemStyle, MenuIcons.Kind icon, string text)
    {
        MenuItem item = new() { Header = UiText.O(text), Style = itemStyle };
        MenuIcons.Attach(item, icon);
        menu.Items.Add(item);
        return item;
    }

    private void AddChannelMenuSeparator(ContextMenu menu) =>
        menu.Items.Add(new Separator { Style = (Style)FindResource("ChannelMenuSeparator") });

    /// <summary>
    /// This is false when there is no active entry or no favorite-group map. Lookup is by channel
    /// URL.
    /// </summary>
    private bool HasFavoriteGroup(Channel c) => ActiveEntry?.FavoriteGroups?.ContainsKey(c.Url) ?? false;

    private Task OpenCategoryGuide(string id, ChannelCategory category, Channel[] selected)
    {
        // Bundles are expanded so the guide scope holds the URLs of member channels. URLs are
        // compared ordinally.
        OpenGuide(new GuideCategoryScope(id, category.CustomName ?? category.Name, selected.SelectMany(ChannelBundles.Expand).Select(c => c.Url).ToHashSet(StringComparer.Ordinal)));
        return Task.CompletedTask;
    }

    private async Task ChooseFavoriteGroupAsync(Channel[] selected)
    {
        PlaylistEntry? entry = ActiveEntry;
        if (entry is null) return;
        FavoriteGroupWindow dialog = new(entry.FavoriteGroups?.Values.AsEnumerable() ?? Array.Empty<string>(), selected.Length) { Owner = this };
        // Assignment happens only if the dialog was confirmed and the entry it was opened for is
        // still active.
        if (dialog.ShowDialog() == true && activeId == entry.Id)
            await AssignFavoriteGroupAsync(selected, dialog.GroupName);
    }

    private void ReportImportProgress(CancellationTokenSource cancellation, ImportProgress p)
    {
        // Reports are dropped if they come from a replaced import source or arrive while the
        // window is closing.
        if (importCancellation != cancellation || closing) return;
        // Bytes are divided by 1048576, so 3145728 bytes shows as 3.0 MB.
        SetImportStatus($"Import läuft · {p.Channels:N0} Sender · {p.Bytes / 1048576d:N1} MB gelesen");
    }

    private static (Channel[] Channels, object[] Categories) SearchBrowserIndex(
        BrowserIndex prepared,
        CurrentProgrammeSearchIndex? programmeIndex,
        CancellationTokenSource cancellation,
        string query,
        Dictionary<string, string>? customGroups,
        Dictionary<string, string>? categoryNames,
        bool expanded,
        HashSet<string> exceptions,
        HashSet<string>? selectedFavorites,
        string[]? pinnedCategories,
        CategoryChannelPin[]? pinnedChannels)
    {
        // `match` stays null when there is no programme index. It is evaluated at the current UTC
        // time.
        Func<Channel, string[], bool>? match = programmeIndex?.MatchAt(DateTimeOffset.UtcNow, cancellation.Token);
        // Group and category text is searchable only when custom groups or category names exist.
        Func<Channel, string>? searchText = customGroups != null || categoryNames != null
            ? c => CategoryNames.SearchText(categoryNames, FavoriteGroups.Name(c, customGroups))
            : null;
        Channel[] channels = ChannelSearch.Filter(prepared.Channels, query, null, null, cancellation.Token, searchText, match);
        // Favorite-group naming is passed to the category build only when favorites are selected.
        Func<Channel, string>? customGroup = selectedFavorites != null
            ? c => FavoriteGroups.Name(c, customGroups)
            : null;
        object[] categories = ChannelCategories.Build(channels, expanded, exceptions, cancellation.Token, customGroup, pinnedCategories, pinnedChannels);
        return (channels, categories);
    }
}
