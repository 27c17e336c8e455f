/*
 * Runs the cinema mode that ApplyCinemaPresentation switches on or off. It fades the backdrop,
 * header and footer, moves the playback controls into a separate overlay, and slides the sidebar
 * out of the content grid. The sidebar's position comes from CinemaSidebarProgress: 0 means fully
 * shown and 1 means fully hidden. LayoutCinemaSidebar turns that value into column width and
 * offset. Backdrop and sidebar animations each carry a generation number, so a completion handler
 * from an older transition cannot undo a newer one.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;
namespace Galvato.App;
partial class MainWindow
{
    private void ApplyCinemaPresentation(bool full, bool theater)
    {
        // Cinema mode applies only in theater mode with the normal player layout; fullscreen, mini
        // player, library browsing or a floating player all turn it off.
        bool active = theater && !full && !miniPlayer && !browsingLibrary && floatingPlayer is null;
        if (active != cinemaActive)
        {
            cinemaActive = active;
            cinemaHoverTimer.Stop();
            cinemaMenuOpen = false;
            // Each change takes a new generation, so the fade-out's Completed handler collapses
            // the backdrop only if no later toggle has happened since.
            int generation = ++cinemaTransition;
            // The backdrop must be visible before the fade starts, in both directions, or the
            // fade-in would not be seen.
            CinemaBackdrop.Visibility = Visibility.Visible;
            var fade = CinemaAnimation(active ? 1 : 0);
            fade.Completed += (_, _) =>
            {
                if (generation == cinemaTransition && !cinemaActive) CinemaBackdrop.Visibility = Visibility.Collapsed;
            };
            CinemaBackdrop.BeginAnimation(UIElement.OpacityProperty, fade);
            cinemaHeaderShown = cinemaFooterShown = !active;
            FadeCinemaChrome(Header, !active);
            FadeCinemaChrome(Footer, !active);
            CinemaInformationReveal.SetExpanded(!active, animate: true);
            if (active && !vodPlayerWide)
            {
                // If the sidebar is not on screen yet (hidden or a zero-width column), jumping
                // progress to 1 starts it fully hidden, so it does not slide out from nothing.
                if (!cinemaSidebarLayout
                    && (Sidebar.Visibility != Visibility.Visible || SidebarColumn.ActualWidth < 1))
                    SetValue(CinemaSidebarProgressProperty, 1d);
                cinemaSidebarLayout = true;
                Sidebar.Visibility = Visibility.Visible;
                Sidebar.RenderTransform = cinemaSidebarTransform;
                ContentGrid.ClipToBounds = true;
                cinemaSidebarShown = false;
                AnimateCinemaSidebar(1);
            }
            else if (!active && cinemaSidebarLayout
                && !full && !miniPlayer && !vodPlayerWide && !browsingLibrary && floatingPlayer is null)
            {
                cinemaSidebarShown = true;
                AnimateCinemaSidebar(0);
            }
            else ResetCinemaSidebar();
        }
        // Runs outside the change check, because these modes can switch on while cinema mode
        // itself stays inactive, leaving a cinema sidebar layout behind.
        if (cinemaSidebarLayout && (full || miniPlayer || vodPlayerWide || browsingLibrary || floatingPlayer is not null))
            ResetCinemaSidebar();
        if (!cinemaSidebarLayout)
            Sidebar.Visibility = full || theater || vodPlayerWide || miniPlayer ? Visibility.Collapsed : Visibility.Visible;
        DockCinemaControls(active && multiView is null);
        CinemaButton.ToolTip = UiText.O(theater ? "Kinomodus verlassen" : "Kinomodus");
        System.Windows.Automation.AutomationProperties.SetName(CinemaButton, Galvato.Core.Loc.T(
            theater ? "Kinomodus verlassen" : "Kinomodus"));
    }
    /// <summary>
    /// Moves FullscreenControls between VideoOverlay and the cinema overlay. A second call with the
    /// same state does nothing.
    /// </summary>
    private void DockCinemaControls(bool docked)
    {
        if (docked == (cinemaControlsOverlay?.IsAttached ?? false)) return;
        if (docked)
        {
            // The overlay and its input handlers are created once and reused, so later docks do
            // not subscribe the handlers twice.
            if (cinemaControlsOverlay is null)
            {
                cinemaControlsOverlay = new(this, Root, FullscreenControls);
                cinemaControlsOverlay.MouseMove += (_, _) =>
                {
                    ShowFullscreenControls();
                    RefreshCinemaHover();
                };
                cinemaControlsOverlay.MouseLeave += (_, _) => ScheduleCinemaHover();
                cinemaControlsOverlay.PreviewMouseDown += (_, _) => videoKeyboardNavigation = false;
                cinemaControlsOverlay.PreviewMouseWheel += Video_MouseWheel;
                cinemaControlsOverlay.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.Tab) videoKeyboardNavigation = true;
                };
                cinemaControlsOverlay.PreviewKeyDown += Window_KeyDown;
            }
            // The controls' old child index is remembered so undocking can put them back in the
            // same z-order.
            cinemaControlsIndex = VideoOverlay.Children.IndexOf(FullscreenControls);
            VideoOverlay.Children.Remove(FullscreenControls);
            cinemaControlsOverlay.Attach();
        }
        else
        {
            cinemaControlsOverlay?.Detach();
            // The index is clamped because VideoOverlay may have fewer children by now than when
            // the controls were removed.
            VideoOverlay.Children.Insert(
                Math.Clamp(cinemaControlsIndex, 0, VideoOverlay.Children.Count), FullscreenControls);
        }
        LayoutVideoControls(VideoOverlay.ActualWidth);
    }
    /// <summary>
    /// Animations last 260 ms, or run instantly when Windows client-area animations are turned off.
    /// </summary>
    private static DoubleAnimation CinemaAnimation(double target) => new(target,
        TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 260 : 0))
    { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
    /// <summary>
    /// current is the caller's shown flag, passed by reference, so repeated requests for the same
    /// state start no new fade. The footer also drives the information reveal.
    /// </summary>
    private void SetCinemaChromeShown(FrameworkElement region, bool shown, ref bool current)
    {
        if (current == shown) return;
        current = shown;
        FadeCinemaChrome(region, shown);
        if (region == Footer) CinemaInformationReveal.SetExpanded(shown, animate: true);
    }
    private static void FadeCinemaChrome(FrameworkElement region, bool shown)
        => region.BeginAnimation(UIElement.OpacityProperty, CinemaAnimation(shown ? 1 : 0));
    /// <summary>
    /// shown maps to progress 0, and hidden to progress 1.
    /// </summary>
    private void SetCinemaSidebarShown(bool shown)
    {
        if (!cinemaActive || vodPlayerWide || cinemaSidebarShown == shown)
            return;
        cinemaSidebarShown = shown;
        AnimateCinemaSidebar(shown ? 0 : 1);
    }
    private void AnimateCinemaSidebar(double target)
    {
        int generation = ++cinemaSidebarTransition;
        var animation = CinemaAnimation(target);
        animation.Completed += (_, _) =>
        {
            if (generation == cinemaSidebarTransition && !cinemaActive)
                ResetCinemaSidebar();
        };
        BeginAnimation(CinemaSidebarProgressProperty, animation);
        // Applies the layout right away, so the column and transform match the progress value as
        // the animation starts.
        LayoutCinemaSidebar();
    }
    private void LayoutCinemaSidebar()
    {
        if (!cinemaSidebarLayout || SidebarColumn is null) return;
        // Example: a grid 1000 wide gives 1000 − 420 = 580, clamped to 300–900, then capped by
        // sidebarWidth. Before layout, with width 0, the fallback is 900.
        double width = Math.Min(sidebarWidth,
            Math.Clamp(ContentGrid.ActualWidth > 0 ? ContentGrid.ActualWidth - 420 : 900, 300, 900));
        double visible = Math.Clamp(1 - CinemaSidebarProgress, 0, 1);
        SidebarSplitter.Visibility = Visibility.Collapsed;
        SidebarColumn.MinWidth = 0;
        SidebarColumn.MaxWidth = double.PositiveInfinity;
        // The column shrinks with the visible fraction while the sidebar keeps its full width,
        // left-aligned. On the left side it is also shifted out by the hidden part; ContentGrid
        // clipping hides the overflow.
        SidebarColumn.Width = new(width * visible);
        Sidebar.Width = width - Sidebar.Margin.Left - Sidebar.Margin.Right;
        Sidebar.HorizontalAlignment = HorizontalAlignment.Left;
        cinemaSidebarTransform.X = Experience.SidebarRight
            ? 0 : -width * (1 - visible);
        // A nearly hidden sidebar stops taking mouse input.
        Sidebar.IsHitTestVisible = visible > 0.01;
    }
    private void ResetCinemaSidebar()
    {
        // Raising the generation makes any running sidebar animation's Completed handler do
        // nothing.
        cinemaSidebarTransition++;
        cinemaSidebarLayout = false;
        // The animation must be removed first; otherwise it would keep overriding the local value
        // set next.
        BeginAnimation(CinemaSidebarProgressProperty, null);
        SetValue(CinemaSidebarProgressProperty, 0d);
        Sidebar.Width = double.NaN;
        Sidebar.HorizontalAlignment = HorizontalAlignment.Stretch;
        Sidebar.RenderTransform = Transform.Identity;
        Sidebar.IsHitTestVisible = true;
        ContentGrid.ClipToBounds = false;
        Sidebar.Visibility = sidebarHidden ? Visibility.Collapsed : Visibility.Visible;
        ApplySidebarWidth();
    }
}
