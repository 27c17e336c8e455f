/*
 * Shows up to four live stream tiles in one WPF surface: a clipped canvas stage above a 52-pixel
 * footer of buttons. The tiles are placed by MultiViewLayout and moved between rectangles by an
 * eased animation driven by rendering frames. Adding, replacing, restarting, removing and
 * finishing tiles run one at a time behind the changes semaphore, while audio switching has its
 * own semaphore and leaves at most the chosen tile audible. A 250 ms timer refreshes the tiles,
 * the button states and the information panels placed under two side-by-side tiles. Group
 * recording keeps one current session plus the sessions still registering with the host, and
 * blocks adding, removing and layout changes while it is active.
 */
using Galvato.Core;
using LibVLCSharp.Shared;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Galvato.App;

public sealed class MultiViewSurface : Grid
{
    private readonly MainWindow host;
    /// <summary>
    /// Every tile and information panel is a child of this canvas and is positioned with
    /// Canvas.Left/Top plus an explicit Width/Height.
    /// </summary>
    private readonly Canvas stage = new() { ClipToBounds = true };
    private readonly List<MultiViewTile> tiles = [];
    /// <summary>
    /// Started on Loaded and stopped on Unloaded and in FinishAsync; each tick refreshes tiles,
    /// controls and information panels.
    /// </summary>
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Serializes changes to the tile list (add, replace, restart, remove, finish), so list
    /// membership cannot change in the middle of one of these operations.
    /// </summary>
    private readonly SemaphoreSlim changes = new(1, 1);
    /// <summary>
    /// Kept separate from changes so that switching audio never waits behind a stream that is still
    /// starting.
    /// </summary>
    private readonly SemaphoreSlim audioChanges = new(1, 1);
    /// <summary>
    /// Engines whose PlayAsync is in flight. RemoveAsync and FinishAsync call StopAsync on these
    /// before they wait on changes, because the start that holds the semaphore belongs to one of
    /// them.
    /// </summary>
    private readonly HashSet<PlaybackController> startingPlayback = [];
    private readonly TextBlock status = new() { FontSize = 12, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new(12, 0, 8, 0) };
    private readonly Button add;
    private readonly Button layout;
    private readonly Button groupRecord;
    private readonly Button cinemaButton;
    private readonly Button fullscreenButton;
    private readonly Grid footer = new();
    /// <summary>
    /// Set once by FinishAsync; guarded operations re-check it after each await and return without
    /// touching the tiles.
    /// </summary>
    private bool ended;
    internal MultiViewTile? FullscreenTile { get; private set; }
    private bool floatingLayout;
    private bool floatingInformation = true;
    private bool miniLayout;
    private bool draggable;
    private Button popoutButton;
    /// <summary>
    /// Preferred height for a given width: the layout gets the width minus the 8-pixel margin on
    /// each side, then a fixed 68 is added, plus 196 when the information band is shown. For
    /// example, a width of 816 asks the layout about 800.
    /// </summary>
    internal double FloatingHeight(double width) => 68 + MultiViewLayout.HeightForWidth(tiles.Count, Math.Max(1, width - 16), arrangement) + (FloatingInformationVisible ? 196 : 0);
    /// <summary>
    /// Same as FloatingHeight, but always uses the Rows arrangement and never adds the information
    /// band.
    /// </summary>
    internal double MiniHeight(double width) => 68 + MultiViewLayout.HeightForWidth(tiles.Count, Math.Max(1, width - 16), MultiViewArrangement.Rows);

    /// <summary>
    /// The information band only counts toward size in floating layout, with the panels switched
    /// on, exactly two tiles, and any arrangement except Rows.
    /// </summary>
    private bool FloatingInformationVisible => floatingLayout && floatingInformation && tiles.Count == 2 && arrangement != MultiViewArrangement.Rows;

    /// <summary>
    /// FloatingHeight depends on this flag, so listeners are told the preferred size changed before
    /// the tiles are rearranged without animation.
    /// </summary>
    internal void SetFloatingLayout(bool value)
    {
        floatingLayout = value;
        PreferredSizeChanged?.Invoke();
        ArrangeTiles(false);
    }

    public event Action? PreferredSizeChanged;

    public IReadOnlyList<MultiViewTile> Tiles => tiles;
    private MultiViewArrangement arrangement;
    /// <summary>
    /// Start and end rectangles for each tile while an animation runs; empty otherwise.
    /// UpdateInformation hides the panels while it is non-empty.
    /// </summary>
    private (MultiViewTile Tile, Rect From, Rect To)[] transitions = [];
    /// <summary>
    /// Null until the first rendering frame of a transition, so the 260 ms clock starts at the
    /// first frame actually drawn.
    /// </summary>
    private TimeSpan? transitionStarted;
    /// <summary>
    /// Set while ApplyTransition runs, so a rendering callback that arrives during its layout pass
    /// returns instead of nesting a second application.
    /// </summary>
    private bool applyingTransition;
    internal MultiViewArrangement Arrangement => arrangement;
    private readonly Dictionary<MultiViewTile, MultiViewInformation> information = [];
    public event Func<Task>? ExitRequested;
    public event Action? CinemaRequested;
    public event Action? PopoutRequested;
    public event Action? FullscreenRequested;

