using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Galvato.App;

/// <summary>
/// The pop-out player: a borderless window that takes the main window's player surface as its
/// content until it is docked again.
/// </summary>
public partial class FloatingPlayerWindow : Window
{
    const int WmSysCommand = 0x0112, ScSize = 0xF000;
    [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    /// <summary>A saved placement is kept; only a first pop-out is centred over the player.</summary>
    private readonly bool placed;
    /// <summary>Content height for a given content width, while the content asks for one.</summary>
    private Func<double, double>? contentHeight;
    private bool fitQueued;

    /// <summary>The user closed the window; the owner docks the player back and then closes it.</summary>
    public event Action? DockRequested;

    public FloatingPlayerWindow(FloatingPlayerPlacement? placement)
    {
        InitializeComponent();
        if (placement is not null)
        {
            Left = placement.Left; Top = placement.Top;
            Width = placement.Width; Height = placement.Height;
            Topmost = placement.Pinned;
            placed = true;
        }
        // A content height that follows the width is fitted again whenever the width changes.
        SizeChanged += (_, e) => { if (e.WidthChanged) QueueContentFit(); };
        // Closing with content still attached would destroy the player surface, so the close is
        // turned into a dock request; after Detach the window closes normally.
        Closing += (_, e) =>
        {
            if (Content is null) return;
            e.Cancel = true;
            DockRequested?.Invoke();
        };
    }

    /// <summary>The current position, size and pin state, saved for the next pop-out.</summary>
    public FloatingPlayerPlacement Placement
    {
        get
        {
            var bounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height)
                : RestoreBounds;
            return new(bounds.Left, bounds.Top, bounds.Width, bounds.Height, Topmost);
        }
    }

    public void CenterOver(FrameworkElement target)
    {
        if (placed || PresentationSource.FromVisual(target) is not { CompositionTarget: { } composition }) return;
        // PointToScreen gives device pixels; the window position is in device-independent units.
        var topLeft = composition.TransformFromDevice.Transform(target.PointToScreen(new Point()));
        var bottomRight = composition.TransformFromDevice.Transform(target.PointToScreen(new Point(target.ActualWidth, target.ActualHeight)));
        Left = (topLeft.X + bottomRight.X - Width) / 2;
        Top = (topLeft.Y + bottomRight.Y - Height) / 2;
    }

    /// <param name="height">The content height for a content width, or null to leave the height to the user.</param>
    public void SetContentHeight(Func<double, double>? height)
    {
        contentHeight = height;
        QueueContentFit();
    }

    /// <summary>Fits the window height to the content once layout has settled; repeated calls fit once.</summary>
    public void QueueContentFit()
    {
        if (fitQueued) return;
        fitQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FitContent);
    }

    private void FitContent()
    {
        fitQueued = false;
        if (contentHeight is null || Content is not FrameworkElement content || content.ActualWidth <= 0) return;
        // Whatever the window adds around the content, such as a frame, stays.
        Height = Math.Max(MinHeight, ActualHeight - content.ActualHeight + contentHeight(content.ActualWidth));
    }

    /// <summary>Gives the player surface back to its owner.</summary>
    public void Detach() => Content = null;

    /// <summary>Moves by a delta in screen pixels, as the video surface reports drags.</summary>
    public void MoveByScreenDelta(Vector delta)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        MoveByLogicalDelta(new Vector(delta.X / dpi.DpiScaleX, delta.Y / dpi.DpiScaleY));
    }

    public void MoveByLogicalDelta(Vector delta)
    {
        Left += delta.X;
        Top += delta.Y;
    }

    /// <summary>Starts the system resize from an edge; anchor is a WMSZ_ value, 1 (left) to 8 (bottom right).</summary>
    public void ResizeFromEdge(int anchor)
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == 0) return;
        Mouse.Capture(null);
        SendMessage(handle, WmSysCommand, ScSize + anchor, 0);
    }
}
