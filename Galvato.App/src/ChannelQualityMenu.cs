/*
 * Turns a bundled channel's badge into a quality-picker button and builds the context menu that
 * lists the channel's variants. Attach restyles the badge and, once per badge, puts a button in
 * it. Clicking the button, or pressing Enter, Space or Down on it, passes the button and the row's
 * current channel to MainWindow.OpenChannelQuality. Create builds the menu with variants ordered
 * from highest to lowest quality and checks the one whose URL is playing. When the menu opens, it
 * fills in cached measured labels, and it can probe each variant on request. One
 * CancellationTokenSource, cancelled when the menu closes, stops both async paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Galvato.Core;
using Orientation = System.Windows.Controls.Orientation;

namespace Galvato.App;

/// <summary>Lets the user pick one quality variant of a bundled channel.</summary>
internal static class ChannelQualityMenu
{
    /// <summary>
    /// The restyling runs on every call for a channel with more than one variant, but the button is
    /// built only on the first call. The `channel` argument is used only for this variant check;
    /// the button reads the row's DataContext when it is pressed.
    /// </summary>
    internal static void Attach(ChannelRow row, Border badge, TextBlock label, Channel channel)
    {
        var variants = channel.Variants;
        // A missing or single-entry variant list leaves the badge exactly as it was.
        if (variants is not { Length: > 1 }) return;
        badge.ToolTip = null;
        badge.Padding = new Thickness(0);
        badge.BorderThickness = new Thickness(0);
        badge.Background = Brushes.Transparent;
        label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        label.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        // A later refresh finds the button already in place and skips building it again, so
        // controls never nest inside each other.
        if (badge.Child is Button) return;
        // The label may still be the badge's child, and WPF rejects an element that already has a
        // logical parent. Clearing the child first lets the label move into the StackPanel.
        badge.Child = null;
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(label);
        var caret = new Path { Data = Geometry.Parse("M1,2 L5,6 L9,2"), Width = 10, Height = 8, StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        caret.SetResourceReference(Shape.StrokeProperty, "Muted");
        content.Children.Add(caret);
        var button = new Button { Tag = "ChannelQuality", Content = content, Padding = new Thickness(12, 4, 12, 4), MinHeight = 28 };
        AutomationProperties.SetName(button, Loc.T("Qualität auswählen"));
        button.PreviewKeyDown += (_, args) =>
        {
            // Down opens the picker like a dropdown key. All other keys keep their default
            // handling.
            if (args.Key is not (Key.Enter or Key.Space or Key.Down)) return;
            args.Handled = true;
            Open();
        };
        // A double-click on the button is marked handled so it does not bubble up to the button's
        // ancestors.
        button.MouseDoubleClick += (_, args) => args.Handled = true;
        button.Click += (_, args) =>
        {
            args.Handled = true;
            Open();
        };
        badge.Child = button;

        void Open()
        {
            // Rows are reused for other channels, so the channel is read from the row at press
            // time instead of being captured when Attach ran.
            if (row.DataContext is not Channel display) return;
            if (Window.GetWindow(row) is MainWindow main) main.OpenChannelQuality(button, display);
        }
    }

    /// <summary>
    /// `playlistId` keys the quality cache, and null is turned into an empty string. `select`
    /// receives the chosen variant after the menu has closed.
    /// </summary>
    internal static ContextMenu Create(FrameworkElement target, Channel channel, string? playingUrl, Action<Channel> select, string? playlistId)
    {
        var menu = new ContextMenu { MinWidth = 260, MaxWidth = 340 };
        ChoiceMenu.Style(menu);
        ChoiceMenu.Below(menu, target, true);
        var header = new StackPanel();
        var name = new TextBlock { Text = ChannelCountries.Display(channel.Name, channel.Group).Display.TrimStart('|', ' '), FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        UiLocalizer.SetIgnore(name, true);
        name.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        header.Children.Add(name);
        var subtitle = new TextBlock { Text = Loc.T("Qualität auswählen"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        header.Children.Add(subtitle);
        menu.Items.Add(new MenuItem { Header = header, IsEnabled = false, Style = (Style)Application.Current.FindResource("CategoryMenuHeader") });
        menu.Items.Add(new Separator());
        var rows = new List<(Channel Channel, TextBlock Quality)>();
        // A channel without a Variants list appears as its own single entry.
        foreach (var variant in (channel.Variants ?? [channel]).OrderByDescending(value => ChannelBundles.Quality(value.Name)))
        {
            const double resultFontSize = 14;
            const double detailFontSize = 12;
            const double detailPaddingAfter = 3;
            var row = new StackPanel();
            var quality = new TextBlock { Text = Loc.T(ChannelBundles.QualityLabel(variant.Name)), FontSize = resultFontSize, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            row.Children.Add(quality);
            // Each variant is kept with its quality TextBlock so the async handlers below can
            // replace the name-derived label with a measured one.
            rows.Add((variant, quality));
            var detail = new TextBlock { Text = ChannelCountries.Display(variant.Name, variant.Group).Display.TrimStart('|', ' '), FontSize = detailFontSize, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, detailPaddingAfter, 0, 0) };
            UiLocalizer.SetIgnore(detail, true);
            detail.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            row.Children.Add(detail);
            // Only a variant whose URL equals `playingUrl` is checked.
            var item = new MenuItem { Header = row, Tag = variant, IsCheckable = true, IsChecked = variant.Url == playingUrl };
            AutomationProperties.SetName(item, detail.Text);
            item.Click += (_, args) =>
            {
                args.Handled = true;
                // The menu closes before `select` runs, so the callback never sees it still open.
                menu.IsOpen = false;
                select(variant);
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        // StaysOpenOnClick keeps the menu open while the probe pass updates its rows.
        var check = new MenuItem { Header = Loc.T("Auflösungen prüfen"), StaysOpenOnClick = true };
        menu.Items.Add(check);
        var lifetime = new CancellationTokenSource();
        var token = lifetime.Token;
        // Both async handlers check the copied `token` after each await, so closing the menu stops
        // them from writing into a closed menu.
        menu.Closed += (_, _) =>
        {
            lifetime.Cancel();
            lifetime.Dispose();
        };
        // The cache is queried one variant at a time, in display order. A missing entry leaves the
        // name-derived label in place.
        menu.Opened += async (_, _) =>
        {
            foreach (var (variant, quality) in rows)
            {
                var stored = await StreamQualityService.Cache.FindAsync(playlistId ?? "", variant);
                if (token.IsCancellationRequested) return;
                if (stored is not null) quality.Text = stored.Label;
            }
        };
        check.Click += async (_, args) =>
        {
            args.Handled = true;
            // The item stays disabled for the whole pass, so a second click cannot start
            // overlapping probes.
            check.IsEnabled = false;
            var succeeded = 0;
            try
            {
                for (var index = 0; index < rows.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    // With three variants, for example, the header reads "Prüfe 2 von 3 …" while
                    // the second one is being probed.
                    check.Header = Loc.T($"Prüfe {index + 1} von {rows.Count} …");
                    // A failure inside this try costs only the current variant. This covers a
                    // cancellation that did not come from the menu's token, an IO, Win32 or JSON
                    // error, and a null measurement.
                    try
                    {
                        var (variant, quality) = rows[index];
                        var measured = await StreamQualityService.ProbeAsync(variant, token);
                        token.ThrowIfCancellationRequested();
                        if (measured is null) continue;
                        await StreamQualityService.Cache.RememberAsync(playlistId ?? "", variant, measured);
                        if (token.IsCancellationRequested) return;
                        quality.Text = measured.Label;
                        succeeded++;
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
                    catch (Exception error) when (error is System.IO.IOException or System.ComponentModel.Win32Exception or System.Text.Json.JsonException) { }
                }

                // If two of three variants are measured, the header becomes "2 von 3 erkannt ·
                // Erneut prüfen". Only a full result offers a plain recheck.
                check.Header = succeeded == rows.Count ? Loc.T("Auflösungen erneut prüfen") : Loc.T($"{succeeded} von {rows.Count} erkannt · Erneut prüfen");
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            finally
            {
                // Once the menu has closed, the item is left disabled instead of being re-enabled.
                if (!token.IsCancellationRequested) check.IsEnabled = true;
            }
        };
        return menu;
    }
}
