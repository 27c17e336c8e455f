/*
 * Handles single-stream playback in the main window. It starts a live channel or on-demand item,
 * turns a periodic player snapshot into status text and button state, and stops or closes playback
 * sessions; it also lays out the empty-player welcome panel and handles the sidebar list. Starts
 * and stops share two counters, playbackSessionRequest and switchGeneration. Each stop or newer
 * start increments them, so an older start that resumes after an await sees a mismatch and returns
 * without touching the UI. Playback_Tick reads flags that the start path sets (switching,
 * expectingPlayback, connectingSince), and ClosePlaybackSessionsAsync serializes teardown through
 * the playbackSessionChanges semaphore.
 */
using Galvato.Core;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Shell = System.Windows.Shell;

namespace Galvato.App;

public partial class MainWindow : Window
{
	/// <summary>
	/// Routes the request before doing any work. In multi-view selection mode a live channel is
	/// added as a tile, and in an open multi-view it replaces the selected tile. On-demand playback
	/// first closes the multi-view. Otherwise it runs the single-player start sequence, guarded by
	/// the request number and the switch generation.
	/// </summary>
	private async Task PlayChannelCoreAsync(Channel? channel, OnDemandPlayback? onDemand, int request, System.Threading.CancellationToken token, bool keepCurrentView)
	{
		// StopCurrentAsync and ClosePlaybackSessionsAsync increment playbackSessionRequest, so a
		// start that was superseded before it got here exits at once.
		if (closing || closingPlayer || request != playbackSessionRequest) return;
		if (SelectingMultiViewStream && channel is not null && onDemand is null)
		{
			await AddSelectedMultiViewStreamAsync(channel);
			return;
		}
		if (multiView is not null && onDemand is null)
		{
			if (channel is not null) await ReplaceSelectedMultiViewStreamAsync(channel);
			return;
		}
		if (multiView is not null || changingMultiView) await CloseMultiViewAsync(true);
		if (channel is null)
		{
			Status.Text = Loc.T("Bitte zuerst einen Sender auswählen.");
			return;
		}
		// ResolveVariant can yield null, in which case the start ends silently at the next check.
		if (onDemand is null) channel = ResolveVariant(channel);
		if (channel is null) return;
		if (playback is null)
		{
			Status.Text = Loc.T("Die Videoengine ist noch nicht bereit.");
			return;
		}
		// Captured before the await so that a stop which bumps switchGeneration while time-shift
		// is stopping abandons this start.
		var preparingGeneration = switchGeneration;
		await StopTimeShiftAsync();
		if (closing || closingPlayer || request != playbackSessionRequest || preparingGeneration != switchGeneration) return;
		ResetCatchup();
		CaptureOnDemandPosition();
		CancelNextEpisode();
		HideSeekNotice();
		ResetVideoFeedback();
		VodControls.Reset();
		pendingPause = null;
		currentOnDemand = onDemand;
		activePlaybackIsVod = onDemand is not null;
		vodPlayerWide = onDemand is not null;
		// The resume key is PlaylistId + "/" + MediaId; for example playlist "p1" and media "42"
		// read vodProgress["p1/42"]. It is null for live channels or unrecorded media.
		resumePosition = onDemand is null ? null : vodProgress.GetValueOrDefault(onDemand.PlaylistId + "/" + onDemand.MediaId)?.PositionMs;
		VodControls.IsOnDemand = onDemand is not null;
		FavoriteButton.Visibility = FavoriteVisibility(onDemand is not null);
		if (onDemand is null) ApplyDisplayLayout(fullscreen, cinema);
		// Each await below compares against this value, so only the newest start may update
		// status, record the media start or clear switching.
		var generation = ++switchGeneration;
		playing = channel;
		PlayerNav.IsEnabled = true;
		BeginPlaybackObservation();
		playingProfileId = onDemand?.PlaylistId ?? activeId;
		switching = true;
		expectingPlayback = true;
		connectingSince = DateTime.UtcNow;
		var display = onDemand is null ? ChannelCountries.Display(channel.Name, channel.Group) : OnDemandCountries.Display(channel.Name, channel.Group);
		NowPlaying.Text = Loc.T(display.Item2.TrimStart('|', ' '));
		NowPlayingFlag.Source = CountryFlags.Get(display.Code);
		NowPlayingFlag.Visibility = NowPlayingFlag.Source is null ? Visibility.Collapsed : Visibility.Visible;
		StreamInfo.Text = Loc.T("Stream-Informationen werden ermittelt …");
		NowPlaying.ToolTip = UiText.O(channel.Name + "\n" + channel.Group);
		PlaybackStatus.ToolTip = UiText.O(channel.Group);
		TransitionText.Text = MediaLoadingText(onDemand);
		TransitionCover.Visibility = Visibility.Visible;
		// The button briefly gets the play label and then the pause label further down; the tick
		// later replaces it with the observed state through SetTransportState.
		PlayButton.Content = UiText.O("▶ Abspielen");
		ShowPlaybackStatus(true);
		PlaybackStatus.Text = Loc.T("Verbindung wird aufgebaut …");
		Welcome.Visibility = Visibility.Collapsed;
		Video.Visibility = Visibility.Visible;
		PlayButton.Content = UiText.O("Ⅱ Pause");
		UpdateFavorite();
		UpdateProgrammeSummary();
		if (keepCurrentView)
		{
			PlayerNav.Visibility = HasVodPlayback ? Visibility.Visible : Visibility.Collapsed;
			RefreshHeader();
			UpdateMiniPlayer();
		}
		else ShowPlayerView(onDemand is not null);
		ShowFullscreenControls();
		try
		{
			await StopTimeShiftAsync();
			if (generation != switchGeneration || closing || token.IsCancellationRequested) return;
			await EnsureSubtitleStyleAsync(onDemand is null ? null : Experience, generation);
			if (generation != switchGeneration || closing || playback is null || token.IsCancellationRequested) return;
			// Live streams use the configured cacheMs and the live flag, while on-demand uses a
			// fixed 500 ms cache and also receives the Experience settings.
			await playback.PlayAsync(channel, onDemand is null ? cacheMs : 500, onDemand is null, onDemand is null ? null : Experience, token);
			if (generation == switchGeneration && !token.IsCancellationRequested && onDemand is not null) RecordMediaStart(onDemand);
		}
		catch
		{
			// Any exception is swallowed here; only the current generation writes the failure
			// text, so a stale start cannot overwrite a newer status.
			if (generation == switchGeneration) PlaybackStatus.Text = Loc.T("Stream konnte nicht gestartet werden · Wiederverbindung wird vorbereitet");
		}
		finally
		{
			// A newer start owns the switching flag, so a superseded start must not clear it.
			if (generation == switchGeneration) switching = false;
		}
	}