    // Group recording
    private sealed class GroupRecordingSession(MultiViewCapture capture)
    {
        /// <summary>
        /// The capture handed to the host; it is stopped by StopGroupRecording and exported
        /// directly if registration fails before an id is known.
        /// </summary>
        public MultiViewCapture Capture { get; } = capture;
        /// <summary>
        /// Null until the host's registration callback supplies it; until then the session cannot
        /// be handed to FinishMultiViewCapture.
        /// </summary>
        public string? Id { get; set; }
        /// <summary>
        /// Records a stop requested before registration finished, so the registration callback can
        /// stop the session again once the id arrives.
        /// </summary>
        public bool Stopped { get; set; }
        /// <summary>
        /// Completed in the finally block of ToggleGroupRecordingAsync; continuations run
        /// asynchronously, so awaiters in FinishGroupRecordingsAsync do not run inline inside
        /// TrySetResult.
        /// </summary>
        public TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    /// <summary>
    /// The active group session; while it is non-null, adding streams, changing the layout and
    /// removing tiles are refused.
    /// </summary>
    private GroupRecordingSession? groupCapture;
    /// <summary>
    /// Sessions whose host registration is still being awaited; FinishGroupRecordingsAsync waits
    /// for each one's Ready task.
    /// </summary>
    private readonly HashSet<GroupRecordingSession> preparingGroupRecordings = [];

