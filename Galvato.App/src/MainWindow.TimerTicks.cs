/*
 * Runs the window's recurring timer work and a few window events, and declares static fields,
 * settings and nested records used elsewhere in MainWindow. The experience tick is the main loop:
 * it checks parked playback, runs background booking, refreshes recording controls, returns to
 * live after a time-shift error, and enforces the sleep timer. Other ticks expire history and
 * refresh programme views, reload the EPG, refresh due playlists, save state, or hide notices and
 * fullscreen controls. The save and volume-notice handlers stop their own timers first, so each
 * start gives one run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Galvato.Core;
using LibVLCSharp.Shared;

namespace Galvato.App;

public partial class MainWindow : Window
{
    private void OnExperienceTimerTick(object sender, EventArgs e)
    {
        // Once closing, the timer stops itself so no later tick touches a window being torn down.
        if (closing) { experienceTimer.Stop(); return; }
        ObserveParkedPlayback();
        // Called without awaiting, so the tick returns without waiting for booking work.
        BackgroundBookingLoopAsync();
        UpdateRecordingControls();
        if (timeShift?.Error is not null) ReturnToLiveAsync();
        if (sleepDeadline is not null) UpdateSleepButton();
        // Sleep stops in the first matching case: the deadline, a TickCount64 value in
        // milliseconds, has passed; the sleep programme has ended; or sleep-after-media is set and
        // expected on-demand playback or expected parked media has reached VLC's Ended state.
        if (sleepDeadline is { } deadline && Environment.TickCount64 >= deadline)
        {
            StopForSleep();
        }
        else if (SleepProgrammeEnded()) StopForSleep();
     else if (sleepAfterMedia && ((expectingPlayback && currentOnDemand is not null
    && playback?.Snapshot.State == VLCState.Ended)
    || parkedPlayback is { Expected: true, Media: not null, Engine.Snapshot.State: VLCState.Ended }))
            StopForSleep();
    }

    private bool IsUnusedPlaylistId(string id) => !Playlists.Any(playlist => playlist.Id == id);

    private async Task<LibraryState> LoadLibraryAsync()
    {
        // The store is read only after the backup recovery task completes.
        await backupRecovery;
        return await store.LoadAsync();
    }

    private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e) => MoveMiniPlayer(default);

    private async void OnUpdateTimerTick(object sender, EventArgs e) => await CheckUpdatesAsync(false);

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        NativeTheme.Apply(this);
        NativeFullscreen.DisableTransitions(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    private void OnFullscreenControlsTimerTick(object sender, EventArgs e) => HideFullscreenControls();

    private void OnVolumeNoticeTimerTick(object sender, EventArgs e)
    {
        volumeNoticeTimer.Stop();
        OverlayNoticeTransition.Hide(VolumeNotice, UpdateOverlayHeading);
    }

    private async void OnProgrammeTimerTick(object sender, EventArgs e)
    {
        ExpireHistory();
        ChannelPresentation.Refresh();
        UpdateProgrammeSummary();
        await RefreshProgrammeSearchAsync(false);
    }

    private async void OnEpgRefreshTimerTick(object sender, EventArgs e)
    {
        // Skips the reload while an EPG load or import still holds a cancellation source, or while
        // closing.
        if (epgCancellation is null && importCancellation is null && !closing)
            await LoadEpgAsync(true);
    }

    private async void OnPlaylistRefreshTimerTick(object sender, EventArgs e) => await RefreshDuePlaylistsAsync();

    private async void OnSaveTimerTick(object sender, EventArgs e)
    {
        // Stopping first means the save runs once per timer start rather than on every interval.
        saveTimer.Stop();
        await SaveAsync();
    }

    /// <summary>
    /// Any change to CinemaSidebarProgress, including an animated one, re-runs LayoutCinemaSidebar
    /// through the metadata callback.
    /// </summary>
    private static readonly DependencyProperty CinemaSidebarProgressProperty = DependencyProperty.Register(
        nameof(CinemaSidebarProgress), typeof(double), typeof(MainWindow),
        new PropertyMetadata(0d, static (owner, _) => ((MainWindow)owner).LayoutCinemaSidebar()));
    /// <summary>
    /// Keyed weakly by the groups dictionary instance, so cached entries go away with that
    /// dictionary; the bool key picks one of two cached entry tasks.
    /// </summary>
    private static readonly ConditionalWeakTable<Dictionary<string, Channel[]>,
        Dictionary<bool, Task<CountryEntry[]>>> countryEntryCache = new();

    private sealed record BrowserIndex(Channel[] Channels, int Available, Dictionary<string, Channel[]> Groups)
    {
        public string[]? Pins { get; set; }
        public CategoryChannelPin[]? ChannelPins { get; set; }
        public Task<object[]>? CollapsedRows { get; set; }
    }

    private sealed record CachedBrowserIndex(Channel[] Channels, Channel[] CategoryChannels,
        bool Hide, bool Bundle, HashSet<string> Favorites, IReadOnlyDictionary<string, string> Groups,
        int AliasVersion, Task<BrowserIndex> Result);

    private sealed record CountryIndex(Channel[] Source, int AliasVersion,
        Task<Dictionary<string, Channel[]>> Groups)
    {
        /// <summary>
        /// Caches one selection task per ordinal key for this source and alias version.
        /// </summary>
        public Dictionary<string, Task<Channel[]>> Selections { get; } =
            new(StringComparer.Ordinal);
    }

    private sealed record CountryEntry(string? Code, string Name, int Count)
    {
        /// <summary>
        /// For example, Count 1234 in an en-US culture gives the translated name followed by two
        /// spaces and "(1,234)".
        /// </summary>
        public string Label => Loc.T(Name) + "  (" + Count.ToString("N0", Loc.Culture) + ")";
        /// <summary>
        /// A null Code falls back to the WorldGlobe application resource instead of a country flag.
        /// </summary>
        public ImageSource? Flag => Code is null
            ? (ImageSource)Application.Current.FindResource("WorldGlobe")
            : CountryFlags.Get(Code);
    }

    private static readonly DependencyPropertyDescriptor PlaylistMenuOpenState =
        DependencyPropertyDescriptor.FromProperty(ContextMenu.IsOpenProperty,
            typeof(ContextMenu));

    public static TimeSpan? LibraryPreloadDelay { get; set; } = TimeSpan.FromSeconds(6);

    private static readonly ScaleTransform LargeOverlay = CreateLargeOverlay();

    public static TimeSpan? PanePreparationDelay { get; set; } = TimeSpan.FromSeconds(2.5);

    private static readonly DependencyPropertyDescriptor StatusTextProperty =
        DependencyPropertyDescriptor.FromProperty(
            TextBlock.TextProperty, typeof(TextBlock));

    /// <summary>
    /// Sleep timer choices, in minutes.
    /// </summary>
    public static readonly int[] SleepMinutes = [15, 30, 45, 60, 90, 120];
}