	/// <summary>
	/// Timer handler that mirrors the player snapshot into the UI. Nothing beyond parked-playback
	/// and slow-start checks runs while a multi-view is open, a start is switching or transport
	/// operations are still in flight.
	/// </summary>
	private void Playback_Tick(object? sender, EventArgs e)
	{
		if (!closing) ObserveParkedPlayback();
		if (switching && multiView is null && !closing && playing is not null) ShowSlowStart();
		if (multiView is not null || closing || playback is null || playing is null || switching || transportOperations > 0) return;
		var snapshot = playback.Snapshot;
		if (PlaybackEnvironmentBlocked)
		{
			ShowConnectivityStatus();
			return;
		}
		if (snapshot.HasVideo) Video.SynchronizeOutput(playback);
		// Stream quality is recorded only for live playback without catch-up while a stream is
		// expected.
		if (snapshot.HasVideo && snapshot.Video is { } video && currentOnDemand is null && catchupRequest is null && expectingPlayback) StreamQualityService.Observe(playingProfileId, playing, video);
		diagnostics.Observe(Environment.TickCount64, expectingPlayback && snapshot.State == VLCState.Buffering);
		UpdateAudioDetails();
		UpdateStreamTooltip(snapshot.Video);
		// Started without awaiting, on each tick in Playing or Paused.
		if (snapshot.State is VLCState.Playing or VLCState.Paused) _ = ApplyPreferredTracksAsync();
		UpdateOnDemandPlayback(snapshot);
		var reportedProblem = snapshot.SourceProblem;
		// A reported source problem is kept while playback is expected and is cleared once frames
		// decode.
		if (reportedProblem is not null && expectingPlayback) sourceProblem = reportedProblem;
		else if (snapshot.DecodedFrames > 0) sourceProblem = null;
		// When catch-up handles this tick, the generic status below is skipped.
		if (UpdateCatchup(snapshot)) return;
		// For example, a video label "1080p" with 2 audio channels gives "1080p · Stereo", and 6
		// channels give "1080p · 6 Audiokanäle".
		StreamInfo.Text = Loc.T(snapshot.Video?.Label is { } label
			? label + (snapshot.Audio is { } audio ? " · " + audio.Channels switch { 1 => "Mono", 2 => "Stereo", var count => $"{count} Audiokanäle" } : "")
			: expectingPlayback ? "Stream-Informationen werden ermittelt …" : "");
		if (expectingPlayback && catchupRequest is null && ObservePlayback(snapshot)) return;
		// When no playback is expected, the snapshot state is ignored and treated as Stopped.
		var state = expectingPlayback ? snapshot.State : VLCState.Stopped;
		// A live stream can already report Playing while its initial buffer is below 100 %; it
		// then still counts as loading and the cover stays up.
		var waitingForAudio = state == VLCState.Playing && currentOnDemand is null && snapshot.InitialBuffering < 100;
		if (expectingPlayback && playback.Snapshot.HasVideo && state is VLCState.Playing or VLCState.Paused && !waitingForAudio) TransitionCover.Visibility = Visibility.Collapsed;
		var text = state switch
		{
			VLCState.Playing => waitingForAudio ? $"Stream wird gepuffert … {snapshot.InitialBuffering:0} %" : "",
			VLCState.Paused => "",
			VLCState.Error => "Stream nicht erreichbar oder Format nicht unterstützt · Erneut abspielen",
			VLCState.Ended => IsRecordingMedia(currentOnDemand) ? "Aufnahme beendet · Erneut abspielen" : "Stream beendet · Erneut abspielen",
			VLCState.Buffering => "Stream wird gepuffert …",
			VLCState.Opening => "Verbindung wird aufgebaut …",
			_ => expectingPlayback ? "Warte auf den Stream …" : "Wiedergabe gestoppt"
		};
		var localizedText = Loc.T(text);
		// Empty text keeps the previous status string but hides the status area.
		if (!string.IsNullOrEmpty(localizedText)) PlaybackStatus.Text = localizedText;
		ShowPlaybackStatus(!string.IsNullOrEmpty(localizedText));
		if (waitingForAudio) TransitionText.Text = PlaybackStatus.Text;
		// Once playback is no longer expected and three or more recovery attempts were made, the
		// exhausted message overrides the state text.
		if (!expectingPlayback && recovery.Attempts >= 3)
		{
			PlaybackStatus.Text = ExhaustedStatus;
			ShowPlaybackStatus(true);
		}
		else if (expectingPlayback && state == VLCState.Error && sourceProblem is not null)
		{
			TransitionCover.Visibility = Visibility.Visible;
			TransitionText.Text = Loc.T("Sender nicht erreichbar");
			PlaybackStatus.Text = Notice(sourceProblem, "Erneut abspielen oder Sender wechseln");
		}
		if (currentOnDemand is null && catchupRequest is null)
			ObserveHistory(snapshot, DateTimeOffset.UtcNow);
		// Refreshed on each Playing tick, so the 20-second slow-provider notice below measures
		// time since playback last ran, not since the click.
		if (state == VLCState.Playing) connectingSince = DateTime.UtcNow;
		// The comparison covers states ordered up to Buffering in LibVLC's enum, such as Opening
		// and Buffering. This notice only appears when ShowSlowStart did not already take over the
		// status.
		if (expectingPlayback && state <= VLCState.Buffering && !ShowSlowStart() && DateTime.UtcNow - connectingSince > TimeSpan.FromSeconds(20)) PlaybackStatus.Text = Loc.T("Der Anbieter antwortet langsam. Du kannst stoppen oder den Sender wechseln.");
		SetTransportState(state);
	}

