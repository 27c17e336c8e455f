// Part of the stand-in for LibVLCSharp.WPF (see VideoView.cs): the window that shows a
// VideoView's Content over the view's native video window, written from what Galvato.App does
// with it (looks it up with Window.GetWindow on the Content, hides and shows it, clears its Owner).
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LibVLCSharp.WPF;

/// <summary>
/// An owned, transparent, borderless window that shows a VideoView's Content over the video. The
/// view places it over its own rectangle and shows and hides it with itself.
/// </summary>
internal sealed class ForegroundWindow : Window
{
    public ForegroundWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        // Alpha 1 rather than 0: a layered window passes clicks on fully transparent pixels to the
        // window below, and the Content takes clicks on the bare picture too.
        Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        ShowInTaskbar = false;
        ShowActivated = false;
    }

    /// <summary>
    /// Keys pressed in the Content reach the window the view sits in first, as they did while the
    /// Content was part of that window.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (Owner is { } owner)
        {
            var forwarded = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, e.Key) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            owner.RaiseEvent(forwarded);
            e.Handled = forwarded.Handled;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>A closed window lets go of the Content, so the view can hand it on.</summary>
    protected override void OnClosed(EventArgs e)
    {
        Content = null;
        base.OnClosed(e);
    }
}
