/*
 * Makes a window stay out of the taskbar, refuse activation and sit next to its owner in the
 * z-order. Configure sets window properties and hooks SourceInitialized; ApplyStyle changes
 * extended styles and installs a message hook. The hook hands mouse activation to the owner and
 * adds no-activate to position changes. After each completed move it places the window just before
 * its owner. The Reordering set stops the SetWindowPos that this placement calls from triggering a
 * second placement.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Galvato.App;

/// <summary>Keeps an auxiliary video window from taking focus and keeps it directly behind its owner.</summary>
public static class AuxiliaryVideoWindow
{
    const int GwlExStyle = -20, WsExTopmost = 0x0008;
    static readonly HashSet<nint> Reordering = [];
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint handle, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint handle, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] static extern bool SetWindowPos(nint handle, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetWindow")] static extern nint GetWindow(nint window, uint command);

    public static void Configure(Window window)
    {
        window.Title = string.Empty; window.ShowInTaskbar = false; window.ShowActivated = false;
        // Removing first means repeated calls leave one handler.
        window.SourceInitialized -= Initialize; window.SourceInitialized += Initialize;
        // A window whose handle already exists gets its style now.
        if (new WindowInteropHelper(window).Handle is var handle and not 0) ApplyStyle(handle);
    }
    static void Initialize(object? sender, EventArgs e) => ApplyStyle(new WindowInteropHelper((Window)sender!).Handle);
    public static void ApplyStyle(nint handle)
    {
        NativeFullscreen.DisableTransitions(handle);
        // Remove first so repeated calls never install the hook twice.
        HwndSource.FromHwnd(handle)?.RemoveHook(HandleWindowMessage);
        HwndSource.FromHwnd(handle)?.AddHook(HandleWindowMessage);
        long style = GetWindowLongPtr(handle, GwlExStyle).ToInt64();
        // Sets WS_EX_TOOLWINDOW (0x80) and clears WS_EX_APPWINDOW (0x40000).
        SetWindowLongPtr(handle, GwlExStyle, (nint)((style | 0x80) & ~0x40000));
        // 0x37 is NOSIZE|NOMOVE|NOZORDER|NOACTIVATE|FRAMECHANGED, so the new style takes effect
        // without moving anything.
        SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, 0x37);
    }
    static nint HandleWindowMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        var owner = (HwndSource.FromHwnd(window)?.RootVisual as Window)?.Owner;
        const int WmWindowPosChanged = 0x0047, WmWindowPosChanging = 0x0046, WmMouseActivate = 0x21, Noactivate = 0x0010, Hidewindow = 0x0080;
        // 3 is MA_NOACTIVATE: the click is processed but the owner, not this window, becomes
        // active.
        if (message == WmMouseActivate && owner is { IsEnabled: true, IsVisible: true }) { owner.Activate(); handled = true; return 3; }
        if (message == WmWindowPosChanging)
        {
            var position = Marshal.PtrToStructure<WindowPosition>(lParam);
            // Hide requests are left unchanged; all other moves gain SWP_NOACTIVATE.
            if ((position.Flags & Hidewindow) == 0) position.Flags |= Noactivate;
            Marshal.StructureToPtr(position, lParam, false);
        }
        if (message == WmWindowPosChanged && owner is not null) RestoreOrder(window, owner);
        return 0;
    }
    static void RestoreOrder(nint window, Window owner)
    {
        const int GwHwndPrev = 3;
        // NOSIZE|NOMOVE|NOACTIVATE|NOOWNERZORDER|NOSENDCHANGING.
        const uint Reorder = 0x0001 | 0x0002 | 0x0010 | 0x0200 | 0x0400;
        // -2 is HWND_NOTOPMOST.
        nint hWndInsertAfter = -2;
        // Skips re-entrant calls and windows whose topmost state differs from the owner's.
        if (Reordering.Contains(window) || (GetWindowLongPtr(window, GwlExStyle).ToInt64() & WsExTopmost) != 0 != owner.Topmost) return;
        nint ownerHandle = new WindowInteropHelper(owner).Handle;
        if (ownerHandle == 0) return;
        nint current = GetWindow(ownerHandle, GwHwndPrev);
        // Already directly before the owner.
        if (current == window) return;
        // A non-topmost owner must not place the window behind a topmost one;
        // only the z-order is corrected, without activating the window.
        if (current != 0 && !owner.Topmost && (GetWindowLongPtr(current, GwlExStyle).ToInt64() & WsExTopmost) != 0) current = hWndInsertAfter;
        // SetWindowPos sends WM_WINDOWPOSCHANGED back through the hook; finally clears the guard
        // even if it throws.
        Reordering.Add(window);
        try { SetWindowPos(window, current, 0, 0, 0, 0, Reorder); }
        finally { Reordering.Remove(window); }
    }
    /// <summary>
    /// Mirrors WINDOWPOS so the hook can read and rewrite lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct WindowPosition
    { public IntPtr Window, After; public int X, Y, Width, Height; public uint Flags; }
}
