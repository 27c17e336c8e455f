/*
 * Makes a window cover its whole monitor without a frame and puts it back, and offers two helpers
 * for flicker-free window changes. Enter saves the window's style and placement in the instance
 * fields, strips the frame bits and stretches the window over the full monitor rectangle. Exit
 * only acts on the handle Enter stored, so an Enter must come first. Update suspends the owner's
 * redraw around a layout change and repaints it once afterwards.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Galvato.App;

/// <summary>
/// Borderless fullscreen over the monitor of a window. Enter keeps the window's style and
/// placement, Exit puts both back; one instance serves one window at a time.
/// </summary>
public sealed class NativeFullscreen
{
    const int GwlStyle = -16;
    /// <summary>
    /// The standard Win32 overlapped-window style: caption, sizing border, system menu and
    /// minimise/maximise boxes.
    /// </summary>
    const long WsOverlappedWindow = 0x00CF0000;
    const uint SwpNoZOrder = 0x0004, SwpNoOwnerZOrder = 0x0200, SwpFrameChanged = 0x0020, SwpNoMove = 0x0002, SwpNoSize = 0x0001;
    /// <summary>
    /// Handle of the window now in fullscreen, or 0 when there is none.
    /// </summary>
    nint window;
    nint style;
    WindowPlacement placement;

    public void Enter(Window owner)
    {
        var handle = new WindowInteropHelper(owner).Handle;
        // An unshown window has handle 0; a second Enter for the same window returns here, so the
        // saved normal style and placement are not overwritten by the fullscreen ones.
        if (handle == 0 || handle == window) return;
        placement.Length = Marshal.SizeOf<WindowPlacement>();
        if (!GetWindowPlacement(handle, ref placement)) return;
        var monitor = new MonitorInformation { Size = Marshal.SizeOf<MonitorInformation>() };
        // Flag 2 picks the nearest monitor; any failure returns before a field changes, so Exit
        // later does nothing.
        if (!GetMonitorInfo(MonitorFromWindow(handle, 2), ref monitor)) return;
        window = handle;
        style = GetWindowLongPtr(handle, GwlStyle);
        SetWindowLongPtr(handle, GwlStyle, (nint)(style & ~WsOverlappedWindow));
        var bounds = monitor.Monitor;
        // The monitor rectangle rather than the work area also covers the taskbar; for example, a
        // monitor at 1920,0 to 3840,1080 gives a width of 1920 and a height of 1080.
        SetWindowPos(handle, 0, bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, SwpNoOwnerZOrder | SwpFrameChanged);
    }

    public void Exit(Window owner)
    {
        var handle = new WindowInteropHelper(owner).Handle;
        // Clearing the handle first lets a later Enter save fresh state.
        if (handle == 0 || handle != window) return;
        window = 0;
        SetWindowLongPtr(handle, GwlStyle, style);
        SetWindowPlacement(handle, ref placement);
        // The restored style only takes effect after a frame-changed position call, which keeps
        // size and position.
        SetWindowPos(handle, 0, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoZOrder | SwpNoOwnerZOrder | SwpFrameChanged);
    }

    /// <summary>Turns off the window animations of the desktop window manager for one window.</summary>
    public static void DisableTransitions(nint handle)
    {
        const int DwmwaTransitionsForceDisabled = 3;
        int disabled = 1;
        if (handle != 0) DwmSetWindowAttribute(handle, DwmwaTransitionsForceDisabled, ref disabled, sizeof(int));
    }

    /// <summary>
    /// Runs a layout change without intermediate frames: the overlay window is hidden and the
    /// owner does not redraw until the change is complete, then the owner is repainted once.
    /// </summary>
    public static void Update(Window owner, Window? overlay, Action change)
    {
        const int WmSetRedraw = 0x000B;
        const uint RdwInvalidate = 0x0001, RdwErase = 0x0004, RdwAllChildren = 0x0080, RdwFrame = 0x0400;
        var handle = new WindowInteropHelper(owner).Handle;
        // WM_SETREDRAW also sets the visible style bit, so a hidden window is left alone.
        if (handle == 0 || !owner.IsVisible)
        {
            change();
            return;
        }
        // An overlay that is the owner itself is never hidden.
        var hideOverlay = overlay is not null && overlay != owner && overlay.IsVisible;
        if (hideOverlay) overlay!.Hide();
        SendMessage(handle, WmSetRedraw, 0, 0);
        // The finally block turns redraw back on and shows the overlay again even when the change
        // throws.
        try { change(); }
        finally
        {
            SendMessage(handle, WmSetRedraw, 1, 0);
            RedrawWindow(handle, 0, 0, RdwInvalidate | RdwErase | RdwAllChildren | RdwFrame);
            if (hideOverlay) overlay!.Show();
        }
    }

    [StructLayout(LayoutKind.Sequential)] struct Rectangle { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Must match the Win32 layout, with Length set before GetWindowPlacement.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct WindowPlacement { public int Length, Flags, ShowCommand; public int MinX, MinY, MaxX, MaxY; public Rectangle Normal; }
    [StructLayout(LayoutKind.Sequential)] struct MonitorInformation { public int Size; public Rectangle Monitor, WorkArea; public uint Flags; }
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint handle, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint handle, int index, nint value);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint handle, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll")] static extern bool GetWindowPlacement(nint handle, ref WindowPlacement placement);
    [DllImport("user32.dll")] static extern bool SetWindowPlacement(nint handle, ref WindowPlacement placement);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint handle, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] static extern bool GetMonitorInfo(nint monitor, ref MonitorInformation information);
    [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern nint SendMessage(nint handle, int message, nint wParam, nint lParam);
    [DllImport("user32.dll")] static extern bool RedrawWindow(nint handle, nint update, nint region, uint flags);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);
}
