/*
 * Floats a control panel in its own borderless transparent window, matched to the owner's anchor
 * element. It shares the anchor's width and sits with its bottom edge on the anchor's bottom
 * margin edge. Attach moves the controls into this window and refreshes every rendered frame.
 * Detach hides the window and releases them. Closing the owner closes this window, and a close of
 * this window alone is redirected to the owner.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Galvato.App;

internal sealed class CinemaControlsOverlay : Window
{
	private readonly MainWindow owner;
	private readonly FrameworkElement anchor;
	private readonly FrameworkElement controls;
	private bool attached;
	private bool updating;
	private bool disposed;

	public bool IsAttached => attached;

	public CinemaControlsOverlay(MainWindow owner, FrameworkElement anchor, FrameworkElement controls)
	{
		this.owner = owner;
		this.anchor = anchor;
		this.controls = controls;
		WindowStyle = WindowStyle.None;
		ResizeMode = ResizeMode.NoResize;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ShowInTaskbar = false;
		ShowActivated = false;
		MinWidth = MinHeight = 0;
		// Placeholder size until the first Refresh measures the controls.
		Width = Height = 1;
		AuxiliaryVideoWindow.Configure(this);
		owner.Closed += delegate
		{
			if (disposed) return;
			// Set first so OnClosing lets this window close instead of cancelling.
			disposed = true;
			Detach();
			Close();
		};
	}

	public void Attach()
	{
		if (attached || disposed) return;
		attached = true;
		// Content is set to null again on Detach so the controls can be placed elsewhere.
		Content = controls;
		CompositionTarget.Rendering += RefreshFrame;
		Refresh();
	}

	public void Detach()
	{
		if (!attached) return;
		attached = false;
		CompositionTarget.Rendering -= RefreshFrame;
		Hide();
		Content = null;
	}

	private void RefreshFrame(object? sender, EventArgs e) => Refresh();

	public void Refresh()
	{
		if (!attached || disposed || updating) return;
		// The window is hidden but stays attached, so a later frame shows it again once the owner
		// is visible.
		if (owner.IsClosing || !owner.IsVisible || owner.WindowState == WindowState.Minimized ||
			controls.Visibility != Visibility.Visible)
		{
			if (IsVisible) Hide();
			return;
		}

		updating = true;
		try
		{
			var width = anchor.ActualWidth + anchor.Margin.Left + anchor.Margin.Right;
			if (width <= 0) return;
			if (!ReferenceEquals(Owner, owner)) Owner = owner;
			Topmost = owner.Topmost;
			Width = width;
			if (!IsVisible)
			{
				// Shown transparent so it is never seen at a stale size or position before
				// placement.
				Opacity = 0;
				Show();
			}

			controls.Measure(new Size(width, double.PositiveInfinity));
			var height = controls.DesiredSize.Height;
			if (height <= 0) return;
			var dpi = VisualTreeHelper.GetDpi(owner);
			// Screen point of the anchor's bottom-left outer margin corner, in device pixels.
			// Example: Y 900, scale 1.5, height 40 gives Top 560 and pixel top 840.
			var point = anchor.PointToScreen(new Point(-anchor.Margin.Left, anchor.ActualHeight + anchor.Margin.Bottom));
			Height = height;
			Left = point.X / dpi.DpiScaleX;
			Top = point.Y / dpi.DpiScaleY - height;
			var handle = new WindowInteropHelper(this).Handle;
			var left = (int)Math.Round(point.X);
			var top = (int)Math.Round(point.Y - height * dpi.DpiScaleY);
			var pixelWidth = (int)Math.Round(width * dpi.DpiScaleX);
			var pixelHeight = (int)Math.Round(height * dpi.DpiScaleY);
			GetWindowRect(handle, out var current);
			// SetWindowPos runs only when the pixel rectangle differs, so unchanged frames skip
			// the native call.
			if (current.Left != left || current.Top != top ||
				current.Right - current.Left != pixelWidth || current.Bottom - current.Top != pixelHeight)
			{
				SetWindowPos(handle, nint.Zero, left, top,
					pixelWidth,
					pixelHeight, 0x114);
			}
			UpdateLayout();
			Opacity = 1;
		}
		finally
		{
			// Cleared even on the early returns above.
			updating = false;
		}
	}

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		if (!disposed && !owner.IsClosing)
		{
			// A close of this window alone is cancelled and the owner's close is queued instead.
			e.Cancel = true;
			Dispatcher.BeginInvoke(owner.Close);
		}
		base.OnClosing(e);
	}

	protected override void OnClosed(EventArgs e)
	{
		disposed = true;
		attached = false;
		CompositionTarget.Rendering -= RefreshFrame;
		Content = null;
		base.OnClosed(e);
	}

	[DllImport("user32.dll")]
	private static extern bool GetWindowRect(nint window, out Rect rect);

	[DllImport("user32.dll")]
	private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

	/// <summary>
	/// Same layout as the Win32 RECT that GetWindowRect fills, in device pixels.
	/// </summary>
	private struct Rect
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}
}
