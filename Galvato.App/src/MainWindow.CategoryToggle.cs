/*
 * Backs two window behaviours: choosing an audio or subtitle track and remembering it per playlist
 * and title, and expanding or collapsing a channel category with an animated transition. Both
 * async methods guard against stale work by copying a counter before awaiting and returning when
 * it has moved on. SelectTrackAsync stores the chosen language in trackPreferences under a
 * playlist/title key and then saves. ToggleCategoryAsync snapshots the list before calling
 * FilterAsync and again after it, holds the header in place by scrolling, and hands both slices to
 * CategoryAnimation.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Galvato.Core;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace Galvato.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each value is a distinct bit, so several can be combined in one field and tested with
    /// HasFlag or a bitwise and.
    /// </summary>
    [Flags]
    private enum VideoOverflow
    {
        None = 0, Volume = 1, Rate = 2, Tracks = 4, Stop = 8, Cinema = 16, Popout = 32, Episodes = 64, Sleep = 128
    }

    private enum PlayerOrigin { Library, Recordings, Downloads }

    // ── Track selection (library VOD, live, recordings) ──────────────────

    internal async Task SelectTrackAsync(int id, bool subtitle)
    {
        if (playback == null) return;
        // Reading switchGeneration and bumping trackSelectionRevision lets a later selection or a
        // media switch during an await make this call give up rather than overwrite newer state.
        int generation = switchGeneration;
        int revision = ++trackSelectionRevision;
        var onDemand = currentOnDemand;
        try
        {
            var tracks = await playback.GetTracksAsync();
            if (generation != switchGeneration || revision != trackSelectionRevision || onDemand != currentOnDemand) return;
            await playback.SetTrackAsync(id, subtitle);
            // This check only requires that some on-demand item exists, not that it is still the
            // one captured before the awaits.
            if (generation != switchGeneration || revision != trackSelectionRevision || onDemand == null) return;
            // The track list was fetched before SetTrackAsync ran. A negative id matches no track,
            // so selected is null for it.
            var selected = (subtitle ? tracks.Subtitles : tracks.Audio)
                .FirstOrDefault(track => track.Id == id);
            string language = LanguageSelection.Normalize(selected?.Language);
            // When a matched track has no usable language, its display name is stored behind a
            // "name:" prefix so the preference can still identify it.
            if (language.Length == 0 && selected != null) language = "name:" + selected.Name;
            string key = onDemand.PlaylistId + "/" + MediaLibrary.Key(onDemand.Title);
            var preference = trackPreferences.GetValueOrDefault(key)
                ?? new TrackPreference(onDemand.PlaylistId, MediaLibrary.Key(onDemand.Title), null, null, null);
            // A negative subtitle id records subtitles as disabled. Audio changes leave the
            // subtitle fields untouched.
            trackPreferences[key] = subtitle
                ? preference with { SubtitleLanguage = language, SubtitlesEnabled = id >= 0 }
                : preference with { AudioLanguage = language };
            trackGeneration = generation;
            await SaveOnDemandPreferencesAsync(false);
        }
        catch (InvalidOperationException error) { Status.Text = Loc.T(error.Message); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { Status.Text = Loc.T("Die Spurauswahl konnte nicht gespeichert werden."); }
    }

    // ── Category animation ──────────────────────────────────────────────

    private async Task ToggleCategoryAsync(ChannelCategory category)
    {
        // The target angle is computed before the category is flipped in categoryExceptions, so it
        // shows the state after the toggle. FillBehavior.Stop drops the animated value when the
        // animation ends.
        if (FindCategoryContainer(category.Name) is { } chevronContainer &&
            FindCategoryArrow(chevronContainer)?.RenderTransform is RotateTransform chevron &&
            SystemParameters.ClientAreaAnimation)
            // The chevron turns with the panel: 0° is expanded, -90° is collapsed.
            chevron.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(chevron.Angle,
                    categoriesExpanded == categoryExceptions.Contains(category.Name) ? 0 : -90,
                    TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                    FillBehavior = FillBehavior.Stop
                });
        Rect oldScrollBounds = CategoryScrollbarBounds();
        var surface = (Brush)FindResource("Surface");
        var listBounds = new Rect(0, 0, ChannelList.ActualWidth, ChannelList.ActualHeight);
        // Nothing is captured while the list has no real size. A null snapshot later turns the
        // transition into a plain stop.
        var currentSnapshot = listBounds.Width > 1 && listBounds.Height > 1 ? CategoryTransition.Capture(BrowseArea, listBounds, surface) : null;
        int request = ++categoryTransitionRequest;
        var scroll = SidebarScrollbarTransition.FindScrollViewer(ChannelList);
        double scrollOffset = scroll?.VerticalOffset ?? 0;

        var previousContainer = FindCategoryContainer(category.Name);
        double? previousY = previousContainer == null ? null : previousContainer.TranslatePoint(new Point(0, 0), ChannelList).Y;
        var scaleInfo = VisualTreeHelper.GetDpi(ChannelList);
        // The band starts 2 px below the category header and is snapped to whole device pixels.
        // Example: header at Y 40 with height 30.3 at 125 % scale gives 72.3 × 1.25 = 90.375,
        // rounded to 90 and divided back to 72. With no header, the top is the list height and the
        // band is empty.
        double oldTop = Math.Round(Math.Clamp((previousY ?? ChannelList.ActualHeight) + (previousContainer?.ActualHeight ?? 0) + 2, 0, ChannelList.ActualHeight) * scaleInfo.DpiScaleY) / scaleInfo.DpiScaleY;
        double oldBottom = Math.Round((ChannelList.ActualHeight - 8) * scaleInfo.DpiScaleY) / scaleInfo.DpiScaleY;
        double oldWidth = Math.Round(Math.Max(0, ChannelList.ActualWidth - 20) * scaleInfo.DpiScaleX) / scaleInfo.DpiScaleX;
        var stableBounds = new Rect(0, oldTop, oldWidth, Math.Max(0, oldBottom - oldTop));
        // When the category is currently expanded, the collapsing height is measured from its
        // items instead of using the full band.
        double stableHeight = category.IsExpanded && previousContainer != null
            ? MeasureCategoryReveal(previousContainer, category.Count, stableBounds.Height)
            : stableBounds.Height;
        BitmapSource? oldSnapshot = currentSnapshot != null && stableBounds.Width > 1 && stableBounds.Height > 1
            ? CategoryTransition.Slice(currentSnapshot, stableBounds) : null;
        if (oldSnapshot != null) CategoryAnimation.Hold(oldSnapshot, stableBounds, transitioningCategory == category.Name, category.IsExpanded);
        else CategoryAnimation.Stop();
        transitioningCategory = category.Name;
        // HashSet.Add returns false when the name is already present, so this single line toggles
        // membership.
        if (!categoryExceptions.Add(category.Name)) categoryExceptions.Remove(category.Name);
        await FilterAsync(preserveTransition: true);
        // A newer toggle or a closing window makes this result obsolete.
        if (request != categoryTransitionRequest || closing) return;
        scroll?.ScrollToVerticalOffset(scrollOffset);
        // Rebuilding can shift the header. Each pass scrolls by the difference, for example header
        // now at 52 instead of 40 scrolls down 12. The loop stops under 0.1 px or after eight
        // passes.
        for (int pass = 0; pass < 8; pass++)
        {
            ChannelList.UpdateLayout();
            previousContainer = FindCategoryContainer(category.Name);
            if (previousContainer == null || !previousY.HasValue || scroll == null) break;
            var actualTop = previousContainer.TranslatePoint(new Point(0, 0), ChannelList);
            double correction = actualTop.Y - previousY.Value;
            if (Math.Abs(correction) < 0.1) break;
            scroll.ScrollToVerticalOffset(scroll.VerticalOffset + correction);
        }
        AnimateCategoryScrollbar(oldScrollBounds);
        bool expanded = previousContainer?.DataContext is ChannelCategory expandedCategory && expandedCategory.IsExpanded;
        var endpoint = previousContainer?.TranslatePoint(new Point(0, 0), ChannelList);
        // Only animate when the header ended within 1 px of where it started, otherwise the two
        // slices would not line up.
        if (oldSnapshot != null && previousContainer != null &&
            Math.Abs(endpoint!.Value.Y - previousY!.Value) < 1)
        {
            // A running animation for this category that can continue needs no new capture.
            if (CategoryAnimation.Resume(stableBounds, expanded)) return;
            PinIndicator.PrepareSnapshot(ChannelList, this);
            // The end state is captured from ChannelList, while the first snapshot came from
            // BrowseArea, and both are cut to the same stable band.
            BitmapSource endpointSurface = CategoryTransition.Capture(ChannelList, listBounds, surface);
            BitmapSource newSnapshot = CategoryTransition.Slice(endpointSurface, stableBounds);
            if (expanded)
                stableHeight = MeasureCategoryReveal(previousContainer, category.Count, stableBounds.Height);
            CategoryAnimation.Start(oldSnapshot, newSnapshot, stableBounds, expanded, stableHeight);
        }
        else CategoryAnimation.Stop();
    }
}

/// <summary>One channel's remembered user state.</summary>
public sealed record ChannelPreference(string Name, string Group, string EpgId, bool Favorite, string FavoriteGroup, string[]? TopCategories = null);

/// <summary>One remembered playlist.</summary>
public sealed record PlaylistPreference(string Id, string Name, ChannelPreference[] Channels, string[]? PinnedCategories = null, Dictionary<string, string>? CategoryNames = null);
