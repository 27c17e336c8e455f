using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Galvato.App;

/// <summary>Title bar colour and first reveal of native windows.</summary>
internal static class NativeTheme
{
    private const int UseImmersiveDarkMode = 20;
    private const int Cloak = 13;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Dark or light title bar. Without <paramref name="dark"/> the application background decides:
    /// a dark background gives a dark title bar.
    /// </summary>
    public static void Apply(Window window, bool? dark = null)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        int value = dark ?? Application.Current.Resources["Background"] is SolidColorBrush { Color.R: < 128 } ? 1 : 0;
        DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref value, sizeof(int));
    }

    /// <summary>
    /// Keeps the window cloaked from its first frame until <see cref="RevealRenderedAsync"/>, so
    /// the half-built window is never shown.
    /// </summary>
    public static void DeferReveal(Window window) =>
        window.SourceInitialized += (_, _) => SetCloak(window, true);

    /// <summary>Uncloaks the window once its current content has been rendered.</summary>
    public static async Task RevealRenderedAsync(Window window)
    {
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        SetCloak(window, false);
    }

    private static void SetCloak(Window window, bool cloaked)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        int value = cloaked ? 1 : 0;
        DwmSetWindowAttribute(handle, Cloak, ref value, sizeof(int));
    }
}
