/*
 * Shows watch history grouped by day in a list, with collapsible day headers, a search filter and
 * playback on double-click or Enter. RebuildAsync reads host state on the UI thread, groups and
 * filters on a background task, then applies the rows only if it was not cancelled and the active
 * playlist is unchanged. Toggling one day runs through AnimateDayAsync: it captures the list
 * before the change, flips the collapsed set, rebuilds, scrolls so the header stays in place, then
 * animates the band below it. A request counter lets wheel, scrollbar, resize and navigation input
 * abandon a pending animation. Tooltips are closed while scrolling and reopened by a timer once
 * motion stops.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Galvato.Core;

namespace Galvato.App;

public partial class HistorySidebar
{
	/// <summary>
	/// Acts as a one-shot timer because its Tick stops it, so it fires 650 ms after the last wheel,
	/// scroll or mouse move during suppression.
	/// </summary>
	private readonly DispatcherTimer historyTooltipQuiet = new() { Interval = TimeSpan.FromMilliseconds(650) };
	/// <summary>
	/// Set from a wheel or scroll change until the quiet tick, and while set every tooltip opening
	/// is refused.
	/// </summary>
	private bool historyTooltipScrolling;
	private ToolTip? historyTooltipOpened;
	private FrameworkElement? historyTooltipOwner;
	private Window? historyTooltipWindow;

	private void InitializeHistoryToolTips()
	{
		// handledEventsToo is true so clicks and keys that the list or its rows already handled
		// still cancel tooltips.
		Rows.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler((_, _) => CancelHistoryToolTips()), true);
		Rows.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler((_, _) => CancelHistoryToolTips()), true);
		Loaded += (_, _) =>
		{
			historyTooltipWindow = Window.GetWindow(this);
			if (historyTooltipWindow != null)
				historyTooltipWindow.Deactivated += HistoryTooltipDeactivated;
		};
		Rows.AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler((_, _) => SuppressHistoryToolTips()), true);
		// ScrollChanged also fires for extent or viewport changes with zero offset change, and
		// only real offset changes count as scrolling.
		Rows.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
		{
			if (e.HorizontalChange != 0 || e.VerticalChange != 0) SuppressHistoryToolTips();
		}), true);
		Rows.AddHandler(ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler((_, e) =>
		{
			if (historyTooltipScrolling)
			{
				e.Handled = true;
				return;
			}
			// Only ToolTip objects are tracked, so the quiet timer and the owner check work with
			// them alone.
			if (e.OriginalSource is not FrameworkElement element || element.ToolTip is not ToolTip tip) return;
			historyTooltipOwner = element;
			historyTooltipOpened = tip;
		}), true);
		Rows.PreviewMouseMove += (_, _) =>
		{
			if (historyTooltipOwner is { IsMouseOver: false }) CloseHistoryToolTips();
			// Each move during suppression pushes the reopen deadline back another 650 ms.
			if (historyTooltipScrolling) RestartHistoryTooltipQuiet();
		};
		Rows.MouseLeave += (_, _) => CloseHistoryToolTips();
		historyTooltipQuiet.Tick += (_, _) =>
		{
			historyTooltipQuiet.Stop();
			historyTooltipScrolling = false;
			// No tooltip is reopened if the pointer left, the list is hidden, a menu holds capture
			// or any mouse button is down.
			if (!Rows.IsMouseOver || !Rows.IsVisible || Mouse.Captured is MenuBase || Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed || Mouse.MiddleButton == MouseButtonState.Pressed) return;
			// Walks up from the hit element to Rows, and the nearest element with an enabled
			// ToolTip wins.
			for (var item = Rows.InputHitTest(Mouse.GetPosition(Rows)) as DependencyObject; item != null && item != Rows; item = HistoryTooltipParent(item))
			{
				if (item is not FrameworkElement element || element.ToolTip is not ToolTip tip || !ToolTipService.GetIsEnabled(element)) continue;
				if (element.ContextMenu is { IsOpen: true }) return;
				historyTooltipOwner = element;
				historyTooltipOpened = tip;
				tip.PlacementTarget = element;
				// The tooltip is opened by hand rather than by ToolTipService, so it is placed at
				// the pointer explicitly.
				tip.Placement = PlacementMode.Mouse;
				tip.IsOpen = true;
				return;
			}
		};
		Unloaded += (_, _) =>
		{
			if (historyTooltipWindow != null) historyTooltipWindow.Deactivated -= HistoryTooltipDeactivated;
			historyTooltipWindow = null;
			CancelHistoryToolTips();
		};
	}
	private void HistoryTooltipDeactivated(object? sender, EventArgs args) => CancelHistoryToolTips();
	/// <summary>
	/// Non-visual elements such as text content are climbed through the logical tree instead of the
	/// visual tree.
	/// </summary>
	private static DependencyObject? HistoryTooltipParent(DependencyObject item) =>
		item is Visual or Visual3D ? VisualTreeHelper.GetParent(item) : LogicalTreeHelper.GetParent(item);
	private void RestartHistoryTooltipQuiet()
	{
		historyTooltipQuiet.Stop();
		historyTooltipQuiet.Start();
	}
	private void SuppressHistoryToolTips()
	{
		historyTooltipScrolling = true;
		CloseHistoryToolTips();
		RestartHistoryTooltipQuiet();
	}
	/// <summary>
	/// Besides the tracked tooltip, every tooltip below Rows is closed, which also catches ones
	/// whose opening was not recorded.
	/// </summary>
	private void CloseHistoryToolTips()
	{
		if (historyTooltipOpened != null)
			historyTooltipOpened.IsOpen = false;
		historyTooltipOpened = null;
		historyTooltipOwner = null;
		CloseDescendantToolTips(Rows);
	}
	private static void CloseDescendantToolTips(DependencyObject root)
	{
		if (root is FrameworkElement { ToolTip: ToolTip tip })
			tip.IsOpen = false;
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
			CloseDescendantToolTips(VisualTreeHelper.GetChild(root, i));
	}
	/// <summary>
	/// Unlike suppression, this stops the timer and clears the flag, so nothing reopens afterwards.
	/// </summary>
	private void CancelHistoryToolTips()
	{
		historyTooltipQuiet.Stop();
		historyTooltipScrolling = false;
		CloseHistoryToolTips();
	}

	/// <summary>
	/// Dates of collapsed days; it survives rebuilds and any date not in it shows expanded.
	/// </summary>
	private readonly HashSet<DateOnly> collapsed = [];
	private CategoryTransition? dayAnimation;
	/// <summary>
	/// Raised by each day toggle and each cancel, and a pending animation compares its captured
	/// value to learn it was superseded.
	/// </summary>
	private int dayTransitionRequest;
	private DateOnly? transitioningDay;
	/// <summary>
	/// Token source of the rebuild in flight, which a newer rebuild cancels.
	/// </summary>
	private CancellationTokenSource? building;
	/// <summary>
	/// Blocks a second play request while one is still awaiting the host.
	/// </summary>
	private bool starting;
	public MainWindow? Host { get; set; }
	/// <summary>
	/// Task of the latest rebuild or day toggle, so callers can wait for the list to settle.
	/// </summary>
	public Task Ready { get; private set; } = Task.CompletedTask;
	public HistorySidebar()
	{
		InitializeComponent();
		InitializeHistoryToolTips();
	}
	public Task RefreshAsync()
	{
		CancelDayTransition();
		return Ready = RebuildAsync();
	}
	public void Cancel()
	{
		building?.Cancel();
		CancelDayTransition();
		CancelHistoryToolTips();
	}

	private async Task RebuildAsync()
	{
		if (Host == null) return;
		building?.Cancel();
		// The finally clears the field only if it still holds this source, so a newer rebuild's
		// source is never dropped.
		using var cancellation = new CancellationTokenSource();
		building = cancellation;
		// Host, selection and the collapsed set are read here because the background task must not
		// touch UI objects, and the set is copied because toggles may change it meanwhile.
		var playlistId = Host.ActiveEntry?.Id;
		var visits = Host.GetActiveHistory();
		var host = Host;
		var query = Host.HistoryQuery;
		var closed = collapsed.ToHashSet();
		var selected = (Rows.SelectedItem as HistoryChannelRow)?.Entry;
		var selectedDay = (Rows.SelectedItem as HistoryDayRow)?.Day.Date;
		try
		{
			var (rows, count) = await Task.Run(() =>
		{
			var rows = new List<object>();
			var count = 0;
			foreach (var day in WatchHistory.Group(visits, cancellation.Token))
			{
				// The query is matched case-insensitively against name, group, playlist name and
				// day label joined together, so a query matching a day's label keeps all of that
				// day's entries.
				var matches = day.Entries.Where(e => string.IsNullOrWhiteSpace(query) || (e.Channel.Name + " " + e.Channel.Group + " " + e.PlaylistName + " " + day.Label).Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToArray();
				if (matches.Length == 0) continue;
				// A collapsed day still emits its header and adds its matches to the count, but
				// gets no channel rows.
				var expanded = !closed.Contains(day.Date);
				rows.Add(new HistoryDayRow(day, expanded) { HasSeparator = rows.Count > 0 });
				count += matches.Length;
				if (!expanded) continue;
				foreach (var entry in matches)
				{
					cancellation.Token.ThrowIfCancellationRequested();
					var translated = ChannelCountries.Display(entry.Channel.Name, entry.Channel.Group);
					// When Display yields no code, GetCode is the fallback, and only then is the
					// shown name prefixed.
					var code = translated.Code.Length > 0 ? translated.Code : ChannelCountries.GetCode(entry.Channel);
					var displayed = translated.Code.Length == 0 && code.Length > 0 ? "| " + translated.Display : translated.Display;
					rows.Add(new HistoryChannelRow(entry, displayed, code, entry.PlaylistName + " · " + entry.Channel.Group) { Host = host });
				}
			}
			return (rows.ToArray(), count);
		}, cancellation.Token);
			// A result is dropped if it was cancelled or the active playlist changed during the
			// background work.
			if (cancellation.IsCancellationRequested || host.ActiveEntry?.Id != playlistId) return;
			Rows.ItemsSource = rows;
			// The channel row is found again by playlist id, channel and watch time; a selected
			// day header is restored after it and so wins.
			Rows.SelectedItem = rows.OfType<HistoryChannelRow>().FirstOrDefault(r => selected != null && r.Entry.PlaylistId == selected.PlaylistId && r.Entry.Channel == selected.Channel && r.Entry.WatchedAtUtc == selected.WatchedAtUtc);
			if (selectedDay.HasValue) Rows.SelectedItem = rows.OfType<HistoryDayRow>().FirstOrDefault(day => day.Day.Date == selectedDay);
			Empty.Text = Loc.T(visits.Length == 0 ? "Noch keine Kanäle im Verlauf" : "Keine passenden Einträge");
			// Count includes matches in collapsed days, so the empty text shows only when nothing
			// matched at all.
			Empty.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
			ToggleDays.Content = UiText.O(rows.OfType<HistoryDayRow>().Any(d => d.IsExpanded) ? "Alle Tage einklappen" : "Alle Tage ausklappen");
			ToggleDays.IsEnabled = count > 0;
			Host.SetHistoryCount(count, visits.Length);
		}
		catch (OperationCanceledException) { }
		finally { if (building == cancellation) building = null; }
	}

	private async void Day_Click(object sender, RoutedEventArgs e)
	{
		if (sender is FrameworkElement { DataContext: HistoryDayRow day }) await ToggleDayAsync(day);
	}

	private async Task ToggleDayAsync(HistoryDayRow day) => await (Ready = AnimateDayAsync(day));

	private async void ToggleDays_Click(object sender, RoutedEventArgs e)
	{
		CancelDayTransition();
		// Scrollbar bounds are taken before the change so Animate can move from them to the new
		// layout.
		var scrollbarBefore = SidebarScrollbarTransition.Bounds(Rows, (Grid)Content);
		var days = Rows.Items.OfType<HistoryDayRow>().ToArray();
		// If any day is expanded all days collapse; otherwise all expand.
		var collapse = days.Any(d => d.IsExpanded);
		foreach (var day in days)
		{
			if (collapse) collapsed.Add(day.Day.Date);
			else collapsed.Remove(day.Day.Date);
		}
		await RefreshAsync();
		Rows.UpdateLayout();
		SidebarScrollbarTransition.Animate(Rows, (Grid)Content, scrollbarBefore);
	}

	private async void Rows_DoubleClick(object sender, MouseButtonEventArgs e)
	{
		// The clicked element is mapped to its ListBoxItem, and double-clicks on day headers are
		// ignored.
		if (ItemsControl.ContainerFromElement(Rows, e.OriginalSource as DependencyObject) is ListBoxItem { DataContext: HistoryChannelRow row }) await PlayAsync(row);
	}
	private async void Rows_KeyDown(object sender, KeyEventArgs e)
	{
		// These keys can scroll the list, which would misplace a running day animation.
		if (e.Key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End) CancelDayTransition();
		if (Rows.SelectedItem is HistoryDayRow day && e.Key is Key.Enter or Key.Space)
		{
			e.Handled = true;
			await ToggleDayAsync(day);
		}
		else if (e.Key == Key.Enter && Rows.SelectedItem is HistoryChannelRow row)
		{
			e.Handled = true;
			await PlayAsync(row);
		}
	}
	private async Task PlayAsync(HistoryChannelRow row)
	{
		if (starting || Host == null) return;
		starting = true;
		try { if (await Host.PlayHistoryAsync(row.Entry) is { } error) Host.ShowHistoryError(error); }
		finally { starting = false; }
	}
	/// <summary>
	/// The part before Body runs synchronously, so the before-image is taken before anything
	/// changes.
	/// </summary>
	private Task AnimateDayAsync(HistoryDayRow day)
	{
		var animation = DayAnimation;
		var header = FindDay(day.Day.Date);
		var collapse = !collapsed.Contains(day.Day.Date);
		// The arrow turns to -90 when collapsing and 0 when expanding; with FillBehavior.Stop the
		// angle falls back to its base value afterwards.
		if (header != null && Descendants<Path>(header).FirstOrDefault() is { RenderTransform: RotateTransform transform } && SystemParameters.ClientAreaAnimation)
			transform.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(transform.Angle, collapse ? -90 : 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
		var grid = (Grid)Content;
		var scrollbarBefore = SidebarScrollbarTransition.Bounds(Rows, grid);
		var surface = (Brush)FindResource("Surface");
		var listBounds = new Rect(0, 0, Rows.ActualWidth, Rows.ActualHeight);
		var before = listBounds.Width > 1 && listBounds.Height > 1 ? CategoryTransition.Capture(grid, listBounds, surface) : null;
		var request = ++dayTransitionRequest;
		var scroller = SidebarScrollbarTransition.FindScrollViewer(Rows);
		var previousOffset = scroller?.VerticalOffset ?? 0;
		var previousHeaderTop = header?.TranslatePoint(new Point(), Rows).Y;
		var dpi = VisualTreeHelper.GetDpi(Rows);
		// Top of the band below the header, clamped to the list and snapped to device pixels; a
		// header at 40 with height 28 gives 70, and at scale 1.25 it is 87.5, rounded to 88,
		// giving 70.4.
		var allottedTop = Math.Round(Math.Clamp((previousHeaderTop ?? Rows.ActualHeight) + (header?.ActualHeight ?? 0) + 2, 0, Rows.ActualHeight) * dpi.DpiScaleY) / dpi.DpiScaleY;
		var usableBottom = Math.Round((Rows.ActualHeight - 8) * dpi.DpiScaleY) / dpi.DpiScaleY;
		// Leave the scrollbar outside the capture.
		var captureWidth = Math.Round(Math.Max(0, Rows.ActualWidth - 20) * dpi.DpiScaleX) / dpi.DpiScaleX;
		var fullList = new Rect(0, allottedTop, captureWidth, Math.Max(0, usableBottom - allottedTop));
		// When collapsing, the band is the height the day's rows occupied; when expanding, it is
		// measured after the rebuild.
		var changedHeight = collapse && header != null ? MeasureDayReveal(header, fullList.Height) : fullList.Height;
		// With no header top, allottedTop equals the list height and the band has zero height, so
		// division is null and later code can rely on previousHeaderTop.
		var division = before != null && fullList.Width > 1 && fullList.Height > 1 ? CategoryTransition.Slice(before, fullList) : null;
		if (division != null)
			animation.Hold(division, fullList, transitioningDay == day.Day.Date, collapse);
		else animation.Stop();
		transitioningDay = day.Day.Date;
		// Add returns false for a date already present, which then removes it, so this toggles the
		// day.
		if (!collapsed.Add(day.Day.Date)) collapsed.Remove(day.Day.Date);
		return Body();
		async Task Body()
		{
			await RebuildAsync();
			// A later user toggle is newer than this animation.
			if (request != dayTransitionRequest) return;
			scroller?.ScrollToVerticalOffset(previousOffset);
			// Layout can shift again after each scroll, so up to eight passes move the header back
			// within 0.1 of its old position.
			for (var attempt = 0; attempt < 8; attempt++)
			{
				Rows.UpdateLayout();
				header = FindDay(day.Day.Date);
				if (header == null || previousHeaderTop is not { } expected || scroller == null) break;
				var delta = header.TranslatePoint(new Point(), Rows).Y - expected;
				if (Math.Abs(delta) < .1) break;
				scroller.ScrollToVerticalOffset(scroller.VerticalOffset + delta);
			}
			SidebarScrollbarTransition.Animate(Rows, grid, scrollbarBefore);
			var expanded = !collapsed.Contains(day.Day.Date);
			// The animation runs only if the header ended within 1 of where it was; otherwise the
			// overlay stops.
			if (division != null && header != null && Math.Abs(header.TranslatePoint(new Point(), Rows).Y - previousHeaderTop!.Value) < 1)
			{
				if (animation.Resume(fullList, expanded))
				{
					return;
				}
				// The new state has been measured; only now capture the end of the transition.
				var after = CategoryTransition.Slice(CategoryTransition.Capture(Rows, listBounds, surface), fullList);
				// The revealed rows exist only after the rebuild, so their height is measured now.
				if (expanded) changedHeight = MeasureDayReveal(header, fullList.Height);
				animation.Start(division, after, fullList, expanded, changedHeight);
			}
			else animation.Stop();
		}
	}
	/// <summary>
	/// Created on the first toggle as an overlay above the list, and the same call hooks wheel,
	/// scrollbar press, resize and Unloaded to cancel transitions.
	/// </summary>
	private CategoryTransition DayAnimation
	{
		get
		{
			if (dayAnimation != null) return dayAnimation;
			dayAnimation = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
			Panel.SetZIndex(dayAnimation, 1);
			((Grid)Content).Children.Add(dayAnimation);
			Rows.PreviewMouseWheel += (_, _) => CancelDayTransition();
			Rows.PreviewMouseDown += (_, e) =>
			{
				// Only presses inside a scrollbar cancel; presses on rows do not.
				for (var source = e.OriginalSource as DependencyObject; source != null; source = VisualTreeHelper.GetParent(source))
					if (source is System.Windows.Controls.Primitives.ScrollBar)
					{
						CancelDayTransition();
						break;
					}
			};
			Rows.SizeChanged += (_, _) => CancelDayTransition();
			Unloaded += (_, _) => Cancel();
			return dayAnimation;
		}
	}
	/// <summary>
	/// Raising the counter makes any pending Body return right after its rebuild.
	/// </summary>
	private void CancelDayTransition()
	{
		dayTransitionRequest++;
		dayAnimation?.Stop();
		SidebarScrollbarTransition.Reset(Rows);
	}
	/// <summary>
	/// Only realized containers are searched, so a header scrolled out of a virtualized view gives
	/// null.
	/// </summary>
	private ListBoxItem? FindDay(DateOnly date) => Descendants<ListBoxItem>(Rows).FirstOrDefault(row => row.DataContext is HistoryDayRow day && day.Day.Date == date);
	private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject
	{
		for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
		{
			var child = VisualTreeHelper.GetChild(parent, i);
			if (child is T typed) yield return typed;
			foreach (var found in Descendants<T>(child)) yield return found;
		}
	}

	// Grow for every visible channel, not merely the first one. Prefer the real spacing between successive
	// containers; the row's own height is the fallback.
	private double MeasureDayReveal(ListBoxItem header, double maximum)
	{
		// Counts consecutive channel rows after the header; with the header at 3, rows at 4 to 6
		// and a header at 7, rows is 3.
		var index = Rows.ItemContainerGenerator.IndexFromContainer(header);
		var rows = 0;
		while (index + rows + 1 < Rows.Items.Count && Rows.Items[index + rows + 1] is HistoryChannelRow) rows++;
		// A collapsed day or an unrealized first row gives the full band height.
		if (Rows.ItemContainerGenerator.ContainerFromIndex(index + 1) is not FrameworkElement first || first.DataContext is not HistoryChannelRow) return maximum;
		var outerTop = first.TranslatePoint(new Point(), Rows).Y;
		// The next container's top gives the exact span, capped at maximum; if it is unrealized,
		// the spacing of the first two rows times the count is used, then one row's height with
		// margins.
		if (Rows.ItemContainerGenerator.ContainerFromIndex(index + rows + 1) is FrameworkElement next)
			return Math.Min(maximum, next.TranslatePoint(new Point(), Rows).Y - outerTop);
		if (rows > 1 && Rows.ItemContainerGenerator.ContainerFromIndex(index + 2) is FrameworkElement subsequent)
			return Math.Min(maximum, rows * (subsequent.TranslatePoint(new Point(), Rows).Y - outerTop));
		var dpi = VisualTreeHelper.GetDpi(Rows);
		return Math.Min(maximum, rows * Math.Round((first.ActualHeight + first.Margin.Top + first.Margin.Bottom) * dpi.DpiScaleY) / dpi.DpiScaleY);
	}

	protected override AutomationPeer OnCreateAutomationPeer() => new VisibleUserControlAutomationPeer(this);
}
