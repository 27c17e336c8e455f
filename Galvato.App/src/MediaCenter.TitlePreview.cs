/*
 * Drives the title preview and the "more" button of the discover page. ShowPreviewAsync fills the
 * preview in three passes: cached or bare details at once, then loaded details, then enriched
 * details. Each pass is dropped if the preview was cancelled or the selected entry changed.
 * More_Click loads one more page for the current filter, reapplies the filter and restores the
 * scroll position. It gives up if the filter, page or search changed while it waited.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Galvato.Core;

namespace Galvato.App;

public partial class MediaCenter : UserControl
{
    private async Task ShowPreviewAsync(OnDemandTitle title)
    {
        var source = entry?.Playlist.Source;
        if (source is null || Owner is null)
            return;

        title = Ratings.Apply(title);
        // The earlier preview is cancelled before the new token source is stored, so
        // previewCancellation only ever holds the newest preview's source, and the finally block
        // clears it only if it is still this one.
        CancelPreview();
        using var cancellation = new CancellationTokenSource();
        previewCancellation = cancellation;
        previewInterrupted = false;
        previewAnimation++;
        Preview.IsHitTestVisible = true;
        // The entry id is captured so that each later await can discard its result when the user
        // has moved to another entry in the meantime.
        var id = entry.Id;

        Owner.Reader.TryGetDetails(source, title, out var cached);
        var logo = cached?.Title.Logo ?? title.Logo;
        // The logo is shown at once only if ArtworkCache already returns an image for it;
        // otherwise the URL stays null while the preload runs.
        PreviewLogo.Url = ArtworkCache.GetCached(logo, false, true) != null ? logo : null;
        PreloadPreviewLogoAsync(logo, cancellation.Token);
        Present(cached ?? new OnDemandDetails(title, Array.Empty<OnDemandSeason>()), title);
        // The preview counts as complete right away only when its details came from the reader's
        // cache.
        previewComplete = cached != null;
        PreviewAvailability.Text = Loc.T(AvailableLanguages(title));
        OpenPreviewPanel();
        Host?.MoveMiniPlayerAwayFrom(Preview);
        PreviewState.Text = "";
        UpdatePreviewActions();

        try
        {
            var details = Owner.Reader.DetailsAsync(source, title, cancellation.Token);
            // The progress status appears only for uncached details that take longer than 300 ms,
            // for example a 1 s load; a 200 ms load never shows it.
            var slow = cached == null
                && await Task.WhenAny(details, Task.Delay(300, cancellation.Token)) != details;
            if (slow && !cancellation.IsCancellationRequested)
                Host?.ShowProgressStatusAsync("Titeldetails werden geladen …", details);

            var loaded = await details;
            // A cancellation here lands in the empty OperationCanceledException handler, so a
            // superseded preview ends without touching the UI.
            cancellation.Token.ThrowIfCancellationRequested();
            if (entry?.Id != id)
                return;
            PreloadPreviewLogoAsync(loaded.Title.Logo, cancellation.Token);
            Present(loaded, title);
            previewComplete = true;
            PreviewState.Text = "";

            var enriched = await Owner.Reader.EnrichAsync(loaded, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            if (entry?.Id != id)
                return;
            PreloadPreviewLogoAsync(enriched.Title.Logo, cancellation.Token);
            Present(enriched, title, true);
            PreviewAvailability.Text = Loc.T(AvailableLanguages(enriched.Title));
            if (Host != null)
                await Host.RememberDetailsAsync(id, enriched);
            UpdatePreviewActions();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // On any other failure, the last selected details are shown again if there are any,
            // along with a notice. This is skipped if the preview was cancelled meanwhile.
            if (!cancellation.IsCancellationRequested)
            {
                var current = selectedDetails;
                if (current != null)
                    Present(current, title, true);
                PreviewState.Text = Loc.T("Zusätzliche Details sind derzeit nicht verfügbar.");
            }
        }
        finally
        {
            if (previewCancellation == cancellation)
                previewCancellation = null;
        }
    }

    private async void More_Click(object sender, RoutedEventArgs e)
    {
        // The refreshing flag blocks a second click while this async void handler is still
        // awaiting; finally always resets it.
        if (refreshing)
            return;

        refreshing = true;
        More.IsEnabled = false;
        UpdateMoreLabel();
        // The catalog version, filter, country and genre are captured here so they can be checked
        // against the live values after the await.
        var version = catalogVersion;
        var filter = (Kind: selectedKind.GetValueOrDefault(), Recent: recent);
        var requestedCountry = country;
        var requestedGenre = genre;

        try
        {
            var scroll = SidebarScrollbarTransition.FindScrollViewer(Cards);
            var offset = scroll?.VerticalOffset ?? 0d;
            // The limit grows by one page from the current count; titles are fetched only for a
            // non-recent filter, and the recent case relies on the raised limit alone.
            recentLimit = shown.Length + DiscoveryPageSize;
            if (!filter.Recent)
                await EnsureTitlesAsync(filter.Kind, false, requestedCountry, requestedGenre,
                    shown.Length + DiscoveryPageSize, loading?.Token ?? CancellationToken.None);

            // If anything changed during the load, or a search query is active, the results are
            // not applied.
            if (version != catalogVersion
                || page != "discover"
                || filter != (selectedKind.GetValueOrDefault(), recent)
                || country != requestedCountry
                || genre != requestedGenre
                || submittedQuery.Length > 0)
                return;

            await FilterAsync();
            // The layout is updated first so that the scroll viewer has measured the new cards
            // before the old offset is restored.
            Cards.UpdateLayout();
            scroll?.ScrollToVerticalOffset(offset);
        }
        catch
        {
            // The error text is shown only if the catalog has not been reloaded since the click.
            if (version == catalogVersion)
                State.Text = Loc.T("Weitere Empfehlungen konnten nicht geladen werden.");
        }
        finally
        {
            refreshing = false;
            More.IsEnabled = true;
            UpdateMoreLabel();
        }
    }
}