    /// <summary>
    /// Row 0 holds the stage and row 1 the footer. The footer has three columns: the status text on
    /// the left, the stream and recording buttons centered, and the view buttons on the right.
    /// </summary>
    public MultiViewSurface(MainWindow host, MultiViewTile initial)
    {
        this.host = host;
        Background = new SolidColorBrush(Color.FromRgb(24, 24, 26));
        RowDefinitions.Add(new RowDefinition());
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(52) });
        Children.Add(stage);
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetRow(footer, 1);
        Children.Add(footer);
        footer.Children.Add(this.status);
        StackPanel centerButtons = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        add = MultiViewTile.Icon("MultiView", "Stream hinzufügen", BeginChoose);
        centerButtons.Children.Add(add);
        layout = MultiViewTile.Icon("Grid", "Anordnung ändern", ShowLayouts);
        centerButtons.Children.Add(layout);
        groupRecord = MultiViewTile.Icon("Record", "Multi-View aufnehmen", async () => await ToggleGroupRecordingAsync());
        centerButtons.Children.Add(groupRecord);
        centerButtons.Children.Add(MultiViewTile.Icon("Close", "Alle Streams beenden", async () => await host.ClosePlayerAsync()));
        Grid.SetColumn(centerButtons, 1);
        footer.Children.Add(centerButtons);
        StackPanel rightButtons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 10, 0) };
        Grid.SetColumn(rightButtons, 2);
        footer.Children.Add(rightButtons);
        cinemaButton = MultiViewTile.Icon("Cinema", "Kinomodus", () => CinemaRequested?.Invoke());
        rightButtons.Children.Add(cinemaButton);
        popoutButton = MultiViewTile.Icon("Popout", "Gemeinsamer Pop-out", () => PopoutRequested?.Invoke());
        rightButtons.Children.Add(popoutButton);
        fullscreenButton = MultiViewTile.Icon("Fullscreen", "Vollbild", () => FullscreenRequested?.Invoke());
        rightButtons.Children.Add(fullscreenButton);
        // The first tile starts audible only if its own volume is above zero; tiles added later
        // always start muted.
        Attach(initial);
        initial.SetAudible(initial.Volume > 0);
        // Rearranged without animation on resize, and not at all once ended, since FinishAsync has
        // cleared the tiles.
        stage.SizeChanged += (_, _) => { if (!ended) ArrangeTiles(false); };
        refresh.Tick += (_, _) =>
        {
            // A group capture that ended on its own is noticed here, at most 250 ms late, and
            // cleaned up like a manual stop.
            if (groupCapture is { Capture.Ended: true } session)
                StopGroupRecording(session);
            foreach (MultiViewTile tile in tiles)
            {
                // The volume limit is reapplied on every tick, so changing the host's boost
                // setting takes effect without re-attaching the tiles.
                tile.SetVolumeLimit(host.ExperimentalVolumeBoost ? 600 : 200);
                tile.Refresh();
            }
            UpdateControls();
            UpdateInformation();
        };
        Loaded += (_, _) =>
        {
            // The overlays are resumed on load because SuspendVideos or a fullscreen tile may have
            // left them suspended.
            refresh.Start();
            foreach (MultiViewTile tile in tiles)
                tile.Video.ResumeOverlay();
        };
        // Finishing the transition here detaches the Rendering handler, so no animation keeps
        // running while the surface is unloaded.
        Unloaded += (_, _) => { refresh.Stop(); FinishTransition(); };
    }
    /// <summary>
    /// The surface clips to rounded 9.5-pixel corners, except when one tile fills the surface in
    /// fullscreen.
    /// </summary>
    protected override Geometry GetLayoutClip(Size layoutSlotSize) => new RectangleGeometry(new Rect(RenderSize), FullscreenTile == null ? 9.5 : 0, FullscreenTile == null ? 9.5 : 0);

    /// <summary>
    /// Adds the tile to the list and the stage and wires its events, but does not arrange; callers
    /// run ArrangeTiles afterwards.
    /// </summary>
    private void Attach(MultiViewTile tile)
    {
        tiles.Add(tile);
        stage.Children.Add(tile);
        // Uses the stored draggable flag so a tile added after UpdateDisplayMode gets the same
        // drag setting as the others.
        tile.Overlay.AllowDrag = draggable;
        PreferredSizeChanged?.Invoke();
        tile.SetVolumeLimit(host.ExperimentalVolumeBoost ? 600 : 200);
        tile.Overlay.VideoDoubleClick += (_, _) => host.ToggleMultiViewTileFullscreen(tile);
        tile.Overlay.VideoDrag += (_, e) => host.DragMultiView(e);
        tile.FullscreenRequested += host.ToggleMultiViewTileFullscreen;
        tile.Overlay.PreviewKeyDown += (_, e) =>
        {
            // Escape typed in the volume input box is left to that box instead of leaving
            // fullscreen.
            if (e.Key == Key.Escape && Keyboard.FocusedElement is TextBox { Tag: "VolumeInput" }) return;
            if (FullscreenTile != null && e.Key is Key.Escape or Key.F11)
            {
                host.ExitMultiViewTileFullscreen();
                e.Handled = true;
            }
        };
        tile.AudioRequested += SelectAudio;
        tile.RemoveRequested += async t => await RemoveAsync(t);
        tile.RestartRequested += async t => await RestartAsync(t);
        // The tile may have been removed or the surface ended before this event is handled, so
        // membership is checked before recording is toggled; the tile is refreshed either way.
        tile.RecordRequested += async t =>
        {
            try
            {
                if (!ended && tiles.Contains(t))
                    await host.ToggleMultiViewRecordingAsync(t);
                t.Refresh();
            }
            catch (Exception error)
            {
                // The message of an InvalidDataException is shown as is; any other failure shows a
                // generic message.
                status.Text = Loc.T(error is InvalidDataException ? error.Message : "Aufnahme konnte nicht gestartet werden.");
            }
        };
    }

    /// <summary>
    /// async void entry point for the tile's AudioRequested event; every exception is caught here,
    /// because one escaping an async void method could not be observed by any caller.
    /// </summary>
    public async void SelectAudio(MultiViewTile selected)
    {
        try { await SelectAudioAsync(selected); }
        catch { status.Text = Loc.T("Tonwechsel konnte nicht abgeschlossen werden."); }
    }

    /// <summary>
    /// With enable null the selected tile's audibility is toggled; true returns early if it is
    /// already audible. Example: A is audible and playing and B is selected. Every other tile is
    /// muted, then A's volume is awaited down to 0, and only then is B set to its own volume, so
    /// the two never play at once.
    /// </summary>
    public async Task SelectAudioAsync(MultiViewTile selected, bool? enable = null)
    {
        await audioChanges.WaitAsync();
        try
        {
            if (ended || !tiles.Contains(selected) || (enable == true && selected.Audible)) return;
            bool audible = enable ?? !selected.Audible;
            MultiViewTile[] others = [.. tiles.Where(t => t != selected)];
            // Only tiles that were audible and in an active engine state need their volume lowered
            // and awaited; the others are only flagged inaudible.
            MultiViewTile[] previous = [.. others.Where(t => t.Audible && !t.Stopped && t.Engine.Snapshot.State is VLCState.Buffering or VLCState.Playing or VLCState.Paused)];
            foreach (MultiViewTile tile in others)
                tile.SetAudible(false);
            await Task.WhenAll(previous.Select(t => t.Engine.SetVolumeAndWaitAsync(0)));
            // The tile may have been removed during the await, so membership and ended are checked
            // again.
            if (!ended && tiles.Contains(selected))
            {
                selected.SetAudible(audible);
                // Buffering is not in this list, so a tile that is still buffering only gets its
                // audible flag here.
                if (!selected.Stopped && selected.Engine.Snapshot.State is VLCState.Playing or VLCState.Paused)
                    await selected.Engine.SetVolumeAndWaitAsync(audible ? selected.Volume : 0);
            }
        }
        finally { audioChanges.Release(); }
    }

    /// <summary>
    /// Group recording stays enabled while a session runs so it can be stopped. To start one, at
    /// least two tiles must all be running, in the Playing state and ready to record.
    /// </summary>
    private void UpdateControls()
    {
        add.IsEnabled = tiles.Count < 4 && groupCapture == null;
        layout.IsEnabled = groupCapture == null;
        groupRecord.IsEnabled = groupCapture != null || (tiles.Count > 1 && tiles.All(t => !t.Stopped && t.Engine.Snapshot.State == VLCState.Playing && t.Engine.RecordingReady));
        ((VideoIcon)groupRecord.Content).Kind = groupCapture == null ? "Record" : "Stop";
        ((VideoIcon)groupRecord.Content).Foreground = groupCapture == null ? Brushes.White : Brushes.OrangeRed;
        groupRecord.ToolTip = UiText.O(groupCapture == null ? "Multi-View aufnehmen" : "Multi-View-Aufnahme stoppen");
    }

    /// <summary>
    /// A mini layout forces the Rows arrangement in ArrangeTiles; mini or floating makes the tiles
    /// draggable, including tiles attached later.
    /// </summary>
    internal void UpdateDisplayMode(bool fullscreen, bool cinema, bool mini = false, bool floating = false)
    {
        miniLayout = mini;
        draggable = mini || floating;
        popoutButton.ToolTip = UiText.O(floating ? "Pop-out schließen und zurückholen" : "Gemeinsamer Pop-out");
        AutomationProperties.SetName(popoutButton, Loc.T(popoutButton.ToolTip as string));
        foreach (MultiViewTile tile in tiles)
            tile.Overlay.AllowDrag = mini || floating;
        cinemaButton.ToolTip = UiText.O(cinema ? "Kinomodus verlassen" : "Kinomodus");
        fullscreenButton.ToolTip = UiText.O(fullscreen ? "Vollbild verlassen" : "Vollbild");
        ((VideoIcon)fullscreenButton.Content).Kind = fullscreen ? "ExitFullscreen" : "Fullscreen";
    }

    /// <summary>
    /// Applies the same limits as AddAsync, so no selection is started that AddAsync would reject.
    /// </summary>
    public void BeginChoose()
    {
        if (!ended && tiles.Count < 4 && groupCapture == null)
            host.BeginMultiViewSelection();
    }

    /// <summary>
    /// Computes each tile's target rectangle and either snaps to it or animates from the current
    /// rectangle over the next frames. A zero-sized stage is skipped, because the layout needs a
    /// real area.
    /// </summary>
    public void ArrangeTiles(bool animated)
    {
        if (stage.ActualWidth <= 0 || stage.ActualHeight <= 0) return;
        if (FullscreenTile is MultiViewTile full)
        {
            // A fullscreen tile is placed over the whole stage at once. Any running animation is
            // dropped, and the hidden tiles keep their old positions.
            CompositionTarget.Rendering -= RenderTransition;
            Rect target = new(0, 0, stage.ActualWidth, stage.ActualHeight);
            transitions = [(full, target, target)];
            FinishTransition();
            return;
        }
        // Example: on a 1000×600 stage with the information band showing, the layout gets 984×388
        // (600 - 16 - 196), and every rectangle is then shifted by 8 for the margin.
        double internalHeight = Math.Max(1, stage.ActualHeight - 16 - (FloatingInformationVisible ? 196 : 0));
        MultiViewRect[] bounds = MultiViewLayout.Arrange(tiles.Count, Math.Max(1, stage.ActualWidth - 16), internalHeight, miniLayout ? MultiViewArrangement.Rows : arrangement);
        // The handler is detached before transitions is replaced, so a running animation cannot
        // apply the new list with the old start time.
        CompositionTarget.Rendering -= RenderTransition;
        transitions = [.. tiles.Select((tile, i) =>
        {
            Rect to = new(bounds[i].X + 8, bounds[i].Y + 8, bounds[i].Width, bounds[i].Height);
            // A tile that has never been placed has NaN size or position, so it starts at its
            // target and appears without moving.
            Rect from = double.IsFinite(tile.Width) && double.IsFinite(Canvas.GetLeft(tile)) ? new(Canvas.GetLeft(tile), Canvas.GetTop(tile), tile.Width, tile.Height) : to;
            return (tile, from, to);
        })];
        if (!animated || transitions.All(t => t.From == t.To))
        {
            FinishTransition();
            return;
        }
        // Called while transitions is non-empty, so the information panels hide for the duration
        // of the animation.
        UpdateInformation();
        foreach (MultiViewTile tile in tiles)
            tile.BeginTransition();
        // Reset so the next frame starts a new 260 ms clock rather than continuing the old one.
        transitionStarted = null;
        CompositionTarget.Rendering += RenderTransition;
    }

    /// <summary>
    /// Runs once per WPF frame. Example: 130 ms in, raw is 0.5 and the cubic ease-out gives 1 -
    /// 0.5³ = 0.875. Once raw reaches 1, the transition is finished.
    /// </summary>
    private void RenderTransition(object? sender, EventArgs e)
    {
        if (applyingTransition) return;
        var rendering = (RenderingEventArgs)e;
        transitionStarted ??= rendering.RenderingTime;
        double raw = Math.Clamp((rendering.RenderingTime - transitionStarted.Value).TotalMilliseconds / 260, 0, 1);
        ApplyTransition(1 - Math.Pow(1 - raw, 3));
        if (raw >= 1) FinishTransition();
    }

    /// <summary>
    /// Interpolates each tile linearly between its start and end rectangles. The native video
    /// layout is deferred while sizes change and completed in finally even if a step throws;
    /// afterwards each tile's output is synchronized with its engine.
    /// </summary>
    private void ApplyTransition(double progress, bool immediate = true)
    {
        applyingTransition = true;
        NativeVideoLayout[] deferred = [.. transitions.Select(t => t.Tile.Video.DeferLayout())];
        try
        {
            foreach (var (tile, from, to) in transitions)
            {
                Canvas.SetLeft(tile, from.X + (to.X - from.X) * progress);
                Canvas.SetTop(tile, from.Y + (to.Y - from.Y) * progress);
                tile.Width = from.Width + (to.Width - from.Width) * progress;
                tile.Height = from.Height + (to.Height - from.Height) * progress;
            }
            // During an animation the layout pass is forced in the same frame; FinishTransition
            // passes false and leaves the pass to WPF.
            if (immediate) stage.UpdateLayout();
        }
        finally
        {
            NativeVideoLayout.Complete(deferred);
            applyingTransition = false;
        }
        foreach (var (tile, _, _) in transitions)
            tile.Video.SynchronizeOutput(tile.Engine);
    }

    /// <summary>
    /// Snaps every tile to its end rectangle, clears the list and ends each tile's transition. With
    /// no transitions it only ends the tile transitions and refreshes the panels.
    /// </summary>
    private void FinishTransition()
    {
        CompositionTarget.Rendering -= RenderTransition;
        ApplyTransition(1, false);
        transitions = [];
        foreach (MultiViewTile tile in tiles)
            tile.EndTransition();
        UpdateInformation();
    }

    private void ShowLayouts()
    {
        // The menu lists the four arrangements; choosing one rearranges with animation and raises
        // PreferredSizeChanged, because the floating height depends on the arrangement.
        ContextMenu menu = new() { PlacementTarget = layout, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, MaxHeight = 320 };
        MultiViewTile.StyleMenu(menu);
        foreach ((MultiViewArrangement value, string text) in new[] { (MultiViewArrangement.Grid, "Raster"), (MultiViewArrangement.Columns, "Nebeneinander"), (MultiViewArrangement.Rows, "Untereinander"), (MultiViewArrangement.Focus, "Ein großes Bild") })
        {
            MenuItem item = new() { Header = UiText.O(text), IsCheckable = true, IsChecked = arrangement == value };
            item.Click += (_, _) => { arrangement = value; PreferredSizeChanged?.Invoke(); ArrangeTiles(true); };
            menu.Items.Add(item);
        }
        if (tiles.Count > 1)
        {
            menu.Items.Add(new Separator());
            MenuItem swap = new() { Header = UiText.O("Positionen wechseln") };
            // Rotates the first tile to the end: A, B, C becomes B, C, A, and the tiles animate to
            // their new slots.
            swap.Click += (_, _) => { MultiViewTile first = tiles[0]; tiles.RemoveAt(0); tiles.Add(first); ArrangeTiles(true); };
            menu.Items.Add(swap);
        }
        if (floatingLayout && tiles.Count == 2)
        {
            menu.Items.Add(new Separator());
            MenuItem info = new() { Header = UiText.O("Senderinformationen"), IsCheckable = true, IsChecked = floatingInformation };
            // The panels can only be toggled when FloatingInformationVisible could hold: floating
            // layout with exactly two tiles.
            info.Click += (_, _) => { floatingInformation = info.IsChecked; PreferredSizeChanged?.Invoke(); ArrangeTiles(false); };
            menu.Items.Add(info);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Validation runs twice because creating the engine is awaited on the thread pool, and the
    /// surface may end, start a group recording or change its streams meanwhile. Only sources of
    /// tiles that are still running count against the new one. The engine is muted before it is
    /// attached.
    /// </summary>
    public async Task AddAsync(PlaylistEntry source, Channel channel, bool headless = false, Action<PlaybackController>? configure = null)
    {
        await changes.WaitAsync();
        try
        {
            if (ended || groupCapture != null) return;
            string? error = host.ValidateMultiViewConnection(source, tiles.Where(t => !t.Stopped).Select(t => t.Source));
            // When validation passes but four tiles already exist, the four-stream message is
            // shown.
            if (tiles.Count >= 4 || error != null)
            {
                status.Text = Loc.T(error ?? "Höchstens vier Streams möglich.");
                return;
            }
            PlaybackController engine = await Task.Run(() => new PlaybackController(headless));
            configure?.Invoke(engine);
            engine.SetVolume(0);
            if (ended || groupCapture != null)
            {
                await engine.DisposeAsync();
                return;
            }
            error = host.ValidateMultiViewConnection(source, tiles.Where(t => !t.Stopped).Select(t => t.Source));
            if (error != null)
            {
                status.Text = Loc.T(error);
                await engine.DisposeAsync();
                return;
            }
            MultiViewTile tile = new(source, channel, engine, 80);
            Attach(tile);
            tile.SetAudible(false);
            host.EndMultiViewSelection();
            ArrangeTiles(true); status.Text = "";
            // Tracked while starting, so RemoveAsync or FinishAsync can stop this engine without
            // waiting for changes. If the start fails, the engine is stopped and the tile stays in
            // place, marked stopped and showing an error.
            startingPlayback.Add(engine);
            try { await engine.PlayAsync(channel, host.NetworkCacheMs, true, null, default, true); }
            catch { await engine.StopAsync(); tile.Stopped = true; tile.ShowError("Stream konnte nicht gestartet werden."); }
            finally { startingPlayback.Remove(engine); }
            UpdateControls();
        }
        finally { changes.Release(); }
    }

    /// <summary>
    /// A tile being recorded, or part of a group recording, cannot change channel. The new source
    /// is validated against the other running tiles but not against the tile's own current one.
    /// </summary>
    public async Task ReplaceAsync(MultiViewTile tile, PlaylistEntry source, Channel channel)
    {
        await changes.WaitAsync();
        try
        {
            if (ended || !tiles.Contains(tile)) return;
            if (groupCapture != null || tile.RecordingPending || tile.RecordingId != null)
            {
                status.Text = Loc.T("Zuerst die Aufnahme dieses Streams stoppen.");
                return;
            }
            string? error = host.ValidateMultiViewConnection(source, tiles.Where(t => t != tile && !t.Stopped).Select(t => t.Source));
            if (error != null)
            {
                status.Text = Loc.T(error);
                return;
            }
            tile.ChangeChannel(source, channel);
            status.Text = "";
            startingPlayback.Add(tile.Engine);
            try { await tile.Engine.PlayAsync(channel, host.NetworkCacheMs, true, null, default, true); }
            catch { await tile.Engine.StopAsync(); tile.Stopped = true; tile.ShowError("Stream konnte nicht gestartet werden."); }
            finally { startingPlayback.Remove(tile.Engine); }
            UpdateControls();
        }
        finally { changes.Release(); }
    }

    /// <summary>
    /// Restarts the tile's current channel after validating it against the other running tiles; a
    /// failure leaves the tile stopped with an error, like AddAsync.
    /// </summary>
    private async Task RestartAsync(MultiViewTile tile)
    {
        await changes.WaitAsync();
        try
        {
            if (ended || groupCapture != null || !tiles.Contains(tile)) return;
            string? error = host.ValidateMultiViewConnection(tile.Source, tiles.Where(t => t != tile && !t.Stopped).Select(t => t.Source));
            if (error != null)
            {
                status.Text = Loc.T(error);
                return;
            }
            tile.PreparePlayback();
            startingPlayback.Add(tile.Engine);
            try { await tile.Engine.PlayAsync(tile.Channel, host.NetworkCacheMs, true, null, default, true); }
            catch { await tile.Engine.StopAsync(); tile.Stopped = true; tile.ShowError("Stream konnte nicht gestartet werden."); }
            finally { startingPlayback.Remove(tile.Engine); }
        }
        finally { changes.Release(); }
    }

    /// <summary>
    /// Removing the last tile, or a tile that leaves one behind, asks the host to exit instead. A
    /// starting engine is stopped before waiting on changes, because its start may be what holds
    /// the semaphore.
    /// </summary>
    public async Task RemoveAsync(MultiViewTile tile)
    {
        if (groupCapture != null)
        {
            status.Text = Loc.T("Zuerst die Multi-View-Aufnahme stoppen.");
            return;
        }
        if (tiles.Count == 1) { await RequestExitAsync(); return; }
        if (startingPlayback.Contains(tile.Engine)) tile.Engine.StopAsync();
        await changes.WaitAsync();
        try
        {
            if (ended || groupCapture != null || !tiles.Contains(tile)) return;
            if (FullscreenTile != null) host.ExitMultiViewTileFullscreen();
            FinishTransition();
            // The tile leaves the list before any await, so operations queued behind this one no
            // longer find it.
            tiles.Remove(tile);
            PreferredSizeChanged?.Invoke();
            RemoveInformation(tile);
            await host.FinishMultiViewRecordingsAsync(tile);
            bool audible = tile.Audible;
            tile.Detach(false);
            stage.Children.Remove(tile);
            await tile.Engine.DisposeAsync();
            tile.Video.Dispose();
            // If the removed tile had audio, the new first tile inherits it, so sound is not lost.
            if (audible) tiles[0].SetAudible(true);
            ArrangeTiles(true);
            UpdateControls();
        }
        finally { changes.Release(); }
        // Checked after changes is released: a handler that awaits FinishAsync needs the same
        // non-reentrant semaphore.
        if (!ended && tiles.Count == 1) await RequestExitAsync();
    }

    /// <summary>
    /// With no subscriber this yields a completed task; with several, only the last handler's task
    /// is awaited.
    /// </summary>
    private Task RequestExitAsync() => ExitRequested?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Null leaves fullscreen. The other tiles are hidden (kept in layout) with their overlays
    /// suspended, the footer row collapses to 0, and a layout pass runs before ArrangeTiles so it
    /// reads the new stage size.
    /// </summary>
    internal void SetFullscreenTile(MultiViewTile? selected)
    {
        if (selected != null && (ended || !tiles.Contains(selected))) return;
        FinishTransition();
        FullscreenTile = selected;
        foreach (MultiViewTile tile in tiles)
        {
            bool visible = selected == null || tile == selected;
            if (!visible) tile.Video.SuspendOverlay();
            tile.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            tile.SetFullscreen(tile == selected);
        }
        footer.Visibility = selected == null ? Visibility.Visible : Visibility.Collapsed;
        RowDefinitions[1].Height = new GridLength(selected == null ? 52 : 0);
        InvalidateArrange();
        UpdateLayout();
        ArrangeTiles(false);
    }

    public void SuspendVideos()
    {
        foreach (MultiViewTile tile in tiles)
            tile.Video.SuspendOverlay();
    }
    /// <summary>
    /// The fullscreen tile, otherwise the audible tile, otherwise the first tile; null only when no
    /// tiles remain.
    /// </summary>
    private MultiViewTile? ControlledTile => FullscreenTile ?? tiles.FirstOrDefault(t => t.Audible) ?? tiles.FirstOrDefault();
    public void SetSelectedVolume(int value) => ControlledTile?.SetVolume(value);
    public Task ToggleSelectedPlaybackAsync() => ControlledTile?.TogglePlaybackAsync() ?? Task.CompletedTask;
    public async Task ToggleSelectedRecordingAsync()
    {
        if (!ended && ControlledTile is { } tile)
            await host.ToggleMultiViewRecordingAsync(tile);
    }
    public void ResumeVideos()
    {
        foreach (MultiViewTile tile in tiles)
            tile.Video.ResumeOverlay();
    }

    /// <summary>
    /// Sets ended first, so operations queued on changes return as soon as they acquire it.
    /// Recording shutdown starts before the wait. With keepOne, the audible or first tile is
    /// detached for reuse without disposal and returned; all other tiles have their engine and
    /// video disposed.
    /// </summary>
    public async Task<MultiViewTile?> FinishAsync(bool keepOne)
    {
        ended = true;
        FinishTransition();
        refresh.Stop();
        // Stopping starting engines without waiting lets an in-flight start release changes
        // sooner.
        foreach (PlaybackController engine in startingPlayback) engine.StopAsync();
        Task finishingGroup = FinishGroupRecordingsAsync();
        Task finishingTiles = Task.WhenAll(tiles.Select(t => host.FinishMultiViewRecordingsAsync(t)));
        await changes.WaitAsync();
        try
        {
            await finishingGroup;
            await finishingTiles;
            MultiViewTile? keep = keepOne ? tiles.FirstOrDefault(t => t.Audible) ?? tiles.FirstOrDefault() : null;
            foreach (MultiViewTile tile in tiles)
            {
                RemoveInformation(tile);
                tile.Detach(tile == keep);
                if (tile != keep)
                {
                    await tile.Engine.DisposeAsync();
                    tile.Video.Dispose();
                }
            }
            stage.Children.Clear();
            tiles.Clear();
            return keep;
        }
        finally { changes.Release(); }
    }

    /// <summary>
    /// Panels show only with exactly two tiles, not in Rows, mini or fullscreen, not during an
    /// animation, and in floating layout only when switched on. Example: a tile at top 8 with
    /// height 380 on a 600-high stage gives top 400 and height min(184, 192) = 184.
    /// </summary>
    private void UpdateInformation()
    {
        bool visible = !ended && !miniLayout && FullscreenTile == null && tiles.Count == 2 && arrangement != MultiViewArrangement.Rows && transitions.Length == 0 && (!floatingLayout || floatingInformation);
        foreach (MultiViewTile tile in tiles)
        {
            double top = Canvas.GetTop(tile) + tile.Height + 12;
            double height = Math.Min(184, stage.ActualHeight - top - 8);
            // A panel needs at least 100 pixels of height and a tile at least 240 wide; NaN
            // positions of unplaced tiles fail the finiteness test.
            bool show = visible && double.IsFinite(top) && height >= 100 && tile.Width >= 240;
            if (!information.TryGetValue(tile, out MultiViewInformation? content))
            {
                // Panels are created lazily the first time they can show; afterwards they are
                // collapsed rather than removed, until RemoveInformation.
                if (!show) continue;
                content = new MultiViewInformation(host, tile);
                information[tile] = content;
                stage.Children.Add(content);
            }
            content.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
            {
                Canvas.SetLeft(content, Canvas.GetLeft(tile));
                Canvas.SetTop(content, top);
                content.Width = tile.Width;
                content.Height = height;
                content.Refresh();
            }
        }
    }

    /// <summary>
    /// Disposes the tile's panel and takes it off the stage; nothing happens if the tile never had
    /// one.
    /// </summary>
    private void RemoveInformation(MultiViewTile tile)
    {
        if (!information.Remove(tile, out MultiViewInformation? content)) return;
        content.Dispose();
        stage.Children.Remove(content);
    }

    // Group recording
    private void StopGroupRecording(GroupRecordingSession session)
    {
        // May run more than once for the same session (timer, registration callback, shutdown).
        // The controls are only reset while this session is still the current one, and the host is
        // only told once an id exists.
        session.Stopped = true;
        session.Capture.Stop();
        if (ReferenceEquals(groupCapture, session))
        {
            groupCapture = null;
            status.Text = "";
            foreach (MultiViewTile t in tiles) t.GroupedRecording = false;
            UpdateControls();
        }
        if (session.Id is { } id) host.FinishMultiViewCapture(id, session.Capture);
    }

    /// <summary>
    /// Finds the session by id, first as the current one, then among those still registering;
    /// returns false when no session has that id.
    /// </summary>
    internal bool StopRecording(string id)
    {
        GroupRecordingSession? session = groupCapture?.Id == id ? groupCapture
            : preparingGroupRecordings.FirstOrDefault(s => s.Id == id);
        if (session == null) return false;
        StopGroupRecording(session);
        return true;
    }

    /// <summary>
    /// Stops the current and every registering session, then waits for each registering one's
    /// Ready, so no registration is still running when tiles are disposed.
    /// </summary>
    private async Task FinishGroupRecordingsAsync()
    {
        if (groupCapture is { } session) StopGroupRecording(session);
        GroupRecordingSession[] preparing = [.. preparingGroupRecordings];
        foreach (var captureSession in preparing) StopGroupRecording(captureSession);
        await Task.WhenAll(preparing.Select(s => s.Ready.Task));
    }

    private async Task ToggleGroupRecordingAsync()
    {
        if (groupCapture is { } current)
        {
            StopGroupRecording(current);
            return;
        }
        // A group recording needs at least two tiles. The session becomes current and registering
        // before the await, so the controls lock at once.
        if (ended || tiles.Count < 2) return;
        GroupRecordingSession? session = null;
        try
        {
            session = new GroupRecordingSession(host.CreateMultiViewCapture(tiles, arrangement));
            groupCapture = session;
            preparingGroupRecordings.Add(session);
            status.Text = Loc.T("● Aufnahme · Alle Tonspuren");
            foreach (MultiViewTile t in tiles) t.GroupedRecording = true;
            UpdateControls();
            await host.RegisterMultiViewCaptureAsync(session.Capture, id =>
            {
                session.Id = id;
                // A stop or finish requested before the id arrived could not reach the host, so
                // the session is stopped again now that it has an id.
                if (session.Stopped || ended) StopGroupRecording(session);
            });
        }
        catch (Exception error)
        {
            if (session != null)
            {
                StopGroupRecording(session);
                // A session that failed before getting an id was never handed to the host, so its
                // capture is exported directly and any error from that export is ignored.
                if (session.Id == null)
                    try { await session.Capture.ExportAsync(); } catch { }
            }
            status.Text = Loc.T(error is InvalidDataException ? error.Message : "Multi-View-Aufnahme konnte nicht gestartet werden.");
        }
        finally
        {
            // Always leaves the registering set and completes Ready, so FinishGroupRecordingsAsync
            // never waits forever.
            if (session != null)
            {
                preparingGroupRecordings.Remove(session);
                session.Ready.TrySetResult();
            }
        }
    }
}
