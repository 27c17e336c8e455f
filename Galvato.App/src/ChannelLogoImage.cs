/*
 * Draws a fixed-size rounded box holding a channel's logo, or the channel's initial when no logo
 * is shown. Refresh runs on DataContext change, on load, and on each SourcesChanged while loaded.
 * It resolves the channel from a history or recording row, then tries the cache, then a bundled
 * logo, then a remote one. The field loading holds the current token source; each Refresh and each
 * unload cancels it, and every awaited step rechecks cancellation and that DataContext is
 * unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Galvato.Core;

namespace Galvato.App;
public class ChannelLogoImage : Border
{
    CancellationTokenSource? loading;
    readonly Image image = new() { Margin = new Thickness(4), Stretch = System.Windows.Media.Stretch.Uniform };
    readonly System.Windows.Controls.TextBlock initial = new()
    {
        FontSize = 17,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        VerticalAlignment = System.Windows.VerticalAlignment.Center
    };
    public ChannelLogoImage()
    {
        Width = 52;
        Height = 40;
        CornerRadius = new CornerRadius(6);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        VerticalAlignment = System.Windows.VerticalAlignment.Top;
        SetResourceReference(BackgroundProperty, "Background");
        initial.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");

        var stack = new Grid();
        stack.Children.Add(initial);
        stack.Children.Add(image);
        Child = stack;
        DataContextChanged += (_, _) => Refresh();
        Loaded += (_, _) => { ChannelPresentation.SourcesChanged += Refresh; Refresh(); };
        Unloaded += (_, _) =>
        {
            // Detach from logo-source notifications so an unloaded row cannot
            // cancel and re-render a logo it no longer shows.
            ChannelPresentation.SourcesChanged -= Refresh;
            Cancel();
            image.Source = null;
        };
    }
    void Cancel()
    {
        // The field is cleared before cancelling; Refresh's finally only clears it if it still
        // holds that same source.
        var current = loading;
        loading = null;
        current?.Cancel();
    }
    void Show(BitmapSource? source)
    {
        image.Source = source;
        initial.Visibility = source is null ? Visibility.Visible : Visibility.Collapsed;
        // With no logo the background goes back to the theme resource; otherwise LogoCache derives
        // a colour from the bitmap.
        if (source is null) SetResourceReference(BackgroundProperty, "Background");
        else Background = LogoCache.BackgroundFor(source);
    }
    async void Refresh()
    {
        Cancel();
        // Blanking first means the previous item's logo never stays visible while the new one
        // loads.
        Show(null);
        initial.Text = "";
        object? item = DataContext;
        (Channel? channel, string? logo) = item switch
        {
            HistoryChannelRow historyChannel => historyChannel.Host?.GetHistoryLogo(historyChannel.Entry)
                ?? (historyChannel.Entry.Channel, null),
            RecordingRow recording => recording.Host?.GetHistoryLogo(new WatchHistoryEntry(
                recording.Item.PlaylistId, "", recording.Item.Channel, recording.Item.Programme.Start))
                ?? (recording.Item.Channel, null),
            _ => ((Channel?)null, null),
        };
        // DataContext values of other types leave the box empty, with no initial.
        if (channel is null) return;
        initial.Text = Loc.T(channel.Initial);
        if (LogoCache.Shared.GetCachedForChannel(channel, logo) is { } cachedLogo)
        {
            Show(cachedLogo);
            return;
        }

        // The using disposes the source once all awaits finish. The finally leaves loading alone
        // if a newer Refresh has already replaced it.
        var cancel = new CancellationTokenSource();
        using (cancel)
        {
            loading = cancel;
            try
            {
                var local = await ChannelLogos.GetBundledAsync(channel, cancel.Token);
                // Re-checked after each await, because the row may have been rebound or refreshed
                // in the meantime.
                if (cancel.IsCancellationRequested || !ReferenceEquals(DataContext, item)) return;
                if (local is not null) { Show(local); return; }
                // The remote lookup is skipped for an unloaded control.
                if (!IsLoaded) return;
                var remote = await LogoCache.Shared.GetForChannelAsync(channel, logo, cancel.Token);
                if (cancel.IsCancellationRequested || !ReferenceEquals(DataContext, item) || !IsLoaded) return;
                Show(remote);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                if (ReferenceEquals(loading, cancel)) loading = null;
            }
        }
    }
}
