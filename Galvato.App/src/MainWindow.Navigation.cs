/*
 * Builds the playlist-switching menu for multi-view, adds or replaces multi-view streams, runs
 * crossfaded page navigation, lays out the header in one or two rows, and loads and saves the
 * on-demand preferences. Counters such as navigationRequest and playlistMenuRequest let newer
 * requests win over older ones. The on-demand state flows through shared tasks: InitializeOnDemand
 * starts the load into vodReady. Both loading and saving wait for backupRecovery. Saves are
 * chained through vodSaving so that writes reach the store one after another.
 */
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Galvato.Core;
using LibVLCSharp.Shared;

namespace Galvato.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one checkable row per library entry with its connection usage against the limit, plus
    /// a closing entry that opens the playlist manager; the active playlist (activeId) starts
    /// checked.
    /// </summary>
    internal ContextMenu BuildMultiViewSourceMenu()
    {
        ContextMenu menu = new ContextMenu
        {
            PlacementTarget = PlaylistSelector,
            Placement = PlacementMode.Bottom,
            MaxHeight = Math.Max(120, Math.Min(400, SystemParameters.WorkArea.Height - 80)),
            MaxWidth = Math.Min(460, SystemParameters.WorkArea.Width - 32)
        };
        MultiViewTile.StyleMenu(menu);
        // default(PopupAnimation) is PopupAnimation.None, so menus placed under the selector open
        // without the system popup animation.
        PlaylistSelector.Resources[SystemParameters.MenuPopupAnimationKey] = default(PopupAnimation);
        // Counts connections per source identity. In multi-view these are the running tiles;
        // otherwise the playing profile counts only while VLC is opening, buffering, playing or
        // paused. Recordings and parked playbacks are added on top, so two tiles plus one
        // recording on the same source give 3.
        var usage = (multiView is { } view ? view.Tiles.Where(t => !t.Stopped).Select(t => t.Source)
            : playing is not null &&
              playback?.Snapshot.State is VLCState.Opening or VLCState.Buffering or VLCState.Playing or VLCState.Paused
            ? libraries.Where(p => p.Id == playingProfileId) : [])
            .Concat(RecordingConnections)
            .Concat(ParkedPlaybackConnections)
            .GroupBy(MultiViewSources.Identity)
            .ToDictionary(group => group.Key, group => group.Count());
        foreach (PlaylistEntry source in libraries)
        {
            // Sources with no open connection are absent from the dictionary and count as 0.
            int count = usage.GetValueOrDefault(MultiViewSources.Identity(source));
            StackPanel content = new StackPanel { MaxWidth = 350 };
            content.Children.Add(new TextBlock { Text = Loc.T(source.Name), TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold });
            // Turns red once usage reaches the limit and green below it, with separate shades for
            // the light and dark themes.
            TextBlock stats = new TextBlock { Text = Loc.T($"Streams {count:N0} von {MultiViewSettings.LimitLabel(source)}"), FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0), Foreground = new SolidColorBrush(count >= MultiViewSettings.Limit(source) ? lightTheme ? Color.FromRgb(176, 42, 42) : Color.FromRgb(238, 104, 104) : lightTheme ? Color.FromRgb(0, 116, 76) : Color.FromRgb(55, 181, 112)) };
            content.Children.Add(stats);
            bool matches = source.Id == activeId;
            System.Windows.Shapes.Path check = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M1,5 L5,9 L12,1"), StrokeThickness = 1.6, StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
                Width = 13, Height = 10, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, Visibility = matches ? Visibility.Visible : Visibility.Hidden
            };
            check.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Accent");

            DockPanel row = new DockPanel();
            // The fixed 20 px border keeps the text column aligned whether the check mark is shown
            // or not.
            row.Children.Add(new Border { Width = 20, Child = check });
            row.Children.Add(content);
            MenuItem item = new MenuItem
            {
                Header = UiText.O(row),
                Tag = source.Id,
                IsChecked = matches,
                ToolTip = UiText.O($"{count:N0} von {MultiViewSettings.LimitLabel(source)} Verbindungen belegt")
            };
            // Replaces the initial visibility with a binding, so the mark follows IsChecked if the
            // item's checked state changes later.
            check.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("IsChecked") { Source = item, Converter = new BooleanToVisibilityConverter() });
            AutomationProperties.SetName(item, Loc.T(source.Name));
            AutomationProperties.SetHelpText(item, matches ? "Aktuelle Playlist" : "Zu dieser Playlist wechseln");
            item.Click += async (_, _) =>
            {
                // Each click takes a new request number; the selection only runs while no newer
                // menu request exists and the window is not closing.
                int request = ++playlistMenuRequest;
                menu.IsOpen = false;
                // A failed selection is reported in both the multi-view status and the main status
                // bar instead of escaping the async handler.
                try
                {
                    if (request == playlistMenuRequest && !closing)
                        await SelectMultiViewSourceAsync(source.Id);
                }
                catch { Status.Text = Loc.T(MultiViewSelectionStatus.Text = "Playlist konnte nicht geöffnet werden."); }
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        MenuItem manage = new MenuItem { Header = UiText.O("Playlist Manager …") };
        manage.Click += PlaylistManager_Click;
        menu.Items.Add(manage);
        return menu;
    }
    /// <summary>
    /// Adds a channel as a new tile of the open multi-view for the active playlist, unless the
    /// connection limit check against the running tiles returns a note.
    /// </summary>
    private async Task AddSelectedMultiViewStreamAsync(Channel channel)
    {
        if (multiView is not { } view || ActiveEntry is not { } profile) return;
        if (ValidateMultiViewConnection(profile, view.Tiles.Where(t => !t.Stopped).Select(t => t.Source)) is { } note)
        { MultiViewSelectionStatus.Text = Loc.T(note); return; }
        // A channel with no playable variant is skipped silently.
        if (ResolveVariant(channel) is not { } stream) return;
        try { await view.AddAsync(profile, stream); }
        catch { Status.Text = Loc.T("Stream konnte nicht hinzugefügt werden."); }
        // Runs after success and after a caught failure, so the usage text matches the tiles that
        // actually exist.
        UpdateMultiViewSelectionStatus();
    }
    private async Task ReplaceSelectedMultiViewStreamAsync(Channel channel)
    {
        if (multiView is not { } view || ActiveEntry is not { } profile) return;
        // With exactly one tile that tile is replaced directly; otherwise the user picks one in a
        // modal dialog.
        MultiViewTile? target = view.Tiles.Count == 1 ? view.Tiles[0] : null;
        if (target is null)
        {
            MultiViewTargetWindow picker = new MultiViewTargetWindow(view, channel) { Owner = this };
            if (picker.ShowDialog() != true) return;
            target = picker.SelectedTile;
        }
        // Checks again that the same multi-view is still open, since the view may have been closed
        // or replaced while the dialog was shown.
        if (target is null || multiView != view || ResolveVariant(channel) is not { } stream) return;
        try { await view.ReplaceAsync(target, profile, stream); }
        catch { Status.Text = Loc.T("Stream konnte nicht gewechselt werden."); }
    }
    /// <summary>
    /// Starts the veil, runs show with this navigation's request number and reveals the new page
    /// after 120 ms. The animation plays only when not restoring, the button's Tag is not true and
    /// the system allows client-area animation.
    /// </summary>
    private async Task NavigateAsync(Button target, Func<int, Task> show, bool waitForView = false)
    {
        int request = ++navigationRequest;
        // Source videos update sooner on the compositor and do not visibly
        // scale, so they must not sit under the themed crossfade veil.
        NavigationAnimation.ExcludedAreas = NavigationVideoAreas;
        int transition = NavigationAnimation.Begin(!restoring && target.Tag is not true &&
                                                   SystemParameters.ClientAreaAnimation,
            (Brush)FindResource("Background"));
        try
        {
            Task showing = show(request);
            // With waitForView the reveal waits until show has finished; otherwise it reveals
            // while show is still running.
            if (waitForView) await showing;
            if (request == navigationRequest)
                NavigationAnimation.Reveal(transition, TimeSpan.FromMilliseconds(120));
            // Awaiting again surfaces any failure of show in the case where the reveal did not
            // wait for it.
            await showing;
        }
        catch
        {
            // Only the latest navigation stops the veil, so a failing older request cannot cancel
            // a newer transition; the exception is rethrown.
            if (request == navigationRequest) NavigationAnimation.Stop();
            throw;
        }
    }
    /// <summary>Player surface that the navigation veil leaves out while a
    /// video is playing; areas are in veil space.</summary>
    private IEnumerable<Rect> NavigationVideoAreas()
    {
        // Yields nothing unless content is shown, a channel is playing, playback is expected and
        // no floating player holds the video.
        if (ContentGrid.Visibility != Visibility.Visible || playing is null ||
            !expectingPlayback || floatingPlayer is not null)
            yield break;
        // In the mini player the whole content grid is left out; otherwise just the player
        // surface.
        FrameworkElement surface = miniPlayer ? ContentGrid : PlayerSurface;
        if (surface.ActualWidth > 0 && surface.ActualHeight > 0)
            yield return new Rect(surface.TranslatePoint(default, NavigationAnimation), surface.RenderSize);
    }
    /// <summary>Data directory: the <c>GALVATO_DATA_DIR</c> environment override
    /// or the Windows default.</summary>
    public string DataDirectory => Environment.GetEnvironmentVariable("GALVATO_DATA_DIR") ??
                                   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "Galvato IPTV");
    /// <summary>
    /// Default folder, replaced only by a fully qualified path from the saved preferences or by
    /// SetDownloadDirectoryAsync.
    /// </summary>
    public string DownloadDirectory { get; private set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Simple TV");
    public MediaDownloads Downloads { get; private set; } = null!;
    internal Channel? TimelinePreviewChannel => currentOnDemand is null ? null : playing;
    private bool browsingLibrary => PaneVisible(VodLibrary) || PaneVisible(settingsPane) ||
                                    PaneVisible(downloadPane) || PaneVisible(recordingPane) || PaneVisible(guidePane);
    private void Header_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutHeader(e.NewSize.Width);
    private void RefreshHeader()
    {
        // Removing first keeps a single subscription when refreshes repeat; the handler removes
        // itself after one layout pass, so the header is laid out once with its new width.
        Header.LayoutUpdated -= Header_LayoutUpdated;
        Header.LayoutUpdated += Header_LayoutUpdated;
        Header.InvalidateMeasure();
    }
    private void Header_LayoutUpdated(object? sender, EventArgs e)
    {
        Header.LayoutUpdated -= Header_LayoutUpdated;
        LayoutHeader(Header.ActualWidth);
    }
    /// <summary>
    /// The icon is the first child of a button's StackPanel content and the label text is the
    /// second; other buttons yield null or an empty label.
    /// </summary>
    private static FrameworkElement? HeaderIcon(UIElement element) =>
        element is Button { Content: StackPanel { Children.Count: >= 1 } panel } ? panel.Children[0] as FrameworkElement : null;
    private static string HeaderLabel(Button button) =>
        button.Content is StackPanel { Children.Count: >= 2 } panel && panel.Children[1] is TextBlock text ? text.Text : "";

    /// <summary>
    /// Chooses between a one-row header and a compact layout with navigation on a second row, and
    /// decides whether navigation icons are shown.
    /// </summary>
    private void LayoutHeader(double width)
    {
        if (MediaNavigation is null || HeaderActions is null || width <= 0) return;
        FrameworkElement[] labels = [.. MediaNavigation.Children.OfType<FrameworkElement>().Where(child => child.Visibility != Visibility.Collapsed)];
        Button[] buttons = [.. labels.Append(LiveTvNav).Append(SettingsButton).OfType<Button>().Where(button => HeaderIcon(button) is not null)];
        double scale = VisualTreeHelper.GetDpi(Header).DpiScaleX;
        (bool visible, double width, bool measured)[] measures = [.. buttons.Select(button =>
        {
            FrameworkElement iconElement = HeaderIcon(button)!;
            bool selected = iconElement.Visibility == Visibility.Visible;
            bool measured;
            // Caches each button's measured width per icon state, together with its label and DPI
            // scale, whenever its layout is current.
            if (button.IsMeasureValid && button.Content is UIElement content && content.IsMeasureValid)
            {
                measured = true;
                headerButtonWidths[(button, selected)] = (button.DesiredSize.Width, HeaderLabel(button), scale);
            }
            else measured = false;
            // When both states are cached for the same label and DPI, the icon's cost is their
            // difference, e.g. 110 px with icon and 86 px without gives 24. Otherwise the icon
            // element's own size is used.
            if (measured && headerButtonWidths.TryGetValue((button, !selected), out var reference) &&
                reference.Label == HeaderLabel(button) && reference.Dpi == scale)
                return (selected, Math.Abs(button.DesiredSize.Width - reference.Width), true);
            return (selected, selected ? iconElement.DesiredSize.Width : iconElement.Width + iconElement.Margin.Right, false);
        })];
        double iconWidths = measures.Where(measure => measure.visible).Sum(measure => measure.width);
        // Hidden icons that have not been measured yet add HeaderIconReserve, so icons are not
        // shown on a guess that is too small.
        double hiddenIconWidths = measures.Where(measure => !measure.visible).Sum(measure => measure.width) + (measures.Any(measure => !measure.visible && !measure.measured) ? HeaderIconReserve : 0);
        double accountWidth = SettingsButton.DesiredSize.Width + AddPlaylistButton.DesiredSize.Width +
            (UpdateBadge.Visibility == Visibility.Visible ? (double)UpdateBadge.GetAnimationBaseValue(WidthProperty) : 0);
        double horizontalWidth = HeaderLogo.DesiredSize.Width + 24 + labels.Sum(child => child.DesiredSize.Width) + accountWidth;
        // Compact when the row is too wide even with visible icons removed; the 0.01 tolerance
        // absorbs layout rounding. Example: width 800, row 780 with no icons shown and 40 px of
        // hidden icons gives 820 > 800.01, so the header stays on one row without icons.
        bool compact = horizontalWidth - iconWidths > width + 0.01;
        bool showIcons = compact || horizontalWidth + hiddenIconWidths <= width + 0.01;
        foreach (FrameworkElement icon in MediaNavigation.Children.OfType<UIElement>().Append(LiveTvNav).Append(SettingsButton).Select(HeaderIcon).OfType<FrameworkElement>())
            icon.Visibility = showIcons ? Visibility.Visible : Visibility.Collapsed;
        // Compact mode moves navigation to row 1 spanning all three columns.
        Grid.SetRow(MediaNavigation, compact ? 1 : 0);
        Grid.SetColumn(MediaNavigation, compact ? 0 : 1);
        Grid.SetColumnSpan(MediaNavigation, compact ? 3 : 1);
        MediaNavigation.Margin = compact ? new Thickness(0, 14, 0, 0) : new Thickness(12, 0, 12, 0);
    }
    private void InitializeOnDemand()
    {
        // Wires the on-demand reader, stores and download list; the preferences load runs in the
        // background and is kept in vodReady.
        VodLibrary.Reader = new OnDemandReader(null, Path.Combine(DataDirectory, "vod-movie-details"));
        VodLibrary.Host = this;
        VodControls.Host = this;
        MarkNavigation(LiveTvNav);
        seekNoticeTimer.Tick += (_, _) => HideSeekNotice();
        vodStore = new PrivateJsonStore<OnDemandPreferences>(Path.Combine(DataDirectory, "vod-state.dat"), false, null, true);
        Downloads = new MediaDownloads(Path.Combine(DataDirectory, "downloads.dat"));
        Downloads.Changed += DownloadsChanged;
        vodReady = LoadOnDemandPreferencesAsync();
    }
    private async Task LoadOnDemandPreferencesAsync()
    {
        bool loaded = false;
        try
        {
            // Reads only after backup recovery has finished.
            await backupRecovery;
            OnDemandPreferences? saved = await Task.Run(() => vodStore.LoadAsync());
            if (saved is not null)
            {
                countryFilters = saved.CountryFilters ?? new Dictionary<string, string>();
                floatingPlacement = saved.FloatingPlayer;
                RecordingSettings = NormalizeRecordingPreferences(saved.Recording);
                Experience = saved.Experience ?? new MediaExperience(true, 185, "", "", false, 10, 3, true, 10, true, false, 100, 0xFFFFFF, -1,
                    0, true, 60, 10, 0, true, true, true, false, 2, true, false);
                foreach (MediaBookmark bookmark in saved.Bookmarks ?? [])
                    mediaBookmarks[bookmark.PlaylistId + "/" + MediaLibrary.Key(bookmark.Title)] = bookmark;
                foreach (TrackPreference preference in saved.Tracks ?? [])
                    trackPreferences[preference.PlaylistId + "/" + preference.TitleId] = preference;
                if (Path.IsPathFullyQualified(saved.DownloadDirectory))
                    DownloadDirectory = saved.DownloadDirectory;
                foreach (OnDemandProgress item in saved.Progress) vodProgress[item.PlaylistId + "/" + item.MediaId] = item;
            }
            // Set before awaiting the download list, so a download list that fails to load does
            // not block later preference saves.
            loaded = true;
            await Downloads.Ready;
        }
        catch
        {
            // Never overwrite an unreadable private state file with an empty cache.
            vodLoadFailed = !loaded;
            Status.Text = Loc.T("VOD-Einstellungen oder Downloadliste konnten nicht geladen werden.");
        }
    }
    /// <summary>
    /// Queues the refresh on the window's dispatcher and skips it once the window is closing.
    /// </summary>
    private void DownloadsChanged() => Dispatcher.BeginInvoke(() =>
    {
        if (closing) return;
        if (downloadPane is { Visibility: Visibility.Visible } pane) pane.Refresh();
        VodLibrary.RefreshDownloadQueue();
    });
    private Task SaveOnDemandPreferencesAsync(bool userChange = false)
    {
        // After a failed load only a user change may save; it also clears the flag, allowing later
        // automatic saves.
        if (vodLoadFailed && !userChange) return Task.CompletedTask;
        vodLoadFailed = false;
        // The snapshot is built on the caller's thread, with progress ordered newest first and the
        // filters copied, so later edits do not change this write.
        OnDemandPreferences state = new(DownloadDirectory, [.. vodProgress.Values.OrderByDescending(p => p.UpdatedAtUtc)],
            floatingPlayer?.Placement ?? floatingPlacement, [.. mediaBookmarks.Values], Experience,
            [.. trackPreferences.Values], RecordingSettings, new Dictionary<string, string>(countryFilters));
        // Each save waits for the previous one before writing, so writes reach the store in call
        // order.
        Task previous = vodSaving;
        return vodSaving = Task.Run(async () =>
        {
            await backupRecovery;
            // Writes from a failed predecessor must not jam the queue.
            try { await previous; }
            catch { }
            await vodStore.SaveAsync(state);
        });
    }
    /// <summary>Stores a new download folder once the saved preferences
    /// have been loaded.</summary>
    public async Task SetDownloadDirectoryAsync(string path)
    {
        // Waiting for the load keeps the saved folder from overwriting the user's new choice
        // afterwards.
        await vodReady;
        // Relative paths are resolved to full paths; saving as a user change goes through even
        // after a failed load.
        DownloadDirectory = Path.GetFullPath(path);
        await SaveOnDemandPreferencesAsync(userChange: true);
    }
    public void OpenPlaylistLibrary() => PlaylistManager_Click(this, new());
}
