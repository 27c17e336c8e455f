/*
 * Lays out the video player's control bar for the current width, hides lower-priority actions that
 * do not fit and offers them in an overflow menu, and saves and restores the window's last view.
 * LayoutVideoControls sizes the buttons, picks which optional actions stay on the bar and sets
 * their visibility. GetVideoOverflow then reads those visibilities back, so the More button and
 * BuildVideoMenu offer exactly what the bar hides. View preferences are loaded once by
 * InitializeViewState and awaited before they are changed. Saves are chained one after another,
 * and RestoreSavedViewAsync replays the saved page until a mouse or key press cancels it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Animation;
using Galvato.Core;

namespace Galvato.App;
public partial class MainWindow
{
    /// <summary>
    /// Recomputes button sizes and which optional actions stay on the bar. Below 600 px it uses 44
    /// px buttons with 4 px padding and a 24 px gutter; otherwise it uses 56 px buttons, 10 px
    /// padding and a 40 px gutter.
    /// </summary>
    void LayoutVideoControls(double outerWidth)
    {
        // Nothing is touched while these elements are still null.
        if (Volume == null || CinemaButton == null) return;
        // Episode navigation is refreshed before the width check, so it still runs when the width
        // is unusable.
        UpdateEpisodeNavigation();
        // A NaN, infinite, zero or negative width leaves the current sizes and visibilities as
        // they are.
        if (!double.IsFinite(outerWidth) || outerWidth <= 0) return;
        var reservedWidth = 0.0;
        // While the cinema overlay is attached, the width comes from Root's actual width plus its
        // horizontal margins instead of outerWidth.
        var available = cinemaControlsOverlay?.IsAttached == true
            ? Root.ActualWidth + Root.Margin.Left + Root.Margin.Right
            : outerWidth;
        // reservedWidth is zero, so this is the available width minus the gutter, clamped at zero;
        // for example, outerWidth 800 with no overlay gives 800 - 40 = 760.
        var bottomWidth = Math.Max(reservedWidth, available - (outerWidth < 600 ? 24 : 40));
        var buttonSize = outerWidth < 600 ? 44.0 : 56.0;
        foreach (var button in new[] { PlayButton, MuteButton, FullscreenButton, MultiViewButton, RecordVideoButton,
            StopButton, CinemaButton, PopoutButton, SleepButton, PreviousEpisodeButton, NextEpisodeButton, MoreVideoButton })
        {
            button.Width = button.Height = buttonSize;
            button.Padding = new Thickness(buttonSize < 56 ? 4 : 10);
        }
        VodControls.SetControlSize(buttonSize);
        FullscreenControls.Padding = outerWidth < 600 ? new Thickness(12, 12, 12, 8) : new Thickness(20, 52, 20, 20);
        LayoutOverlayTitle(outerWidth);
        // The top margin grows to 76 when a floating player exists. The right margin grows to 68
        // for on-demand playback outside the mini player and multi-view. A bottom-aligned notice
        // is lifted above the controls' height.
        VolumeNotice.Margin = new Thickness(24, floatingPlayer == null ? 24 : 76, VodControls.IsOnDemand && !miniPlayer && multiView == null ? 68 : 24, VolumeNotice.VerticalAlignment == System.Windows.VerticalAlignment.Bottom ? Math.Max(24, FullscreenControls.ActualHeight) : 24);
        UpdateOverlayHeading();
        MultiViewButton.Visibility = VodControls.IsOnDemand ? Visibility.Collapsed : Visibility.Visible;
        // Recording stays available for live playback, and for on-demand only while time shift is
        // active. The badge sits higher for on-demand to clear the taller controls.
        RecordVideoButton.Visibility = !VodControls.IsOnDemand || TimeShiftActive ? Visibility.Visible : Visibility.Collapsed; RecordingBadge.Margin = new Thickness(16, 0, 16, VodControls.IsOnDemand ? 130 : 90);
        // Volume, Tracks and Sleep are always candidates; the lines after the local function add
        // the others that apply to the current mode.
        var availableActions = VideoOverflow.Volume | VideoOverflow.Tracks | VideoOverflow.Sleep;
        double Required(VideoOverflow actions)
            => PlayButton.Width + MuteButton.Width + FullscreenButton.Width
                + (MultiViewButton.Visibility == Visibility.Visible ? MultiViewButton.Width : 0) + 24
                + (VodControls.IsOnDemand ? 2 * buttonSize : 0)
                + (RecordVideoButton.Visibility == Visibility.Visible ? RecordVideoButton.Width : 0)
                + (actions.HasFlag(VideoOverflow.Volume) ? Volume.Width + Volume.Margin.Left + Volume.Margin.Right + 62 : 0)
                + (actions.HasFlag(VideoOverflow.Stop) ? StopButton.Width : 0)
                + (actions.HasFlag(VideoOverflow.Tracks) ? buttonSize : 0)
                + (actions.HasFlag(VideoOverflow.Rate) ? VodControls.RateControlWidth : 0)
                + (actions.HasFlag(VideoOverflow.Cinema) ? CinemaButton.Width : 0)
                + (actions.HasFlag(VideoOverflow.Popout) ? PopoutButton.Width : 0)
                + (actions.HasFlag(VideoOverflow.Sleep) ? SleepButton.Width : 0)
                + (actions.HasFlag(VideoOverflow.Episodes)
                    ? PreviousEpisodeButton.Width + NextEpisodeButton.Width + buttonSize : 0)
                + (actions != availableActions ? MoreVideoButton.Width : 0);
        // Episodes become a candidate only when navigation between episodes is available.
        if (EpisodeNavigationAvailable) availableActions |= VideoOverflow.Episodes;
        if (!VodControls.IsOnDemand)
            availableActions |= VideoOverflow.Stop;
        // The close button follows FullscreenControls' visibility, but only for on-demand playback
        // outside the mini player and multi-view.
        CloseVodPlayer.Visibility = VodControls.IsOnDemand && !miniPlayer
            && multiView == null ? FullscreenControls.Visibility : Visibility.Collapsed;
        CloseVodPlayer.Margin = new Thickness(12, floatingPlayer == null ? 12 : 72, 0, 0);
        // For on-demand playback the stop button acts as a close button, so its tooltip,
        // automation name and icon are switched together.
        StopButton.ToolTip = UiText.O(VodControls.IsOnDemand
            ? "Player schließen" : "Stopp");
        AutomationProperties.SetName(StopButton, Loc.T(StopButton.ToolTip as string));
        ((VideoIcon)StopButton.Content).Kind = VodControls.IsOnDemand ? "Close" : "Stop";
        if (VodControls.IsOnDemand) availableActions |= VideoOverflow.Rate;
        if (floatingPlayer == null) availableActions |= VideoOverflow.Popout;
        // Cinema mode is offered only for live playback without a floating player.
        if (floatingPlayer == null && !VodControls.IsOnDemand) availableActions |= VideoOverflow.Cinema;
        var visible = availableActions;
        // Actions are dropped in this order until the bar fits: cinema first, episodes last.
        // Clearing an action that was never a candidate changes nothing. The fit test runs before
        // each removal, so if nothing fits, all eight are removed.
        foreach (var action in new[] { VideoOverflow.Cinema, VideoOverflow.Sleep, VideoOverflow.Stop,
            VideoOverflow.Rate, VideoOverflow.Volume, VideoOverflow.Popout, VideoOverflow.Tracks,
            VideoOverflow.Episodes })
        {
            // Removing the first action also adds the More button's width, because the set now
            // differs from availableActions.
            if (Required(visible) <= bottomWidth) break;
            visible &= ~action;
        }
        VolumeEntryPanel.Visibility = Volume.Visibility = visible.HasFlag(VideoOverflow.Volume)
            ? Visibility.Visible : Visibility.Collapsed;
        StopButton.Visibility = visible.HasFlag(VideoOverflow.Stop) ? Visibility.Visible : Visibility.Collapsed;
        CinemaButton.Visibility = visible.HasFlag(VideoOverflow.Cinema) ? Visibility.Visible : Visibility.Collapsed;
        PopoutButton.Visibility = visible.HasFlag(VideoOverflow.Popout) ? Visibility.Visible : Visibility.Collapsed;
        SleepButton.Visibility = visible.HasFlag(VideoOverflow.Sleep) ? Visibility.Visible : Visibility.Collapsed;
        PreviousEpisodeButton.Visibility = NextEpisodeButton.Visibility = visible.HasFlag(VideoOverflow.Episodes)
            ? Visibility.Visible : Visibility.Collapsed;
        // The leftover width after the chosen actions is clamped at zero before it is passed on.
        VodControls.SetPresentation(currentOnDemand?.Title.PosterTitle ?? OverlayChannelName.Text,
            currentOnDemand?.Episode, visible.HasFlag(VideoOverflow.Episodes),
            Math.Max(0, bottomWidth - Required(visible)));
        VodControls.SetButtonVisibility(visible.HasFlag(VideoOverflow.Rate), visible.HasFlag(VideoOverflow.Tracks));
        // This must run after the visibilities above are set, because GetVideoOverflow reads them.
        UpdateVideoOverflow();
    }
    /// <summary>
    /// Derives the overflow set from the buttons' current visibility rather than from the layout's
    /// local set. Stop and Cinema count only for live playback. Cinema and Popout count only
    /// without a floating player. Rate and Tracks follow VodControls' own flags.
    /// </summary>
    VideoOverflow GetVideoOverflow()
    {
        var actions = VideoOverflow.None;
        if (Volume.Visibility != Visibility.Visible) actions |= VideoOverflow.Volume;
        if (EpisodeNavigationAvailable && NextEpisodeButton.Visibility != Visibility.Visible) actions |= VideoOverflow.Episodes;
        if (VodControls.RateInOverflow) actions |= VideoOverflow.Rate;
        if (VodControls.TracksInOverflow) actions |= VideoOverflow.Tracks;
        if (SleepButton.Visibility != Visibility.Visible) actions |= VideoOverflow.Sleep;
        if (!VodControls.IsOnDemand && StopButton.Visibility != Visibility.Visible) actions |= VideoOverflow.Stop;
        if (floatingPlayer == null)
        {
            if (!VodControls.IsOnDemand && CinemaButton.Visibility != Visibility.Visible) actions |= VideoOverflow.Cinema;
            if (PopoutButton.Visibility != Visibility.Visible) actions |= VideoOverflow.Popout;
        }
        return actions;
    }
    void UpdateVideoOverflow()
    {
        // When the overflow set changes, open menus are closed and the new set is stored, because
        // their items no longer match the bar.
        var actions = GetVideoOverflow(); if (actions != videoOverflow) { if (videoMenu != null) videoMenu.IsOpen = false; VodControls.CloseMenus(); videoOverflow = actions; }
        // The More button is hidden when nothing overflows.
        MoreVideoButton.Visibility = actions == VideoOverflow.None ? Visibility.Collapsed : Visibility.Visible;
    }
    void MoreVideo_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while the window is closing.
        if (closing) return;
        var menu = BuildVideoMenu();
        // An empty menu is never opened.
        if (menu.HasItems) menu.IsOpen = true;
    }
    /// <summary>
    /// Builds a new menu on each call and keeps it in videoMenu, so UpdateVideoOverflow can close
    /// it when the overflow set changes.
    /// </summary>
    internal ContextMenu BuildVideoMenu()
    {
        var menu = videoMenu = VodTransport.CreatePlayerMenu(MoreVideoButton); menu.Style = (Style)FindResource("PlayerActionsMenu");
        var actions = GetVideoOverflow();
        if (actions.HasFlag(VideoOverflow.Volume))
        {
            // The panel is at most 250 px wide, and narrower when the menu's MaxWidth minus 50 is
            // smaller.
            var panel = new StackPanel { Width = Math.Min(250, menu.MaxWidth - 50) };
            var label = new TextBlock { FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
            label.SetBinding(TextBlock.TextProperty, new Binding("Value") { Source = Volume, StringFormat = "Lautstärke: {0:0} %" });
            var slider = new VolumeSlider { Minimum = 0, Maximum = Volume.Maximum, Style = (Style)FindResource("WhiteVolumeSlider") };
            AutomationProperties.SetName(slider, Loc.T("Lautstärke"));
            slider.SetBinding(RangeBase.MaximumProperty, new Binding("Maximum") { Source = Volume });
            // The value binding is two-way and updates on every change, so dragging this slider
            // moves the main volume immediately. Maximum is bound so that later changes to the
            // main slider's range carry over.
            slider.SetBinding(RangeBase.ValueProperty, new Binding("Value") { Source = Volume, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // The text box starts with the current volume rounded to a whole number.
            var entry = new TextBox { Tag = "VolumeInput", Width = 56, FontSize = 14, FontWeight = FontWeights.SemiBold, TextAlignment = System.Windows.TextAlignment.Right, Text = Volume.Value.ToString("0"), ToolTip = "Lautstärke in Prozent eingeben" };
            AutomationProperties.SetName(entry, Loc.T("Lautstärke in Prozent"));
            entry.KeyDown += VolumeEntry_KeyDown; entry.LostKeyboardFocus += VolumeEntry_LostFocus;
            // Slider changes are copied into the text box; typed values reach the volume only
            // through the key and focus handlers.
            slider.ValueChanged += (_, e) => entry.Text = e.NewValue.ToString("0");
            slider.PreviewMouseWheel += Video_MouseWheel;
            var controls = new DockPanel(); DockPanel.SetDock(entry, Dock.Right); controls.Children.Add(entry); controls.Children.Add(slider);
            panel.Children.Add(label); panel.Children.Add(controls);
            // StaysOpenOnClick and Focusable false keep the menu open while the slider is used. A
            // null HeaderTemplate shows the panel itself as the header.
            menu.Items.Add(new MenuItem { Style = (Style)FindResource("PlayerActionMenuItem"), Header = UiText.O(panel), HeaderTemplate = null, StaysOpenOnClick = true, Focusable = false });
        }
        if (actions.HasFlag(VideoOverflow.Episodes))
        {
            // Both episode entries are always added together, and each is disabled when there is
            // no episode in that direction.
            AddPlayerAction(menu, "Vorherige Folge", () => _ = PlayAdjacentEpisodeAsync(false), false);
            ((MenuItem)menu.Items[^1]).IsEnabled = PreviousEpisode is not null;
            AddPlayerAction(menu, "Nächste Folge", () => _ = PlayAdjacentEpisodeAsync(true), false);
            ((MenuItem)menu.Items[^1]).IsEnabled = NextEpisode is not null;
        }
        // The final argument is true for the three entries that open a further menu anchored on
        // MoreVideoButton, and false for the others.
        if (actions.HasFlag(VideoOverflow.Rate)) AddPlayerAction(menu, "Geschwindigkeit", () => VodControls.BuildRateMenuFor(MoreVideoButton).IsOpen = true, true);
        if (actions.HasFlag(VideoOverflow.Tracks)) AddPlayerAction(menu, "Ton und Untertitel", () => _ = VodControls.OpenTracksAsync(MoreVideoButton), true);
        if (actions.HasFlag(VideoOverflow.Sleep))
        {
            // While the sleep timer runs, the entry shows its status next to the label.
            AddPlayerAction(menu, SleepTimerActive ? Loc.F("{0}: {1}", Loc.T("Einschlaf-Timer"), SleepStatus)
                : Loc.T("Einschlaf-Timer"), () => BuildSleepMenu(MoreVideoButton).IsOpen = true, true);
            ((MenuItem)menu.Items[^1]).HeaderTemplate = (DataTemplate)FindResource("WrappingMenuHeader");
        }
        var bottomActions = VideoOverflow.Stop | VideoOverflow.Cinema | VideoOverflow.Popout;
        // The separator is added only when there are items above it and at least one bottom action
        // below it.
        if (menu.HasItems && (actions & bottomActions) != 0) menu.Items.Add(new Separator { Style = (Style)FindResource("ChannelMenuSeparator") });
        if (actions.HasFlag(VideoOverflow.Stop))
            AddPlayerAction(menu, VodControls.IsOnDemand ? "Player schließen" : "Stopp", () => Stop_Click(StopButton, new RoutedEventArgs()), false);
        // Raising Click on the real button runs the same handlers as a direct click.
        if (actions.HasFlag(VideoOverflow.Cinema)) AddPlayerAction(menu, cinema ? "Kinomodus verlassen" : "Kinomodus", () => CinemaButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, CinemaButton)), false);
        if (actions.HasFlag(VideoOverflow.Popout)) AddPlayerAction(menu, "Pop-out öffnen", () => PopoutButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, PopoutButton)), false);
        return menu;
    }
    /// <summary>
    /// Tears down everything visible in the player. Incrementing controlsAnimation makes a pending
    /// fade's Completed handler do nothing. Clearing the opacity animation returns the controls to
    /// their base opacity. The LibVLCSharp foreground window is found by its type name and hidden.
    /// Finally the video, the floating player and this window are hidden.
    /// </summary>
    void HideVideoPresentation()
    {
        overlayTimer.Stop(); volumeNoticeTimer.Stop(); HideSeekNotice(); ResetVideoFeedback(); VodControls.CloseMenus();
        if (sleepMenu != null) sleepMenu.IsOpen = false;
        controlsAnimation++; controlsHiding = false; FullscreenControls.BeginAnimation(OpacityProperty, null);
        CloseVodPlayer.Visibility = VolumeNotice.Visibility = FullscreenTitle.Visibility = FloatingDrag.Visibility = FloatingTools.Visibility = FullscreenControls.Visibility = System.Windows.Visibility.Collapsed;
        cinemaControlsOverlay?.Hide(); VideoOverlay.Visibility = System.Windows.Visibility.Collapsed;
        var overlayWindow = System.Windows.Window.GetWindow(VideoOverlay);
        if (overlayWindow != null && overlayWindow.GetType().FullName == "LibVLCSharp.WPF.ForegroundWindow") overlayWindow.Hide();
        Video.Visibility = System.Windows.Visibility.Hidden; floatingPlayer?.Hide(); Hide();
    }

    /// <summary>
    /// Fades the controls to zero opacity over 140 ms, or at once when client-area animations are
    /// off. Hit testing is turned off immediately so that fading controls ignore clicks.
    /// </summary>
    void FadeVideoControls()
    {
        var generation = ++controlsAnimation; controlsHiding = true; FullscreenControls.IsHitTestVisible = false;
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 140 : 0));
        fade.Completed += (_, _) =>
        {
            // Only the latest fade may collapse the controls; a newer fade or
            // HideVideoPresentation changes controlsAnimation and voids this one.
            if (generation == controlsAnimation)
            {
                controlsHiding = false; FullscreenControls.Visibility = FullscreenTitle.Visibility = CloseVodPlayer.Visibility = FloatingTools.Visibility = FloatingDrag.Visibility = System.Windows.Visibility.Collapsed;
            }
        };
        FullscreenControls.BeginAnimation(OpacityProperty, fade);
    }
}
public partial class MainWindow
{
    internal Task ViewRestored { get; private set; } = Task.CompletedTask;
    public bool RestoreLastView => viewPreferences.Enabled;
    /// <summary>
    /// Must run before SetRestoreLastViewAsync or RestoreSavedViewAsync, which depend on viewReady
    /// and the loaded preferences.
    /// </summary>
    void InitializeViewState()
    {
        viewStore = new(Path.Combine(DataDirectory, "view-state.dat"), false, null, true);
        viewReady = LoadViewStateAsync();
        // Any mouse or key press cancels a view restoration in progress.
        PreviewMouseDown += (_, _) => viewRestoration?.Cancel();
        PreviewKeyDown += (_, _) => viewRestoration?.Cancel();
    }
    async Task LoadViewStateAsync()
    {
        try
        {
            // The store is read on the thread pool. A null result becomes defaults with
            // restoration enabled and the live page.
            viewPreferences = await Task.Run(() => viewStore.LoadAsync()) ?? new(
                true, "live", null, null, null, null, null, null);
            viewPreferencesReadable = true;
        }
        catch { viewPreferencesReadable = false; }
    }
    public async Task SetRestoreLastViewAsync(bool enabled)
    {
        // Awaiting the load first keeps a load that finishes later from overwriting this change.
        await viewReady;
        viewPreferences = viewPreferences with { Enabled = enabled };
        // Setting this explicitly lets the save go through even after a failed load.
        viewPreferencesReadable = true;
        await SaveViewStateAsync();
    }
    ViewPreferences CaptureViewPreferences()
    {
        // The first visible pane wins in this order. With no pane open, an active on-demand item
        // means media, otherwise live.
        var page = PaneVisible(guidePane)
            ? "guide" : PaneVisible(VodLibrary) ? "media"
            : PaneVisible(downloadPane) ? "downloads" : PaneVisible(recordingPane) ? "recordings"
            : PaneVisible(settingsPane) ? "settings"
            : currentOnDemand != null ? "media" : "live";
        var live = new LiveViewState(historyVisible ? "history" : countriesVisible ? "countries" : favoritesOnly ? "favorites" : "all",
            SearchInput.Text, allCategoriesExpanded, favoriteCategoriesExpanded, allCategoryExceptions.ToArray(), favoriteCategoryExceptions.ToArray(),
            ViewScroll.Offset(ChannelList), (ChannelList.SelectedItem as Channel)?.Url);
        // Panes never created, and a media hub that never opened a view, keep their previously
        // saved state.
        return viewPreferences with
        {
            Page = page,
            Live = live,
            Guide = guidePane?.CaptureView() ?? viewPreferences.Guide,
            Media = VodLibrary.Hub.HasOpenedView ? VodLibrary.Hub.CaptureView() : viewPreferences.Media,
            Downloads = downloadPane?.CaptureView() ?? viewPreferences.Downloads,
            Recordings = recordingPane?.CaptureView() ?? viewPreferences.Recordings,
            Settings = settingsPane?.CaptureView() ?? viewPreferences.Settings
        };
    }
    Task SaveViewStateAsync()
    {
        if (!viewPreferencesReadable) return Task.CompletedTask;
        // During a restoration the saved preferences are written back unchanged, rather than a
        // half-restored view.
        var snapshot = viewRestoration == null ? CaptureViewPreferences() : viewPreferences;
        viewPreferences = snapshot;
        var previous = viewSaving;
        // Each save waits for the previous one, so writes reach the store in call order.
        return viewSaving = Task.Run(async () =>
        {
            // A failed earlier save does not stop this one.
            try { await previous; } catch { }
            await viewStore.SaveAsync(snapshot);
        });
    }
    async Task RestoreSavedViewAsync()
    {
        if (!viewPreferences.Enabled || !viewPreferencesReadable || closing) return;
        // The source is disposed when the method ends; the finally block clears viewRestoration
        // only if it still holds this source.
        using var cancellation = new CancellationTokenSource();
        viewRestoration = cancellation;
        var token = cancellation.Token;
        var saved = viewPreferences;
        try
        {
            // The live view is restored first for every page, so its list state is in place under
            // any pane.
            await RestoreLiveViewAsync(saved.Live, token);
            token.ThrowIfCancellationRequested();
            int request;
            if (saved.Page == "guide" && saved.Guide is { } guide)
            {
                OpenGuide(null);
                // If navigationRequest changes while a pane loads, another navigation has started
                // and the restoration stops. The guide, downloads and recordings branches read the
                // counter after opening, while the media branch increments it itself.
                request = navigationRequest;
                await guidePane.RestoreViewAsync(guide, token);
                if (request != navigationRequest) return;
            }
            else if (saved.Page == "media")
            {
                if (saved.Media is { } media) VodLibrary.Hub.PrepareView(media);
                request = ++navigationRequest;
                await ShowVodLibrariesAsync().WaitAsync(token);
                if (request != navigationRequest) return;
                if (saved.Media is { } restore)
                    await VodLibrary.Hub.RestoreViewportAsync(restore, token);
            }
            else if (saved.Page == "downloads")
            {
                Downloads_Click(this, new RoutedEventArgs());
                request = navigationRequest;
                await vodReady.WaitAsync(token);
                if (request != navigationRequest) return;
                if (saved.Downloads is { } downloads)
                    await DownloadPane.RestoreViewAsync(downloads, token);
            }
            else if (saved.Page == "recordings")
            {
                LiveTools_Click(this, new RoutedEventArgs());
                request = navigationRequest;
                await programmesReady.WaitAsync(token);
                if (request != navigationRequest) return;
                if (saved.Recordings is { } recordings)
                    await RecordingPane.RestoreViewAsync(recordings, token);
            }
            else if (saved.Page == "settings")
            {
                // The settings branch has no navigation check; it opens the saved settings page
                // and restores its view.
                OpenSettings(saved.Settings?.Page);
                if (saved.Settings is { } settings)
                    await SettingsPane.RestoreViewAsync(settings, token);
            }
        }
        catch (OperationCanceledException) { }
        catch
        {
            // Any other failure only shows a status message, and only while the window is not
            // closing.
            if (!closing) Status.Text = Loc.T("Die letzte Ansicht konnte nicht vollständig wiederhergestellt werden.");
        }
        finally
        {
            // The hub's own view restore is cancelled whether restoration finished, was cancelled
            // or failed.
            VodLibrary.Hub.CancelViewRestore();
            if (viewRestoration == cancellation) viewRestoration = null;
        }
    }
}