	/// <summary>
	/// Returns true after it has taken over the status for a live start that has shown no frame for
	/// more than 10 seconds. It stays out of the way for on-demand, time-shift, catch-up, a known
	/// source problem, a recorded first frame or any decoded frames. For example, after 14.6 s with
	/// one recovery attempt it shows "Seit 15 Sekunden …" with "Neuer Versuch 1/3".
	/// </summary>
	private bool ShowSlowStart()
	{
		var waiting = DateTime.UtcNow - connectingSince;
		if (!expectingPlayback || currentOnDemand is not null || timeShift is not null || startingTimeShift is not null || catchupRequest is not null || sourceProblem is not null || recovery.FirstFrameMs is not null || playback?.Snapshot.DecodedFrames > 0 || waiting <= TimeSpan.FromSeconds(10)) return false;
		TransitionCover.Visibility = Visibility.Visible;
		ShowPlaybackStatus(true);
		TransitionText.Text = Loc.T("Sender antwortet nicht");
		PlaybackStatus.Text = Notice($"Seit {waiting.TotalSeconds:0} Sekunden kein Bild vom Sender", recovery.Attempts > 0 ? $"Neuer Versuch {recovery.Attempts}/3" : "Stoppen oder Sender wechseln");
		return true;
	}

	private async void Play_Click(object sender, RoutedEventArgs e)
	{
		// While a stream is expected the button toggles pause; otherwise it starts the selected
		// channel.
		if (expectingPlayback && playing is not null) await ToggleCurrentPlaybackAsync();
		else await PlaySelectedAsync();
	}

