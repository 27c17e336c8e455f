/*
 * Star badge that is visible only when the hosting MainWindow's IsItemFavorite returns true for
 * the DataContext. While loaded, it refreshes on the host's FavoriteIndicatorsChanged event, and
 * it also refreshes on every DataContext change.
 */
using System.Windows;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Gold badge for favourite channels and category rows whose complete subtree
/// is flagged.
/// </summary>
public sealed class FavoriteIndicator : System.Windows.Controls.Viewbox
{
    private MainWindow? host;
    public FavoriteIndicator()
    {
        Width = 16; Height = 16; Focusable = false; Visibility = Visibility.Collapsed;
        Child = MenuIcons.GoldStar();
        Loaded += (_, _) =>
        {
            host = Window.GetWindow(this) as MainWindow;
            if (host != null) host.FavoriteIndicatorsChanged += Refresh;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            if (host != null) host.FavoriteIndicatorsChanged -= Refresh;
            // Unsubscribing on unload keeps the host from holding removed badges.
            host = null;
        };
        DataContextChanged += (_, _) => Refresh();
    }
    private void Refresh()
    {
        PinIndicator.Attach(this, host ?? Window.GetWindow(this) as MainWindow);
        // Before Loaded assigns host, this stays false, so the badge stays hidden.
        bool visible = host?.IsItemFavorite(DataContext) == true;
        Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) return;
        ToolTip = Loc.T(DataContext is ChannelCategory ? "Alle Sender als Favoriten markiert" : "Als Favorit markiert");
        // The automation name reuses the tooltip text.
        System.Windows.Automation.AutomationProperties.SetName(this, ToolTip.ToString());
    }
}
