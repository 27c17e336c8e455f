// Stand-in for LibVLCSharp.WPF's VideoView (the LibVLCSharp.WPF package is not served by the
// package registry), written from what Galvato.App uses of it. The view hosts a native child
// window of its own at its rectangle and hands that window's handle to its MediaPlayer, so LibVLC
// draws the picture there (on Windows). The view's Content is shown in a ForegroundWindow kept
// over the same rectangle, since WPF content drawn in the view would lie under the native window.
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(
        nameof(MediaPlayer), typeof(Shared.MediaPlayer), typeof(VideoView),
        new PropertyMetadata(null, (view, change) => ((VideoView)view).Attach((Shared.MediaPlayer?)change.OldValue, (Shared.MediaPlayer?)change.NewValue)));

    readonly VideoWindowHost host;
    ForegroundWindow? foreground;
    /// <summary>The window the view sits in; the foreground window follows its moves and its minimizing.</summary>
    Window? window;
    bool foregroundHidden;

    // No template: the view's one visual child is the host of its video window.
    static VideoView() => DefaultStyleKeyProperty.OverrideMetadata(typeof(VideoView), new FrameworkPropertyMetadata(typeof(VideoView)));

    public VideoView()
    {
        host = new VideoWindowHost(this) { Focusable = false };
        AddVisualChild(host);
        Loaded += (_, _) => { Attach(null, MediaPlayer); UpdateForeground(); };
        Unloaded += (_, _) => { Attach(MediaPlayer, null); foreground?.Close(); UpdateForeground(); };
        IsVisibleChanged += (_, _) => UpdateForeground();
    }

    public Shared.MediaPlayer? MediaPlayer
    {
        get => (Shared.MediaPlayer?)GetValue(MediaPlayerProperty);
        set => SetValue(MediaPlayerProperty, value);
    }

    /// <summary>The native window the picture is drawn in; 0 until the view first sits in a window.</summary>
    protected nint VideoWindow => host.Handle;

    /// <summary>While true, the window showing the Content stays hidden.</summary>
    protected bool ForegroundHidden
    {
        get => foregroundHidden;
        set { foregroundHidden = value; UpdateForeground(); }
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => host;

    /// <summary>Content shown in the foreground window is that window's logical child, not the view's.</summary>
    protected override IEnumerator LogicalChildren => Content is DependencyObject content && LogicalTreeHelper.GetParent(content) != this
        ? Array.Empty<object>().GetEnumerator() : base.LogicalChildren;

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        if (foreground is not null) foreground.Content = newContent;
        UpdateForeground();
    }

    /// <summary>
    /// Moves the video window to bounds (device pixels in its parent window), where layout put the
    /// view, and the foreground window over it.
    /// </summary>
    protected virtual void MoveVideoWindow(Rect bounds)
    {
        host.Move(bounds);
        PlaceForeground();
    }

    void Attach(Shared.MediaPlayer? previous, Shared.MediaPlayer? next)
    {
        if (previous is not null && OperatingSystem.IsWindows()) previous.Hwnd = IntPtr.Zero;
        if (next is null || !OperatingSystem.IsWindows() || !IsLoaded || VideoWindow == 0) return;
        next.Hwnd = VideoWindow;
    }

    /// <summary>
    /// Shows the foreground window over the video while the view is visible in a window that is not
    /// minimized, has Content and the foreground window is not held hidden; hides it otherwise.
    /// </summary>
    void UpdateForeground()
    {
        var current = Window.GetWindow(this);
        if (!ReferenceEquals(current, window))
        {
            if (window is not null) { window.LocationChanged -= OnWindowMoved; window.StateChanged -= OnWindowStateChanged; }
            window = current;
            if (window is not null) { window.LocationChanged += OnWindowMoved; window.StateChanged += OnWindowStateChanged; }
        }
        if (window is null || window.WindowState == WindowState.Minimized || !IsVisible || Content is null || foregroundHidden || VideoWindow == 0)
        {
            foreground?.Hide();
            return;
        }
        if (foreground is null)
        {
            foreground = new ForegroundWindow();
            foreground.Closed += (_, _) => foreground = null;
            foreground.Content = Content;
        }
        if (!ReferenceEquals(foreground.Owner, window)) foreground.Owner = window;
        PlaceForeground();
        if (!foreground.IsVisible) foreground.Show();
    }

    void OnWindowMoved(object? sender, EventArgs e) => PlaceForeground();

    void OnWindowStateChanged(object? sender, EventArgs e) => UpdateForeground();

    /// <summary>Puts the foreground window on the screen rectangle of the video window.</summary>
    void PlaceForeground()
    {
        if (foreground is null || VideoWindow == 0 || !GetWindowRect(VideoWindow, out var bounds)) return;
        var handle = new WindowInteropHelper(foreground).EnsureHandle();
        if (GetWindowRect(handle, out var current) && current == bounds) return;
        SetWindowPos(handle, 0, bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, SwpNoZOrder | SwpNoActivate);
    }

    public virtual void Dispose()
    {
        Attach(MediaPlayer, null);
        foreground?.Close();
        host.Dispose();
        GC.SuppressFinalize(this);
    }

    const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
    [StructLayout(LayoutKind.Sequential)] record struct Rectangle(int Left, int Top, int Right, int Bottom);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint window, out Rectangle rectangle);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Hosts the native child window the picture is drawn in. Layout places it through the view's
    /// MoveVideoWindow; it moves into another window with the view and is parked by WPF while the
    /// view is in none, so its handle stays the same.
    /// </summary>
    sealed class VideoWindowHost(VideoView view) : HwndHost
    {
        const string ClassName = "LibVLCSharp.WPF.VideoWindow";
        const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000, BlackBrush = 4;

        public void Move(Rect bounds) => base.OnWindowPositionChanged(bounds);

        protected override void OnWindowPositionChanged(Rect bounds) => view.MoveVideoWindow(bounds);

        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            // A window class of its own with a black background, shown until LibVLC draws; registering
            // it again fails harmlessly.
            var instance = GetModuleHandle(null);
            var windowClass = new WindowClass
            {
                Procedure = GetProcAddress(GetModuleHandle("user32.dll"), "DefWindowProcW"),
                Instance = instance, Background = GetStockObject(BlackBrush), Name = ClassName
            };
            RegisterClass(ref windowClass);
            return new(this, CreateWindowEx(0, ClassName, "", WsChild | WsVisible | WsClipChildren, 0, 0, 0, 0, parent.Handle, 0, instance, 0));
        }

        protected override void DestroyWindowCore(HandleRef window) => DestroyWindow(window.Handle);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WindowClass { public uint Style; public nint Procedure; public int ClassExtra, WindowExtra; public nint Instance, Icon, Cursor, Background; public string? Menu; public string Name; }
        [DllImport("user32.dll", EntryPoint = "RegisterClassW", CharSet = CharSet.Unicode)] static extern ushort RegisterClass(ref WindowClass windowClass);
        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode)]
        static extern nint CreateWindowEx(int exStyle, string className, string title, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
        [DllImport("user32.dll")] static extern bool DestroyWindow(nint window);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, BestFitMapping = false)] static extern nint GetProcAddress(nint module, string name);
        [DllImport("gdi32.dll")] static extern nint GetStockObject(int index);
    }
}