	/// <summary>
	/// When observed is true and no transport operation is pending, a pause or resume request in
	/// pendingPause is cleared once the requested state appears, or Stopped, Ended or Error does.
	/// Until then the requested state is shown, so a pause request while the tick still reads
	/// Playing displays "▶ Fortsetzen" rather than flickering back.
	/// </summary>
	private void SetTransportState(VLCState state, bool observed = true)
	{
		UpdateRecordingControls();
		if (pendingPause is { } pauseRequested)
		{
			var confirmed = observed && transportOperations == 0 && (state == (pauseRequested ? VLCState.Paused : VLCState.Playing) || state is VLCState.Stopped or VLCState.Ended or VLCState.Error);
			if (confirmed) pendingPause = null;
			else state = pauseRequested ? VLCState.Paused : VLCState.Playing;
		}
		var label = state switch
		{
			VLCState.Paused => "▶ Fortsetzen",
			VLCState.Playing => "Ⅱ Pause",
			_ => "▶ Abspielen"
		};
		// Only reassigned when the label actually differs.
		if (!Equals(PlayButton.Content, label)) PlayButton.Content = UiText.O(label);
		MiniPlayButton.Content = UiText.O(state == VLCState.Playing ? "Ⅱ" : "▶");
		UpdatePlaybackFeedback(state);
		UpdateLiveDelay(state);
	}

	private async void Stop_Click(object sender, RoutedEventArgs e)
	{
		// On-demand or mini-player playback closes the player completely; live playback in the
		// main view is only stopped.
		if (currentOnDemand is not null || miniPlayer) await ClosePlayerAsync();
		else await StopCurrentAsync();
	}

	internal Task ClosePlayerAsync() => ClosePlaybackSessionsAsync(false);

