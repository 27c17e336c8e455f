/*
 * Places WPF context menus centred on a target element and closes them on outside events. Below
 * and Above set a custom placement that tries one side 6 units from the target and falls back to
 * the other, cap the menu to the work area, then call Attach. Attach keeps close triggers hooked
 * only between the menu's Opened and Closed events. Style swaps the menu and its items to named
 * application resources.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Galvato.App;

internal static class ChoiceMenu
{
	public static void Above(System.Windows.Controls.ContextMenu menu, FrameworkElement target, bool closeOnMove = false)
	{
		// Below does the shared setup, then only the callback is replaced so the above position is
		// tried first. Example: anchor 100 wide, popup 60×40 gives offset (20, -46).
		Below(menu, target, closeOnMove);
		menu.CustomPopupPlacementCallback = static (popup, anchor, _) =>
		[
			new(new(((anchor.Width - popup.Width) / 2), -popup.Height - 6), System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal),
			new(new(((anchor.Width - popup.Width) / 2), anchor.Height + 6), System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal)
		];
	}

	public static void Below(System.Windows.Controls.ContextMenu menu, FrameworkElement target, bool closeOnMove = false)
	{
		menu.PlacementTarget = target;
		menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
		menu.CustomPopupPlacementCallback = static (popup, anchor, _) =>
		[
			new(new(((anchor.Width - popup.Width) / 2), anchor.Height + 6), System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal),
			new(new(((anchor.Width - popup.Width) / 2), -popup.Height - 6), System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal)
		];
		// Keeps any smaller existing limit but never goes under 80; a 700-high work area allows at
		// most 676.
		menu.MaxHeight = Math.Min(menu.MaxHeight, Math.Max(80, SystemParameters.WorkArea.Height - 24));
		menu.MaxWidth = Math.Min(menu.MaxWidth, Math.Max(120, SystemParameters.WorkArea.Width - 24));
		Attach(menu, target, closeOnMove);
	}

	public static void Style(System.Windows.Controls.ContextMenu menu)
	{
		// The item container style is cleared so the type-keyed MenuItem style below can apply.
		menu.ClearValue(System.Windows.Controls.ItemsControl.ItemContainerStyleProperty);
		// A resource reference, unlike FindResource, follows later changes to the dictionary
		// entry.
		menu.SetResourceReference(FrameworkElement.StyleProperty, "ChannelContextMenu");
		menu.Resources[typeof(System.Windows.Controls.MenuItem)] = Application.Current.FindResource("ChannelMenuItem");
		menu.Resources[typeof(System.Windows.Controls.Separator)] = Application.Current.FindResource("ChannelMenuSeparator");
		menu.Resources[System.Windows.Controls.MenuItem.SeparatorStyleKey] = Application.Current.FindResource("ChannelMenuSeparator");
	}

	public static void Attach(System.Windows.Controls.ContextMenu menu, FrameworkElement target, bool closeOnMove = false)
	{
		// Shared by the handlers below: anchor is the target's screen position at open, owner is
		// the window whose move and resize events are hooked.
		System.Windows.Point? anchor = null;
		Window? owner = null;

		void PreProcessMouse(object? sender, System.Windows.Input.PreProcessInputEventArgs args)
		{
			// Only a left-button preview mouse-down that arrives while the menu is open is
			// handled.
			if (!menu.IsOpen || args.StagingItem.Input is not System.Windows.Input.MouseButtonEventArgs {
				ChangedButton: System.Windows.Input.MouseButton.Left,
				RoutedEvent: var routedEvent
			} mouse || !ReferenceEquals(routedEvent, System.Windows.Input.Mouse.PreviewMouseDownEvent)) return;

			var local = mouse.GetPosition(target);
			// A click on the target itself closes the menu and is cancelled, so the same click
			// does not also reach the target.
			if (new Rect(target.RenderSize).Contains(local))
			{
				menu.IsOpen = false;
				mouse.Handled = true;
				args.Cancel();
			}
		}

		System.Windows.Point? Offset()
		{
			var source = PresentationSource.FromVisual(target);
			// PointToScreen throws when the element has no presentation source, so a detached
			// target yields null.
			return source is null ? null : target.PointToScreen(default);
		}

		void Close(object? sender, EventArgs args) => menu.IsOpen = false;

		void DependencyChanged(object? sender, DependencyPropertyChangedEventArgs args) => menu.IsOpen = false;

		void Unloaded(object? sender, RoutedEventArgs args) => menu.IsOpen = false;

		void Moved(object? sender, EventArgs args)
		{
			var current = Offset();
			// Closes when the target is detached or has moved more than half a unit since opening.
			if (!current.HasValue || (anchor.HasValue && (current.Value - anchor.Value).Length > 0.5)) menu.IsOpen = false;
		}

		menu.Opened += delegate
		{
			// Every handler is added on open and removed on close, so it fires only while the menu
			// is shown.
			InputManager.Current.PreProcessInput += PreProcessMouse;
			target.Unloaded += Unloaded;
			target.DataContextChanged += DependencyChanged;
			target.IsVisibleChanged += DependencyChanged;
			target.IsEnabledChanged += DependencyChanged;

			if (!closeOnMove) return;
			anchor = Offset();
			owner = Window.GetWindow(target);
			target.LayoutUpdated += Moved;
			// Rendering fires every frame and catches moves that cause no layout pass on the
			// target.
			CompositionTarget.Rendering += Moved;
			if (owner is not null)
			{
				owner.LocationChanged += Close;
				owner.SizeChanged += Close;
			}
		};

		menu.Closed += delegate
		{
			InputManager.Current.PreProcessInput -= PreProcessMouse;
			target.Unloaded -= Unloaded;
			target.DataContextChanged -= DependencyChanged;
			target.IsVisibleChanged -= DependencyChanged;
			target.IsEnabledChanged -= DependencyChanged;
			target.LayoutUpdated -= Moved;
			CompositionTarget.Rendering -= Moved;
			if (owner is not null)
			{
				owner.LocationChanged -= Close;
				owner.SizeChanged -= Close;
				owner = null;
			}
		};
	}
}
