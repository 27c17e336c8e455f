using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// The channel browser: the category rows of the tab on show (their state, opening and closing,
/// reveal and menu), the channel list's click and context menu, and the import, catch-up and
/// pane-preparation helpers that the browser's tabs and panes call.
/// </summary>
public partial class MainWindow
{
    /// <summary>The collapse state of the tab on show: all channels or favourites.</summary>
    bool categoriesExpanded
    {
        get => favoritesOnly ? favoriteCategoriesExpanded : allCategoriesExpanded;
        set { if (favoritesOnly) favoriteCategoriesExpanded = value; else allCategoriesExpanded = value; }
    }

    /// <summary>Categories of the tab on show that differ from <see cref="categoriesExpanded"/>.</summary>
    HashSet<string> categoryExceptions => favoritesOnly ? favoriteCategoryExceptions : allCategoryExceptions;

    Channel[] SelectedChannels => [.. ChannelList.SelectedItems.OfType<Channel>()];

    /// <summary>Before a playback engine or pane is prepared, imports and EPG loads get the time they need.</summary>
    static readonly TimeSpan PanePreparationBackoff = TimeSpan.FromSeconds(10);

    bool IndexingOrImporting() => importCancellation != null || epgCancellation != null;

    void CancelCategoryTransition()
    {
        categoryTransitionRequest++;
        transitioningCategory = null;
        CategoryAnimation.Stop();
    }

    FrameworkElement? FindCategoryContainer(string name)
        => ChannelListBox.RealizedContainers(ChannelList).FirstOrDefault(row => row.DataContext is ChannelCategory category && category.Name == name);

