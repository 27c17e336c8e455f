using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Galvato.App;

/// <summary>
/// A hidden pane reports itself offscreen and without children, so screen readers only walk the
/// panes that are shown.
/// </summary>
public sealed class VisibleUserControlAutomationPeer(UserControl owner) : UserControlAutomationPeer(owner)
{
    protected override List<AutomationPeer>? GetChildrenCore() => Owner.IsVisible ? base.GetChildrenCore() : null;

    protected override bool IsOffscreenCore() => !Owner.IsVisible || base.IsOffscreenCore();
}

/// <summary>The same for a window: only visible children are exposed.</summary>
public sealed class VisibleWindowAutomationPeer(Window owner) : WindowAutomationPeer(owner)
{
    protected override List<AutomationPeer>? GetChildrenCore() =>
        base.GetChildrenCore()?.Where(peer => peer is not UIElementAutomationPeer element || element.Owner.IsVisible).ToList();
}