	/// <summary>
	/// closingPlayer guards against re-entry. Cancelling the start and bumping the request number
	/// make any in-flight start return, and the semaphore keeps teardown from overlapping another
	/// session change.
	/// </summary>
	private async Task ClosePlaybackSessionsAsync(bool all)
	{
		if (closingPlayer) return;
		closingPlayer = true;
		channelStartCancellation?.Cancel();
		playbackSessionRequest++;
		await playbackSessionChanges.WaitAsync();
		// Returns to the library when on-demand is current or, when closing everything, when VOD
		// playback exists.
		var returnToLibrary = currentOnDemand is not null || all && HasVodPlayback;
		Task opening = Task.CompletedTask;
		try
		{
			if (all)
			{
				// Closing everything mutes the engine and also disposes the parked playback.
				playback?.SetVolume(0);
				await DisposeParkedPlaybackAsync();
			}
			ExitMultiViewTileFullscreen();
			if (fullscreen) ToggleFullscreen();
			if (multiView is not null) await CloseMultiViewAsync(true);
			// The stop is started here but awaited only after the UI state has been reset and a
			// floating player docked.
			var stopping = StopCurrentAsync();
			if (floatingPlayer is not null) await DockFloatingPlayerAsync();
			playing = null;
			playingProfileId = null;
			currentOnDemand = null;
			PlayerNav.IsEnabled = HasVodPlayback;
			PlayerNav.Visibility = HasVodPlayback ? Visibility.Visible : Visibility.Collapsed;
			RefreshHeader();
			CloseVodPlayer.Visibility = Visibility.Collapsed;
			VodControls.IsOnDemand = false;
			UpdateMiniPlayer();
			// The library return is started inside the locked section but awaited only after
			// closingPlayer is reset and the semaphore is released.
			if (returnToLibrary) opening = ReturnFromPlayerAsync();
			await stopping;
			// If a parked live playback remains after returning to the library, the media style is
			// switched back for it.
			if (returnToLibrary && parkedPlayback is { IsVod: false })
			{
				await SwitchMediaStyleAsync(false);
				UpdateMiniPlayer();
			}
		}
		finally
		{
			closingPlayer = false;
			playbackSessionChanges.Release();
		}
		await opening;
	}

	private async Task StopCurrentAsync() { channelStartCancellation?.Cancel(); playbackSessionRequest++; await StopCurrentCoreAsync(); }

	private async Task StopCurrentCoreAsync()
	{
		if (multiView is not null || changingMultiView) await CloseMultiViewAsync(true);
		ResetCatchup();
		CaptureOnDemandPosition();
		CancelNextEpisode();
		HideSeekNotice();
		ResetVideoFeedback();
		VodControls.Reset();
		pendingPause = null;
		// Incrementing the generation makes any start still past its own checks stop at its next
		// generation comparison.
		switchGeneration++;
		recovery.Begin(Environment.TickCount64);
		switching = false;
		expectingPlayback = false;
		reconnectExhausted = false;
		TransitionCover.Visibility = Visibility.Visible;
		TransitionText.Text = Loc.T("Wiedergabe gestoppt");
		ShowPlaybackStatus(true);
		StreamInfo.Text = "";
		PlaybackStatus.Text = Loc.T("Wiedergabe gestoppt");
		PlayButton.Content = UiText.O("▶ Abspielen");
		UpdateMiniPlayer();
		// The UI is set to the stopped state before the engine stop and time-shift stop are
		// awaited.
		if (playback is not null) await playback.StopAsync();
		await StopTimeShiftAsync();
	}

	private void Add_Click(object sender, RoutedEventArgs e)
	{
		OpenImport();
	}