    /// <summary>The chevron of a category row: the first element that turns with a RotateTransform.</summary>
    static FrameworkElement? FindCategoryArrow(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement { RenderTransform: RotateTransform } arrow) return arrow;
            if (FindCategoryArrow(child) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Height the rows of an opened category take below its header: the real distance to the row
    /// after the block where it is realised, else the spacing of the first rows times the count.
    /// </summary>
    double MeasureCategoryReveal(FrameworkElement header, int count, double maximum)
    {
        var index = ChannelList.ItemContainerGenerator.IndexFromContainer(header);
        if (index < 0 || ChannelList.ItemContainerGenerator.ContainerFromIndex(index + 1) is not FrameworkElement first) return maximum;
        var top = first.TranslatePoint(new Point(), ChannelList).Y;
        if (ChannelList.ItemContainerGenerator.ContainerFromIndex(index + count + 1) is FrameworkElement next)
            return Math.Min(maximum, next.TranslatePoint(new Point(), ChannelList).Y - top);
        if (count > 1 && ChannelList.ItemContainerGenerator.ContainerFromIndex(index + 2) is FrameworkElement subsequent)
            return Math.Min(maximum, count * (subsequent.TranslatePoint(new Point(), ChannelList).Y - top));
        var dpi = VisualTreeHelper.GetDpi(ChannelList);
        return Math.Min(maximum, count * Math.Round((first.ActualHeight + first.Margin.Top + first.Margin.Bottom) * dpi.DpiScaleY) / dpi.DpiScaleY);
    }

    Rect CategoryScrollbarBounds() => SidebarScrollbarTransition.Bounds(ChannelList, BrowseArea);

    void AnimateCategoryScrollbar(Rect before) => SidebarScrollbarTransition.Animate(ChannelList, BrowseArea, before);

    /// <summary>Shows the channel list of the current tab; the counterpart of ShowHistory.</summary>
    void ShowChannels()
    {
        historyVisible = false;
        countriesVisible = false;
        HistoryPane.Visibility = CountryPane.Visibility = Visibility.Collapsed;
        ChannelList.Visibility = ToggleCategoriesButton.Visibility = Visibility.Visible;
        UpdateCountryFilterLabel();
        UpdateSelectionHint();
        UpdateTabs();
    }

    /// <summary>
    /// Imports a playlist as a new entry, or as a refresh of the entry <paramref name="replaceId"/>,
    /// and makes it the active one.
    /// </summary>
    Task<bool> ImportAsync(Func<IProgress<ImportProgress>, CancellationToken, Task<Playlist>> load, string? name = null,
        string[]? epgUrls = null, bool? autoRefresh = null, bool germanEpgSupplement = true, bool activate = true, string? replaceId = null)
        => ImportReplacementAsync(load, replaceId, name ?? "", epgUrls, autoRefresh ?? true, germanEpgSupplement);

    PlaybackController CreatePlaybackController() => new(false);

    /// <summary>
    /// Moves catch-up playback to <paramref name="at"/>: the last three seconds count as live and
    /// play the channel's own stream; earlier times open the archive at that moment.
    /// </summary>
    async Task SeekCatchupAsync(DateTimeOffset at)
    {
        if (playing is not { } channel) return;
        var source = catchupRequest?.Source ?? channel;
        var now = DateTimeOffset.UtcNow;
        if (at >= now.AddSeconds(-3))
        {
            await PlayChannelAsync(source);
            return;
        }
        CatchupRequest request;
        try { request = CatchupNavigation.Request(source, at, now); }
        catch (InvalidDataException error) { Status.Text = Loc.T(error.Message); return; }
        await PlayChannelAsync(request.Playback);
        // Starting a channel clears the catch-up state, so the request is set after the start.
        if (playing != request.Playback) return;
        catchupRequest = request;
        catchupInitialSeek = (long)(request.Target - request.Start).TotalMilliseconds;
        catchupAnchor = now;
    }

    void EnsureVodLibraryPrepared() => VodLibrary.ApplyTemplate();
    void EnsureDownloadPanePrepared() => _ = DownloadPane;
    void EnsureRecordingPanePrepared() => _ = RecordingPane;
    void EnsureLiveTvMenuPrepared() => ChoiceMenu.Style(new ContextMenu());

    /// <summary>Opens every category of the tab on show, or closes every one when any is open.</summary>
    async void ToggleCategories_Click(object sender, RoutedEventArgs e)
    {
        CancelCategoryTransition();
        categoriesExpanded = !anyCategoriesExpanded;
        categoryExceptions.Clear();
        await FilterAsync();
    }

    async void CatchupLive_Click(object sender, RoutedEventArgs e) => await SeekCatchupAsync(DateTimeOffset.UtcNow);

    /// <summary>The channels of one category row in the tab on show.</summary>
    Channel[] GetCategoryChannels(ChannelCategory category)
        => [.. (playlist?.Channels ?? []).Where(channel => (!favoritesOnly || favorites.Contains(channel.Url)) && ChannelPinCategory(channel) == category.Name)];

    /// <summary>The context menu of a category row: its channels in the guide, and its pin.</summary>
    void PopulateCategoryMenu(ContextMenu menu, Channel[] selected, ChannelCategory category)
    {
        if (activeId is not { } id || ActiveEntry is not { } entry) return;
        var itemStyle = (Style)FindResource("ChannelMenuItem");
        var pinned = entry.PinnedCategories?.Contains(category.Name, StringComparer.Ordinal) == true;
        AddChannelMenuItem(menu, itemStyle, id, menu.Items, MenuIcons.Kind.Guide, "Im TV-Programm anzeigen", () => OpenCategoryGuide(id, category, selected), selected.Length > 0);
        AddChannelMenuSeparator(menu);
        AddChannelMenuItem(menu, itemStyle, id, menu.Items, pinned ? MenuIcons.Kind.Unpin : MenuIcons.Kind.Pin,
            pinned ? "Kategorie nicht mehr oben anpinnen" : "Kategorie oben anpinnen", () => SetCategoryPinnedAsync(category.Name, !pinned));
        AddChannelMenuItem(menu, itemStyle, id, menu.Items, MenuIcons.Kind.Reorder, "Angepinnte Kategorien ordnen …",
            () => EditPinnedCategoriesAsync(category.Name), entry.PinnedCategories is { Length: > 0 });
    }

    /// <summary>A click on a category row without modifier keys opens or closes it, as Space and Enter do.</summary>
    async void ChannelList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (Keyboard.Modifiers == ModifierKeys.None && e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(ChannelList, source) is ListBoxItem { DataContext: ChannelCategory category })
            await ToggleCategoryAsync(category);
    }

    /// <summary>Fills the channel list's menu for the row under the pointer: a category, or the selected channels.</summary>
    void ChannelList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var row = e.OriginalSource is DependencyObject source ? ItemsControl.ContainerFromElement(ChannelList, source) as ListBoxItem : null;
        if (row?.DataContext is ChannelCategory category)
            PopulateChannelMenu(ChannelList.ContextMenu, GetCategoryChannels(category), category);
        else if (SelectedChannels is { Length: > 0 } selected)
            PopulateChannelMenu(ChannelList.ContextMenu, selected);
        else e.Handled = true;
    }
}
