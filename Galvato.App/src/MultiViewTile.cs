/*
 * Shows one stream as a tile in a multi-view grid: a black video view whose content is a gesture
 * overlay holding a status message, an auto-hiding control bar and a short-lived volume notice.
 * Pause, stop and track changes go straight to the PlaybackController. Removal, recording, audio
 * focus, fullscreen and restart are raised as events for the owner to handle. Refresh reads the
 * engine snapshot to update icons, the record button and the status text, and stops streams that
 * end or fail on their own. A generation counter, bumped by PreparePlayback, lets a stop that
 * finishes late ignore a channel change or restart made while it awaited.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Galvato.Core;
using LibVLCSharp.Shared;

namespace Galvato.App;

public sealed class MultiViewTile : Border
{
    private readonly Grid controls;
    private readonly TextBlock message;
    private readonly TextBlock name;
    private readonly CountryFlagImage flag;
    private readonly Button pause;
    private readonly Button record;
    private readonly Button speaker;
    private readonly Button stop;
    private readonly Button tracks;
    private readonly Button more;
    private readonly Button fullscreen;
    /// <summary>
    /// Set only by SetFullscreen; the actions menu reads it to pick the label of its fullscreen
    /// entry.
    /// </summary>
    private bool singleFullscreen;
    private readonly VolumeSlider volume;
    /// <summary>
    /// Restarted by ShowControls; each tick collapses the controls unless the pointer, keyboard
    /// focus or an open menu keeps them.
    /// </summary>
    private readonly DispatcherTimer hide;
    /// <summary>
    /// Holds the menu most recently built by BuildActionsMenu or OpenTracks, so Detach and the hide
    /// logic can check or close whichever one is showing.
    /// </summary>
    private ContextMenu? menu;
    /// <summary>
    /// Refresh shows this text instead of the playback state until errorUntil, a TickCount64 value
    /// in milliseconds, has passed.
    /// </summary>
    private string? actionError = "";
    private long errorUntil;
    /// <summary>
    /// True while StopEndedStreamAsync awaits, so repeated Refresh calls on an ended stream start
    /// only one stop.
    /// </summary>
    private bool stopping;
    /// <summary>
    /// Captured before each awaited stop and compared afterwards; PreparePlayback increments it, so
    /// results for an older stream are dropped.
    /// </summary>
    private int playbackGeneration;
    private readonly Grid videoBody;
    private readonly Border volumeNotice;
    private readonly TextBlock volumeNoticeText;
    private readonly DispatcherTimer volumeNoticeTimer;
    /// <summary>
    /// The bar's entry and the entry in the latest actions menu, kept so UpdateVolumeFeedback can
    /// rewrite both after the wheel or a slider moves the volume.
    /// </summary>
    private TextBox? volumeEntry, overflowVolumeEntry;
    /// <summary>
    /// Carries wheel delta that has not yet reached a full 120-unit notch, from one wheel event to
    /// the next.
    /// </summary>
    private int wheelRemainder;
    public PlaylistEntry Source { get; private set; }
    public Channel Channel { get; private set; }
    public PlaybackController Engine { get; }
    public BlackVideoView Video { get; }
    public VideoGestureSurface Overlay { get; }
    public int Volume { get; private set; }
    public bool Audible { get; private set; }
    /// <summary>
    /// When true, the play control asks the owner to restart through RestartRequested instead of
    /// pausing the engine.
    /// </summary>
    public bool Stopped { get; set; }
    public bool GroupedRecording { get; set; }
    public string? RecordingId { get; set; }
    public bool RecordingPending { get; set; }
    public event Action<MultiViewTile>? AudioRequested, RemoveRequested, RecordRequested, RestartRequested, FullscreenRequested;

    internal bool Transitioning { get; private set; }
    public string PlaylistId => Source.Id;

    /// <summary>
    /// A tile of the multi-view. A video view handed over from the single player keeps its player;
    /// otherwise a new view shows the engine's player. The overlay over the video carries the
    /// state text, the volume notice and the controls, which hide three seconds after the last
    /// activity.
    /// </summary>
    public MultiViewTile(PlaylistEntry source, Channel channel, PlaybackController engine, int volume, BlackVideoView? video = null, int maximumVolume = 200)
    {
        Source = source;
        Channel = channel;
        Engine = engine;
        Volume = volume;
        Background = Brushes.Black;
        SetResourceReference(BorderBrushProperty, "Outline");
        BorderThickness = new(1);
        CornerRadius = new(10);
        ClipToBounds = true;
        // Only a newly created view gets the engine's player, and a headless engine leaves it with
        // none; a handed-over view keeps the player it already has.
        Video = video ?? new BlackVideoView { MediaPlayer = engine.Headless ? null : engine.Player };
        Video.Background = Brushes.Black;
        Video.Visibility = Visibility.Visible;
        Video.CornerRadius = 9.5;
        Overlay = new VideoGestureSurface { Background = Brushes.Transparent, Focusable = true, FocusVisualStyle = null };
        // Making the overlay the view's content draws the message, controls and notice on top of
        // the video.
        Video.Content = Overlay;
        videoBody = new Grid();
        videoBody.Children.Add(Video);
        Child = videoBody;

        message = new TextBlock { Foreground = Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new(12), IsHitTestVisible = false };
        Overlay.Children.Add(message);

        // Controls: flag, name and remove button along the top; transport, volume and menus along
        // the bottom, each on a dark band so they stay readable over bright video.
        controls = new Grid { Visibility = Visibility.Collapsed };
        controls.RowDefinitions.Add(new() { Height = GridLength.Auto });
        controls.RowDefinitions.Add(new());
        controls.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var band = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0));
        var top = new DockPanel { Background = band, LastChildFill = true };
        // The remove button is docked right before the flag and name are added, so the name, as
        // the last and filling child, takes the remaining width and trims with an ellipsis.
        var remove = Icon("Close", "Stream entfernen", OnRemove);
        DockPanel.SetDock(remove, Dock.Right);
        top.Children.Add(remove);
        flag = new CountryFlagImage { Height = 14, Margin = new(10, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        top.Children.Add(flag);
        name = new TextBlock { Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) };
        top.Children.Add(name);
        controls.Children.Add(top);
        var bottom = new DockPanel { Background = band, LastChildFill = false };
        Grid.SetRow(bottom, 2);
        pause = Icon("Pause", "Pause", OnTogglePlayback);
        stop = Icon("Stop", "Stream stoppen", OnStop);
        record = Icon("Record", "Stream aufnehmen", OnRecord);
        speaker = Icon("Mute", "Diesen Stream hören", OnAudio);
        // Value is set here, before ValueChanged is attached below, so building the slider neither
        // sets engine volume nor shows the volume notice.
        this.volume = new VolumeSlider { Minimum = 0, Maximum = maximumVolume, Value = volume, Width = 90, VerticalAlignment = VerticalAlignment.Center };
        this.volume.SetResourceReference(StyleProperty, "WhiteVolumeSlider");
        AutomationProperties.SetName(this.volume, Loc.T("Lautstärke dieses Streams"));
        this.volume.ValueChanged += OnVolumeChanged;
        tracks = Icon("Tracks", "Tonspuren und Untertitel", OpenTracks);
        more = Icon("More", "Weitere Aktionen", OpenActions);
        fullscreen = Icon("Fullscreen", "Stream im Vollbild", OnFullscreen);
        foreach (var left in new UIElement[] { pause, stop, record, speaker, this.volume, CreateVolumeEntry() })
            bottom.Children.Add(left);
        // Right-docked children stack inward from the right edge, so fullscreen ends up outermost,
        // then more, then tracks.
        foreach (var right in new UIElement[] { fullscreen, more, tracks })
        {
            DockPanel.SetDock(right, Dock.Right);
            bottom.Children.Add(right);
        }
        controls.Children.Add(bottom);
        Overlay.Children.Add(controls);

        volumeNoticeText = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold };
        volumeNotice = new Border { Background = new SolidColorBrush(Color.FromArgb(190, 0, 0, 0)), CornerRadius = new(6), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        volumeNoticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // Needs volumeNotice, its text and the timer to exist, which is why it runs only after all
        // three are created.
        InitializeVolumeNotice();
        hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        hide.Tick += OnHideTick;

        Overlay.MouseMove += OnPointerMoved;
        Overlay.MouseLeave += OnPointerLeft;
        Overlay.MouseWheel += OnVolumeWheel;
        Overlay.NativePointerMoved += OnActivity;
        Overlay.GotKeyboardFocus += OnFocusEntered;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // ChangeChannel resets playback state and fills the name, flag and loading text; Refresh
        // then replaces the text with whatever the engine snapshot reports.
        ChangeChannel(source, channel);
        Refresh();
    }

    /// <summary>
    /// Builds the icon buttons used by the tile; the label serves as both tooltip and automation
    /// name, and the action runs on each click.
    /// </summary>
    internal static Button Icon(string kind, string label, Action action)
    {
        var button = new Button
        {
            Content = new VideoIcon { Kind = kind, Width = 22, Height = 22, Foreground = Brushes.White }, Width = 34, Height = 34, Padding = new(4),
            ToolTip = UiText.O(label), Margin = new(2, 0, 2, 0)
        };
        button.SetResourceReference(StyleProperty, "VideoButton");
        AutomationProperties.SetName(button, Loc.T(label));
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// A muted tile sends 0 to the engine but keeps Volume, so turning audio back on restores the
    /// earlier level.
    /// </summary>
    public void SetAudible(bool audible)
    {
        Audible = audible;
        Engine.SetVolume(audible ? Volume : 0);
        ((VideoIcon)speaker.Content).Kind = audible ? "Speaker" : "Mute";
        speaker.Opacity = audible ? 1 : .55;
        speaker.ToolTip = UiText.O(audible ? "Ton stummschalten" : "Diesen Stream hören");
    }

    /// <summary>
    /// Clamps to the slider's range, e.g. 250 with a maximum of 200 gives 200; the slider's
    /// ValueChanged then updates Volume, engine and feedback, and no event is raised when the value
    /// is unchanged.
    /// </summary>
    public void SetVolume(int value) => volume.Value = Math.Clamp(value, 0, volume.Maximum);
    /// <summary>
    /// Lowering Maximum below the current value makes the slider coerce its value, which can raise
    /// ValueChanged and so change Volume.
    /// </summary>
    internal void SetVolumeLimit(int maximum) => volume.Maximum = maximum;

    /// <summary>
    /// Fullscreen drops the border and rounded corners of both the tile and the video view; leaving
    /// it restores 1 px, 10 and 9.5.
    /// </summary>
    internal void SetFullscreen(bool value)
    {
        singleFullscreen = value;
        var label = value ? "Zurück zur Multi-View · Esc" : "Stream im Vollbild";
        fullscreen.ToolTip = UiText.O(label);
        AutomationProperties.SetName(fullscreen, Loc.T(label));
        ((VideoIcon)fullscreen.Content).Kind = value ? "ExitFullscreen" : "Fullscreen";
        BorderThickness = new(value ? 0 : 1);
        CornerRadius = new(value ? 0 : 10);
        Video.CornerRadius = value ? 0 : 9.5;
    }

    /// <summary>
    /// PreparePlayback runs first so a stop still awaiting for the previous channel sees a changed
    /// generation and leaves the new state alone.
    /// </summary>
    internal void ChangeChannel(PlaylistEntry source, Channel channel)
    {
        Source = source;
        Channel = channel;
        PreparePlayback();
        var display = ChannelCountries.Display(channel.Name, channel.Group);
        name.Text = Loc.T(display.Display.TrimStart('|', ' '));
        name.ToolTip = UiText.O($"{source.Name} · {channel.Name}");
        flag.Source = CountryFlags.Get(display.Code);
        flag.Visibility = flag.Source is null ? Visibility.Collapsed : Visibility.Visible;
        message.Text = Loc.T("Stream wird geladen …");
    }

    /// <summary>
    /// Clearing errorUntil to 0 makes the next Refresh show the playback state right away instead
    /// of a leftover error.
    /// </summary>
    internal void PreparePlayback()
    {
        ++playbackGeneration;
        Stopped = false;
        stopping = false;
        actionError = null;
        errorUntil = 0;
    }

    /// <summary>
    /// Idempotent; clears the black backgrounds and border and suspends the overlay, and
    /// EndTransition restores them, including the themed border brush.
    /// </summary>
    internal void BeginTransition()
    {
        if (Transitioning) return;
        Transitioning = true;
        Background = Brushes.Transparent;
        BorderBrush = Brushes.Transparent;
        Video.Background = Brushes.Transparent;
        Video.SuspendOverlay();
    }

    internal void EndTransition()
    {
        if (!Transitioning) return;
        Transitioning = false;
        Background = Brushes.Black;
        SetResourceReference(BorderBrushProperty, "Outline");
        Video.Background = Brushes.Black;
        Video.ResumeOverlay();
    }

    /// <summary>
    /// Checked in order: a grouped recording blocks the action, a stopped tile asks the owner to
    /// restart, and otherwise the engine pauses through RunAsync, which turns a failure into an
    /// on-screen error.
    /// </summary>
    public Task TogglePlaybackAsync()
    {
        if (GroupedRecording)
        {
            ShowError("Zuerst die Multi-View-Aufnahme stoppen.");
            return Task.CompletedTask;
        }
        if (Stopped)
        {
            RestartRequested?.Invoke(this);
            return Task.CompletedTask;
        }
        return RunAsync(Engine.PauseAsync);
    }

    /// <summary>
    /// Refuses while a recording is pending, running or grouped. RunAsync swallows a failing
    /// StopAsync, so Stopped is still set afterwards unless the generation changed during the
    /// await.
    /// </summary>
    private async Task StopPlaybackAsync()
    {
        if (RecordingPending || RecordingId is not null || GroupedRecording)
        {
            ShowError("Zuerst die Aufnahme stoppen.");
            return;
        }
        var generation = playbackGeneration;
        await RunAsync(Engine.StopAsync);
        if (generation != playbackGeneration) return;
        Stopped = true;
        Refresh();
    }

    private void OpenActions() => BuildActionsMenu().IsOpen = true;

    private ContextMenu BuildActionsMenu()
    {
        // Height is the work area minus 80, kept between 120 and 420: a 1040 px work area gives
        // 420, a 160 px one gives 120.
        menu = new() { PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, MaxHeight = Math.Max(120, Math.Min(420, SystemParameters.WorkArea.Height - 80)) };
        StyleMenu(menu);
        // Stopped takes priority, so a stopped tile offers a start even if the last snapshot says
        // paused.
        Add(Stopped ? "Stream starten" : Engine.Snapshot.State == VLCState.Paused ? "Fortsetzen" : "Pause", async () => await TogglePlaybackAsync());
        Add("Stream stoppen", async () => await StopPlaybackAsync());
        Add(Audible ? "Ton stummschalten" : "Diesen Stream hören", () => AudioRequested?.Invoke(this));
        // Two-way binding to the bar slider makes both move together, and every change goes
        // through the bar slider's OnVolumeChanged.
        var level = new VolumeSlider { Minimum = 0, Maximum = volume.Maximum, Width = 160, Height = 32 };
        level.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new System.Windows.Data.Binding("Value") { Source = volume, Mode = System.Windows.Data.BindingMode.TwoWay });
        AutomationProperties.SetName(level, Loc.T("Lautstärke dieses Streams"));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(level);
        // Each menu build creates a new entry and replaces overflowVolumeEntry with it.
        row.Children.Add(CreateVolumeEntry(false));
        // StaysOpenOnClick keeps the menu open while the user drags the slider or types a value.
        menu.Items.Add(new MenuItem { Header = UiText.O(row), StaysOpenOnClick = true });
        Add("Tonspuren und Untertitel", OpenTracks);
        Add(singleFullscreen ? "Zurück zur Multi-View" : "Stream im Vollbild", () => FullscreenRequested?.Invoke(this));
        Add(RecordingPending || RecordingId is not null ? "Aufnahme stoppen" : "Stream aufnehmen", () => RecordRequested?.Invoke(this));
        Add("Stream entfernen", () => RemoveRequested?.Invoke(this));
        return menu;
    }

    /// <summary>
    /// Stopping before starting restarts the full three-second countdown on every activity.
    /// </summary>
    public void ShowControls()
    {
        controls.Visibility = Visibility.Visible;
        Overlay.Cursor = Cursors.Arrow;
        hide.Stop(); hide.Start();
    }

    /// <summary>
    /// The error stays up for 5000 ms, because Refresh keeps preferring it until errorUntil passes.
    /// </summary>
    public void ShowError(string text)
    {
        actionError = text;
        errorUntil = Environment.TickCount64 + 5_000;
        message.Text = Loc.T(text);
        ShowControls();
    }

    public void Refresh()
    {
        // All fields below come from this single snapshot, so the icons and text match one engine
        // state.
        var snapshot = Engine.Snapshot;
        ((VideoIcon)pause.Content).Kind = snapshot.State == VLCState.Paused || Stopped ? "Play" : "Pause";
        var rec = RecordingPending || RecordingId is not null;
        ((VideoIcon)record.Content).Kind = rec ? "Stop" : "Record";
        ((VideoIcon)record.Content).Foreground = rec ? Brushes.OrangeRed : Brushes.White;
        record.ToolTip = UiText.O(rec ? "Aufnahme stoppen" : "Stream aufnehmen");
        // Stopping an active or pending recording is always possible; starting one needs a
        // playing, not-stopped stream and an engine that reports recording as ready.
        record.IsEnabled = rec || (!Stopped && snapshot.State == VLCState.Playing && Engine.RecordingReady);
        var display = ChannelCountries.Display(Channel.Name, Channel.Group);
        name.Text = Loc.T((rec ? "● REC · " : "") + display.Display.TrimStart('|', ' '));
        // Text priority: an unexpired error, then stopped, then ended or error, then opening or
        // buffering, then a percentage (no decimals) while playing with initial buffering under
        // 100; otherwise the message is empty.
        message.Text = Loc.T(Environment.TickCount64 < errorUntil ? actionError :
            Stopped ? "Wiedergabe gestoppt" :
            snapshot.State is VLCState.Ended or VLCState.Error ? "Stream beendet. Erneut starten." :
            snapshot.State is VLCState.Opening or VLCState.Buffering ? "Stream wird geladen …" :
            snapshot.State == VLCState.Playing && snapshot.InitialBuffering < 100 ? $"Stream wird gepuffert … {snapshot.InitialBuffering:0} %" : "");
        // A stream that ended or failed by itself is stopped here; the stopping flag keeps later
        // Refresh calls from starting a second stop before this one finishes.
        if (!Stopped && !stopping && snapshot.State is VLCState.Ended or VLCState.Error) StopEndedStreamAsync();
    }

    private async Task StopEndedStreamAsync()
    {
        var generation = playbackGeneration;
        stopping = true;
        try
        {
            await Engine.StopAsync();
            // A changed generation means a new stream started during the await, so the tile is not
            // marked stopped and no error is shown.
            if (generation != playbackGeneration) return;
            Stopped = true;
            ShowError("Stream beendet. Erneut starten.");
        }
        catch
        {
            if (generation == playbackGeneration) ShowError("Stream konnte nicht beendet werden.");
        }
        finally
        {
            // When the generation changed, PreparePlayback has already cleared stopping for the
            // new stream, so it is left alone.
            if (generation == playbackGeneration) stopping = false;
        }
    }

    /// <summary>
    /// Every failure of the wrapped action becomes the same five-second on-screen error instead of
    /// an exception.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch { ShowError("Wiedergabeaktion fehlgeschlagen."); }
    }

    /// <summary>
    /// The menu is anchored on the speaker button; the subtitle "off" entry uses id -1 and is
    /// checked when the current subtitle id is negative.
    /// </summary>
    private async void OpenTracks()
    {
        try
        {
            var choices = await Engine.GetTracksAsync();
            menu = new() { PlacementTarget = speaker, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, MaxHeight = Math.Max(120, Math.Min(400, SystemParameters.WorkArea.Height - 80)) };
            StyleMenu(menu);
            foreach (var track in choices.Audio) TrackItem(track.Name, track.Id, false, track.Id == choices.AudioId);
            menu.Items.Add(new Separator());
            TrackItem("Untertitel aus", -1, true, choices.SubtitleId < 0);
            foreach (var track in choices.Subtitles) TrackItem(track.Name, track.Id, true, track.Id == choices.SubtitleId);
            menu.IsOpen = true;
        }
        catch { ShowError("Spuren konnten nicht gelesen werden."); }
    }

    /// <summary>
    /// With keepVideo the view is removed from this tile with its player still set, so another host
    /// can take it over; otherwise only the player is detached. Transitioning is cleared without
    /// restoring the black backgrounds.
    /// </summary>
    public void Detach(bool keepVideo = false)
    {
        hide.Stop();
        volumeNoticeTimer.Stop();
        if (menu is not null) menu.IsOpen = false;
        Video.SuspendOverlay();
        Transitioning = false;
        if (keepVideo)
        {
            Video.Content = null;
            videoBody.Children.Remove(Video);
            Video.Visibility = Visibility.Visible;
            return;
        }
        Video.MediaPlayer = null;
    }

    /// <summary>
    /// Added after the controls, so the notice is drawn above them; the tick stops the timer,
    /// making each notice a single 1.5-second showing.
    /// </summary>
    private void InitializeVolumeNotice()
    {
        volumeNotice.Child = volumeNoticeText;
        Overlay.Children.Add(volumeNotice);
        volumeNoticeTimer.Tick += (_, _) => { volumeNoticeTimer.Stop(); OverlayNoticeTransition.Hide(volumeNotice, null); };
    }

    /// <summary>
    /// The entry on the video uses white text for the dark band, the menu entry uses the themed
    /// Text brush. Enter commits and then clearing focus commits the rewritten text again, which
    /// gives the same value; Escape restores the text first, so the commit on focus loss leaves
    /// Volume unchanged.
    /// </summary>
    private StackPanel CreateVolumeEntry(bool onVideo = true)
    {
        var entry = new TextBox
        {
            Text = Volume.ToString(System.Globalization.CultureInfo.CurrentCulture), Tag = "VolumeInput", Width = 32,
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            BorderThickness = new(0), Background = Brushes.Transparent, Padding = new(0), TextAlignment = TextAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        var suffix = new TextBlock { Text = Loc.T("%"), FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new(3, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        if (onVideo)
        {
            volumeEntry = entry;
            entry.Foreground = suffix.Foreground = entry.CaretBrush = Brushes.White;
        }
        else
        {
            overflowVolumeEntry = entry;
            entry.SetResourceReference(Control.ForegroundProperty, "Text");
            suffix.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        }
        AutomationProperties.SetName(entry, Loc.T("Lautstärke in Prozent"));
        entry.PreviewKeyDown += (_, arguments) =>
        {
            if (arguments.Key == Key.Enter)
            {
                CommitVolume(entry);
                Keyboard.ClearFocus();
                arguments.Handled = true;
                return;
            }
            if (arguments.Key == Key.Escape)
            {
                entry.Text = Volume.ToString(System.Globalization.CultureInfo.CurrentCulture);
                Keyboard.ClearFocus();
                arguments.Handled = true;
            }
        };
        entry.LostKeyboardFocus += (_, _) => CommitVolume(entry);
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Children = { entry, suffix }
        };
    }

    /// <summary>
    /// Trims spaces and one trailing percent sign: " 85 % " becomes 85. "300" with a maximum of 200
    /// becomes 200 and "-5" becomes 0; unparsable text keeps Volume, and the entry is rewritten
    /// with it either way.
    /// </summary>
    private void CommitVolume(TextBox entry)
    {
        if (int.TryParse(entry.Text.Trim().TrimEnd('%').Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.CurrentCulture, out var requested)) SetVolume(requested);
        entry.Text = Volume.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// One notch is 120 units and snaps to a multiple of 5: at 47, one notch up gives floor(9.4)+1
    /// = 10, so 50, and one notch down gives ceil(9.4)-1 = 9, so 45. Two deltas of 60 give one
    /// step; integer division truncates toward zero, so opposite deltas cancel.
    /// </summary>
    private void AdjustVolume(int delta)
    {
        wheelRemainder += delta;
        var steps = wheelRemainder / 120;
        wheelRemainder %= 120;
        if (steps == 0) return;
        var mark = steps > 0 ? Math.Floor(Volume / 5.0) : Math.Ceiling(Volume / 5.0);
        SetVolume((int)(mark + steps) * 5);
        // Called directly so the notice appears even at 0 or the maximum, where SetVolume changes
        // nothing and ValueChanged does not fire.
        UpdateVolumeFeedback();
    }

    private void UpdateVolumeFeedback()
    {
        foreach (var entry in new[] { volumeEntry, overflowVolumeEntry })
        {
            // An entry that has keyboard focus is skipped, so text being typed is not overwritten.
            if (entry is not null && !entry.IsKeyboardFocusWithin)
                entry.Text = Volume.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }
        UpdateVolumeNoticeLayout();
        OverlayNoticeTransition.Show(volumeNotice);
        volumeNoticeTimer.Stop();
        volumeNoticeTimer.Start();
        ShowControls();
    }

    private void UpdateVolumeNoticeLayout()
    {
        // Sizes are tiered by tile size: a 200x100 tile shows only the number at font 12, with a
        // top margin of 30 and a right margin of 46.
        volumeNoticeText.Text = Loc.T(ActualWidth < 240 ? $"{Volume:N0} %" : $"Lautstärke: {Volume:N0} %");
        volumeNoticeText.FontSize = ActualHeight < 130 ? 12 : ActualWidth < 300 ? 14 : 18;
        volumeNotice.Margin = new(12, ActualHeight < 90 ? 8 : ActualHeight < 130 ? 30 : 48, ActualHeight is >= 90 and < 130 ? 46 : 12, 0);
        volumeNotice.Padding = new(12, ActualHeight < 130 ? 2 : 8, 12, ActualHeight < 130 ? 2 : 8);
    }

    internal static void StyleMenu(ContextMenu menu) => ChoiceMenu.Style(menu);

private void OnRemove() => RemoveRequested?.Invoke(this);

private async void OnTogglePlayback()
{
    // Same checks in the same order as TogglePlaybackAsync, as an async void click handler.
    if (GroupedRecording) ShowError("Zuerst die Multi-View-Aufnahme stoppen.");
    else if (Stopped) RestartRequested?.Invoke(this);
    else await RunAsync(Engine.PauseAsync);
}

private async void OnStop() => await StopPlaybackAsync();

private void OnAudio() => AudioRequested?.Invoke(this);

private void OnVolumeChanged(object _, RoutedPropertyChangedEventArgs<double> arguments)
{
    // Truncates the slider value, e.g. 57.8 gives 57; the engine receives it only while the tile
    // is audible.
    Volume = (int)arguments.NewValue;
    if (Audible) Engine.SetVolume(Volume);
    UpdateVolumeFeedback();
}

private void OnRecord() => RecordRequested?.Invoke(this);

private void OnFullscreen() => FullscreenRequested?.Invoke(this);

/// <summary>
/// Marked handled so the wheel changes volume instead of scrolling an enclosing container.
/// </summary>
private void OnVolumeWheel(object _, MouseWheelEventArgs arguments) { AdjustVolume(arguments.Delta); arguments.Handled = true; }

private void OnPointerMoved(object? _, MouseEventArgs _1) => ShowControls();

private void OnActivity(object? _, EventArgs _1) => ShowControls();

private void OnFocusEntered(object? _, KeyboardFocusChangedEventArgs _1) => ShowControls();

private void OnPointerLeft(object? _, MouseEventArgs _1)
{
    // Leaving hides the controls at once unless a menu is open or the overlay holds keyboard
    // focus.
    if (menu?.IsOpen != true && !Overlay.IsKeyboardFocusWithin) controls.Visibility = Visibility.Collapsed;
}

private void OnHideTick(object? _, EventArgs _1)
{
    // When the controls are kept visible, the timer keeps running and checks again on each
    // three-second tick.
    if (controls.IsMouseOver || controls.IsKeyboardFocusWithin || menu?.IsOpen == true) return;
    controls.Visibility = Visibility.Collapsed;
    hide.Stop();
}

/// <summary>
/// Unloading stops both timers; Loaded resumes the overlay, which Detach and BeginTransition
/// suspend.
/// </summary>
private void OnUnloaded(object _, RoutedEventArgs _1) { hide.Stop(); volumeNoticeTimer.Stop(); }

private void OnLoaded(object _, RoutedEventArgs _1) => Video.ResumeOverlay();

/// <summary>
/// Adds to the menu field, so it is only called while BuildActionsMenu has just created that menu.
/// </summary>
private void Add(string text, Action action)
{
    var item = new MenuItem { Header = UiText.O(text) };
    item.Click += (_, _) => action();
    menu!.Items.Add(item);
}

private void TrackItem(string title, int id, bool subtitle, bool selected)
{
    // IsCheckable lets WPF toggle the check mark locally on click, while the engine call runs
    // through RunAsync and reports failures as an error.
    var item = new MenuItem { Header = UiText.O(title), IsCheckable = true, IsChecked = selected };
    item.Click += async (_, _) => await RunAsync(() => Engine.SetTrackAsync(id, subtitle));
    menu!.Items.Add(item);
}
}
