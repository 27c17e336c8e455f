/*
 * Keeps the media hub's catalog state per playlist between visits, fills in missing poster covers
 * in batches, and drives the side preview panel with its watchlist and watched buttons. Finished
 * catalog loads are stored in catalogSessions, keyed by playlist id and source. They are restored
 * only while the aliases still match and every load is still current. Missing-cover events from
 * artwork images are queued, debounced by a 400 ms timer and resolved at most 60 at a time through
 * the ratings data. Opening and closing the preview both bump the shared previewAnimation counter,
 * so the finish step of an older column animation is dropped once a newer open or close has
 * started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Galvato.Core;

namespace Galvato.App;

public partial class MediaCenter : UserControl
{
    /// <summary>
    /// Created on the first missing cover; each new miss restarts it, so a burst of misses leads to
    /// one pass 400 ms after the last one.
    /// </summary>
    private DispatcherTimer? missingTimer;
    /// <summary>
    /// Set for the whole await of a batch so timer ticks during a running pass return at once.
    /// </summary>
    private bool resolvingCovers;
    private CancellationTokenSource? previewCancellation;
    private OnDemandDetails? selectedDetails;
    private bool previewComplete;
    private bool previewInterrupted;
    /// <summary>
    /// Bumped by every open, close and final close; animation callbacks compare their captured
    /// value with it to learn whether they still own the panel.
    /// </summary>
    private int previewAnimation;
    private ContextMenu? mediaMenu;
    private FrameworkElement? motionAnchor;
    /// <summary>
    /// Rendering handler of the running column animation, or null when the column stands still;
    /// OpenPreviewPanel treats non-null as a panel still in motion.
    /// </summary>
    private EventHandler? columnMotion;
    private MediaHomeCache? homeCache;
    private bool showingHomeSnapshot;
    private MediaViewState? startupView;
    private bool openedView;
    private CardList? discoverList;
    private CardList? libraryList;
    private ImdbRatings? ratings;
    private CancellationTokenSource? ratingFill;
    private (int, int)? ratingProgress;
    private const int RatingLookupLimit = 50000;
    private PlaylistEntry? entry;
    private OnDemandCatalogCache? catalogCache;
    private DiscoveryMatchIndex? matchIndex;
    private CancellationTokenSource? loading;
    private CancellationTokenSource? filtering;
    private bool recent;
    private bool hasMore;
    private bool refreshing;
    private bool closed;
    private int catalogVersion;
    private int rebuildVersion;
    private const int DiscoveryPageSize = 1000;
    private const int ColumnReserve = 64;
    private (OnDemandKind?, string, string, bool, int, string)? recentSelection;
    private int ratingOrder;
    private string? genre;
    private string? country;
    private const int RankingDepth = 5000;
    private bool refreshKeepsPosition;
    private (string, OnDemandTitle[], OnDemandTitle[])? localSearch;
    private TitleKeyIndex? titleKeys;
    private bool searchHasText;
    private int searchAnimationVersion;
    private TaskCompletionSource? searchAnimationCompletion;

    /// <summary>
    /// A load counts as current only when it finished without error, is not partial, holds a
    /// catalog, and that catalog is at most 24 hours old; a catalog loaded 23 hours ago passes, one
    /// loaded 25 hours ago fails.
    /// </summary>
    private static bool IsCurrentCatalog(OnDemandCatalogLoad load)
    {
        var state = load.State;
        return state is not null
            && !state.Loading
            && !state.Partial
            && state.Error is null
            && state.Catalog is { } catalog
            && DateTimeOffset.UtcNow - catalog.LoadedAtUtc <= TimeSpan.FromHours(24);
    }

    private void RememberCatalogSession()
    {
        // Only a settled state is stored: no load running in this control, a playlist with a
        // source, a built index, and no load that is still running, partial or failed.
        if (loading is not null
            || entry?.Playlist.Source is not { } source
            || matchIndex is null
            || loads.Any(load => load.State.Loading || load.State.Partial || load.State.Error is not null))
            return;

        var key = (entry.Id, source);
        catalogSessions.Remove(key);
        // Rankings, offsets and the exhausted set are stored as new collections built from the
        // live ones, so later edits to the live collections don't reach the stored session.
        catalogSessions[key] = new(loads, indexedCatalogs, all, matchIndex, new(rankings), new(pageOffsets), [.. exhausted], availableGenres, countryCounts, indexedAliases);
    }

    private bool RestoreCatalogSession(PlaylistEntry next, bool force)
    {
        if (next.Playlist.Source is not { } source) return false;
        // Sessions for the same playlist under another source are dropped first, so a changed
        // source leaves no stale entry behind.
        foreach (var key in catalogSessions.Keys.Where(key => key.PlaylistId == next.Id && key.Source != source).ToArray())
            catalogSessions.Remove(key);
        var exactKey = (next.Id, source);
        // Forcing discards the matching session as well and reports no restore, so the caller
        // loads fresh.
        if (force)
        {
            catalogSessions.Remove(exactKey);
            return false;
        }
        if (!catalogSessions.TryGetValue(exactKey, out var session)) return false;
        // The session is thrown away when the channel-country aliases changed since indexing, when
        // any load is no longer current, or when its indexed catalogs no longer match, in order,
        // the catalogs the loads now hold.
        if (session.Aliases != ChannelCountries.AliasVersion
            || !session.Loads.All(IsCurrentCatalog)
            || !session.Catalogs.SequenceEqual(session.Loads.Select(load => load.State.Catalog)))
        {
            catalogSessions.Remove(exactKey);
            return false;
        }

        loads = session.Loads;
        indexedCatalogs = session.Catalogs;
        all = session.Titles;
        matchIndex = session.Index;
        indexedAliases = session.Aliases;
        // Rankings and offsets are merged into the live dictionaries and exhausted is unioned, so
        // existing entries under other keys stay.
        foreach (var pair in session.Rankings) rankings[pair.Key] = pair.Value;
        foreach (var pair in session.Offsets) pageOffsets[pair.Key] = pair.Value;
        exhausted.UnionWith(session.Exhausted);
        availableGenres = session.Genres;
        countryCounts = session.Counts;
        // The restored loads are subscribed again so their later changes reach CatalogChanged.
        foreach (var load in loads) load.Changed += CatalogChanged;
        return true;
    }

    private void InitializeCoverFallbacks() =>
        AddHandler(ArtworkImage.MissingEvent, new RoutedEventHandler(Cover_Missing));

    private void Cover_Missing(object sender, RoutedEventArgs e)
    {
        // Only poster images take part, not logos or backdrops, and only for titles that have no
        // fallback cover of their own.
        if (e.OriginalSource is not ArtworkImage image || image.Logo || image.Backdrop || image.DataContext is not OnDemandTitle title || title.FallbackCover is not null)
            return;

        var key = ImdbRatings.Key(title);
        // A cover already resolved for this key is applied at once, without another lookup.
        if (resolvedCovers.TryGetValue(key, out var resolvedAddress))
        {
            if (image.FallbackUrl != resolvedAddress) image.SetCurrentValue(ArtworkImage.FallbackUrlProperty, resolvedAddress);
            return;
        }

        if (!waitingCovers.TryGetValue(key, out var waiting)) waitingCovers[key] = waiting = [];
        // The waiting list holds weak references; dead ones and an earlier entry for this same
        // image are pruned before adding, so each image appears at most once.
        waiting.RemoveAll(reference => !reference.TryGetTarget(out var item) || ReferenceEquals(item, image));
        waiting.Add(new(image));
        // A key already queued only gains another waiting image; the title is queued once.
        if (!missingCovers.Add(key)) return;
        missingQueue.Add(title);
        // The timer runs at Background priority; stopping and starting it resets the 400 ms wait
        // on every new miss.
        missingTimer ??= new(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, (_, _) => CoverResolution = ResolveMissingCoversAsync(), Dispatcher);
        missingTimer.Stop();
        missingTimer.Start();
    }

    private async Task ResolveMissingCoversAsync()
    {
        missingTimer?.Stop();
        // Nothing happens while a batch is running, after the control closed, or when the queue is
        // empty.
        if (resolvingCovers || closed || missingQueue.Count == 0) return;
        resolvingCovers = true;
        try
        {
            // At most 60 titles per pass; 150 queued titles run as passes of 60, 60 and 30, each
            // started by the restart in finally.
            var batch = missingQueue.Take(60).ToArray();
            missingQueue.RemoveRange(0, batch.Length);
            var ratings = Ratings!;
            // The lookup runs on a thread pool thread; the loop below then updates the images
            // after the await.
            await Task.Run(() => ratings.FillAsync(batch, null, default));
            if (closed) return;
            foreach (var item in batch)
            {
                var key = ImdbRatings.Key(item);
                // The waiting list is taken out for every key in the batch, even when no new
                // fallback turns up.
                waitingCovers.Remove(key, out var waiting);
                var fallback = ratings.Apply(item).PosterFallback;
                // Skipped when the lookup yields no fallback or the same one the title already
                // had.
                if (fallback is null || fallback == item.PosterFallback) continue;
                resolvedCovers[key] = fallback;
                // Only images that are still alive, still bound to a title with the same key and
                // still without their own fallback get the address, since a card may now show
                // another title.
                foreach (var reference in waiting ?? [])
                    if (reference.TryGetTarget(out var image)
                        && image.DataContext is OnDemandTitle owner
                        && ImdbRatings.Key(owner) == key
                        && owner.FallbackCover is null)
                        image.SetCurrentValue(ArtworkImage.FallbackUrlProperty, fallback);
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException) { }
        finally
        {
            resolvingCovers = false;
            // Remaining titles run in the next pass once the timer fires again.
            if (missingQueue.Count > 0 && !closed) missingTimer?.Start();
        }
    }
    private void CloseMediaMenu()
    {
        var menu = mediaMenu;
        if (menu is not null)
        {
            // The field is cleared before closing, so a call made while the menu closes finds
            // nothing left to close.
            mediaMenu = null;
            menu.IsOpen = false;
        }
    }

    private void Poster_Loaded(object sender, RoutedEventArgs e) => Owner?.ScheduleDetailPreloading();

    private void Poster_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => Owner?.ScheduleDetailPreloading();

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: OnDemandTitle title })
        {
            // The clicked element becomes the motion anchor, so DockPreview can bring it back into
            // view after the column moves.
            motionAnchor = (FrameworkElement)sender;
            await SelectTitleAsync(title);
        }
    }

    private async void Poster_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || sender is not Button { DataContext: OnDemandTitle title } poster || Owner is null) return;
        // The walk climbs from the clicked element towards the poster, through visual parents with
        // a logical fallback; a double click that lands inside a nested button is left to that
        // button.
        for (DependencyObject? source = e.OriginalSource as DependencyObject; source is not null && source != poster;
             source = source is Visual ? VisualTreeHelper.GetParent(source) ?? LogicalTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
            if (source is Button) return;

        // Marked handled so the double click goes no further once details open.
        e.Handled = true;
        await OpenDetailsAsync(title);
    }

    public Task SelectTitleAsync(OnDemandTitle title)
    {
        // Selecting the title that is already shown in an open, uninterrupted preview returns the
        // existing PreviewReady task instead of loading again; any other selection starts a load
        // that becomes PreviewReady.
        if (!previewInterrupted && Preview.Visibility == Visibility.Visible && Preview.IsHitTestVisible
            && selectedDetails?.Title is { } selected
            && selected.Kind == title.Kind && selected.Id == title.Id)
            return PreviewReady;

        return PreviewReady = ShowPreviewAsync(title);
    }

    private void ResumePreview()
    {
        // Reloads only when the preview was cut off by a cancellation while the panel stayed open
        // and clickable and the control is visible.
        if (!IsVisible || !previewInterrupted || Preview.Visibility != Visibility.Visible || !Preview.IsHitTestVisible || selectedDetails?.Title is not { } title) return;
        _ = SelectTitleAsync(title);
    }

    private static async Task PreloadPreviewLogoAsync(string url, CancellationToken token)
    {
        // Empty addresses are skipped and cancellation is swallowed, so an abandoned preload ends
        // quietly.
        if (string.IsNullOrEmpty(url)) return;
        try { await ArtworkCache.GetLogoAsync(url, token); }
        catch (OperationCanceledException) { }
    }

    private void CancelPreview()
    {
        var cancellation = previewCancellation;
        // previewInterrupted is set only when a running load was actually cancelled; ResumePreview
        // looks for exactly this.
        if (cancellation is not null && !cancellation.IsCancellationRequested)
        {
            previewInterrupted = true;
            cancellation.Cancel();
        }
        PreviewState.Text = "";
    }

    private void ClosePreview()
    {
        // The bump invalidates any pending finish step; the opacity animation is cleared before
        // Opacity is set, since a held animated value would override the local one.
        previewAnimation++;
        StopColumnMotion();
        DockPreview();
        CancelPreview();
        Preview.BeginAnimation(OpacityProperty, null);
        Preview.Opacity = 1;
        Preview.IsHitTestVisible = true;
        Preview.Visibility = Visibility.Collapsed;
        PreviewColumn.Width = new(0);
        selectedDetails = null;
        Preview.DataContext = null;
    }

    /// <summary>
    /// Widens the preview column from where it stands to 27 % of the width (320 to 400) while the
    /// panel fades in; an open panel only stays open.
    /// </summary>
    private void OpenPreviewPanel()
    {
        // Returns early only for a panel that is visible, clickable and not moving; a panel that
        // is closing or still moving gets a new opening from its current width.
        if (Preview.Visibility == Visibility.Visible && Preview.IsHitTestVisible && columnMotion is null) return;
        var version = ++previewAnimation;
        StopColumnMotion();
        Preview.BeginAnimation(OpacityProperty, null);
        Preview.IsHitTestVisible = true;
        Preview.Visibility = Visibility.Visible;
        if (MotionEnabled) Preview.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, PanelMotion));
        // With ActualWidth 1000 the 27 % is 270, raised to 320; 1400 gives 378; 1600 gives 432,
        // capped at 400. DockPreview runs once the column stands.
        AnimateColumn(Math.Clamp(ActualWidth * .27, 320, 400), PanelMotion, version, DockPreview);
    }

    /// <summary>
    /// Narrows the column to nothing while the panel fades out, then closes it for good unless a
    /// newer preview opened meanwhile.
    /// </summary>
    private void ClosePreviewPanel()
    {
        var version = ++previewAnimation;
        StopColumnMotion();
        CancelPreview();
        // Hit testing is off at once, so clicks and a repeated close are ignored while the panel
        // shrinks.
        Preview.IsHitTestVisible = false;
        // Without a start value the fade begins from the current opacity, so closing a half-opened
        // panel doesn't jump.
        if (MotionEnabled) Preview.BeginAnimation(OpacityProperty, new DoubleAnimation(0, PanelClose));
        AnimateColumn(0, PanelClose, version, ClosePreview);
    }

    private void AnimateColumn(double target, TimeSpan duration, int version, Action finished)
    {
        // Without motion the width jumps and finished runs at once, with no version check.
        if (!MotionEnabled)
        {
            PreviewColumn.Width = new(target);
            finished();
            return;
        }
        // Starting from the current width lets an interrupted animation carry on from where the
        // column stands.
        var start = PreviewColumn.ActualWidth;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The width follows the frames with a cubic ease-out; a newer open or close stops it.
        columnMotion = (_, _) =>
        {
            // Halfway through, progress .5 gives 1 - .5³ = .875 of the distance, so most of the
            // movement happens early.
            var progress = Math.Min(1, clock.Elapsed / duration);
            PreviewColumn.Width = new(start + (target - start) * (1 - Math.Pow(1 - progress, 3)));
            if (progress < 1) return;
            StopColumnMotion();
            // finished is skipped when a newer open or close has bumped previewAnimation
            // meanwhile.
            if (version == previewAnimation) finished();
        };
        CompositionTarget.Rendering += columnMotion;
    }

    private void StopColumnMotion()
    {
        if (columnMotion is null) return;
        CompositionTarget.Rendering -= columnMotion;
        columnMotion = null;
    }

    /// <summary>
    /// The cards reflow while the column moves, so the poster that opened the preview is brought
    /// back into view once the panel stands.
    /// </summary>
    private void DockPreview()
    {
        motionAnchor?.BringIntoView();
        motionAnchor = null;
    }

    private void ClosePreview_Click(object sender, RoutedEventArgs e)
    {
        if (Preview.Visibility != Visibility.Visible || !Preview.IsHitTestVisible) return;
        ClosePreviewPanel();
    }

    internal string AvailableLanguages(OnDemandTitle title)
    {
        // The chosen filter country comes before the title's own; without an index the title
        // stands alone.
        var preferredCountry = country ?? title.CountryCode;
        var versions = matchIndex?.Versions(title) ?? [title];
        return FormatAvailableLanguages(versions, preferredCountry);
    }

    internal string? DownloadLanguages(string playlistId, OnDemandTitle title)
    {
        // For another playlist the index comes from a stored session of that playlist and only the
        // title's country is preferred; no index yields null.
        var index = entry?.Id == playlistId
            ? matchIndex
            : catalogSessions.FirstOrDefault(pair => pair.Key.PlaylistId == playlistId).Value?.Index;
        if (index is null) return null;
        var versions = index.Versions(title);
        var preferredCountry = entry?.Id == playlistId ? country ?? title.CountryCode : title.CountryCode;
        return FormatAvailableLanguages(versions, preferredCountry);
    }

    internal static string FormatAvailableLanguages(IEnumerable<OnDemandTitle> titles, string? preferred)
    {
        // Codes are deduplicated and empty ones dropped, then ordered preferred first, then GB and
        // US, then the rest, each group by display name ignoring case; preferred DE with US, FR,
        // DE gives DE, US, FR.
        var names = titles.Select(t => t.CountryCode).Where(c => c.Length > 0).Distinct()
            .OrderBy(c => c == preferred ? 0 : c is "GB" or "US" ? 1 : 2)
            .ThenBy(OnDemandCountries.Name, StringComparer.CurrentCultureIgnoreCase).Select(OnDemandCountries.Name).ToArray();
        return names.Length == 0
            ? "Verfügbare Sprachen: vom Anbieter nicht gekennzeichnet"
            : "Verfügbare Sprachen: " + string.Join(", ", names);
    }

    private async void Details_Click(object sender, RoutedEventArgs e)
    {
        if (selectedDetails is { } selected)
            await OpenDetailsAsync(selected.Title);
    }

    private Task OpenDetailsAsync(OnDemandTitle title)
    {
        // Loaded preview details are handed over only when loading finished and they belong to the
        // same title by id and kind; otherwise the details load on their own.
        var preview = previewComplete && selectedDetails?.Title.Id == title.Id && selectedDetails.Title.Kind == title.Kind
            ? selectedDetails : null;
        CancelPreview();
        CloseMediaMenu();
        return Owner?.OpenHubDetailsAsync(title, preview) ?? Task.CompletedTask;
    }

    private void UpdatePreviewActions()
    {
        // Button texts, automation names and tooltips all follow the bookmark and watched state in
        // this playlist's media library.
        if (selectedDetails is not { } selected || Host is null || entry is null) return;
        var library = Host.GetMediaLibrary(entry.Id);
        var bookmark = library.Bookmark(selected.Title);
        var listed = bookmark?.Watchlisted ?? false;
        var watched = library.Watched(selected.Title);
        PreviewWatchlist.Content = UiText.O(BookmarkContent(listed));
        PreviewWatched.Content = new TextBlock { Text = Loc.T(watched ? "Ungesehen markieren" : "Gesehen markieren"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        AutomationProperties.SetName(PreviewWatchlist, Loc.T(listed ? "Aus Merkliste entfernen" : "Zur Merkliste hinzufügen"));
        PreviewWatchlist.ToolTip = UiText.O(listed ? "Aus Merkliste entfernen" : "Zur Merkliste hinzufügen");
        AutomationProperties.SetName(PreviewWatched, Loc.T(watched ? "Als ungesehen markieren" : "Als angesehen markieren"));
        PreviewWatched.ToolTip = UiText.O(watched ? "Als ungesehen markieren" : "Als angesehen markieren");
    }

    internal static FrameworkElement BookmarkContent(bool listed)
    {
        StackPanel content = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        System.Windows.Shapes.Path star = new()
        {
            Width = 20, Height = 20, Stretch = Stretch.Uniform, StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round,
            Margin = new(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            Data = Geometry.Parse("M12,2 L15.09,8.26 L22,9.27 L17,14.14 L18.18,21.02 L12,17.77 L5.82,21.02 L7,14.14 L2,9.27 L8.91,8.26 Z"),
            Fill = listed ? Brushes.Gold : Brushes.Transparent
        };
        // The Gold fill is replaced by resource references to FavoriteGold; an unlisted star has
        // only a themed outline.
        if (listed)
        {
            star.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "FavoriteGold");
            star.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "FavoriteGold");
        }
        else
            star.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Text");
        content.Children.Add(star);
        content.Children.Add(new TextBlock { Text = Loc.T("Merkliste"), VerticalAlignment = VerticalAlignment.Center });
        return content;
    }

    private async void Watchlist_Click(object sender, RoutedEventArgs e)
    {
        if (selectedDetails is not { } selected || Host is null || entry is null) return;
        try
        {
            // Passes true when the title isn't watchlisted, including when it has no bookmark, so
            // each click toggles the state.
            await Host.SetMediaBookmarkAsync(entry.Id, selected.Title, Host.GetMediaLibrary(entry.Id).Bookmark(selected.Title)?.Watchlisted != true);
            UpdatePreviewActions();
            // The personal page is filtered again so it shows the change; any failure only shows a
            // message in the preview.
            if (page == "personal") await FilterAsync();
        }
        catch { PreviewState.Text = Loc.T("Die Merkliste konnte nicht gespeichert werden."); }
    }

    private async void Watched_Click(object sender, RoutedEventArgs e)
    {
        if (selectedDetails is not { } selected || Host is null || entry is null) return;
        try
        {
            // Passes the inverse of the current watched state, so each click toggles it.
            await Host.SetMediaBookmarkAsync(entry.Id, selected.Title, null, !Host.GetMediaLibrary(entry.Id).Watched(selected.Title));
            UpdatePreviewActions();
            if (page == "personal") await FilterAsync();
        }
        catch { PreviewState.Text = Loc.T("Der Sehstatus konnte nicht gespeichert werden."); }
    }
}
