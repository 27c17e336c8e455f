// Stand-in for LibVLCSharp.WPF's VideoView (the LibVLCSharp.WPF package is not served by the
// package registry). A ContentControl that hands its MediaPlayer the window handle of the
// window it sits in, so LibVLC draws the video there; that works on Windows only.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(
        nameof(MediaPlayer), typeof(Shared.MediaPlayer), typeof(VideoView),
        new PropertyMetadata(null, (view, change) => ((VideoView)view).Attach((Shared.MediaPlayer?)change.OldValue, (Shared.MediaPlayer?)change.NewValue)));

    public VideoView()
    {
        Loaded += (_, _) => Attach(null, MediaPlayer);
        Unloaded += (_, _) => Attach(MediaPlayer, null);
    }

    public Shared.MediaPlayer? MediaPlayer
    {
        get => (Shared.MediaPlayer?)GetValue(MediaPlayerProperty);
        set => SetValue(MediaPlayerProperty, value);
    }

    void Attach(Shared.MediaPlayer? previous, Shared.MediaPlayer? next)
    {
        if (previous is not null && OperatingSystem.IsWindows()) previous.Hwnd = IntPtr.Zero;
        if (next is null || !OperatingSystem.IsWindows() || Window.GetWindow(this) is not { } window) return;
        next.Hwnd = new WindowInteropHelper(window).EnsureHandle();
    }

    public virtual void Dispose()
    {
        Attach(MediaPlayer, null);
        GC.SuppressFinalize(this);
    }
}
