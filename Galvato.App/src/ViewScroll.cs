using System.Windows;
using System.Windows.Threading;

namespace Galvato.App;

/// <summary>Saves and restores the vertical scroll position of a view's list.</summary>
internal static class ViewScroll
{
    public static double Offset(FrameworkElement element) =>
        SidebarScrollbarTransition.FindScrollViewer(element)?.VerticalOffset ?? 0;

    /// <summary>
    /// The list may still be filling, so up to 20 layout passes are awaited until its extent can
    /// take the offset.
    /// </summary>
    public static async Task RestoreAsync(FrameworkElement element, double offset, CancellationToken token)
    {
        for (var attempt = 0; attempt < 20; attempt++)
        {
            await element.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded, token);
            token.ThrowIfCancellationRequested();
            if (SidebarScrollbarTransition.FindScrollViewer(element) is not { } viewer) continue;
            viewer.ScrollToVerticalOffset(offset);
            if (viewer.ScrollableHeight >= offset) return;
        }
    }
}
