using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Galvato.App;

/// <summary>
/// Opens one transparent popup off screen, so the first real menu or tooltip does not pay for
/// creating the popup window and its render target.
/// </summary>
internal static class PopupRenderingWarmup
{
    private static bool started;

    public static void Start()
    {
        if (started) return;
        started = true;
        var popup = new Popup
        {
            Placement = PlacementMode.AbsolutePoint,
            HorizontalOffset = -10000,
            VerticalOffset = -10000,
            AllowsTransparency = true,
            Child = new Border { Width = 1, Height = 1 }
        };
        popup.Opened += (_, _) => popup.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => popup.IsOpen = false);
        popup.IsOpen = true;
    }
}