	private void PlayerSurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Returns when the welcome elements are not yet available.
        if (WelcomeSymbol is null) return;
        SizePlaybackFeedback(e.NewSize.Height);
        UpdateWelcomeLayout(e.NewSize);
        // The welcome panel shows only when nothing is playing, outside fullscreen and at a
        // surface height of at least 210.
        if (playing is null) Welcome.Visibility = !fullscreen && e.NewSize.Height >= 210 ? Visibility.Visible : Visibility.Collapsed;
	}

	private void WelcomeFrame_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		if (e.NewValue is true) UpdateWelcomeLayout(PlayerSurface.RenderSize);
	}

	private void UpdateWelcomeState()
	{
		if (WelcomeDescription is null) return;
		// The layout helper is created once and cached in Welcome.Tag. The button click is moved
		// from Add_Click to WelcomeAction_Click, and removing it first keeps the handler from
		// being attached twice.
		if (Welcome.Tag is not PlayerEmptyLayout layout)
		{
			Welcome.Tag = layout = new(WelcomeFrame, Welcome, WelcomeSymbol, WelcomeTitle, WelcomeDescription, WelcomeAddPlaylist);
			WelcomeAddPlaylist.Click -= Add_Click;
			WelcomeAddPlaylist.Click += WelcomeAction_Click;
		}
		var hasPlaylist = playlist is not null || libraries.Count > 0;
		WelcomeTitle.Text = Loc.T(hasPlaylist ? "Keine Wiedergabe" : "Keine Playlist geladen");
		WelcomeDescription.Text = Loc.T(hasPlaylist ? "Wähle einen Sender aus der Liste." : "Füge eine Playlist hinzu, um deine Sender anzuzeigen.");
		layout.Update(hasPlaylist, PlayerSurface.ActualWidth, PlayerSurface.ActualHeight);
	}

	private void WelcomeAction_Click(object sender, RoutedEventArgs e)
	{
		// With no playlist and no libraries the action opens the import; otherwise it focuses the
		// channel list and pulses the sidebar frame to point at it.
		if (playlist is null && libraries.Count == 0) { OpenImport(); return; }
		ShowChannels();
		ChannelList.Focus();
		ChannelList.ApplyTemplate();
		var scrollViewer = SidebarScrollbarTransition.FindScrollViewer(ChannelList);
		scrollViewer?.ApplyTemplate();
		// Needs the sidebar template's "SidebarFrame" border with a Grid child; without them no
		// pulse is drawn.
		if (scrollViewer?.Template.FindName("SidebarFrame", scrollViewer) is not Border frame || frame.Child is not Grid layer) return;
		var pulse = layer.Children.OfType<Border>().FirstOrDefault(element => element.Name == "ChannelSelectionPulse");
		if (pulse is null)
		{
			// Built once and reused. It ignores hit tests and focus, and its -1 margin lets it
			// overlay the frame's own border.
			pulse = new Border { Name = "ChannelSelectionPulse", IsHitTestVisible = false, Focusable = false, BorderThickness = new(1.5), CornerRadius = frame.CornerRadius, Margin = new(-1), Opacity = 0 };
			pulse.SetResourceReference(Border.BorderBrushProperty, "Text");
			Panel.SetZIndex(pulse, 1);
			layer.Children.Add(pulse);
		}
		// FillBehavior.Stop lets opacity fall back to its base value of 0 when the animation ends.
		var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
		// With client-area animations enabled, opacity fades from its current value to 0.9 by 420
		// ms, holds to 620 ms and fades out by 1500 ms; otherwise it is a plain 360 ms flash.
		if (SystemParameters.ClientAreaAnimation)
		{
			animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(pulse.Opacity, KeyTime.FromTimeSpan(TimeSpan.Zero)));
			animation.KeyFrames.Add(new EasingDoubleKeyFrame(0.9, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(420)), new SineEase { EasingMode = EasingMode.EaseOut }));
			animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.9, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(620))));
			animation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1500)), new SineEase { EasingMode = EasingMode.EaseOut }));
		}
		else
		{
			animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.9, KeyTime.FromTimeSpan(TimeSpan.Zero)));
			animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360))));
		}
		pulse.BeginAnimation(OpacityProperty, animation);
	}

	private void UpdateWelcomeLayout(Size size)
	{
		UpdateWelcomeState();
		// The cast reads the layout that UpdateWelcomeState stores in Welcome.Tag, sized here to
		// the given size rather than the surface's actual size.
		WelcomeFrame.Margin = new(32);
		((PlayerEmptyLayout)Welcome.Tag).Update(playlist is not null || libraries.Count > 0, size.Width, size.Height);
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		// Cancels a running import and the programme-guide loading together.
		importCancellation?.Cancel();
		CancelEpg();
	}

	private async void Search_Changed(object sender, TextChangedEventArgs e)
	{
		// Ignored while a playlist is being prepared. Any non-blank search expands all categories
		// and drops per-category overrides.
		if (preparingPlaylist) return;
		categoriesExpanded = !string.IsNullOrWhiteSpace(SearchInput.Text);
		categoryExceptions.Clear();
		if (IsLoaded) await FilterAsync();
	}

	private async void All_Click(object sender, RoutedEventArgs e)
	{
		// The sidebar is revealed in finally, so a failing filter does not leave the transition
		// hidden.
		var transition = BeginSidebarTransition(0);
		try
		{
			favoritesOnly = false;
			ShowChannels();
			await FilterAsync();
		}
		finally { SidebarAnimation.Reveal(transition); }
	}

	private async void Favorites_Click(object sender, RoutedEventArgs e)
	{
		var transition = BeginSidebarTransition(1);
		try
		{
			favoritesOnly = true;
			ShowChannels();
			await FilterAsync();
		}
		finally { SidebarAnimation.Reveal(transition); }
	}

	private void UpdateTabs()
	{
		// The "Muted" brush marks the active tab; All counts as active only when favorites,
		// countries and history are all off, and the channel count is shown only then.
		FavoritesButton.BorderBrush = (Brush)FindResource(favoritesOnly && !countriesVisible && !historyVisible ? "Muted" : "Outline");
		AllButton.BorderBrush = (Brush)FindResource(!favoritesOnly && !countriesVisible && !historyVisible ? "Muted" : "Outline");
		CountriesButton.BorderBrush = (Brush)FindResource(countriesVisible ? "Muted" : "Outline");
		HistoryButton.BorderBrush = (Brush)FindResource(historyVisible ? "Muted" : "Outline");
		CountText.Visibility = !favoritesOnly && !countriesVisible && !historyVisible ? Visibility.Visible : Visibility.Collapsed;
	}

	private void Channel_Selected(object sender, SelectionChangedEventArgs e)
	{
		// Selection changes made while restoring a selection do not refresh the hint, favorite or
		// programme summary.
		if (restoringSelection) return;
		UpdateSelectionHint();
		UpdateFavorite();
		UpdateProgrammeSummary();
	}

	private async void Channel_DoubleClick(object sender, MouseButtonEventArgs e)
	{
		// Plays only when the click came from a channel item and no modifier keys are held.
		if (ItemsControl.ContainerFromElement(ChannelList, e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: Channel clicked } && Keyboard.Modifiers == ModifierKeys.None)
			await PlayChannelAsync(clicked);
	}

	private async void Channel_KeyDown(object sender, KeyEventArgs e)
	{
		// Navigation keys cancel a running category expand or collapse transition.
		if (e.Key is Key.Up or Key.Down or Key.Home or Key.End or Key.PageUp or Key.PageDown) CancelCategoryTransition();
		if (ChannelList.SelectedItem is ChannelCategory category && e.Key is Key.Space or Key.Enter)
		{
			e.Handled = true;
			await ToggleCategoryAsync(category);
			return;
		}
		if (e.Key == Key.Enter)
		{
			e.Handled = true;
			// Enter is always marked handled, but it plays only when exactly one channel is
			// selected.
			if (SelectedChannels.Length == 1) await PlayChannelAsync(SelectedChannels[0]);
		}
	}

	/// <summary>
	/// The favorite button targets the playing channel, not the list selection, and its playlist is
	/// found through playingProfileId.
	/// </summary>
	private Channel? FavoriteChannel => playing;
	private PlaylistEntry? FavoritePlaylist => playing is null ? null : libraries.FirstOrDefault(entry => entry.Id == playingProfileId);
}
