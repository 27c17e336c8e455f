/*
 * Shows a pin icon in front of a channel or category row and slides the row's other elements
 * sideways as the pin appears or disappears. Attach or PrepareSnapshot finds the panel holding a
 * FavoriteIndicator, reuses or creates one indicator for that panel and passes the row's data to
 * Update. Prepare must run before the pinned state changes: it records a Motion per identity, so
 * an indicator rebuilt for the same item continues the slide instead of jumping. Reveal runs from
 * 0 to 1, and every change to it redraws the icon and the sibling offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Galvato.Core;

namespace Galvato.App;

public sealed class PinIndicator : Canvas
{
	/// <summary>
	/// Slot is the width in pixels the pin takes in layout; DurationMs is the length of every
	/// reveal slide.
	/// </summary>
	private const double Slot = 21, DurationMs = 200;
	internal readonly record struct PinIdentity(string Playlist, string Category, string Url);
	private readonly record struct Motion(double From, double To, long Start)
	{
		/// <summary>
		/// Cubic ease-out, the same curve as the CubicEase in Update. Example: 50 ms after Start, t
		/// is 0.25 and progress is 1 - 0.75³ ≈ 0.578, so a 0-to-1 motion reads about 0.578.
		/// </summary>
		public double Value(long now)
		{
			var t = Math.Clamp((now - Start) / DurationMs, 0, 1);
			return From + (To - From) * (1 - Math.Pow(1 - t, 3));
		}
	}
	/// <summary>
	/// The table is keyed weakly by window, so recorded motions do not keep a closed window alive.
	/// </summary>
	private static readonly ConditionalWeakTable<MainWindow, Dictionary<PinIdentity, Motion>> Changes = new();
	/// <summary>
	/// Holds anchors whose deferred creation is already queued, so repeated Attach calls before
	/// Loaded schedule a single callback.
	/// </summary>
	private static readonly ConditionalWeakTable<FavoriteIndicator, object> Pending = new();
	private static readonly DependencyProperty RevealProperty = DependencyProperty.Register(nameof(Reveal),
		typeof(double), typeof(PinIndicator), new PropertyMetadata(0d, (item, _) => ((PinIndicator)item).DrawPosition()));
	private double Reveal { get => (double)GetValue(RevealProperty); set => SetValue(RevealProperty, value); }
	private readonly System.Windows.Shapes.Path icon;
	private readonly TranslateTransform iconOffset = new();
	private readonly List<TranslateTransform> offsets = [];
	private bool pinned, initialized;
	private PinIdentity? identity;

	private PinIndicator(Panel panel)
	{
		Height = 20;
		Width = 0;
		VerticalAlignment = VerticalAlignment.Top;
		IsHitTestVisible = false;
		ClipToBounds = false;
		icon = new System.Windows.Shapes.Path
		{
			Name = "CategoryPin",
			Data = Geometry.Parse("M8,2 L14,2 L13,4 L13,8 L16,11 L16,12 L6,12 L6,11 L9,8 L9,4 Z M11,12 L11,18"),
			Width = 14, Height = 16,
			Stretch = Stretch.Uniform, StrokeThickness = 1.5,
			StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
			RenderTransform = new TransformGroup { Children = { new RotateTransform(35, 7, 8), iconOffset } }
		};
		icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Muted");
		SetTop(icon, 2);
		Children.Add(icon);
		// Siblings present before insertion get a slide offset, and the indicator is inserted at
		// index 0 so it docks ahead of them.
		if (panel is DockPanel dockPanel)
		{
			var duplicate = dockPanel.Children.OfType<System.Windows.Shapes.Path>().FirstOrDefault(item => item.Name == "CategoryPin");
			if (duplicate != null)
			{
				dockPanel.Children.Remove(duplicate);
			}
			foreach (var element in dockPanel.Children.OfType<FrameworkElement>())
			{
				AddOffset(element);
			}
			dockPanel.Children.Insert(0, this);
		}
		else if (panel is Grid grid)
		{
			// Only elements in the first three columns slide, but every element moves one column
			// right to make room for the new Auto column 0.
			foreach (var element in grid.Children.OfType<FrameworkElement>())
			{
				var column = Grid.GetColumn(element);
				if (column <= 2)
				{
					AddOffset(element);
				}
				Grid.SetColumn(element, column + 1);
			}
			grid.ColumnDefinitions.Insert(0, new ColumnDefinition { Width = GridLength.Auto });
			grid.Children.Insert(0, this);
		}
	}

	private void AddOffset(FrameworkElement element)
	{
		var offset = new TranslateTransform();
		// The offset is appended after the element's existing transform, so that transform still
		// applies.
		element.RenderTransform = new TransformGroup { Children = { element.RenderTransform, offset } };
		offsets.Add(offset);
	}

	internal static void Attach(FavoriteIndicator anchor, MainWindow host)
	{
		if (host == null || anchor.Parent is not Panel panel || anchor.DataContext is not (Channel or ChannelCategory))
		{
			return;
		}
		var existing = panel.Children.OfType<PinIndicator>().FirstOrDefault();
		if (existing != null)
		{
			existing.Update(host, anchor.DataContext);
			return;
		}
		// With no indicator yet, creation waits for Loaded priority, and the checks are repeated
		// there because the row may have changed meanwhile.
		if (Pending.TryGetValue(anchor, out _))
		{
			return;
		}
		Pending.Add(anchor, new());
		anchor.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
		{
			Pending.Remove(anchor);
			if (anchor.Parent is not Panel parent || anchor.DataContext is not (Channel or ChannelCategory))
			{
				return;
			}
			if (Window.GetWindow(anchor) is not MainWindow window)
			{
				return;
			}
			(parent.Children.OfType<PinIndicator>().FirstOrDefault() ?? new PinIndicator(parent))
				.Update(window, anchor.DataContext);
		});
	}

	internal static void PrepareSnapshot(System.Windows.DependencyObject root, MainWindow host)
	{
		var stack = new Stack<System.Windows.DependencyObject>();
		var anchors = new List<FavoriteIndicator>();
		stack.Push(root);
		while (stack.TryPop(out var item))
		{
			// Favorite indicators are collected without descending into them. Unlike Attach,
			// indicators are created synchronously here.
			if (item is FavoriteIndicator anchor)
			{
				anchors.Add(anchor);
				continue;
			}
			for (var i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++)
			{
				stack.Push(VisualTreeHelper.GetChild(item, i));
			}
		}
		foreach (var anchor in anchors)
		{
			if (anchor.Parent is not Panel panel || anchor.DataContext is not (Channel or ChannelCategory))
			{
				continue;
			}
			(panel.Children.OfType<PinIndicator>().FirstOrDefault() ?? new PinIndicator(panel))
				.Update(host, anchor.DataContext);
		}
	}

	internal static void Prepare(MainWindow host, object item, bool target)
	{
		var identity = host.GetPinIdentity(item);
		if (identity == null || host.IsItemPinned(item) == target)
		{
			return;
		}
		var changes = Changes.GetOrCreateValue(host);
		var now = Environment.TickCount64;
		var from = host.IsItemPinned(item) ? 1.0 : 0.0;
		// If a motion for this item is still running, the new one starts from its current value,
		// so reversing mid-slide does not jump.
		if (changes.TryGetValue(identity.Value, out var motion))
		{
			from = motion.Value(now);
		}
		// Each call also prunes motions that have already finished.
		foreach (var expired in changes.Where(pair => now - pair.Value.Start >= DurationMs).Select(pair => pair.Key).ToArray())
		{
			changes.Remove(expired);
		}
		changes[identity.Value] = new(from, target ? 1 : 0, now);
	}

	private void Update(MainWindow host, object item)
	{
		var next = host.GetPinIdentity(item);
		var target = host.IsItemPinned(item);
		if (initialized && identity == next && pinned == target)
		{
			return;
		}
		// Re-rendering the same item animates from the current Reveal over the full duration. A
		// new item jumps unless Prepare recorded a motion, which supplies the remaining time and
		// current value. Example: 50 ms after Prepare, it runs 150 ms from about 0.578.
		var sameSlot = initialized && identity == next;
		var from = sameSlot ? Reveal : (target ? 1.0 : 0.0);
		var duration = sameSlot ? DurationMs : 0.0;
		if (next != null && Changes.TryGetValue(host, out var changes) && changes.TryGetValue(next.Value, out var motion))
		{
			duration = Math.Max(0, DurationMs - (Environment.TickCount64 - motion.Start));
			if (!sameSlot)
			{
				from = motion.Value(Environment.TickCount64);
			}
		}
		// Removing the running animation lets the local value set below take effect;
		// FillBehavior.Stop makes Reveal fall back to that target when the animation ends.
		BeginAnimation(RevealProperty, null);
		identity = next;
		initialized = true;
		pinned = target;
		Width = target ? Slot : 0;
		AutomationProperties.SetName(this, target ? Loc.T("Angepinnt") : "");
		Reveal = target ? 1 : 0;
		if (SystemParameters.ClientAreaAnimation && duration > 0 && Math.Abs(from - Reveal) > .001)
		{
			BeginAnimation(RevealProperty, new DoubleAnimation(from, Reveal, TimeSpan.FromMilliseconds(duration))
			{
				EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
				FillBehavior = FillBehavior.Stop
			});
		}
		// Called directly because assigning an unchanged Reveal raises no change callback.
		DrawPosition();
	}

	private void DrawPosition()
	{
		var value = Reveal;
		icon.Opacity = value;
		icon.Visibility = value <= 0 ? Visibility.Hidden : Visibility.Visible;
		iconOffset.X = -6 * (1 - value);
		foreach (var offset in offsets)
		{
			// When pinned, Width already includes the slot, so at value 0 the siblings shift back
			// by 21. When unpinned, value 1 shifts them forward by 21. Example: pinned at value
			// 0.5 gives -10.5 for the siblings and -3 for the icon.
			offset.X = Slot * (value - (pinned ? 1 : 0));
		}
	}
}
