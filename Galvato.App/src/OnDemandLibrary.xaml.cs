/*
 * Switches between a hub of titles and a details page for one title, using the host window's
 * active playlist entry for its media library, downloads and playback. OpenHubDetailsAsync shows
 * details in up to three passes (preview or cached, loaded, enriched), each through Show. Show
 * stores the details and calls UpdateDetails, which rebuilds the buttons and episode list from the
 * host's library. The token source in detailLoad marks the current load, so opening other details
 * or closing the page cancels an earlier one. ScheduleDetailPreloading separately debounces poster
 * loads and fetches movie details of visible posters in the background.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// The movies and series pane: the media hub and, over it, the details page of one title with
/// playback, watchlist, watched marks and downloads.
/// </summary>
public partial class OnDemandLibrary : UserControl
{
    /// <summary>
    /// Playlist entry whose library the shown details belong to; set when details open and left as
    /// it is when they close.
    /// </summary>
    private PlaylistEntry? entry;
    /// <summary>
    /// The details as returned by Hub.Refreshed, null while the page is closed; handlers read this
    /// rather than DataContext, whose plot may have been removed.
    /// </summary>
    private OnDemandDetails? details;
    /// <summary>
    /// Token source of the running details load; finally compares against it by reference so an
    /// older load never clears a newer one.
    /// </summary>
    private CancellationTokenSource? detailLoad;
    /// <summary>
    /// Background preload run; each new preload cancels the previous one.
    /// </summary>
    private CancellationTokenSource? preloading;
    /// <summary>
    /// Created on the first schedule and restarted on every later one to debounce.
    /// </summary>
    private DispatcherTimer? preloadTimer;

    public OnDemandLibrary()
    {
        InitializeComponent();
        Hub.Owner = this;
    }

    public MainWindow? Host { get; set; }

    public OnDemandReader Reader { get; set; } = null!;

    /// <summary>
    /// Null unless the details page is visible and its backdrop is a bitmap.
    /// </summary>
    internal BitmapSource? DetailImage => Details.IsVisible ? DetailBackdrop.Source as BitmapSource : null;

    /// <summary>
    /// Until the enriched description has had its chance, a description that is not German stays
    /// hidden, so a foreign text does not flash up before the German one replaces it.
    /// </summary>
    public static OnDemandDetails PresentDescription(OnDemandDetails details, bool descriptionReady) =>
        descriptionReady || !DescriptionLanguage.NeedsGerman(details.Title.Plot ?? "")
            ? details
            : details with { Title = details.Title with { Plot = null } };

    public async Task LoadHubAsync()
    {
        await Hub.OpenAsync();
        // Does nothing unless the details page is open, because UpdateDetails returns early
        // otherwise.
        UpdateDetails();
    }

    public async Task LoadAsync(OnDemandKind kind, bool refresh)
    {
        // Details are closed first so the hub of the chosen kind is what the user sees.
        CloseDetails();
        await Hub.OpenKindAsync(kind, refresh);
    }

    public Task RefreshDetailCacheAsync() => Reader.ClearDetailsAsync();

    public async Task RefreshPersonalAsync()
    {
        await Hub.RefreshPersonalAsync();
        UpdateDetails();
    }

    public void RefreshDownloadQueue() => UpdateDetails();

    public void RefreshDetailTheme() => Host?.RefreshArtworkTheme();

    /// <summary>
    /// Stops the detail load, the preload run and any pending preload tick; the visible page stays
    /// as it is.
    /// </summary>
    public void Cancel()
    {
        detailLoad?.Cancel();
        preloading?.Cancel();
        preloadTimer?.Stop();
    }

    public async Task CloseAsync()
    {
        Cancel();
        await Hub.CloseAsync();
    }

    /// <summary>
    /// Shows the preview's details at once when the hub hands them over, else the cached or bare
    /// title; the loaded and then the enriched details replace them.
    /// </summary>
    public async Task OpenHubDetailsAsync(OnDemandTitle title, OnDemandDetails? preview)
    {
        // Without a host, an active entry and a playlist source nothing opens; past this guard
        // Host is known to be non-null.
        if (Host?.ActiveEntry is not { Playlist.Source: { } source } selected) return;
        // The earlier load is cancelled before this one takes its place; the using disposes this
        // source when the method ends, after finally has released the field.
        detailLoad?.Cancel();
        using var cancellation = new CancellationTokenSource();
        detailLoad = cancellation;
        entry = selected;
        DetailState.Text = "";
        Hub.Visibility = Visibility.Collapsed;
        Details.Visibility = Visibility.Visible;
        // First pass: the preview, else cached details, else the bare title with no seasons; ready
        // is false so a non-German plot stays hidden.
        Show(preview ?? (Reader.TryGetDetails(source, title, out var cached) ? cached : new OnDemandDetails(title, [])), title, false);
        try
        {
            // A preview from the hub skips the reader's load.
            var loaded = preview ?? await Reader.DetailsAsync(source, title, cancellation.Token);
            // If a newer load or CloseDetails cancelled while the reader was working, the result
            // is dropped here instead of overwriting the newer page.
            cancellation.Token.ThrowIfCancellationRequested();
            Show(loaded, title, false);
            var enriched = await Reader.EnrichAsync(loaded, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // Only the enriched pass sets ready, so only now may a non-German plot appear.
            Show(enriched, title, true);
            await Host.RememberDetailsAsync(selected.Id, enriched);
            UpdateDetails();
        }
        catch (OperationCanceledException) { }
        catch
        {
            // A failure of a replaced load stays silent; otherwise the last details stay with a
            // notice.
            if (!cancellation.IsCancellationRequested)
            {
                // Shows the last details again with ready true, so a plot held back for the German
                // text appears rather than staying blank.
                if (details is { } current) Show(current, title, true);
                DetailState.Text = Loc.T("Zusätzliche Details sind derzeit nicht verfügbar.");
            }
        }
        finally
        {
            // Only this load's own entry is cleared; a newer load keeps its token source.
            if (detailLoad == cancellation) detailLoad = null;
        }
    }

    private void Show(OnDemandDetails value, OnDemandTitle selected, bool ready)
    {
        // A season chosen for this title survives the later, fuller details.
        var season = details?.Title.Id == value.Title.Id ? (Seasons.SelectedItem as OnDemandSeason)?.Number : null;
        // Stored details go through Hub.Refreshed first, so they are what UpdateDetails and the
        // handlers act on.
        details = Hub.Refreshed(value, selected);
        Details.DataContext = PresentDescription(details, ready);
        TitleDetails.Availability = Loc.T(Hub.AvailableLanguages(details.Title));
        bool series = details.Title.Kind == OnDemandKind.Series;
        // Series get 32% of the control's width, clamped to 350–470: width 1200 gives 384, width
        // 900 gives 288 raised to 350; movies get 0.
        EpisodeColumn.Width = new GridLength(series ? Math.Clamp(ActualWidth * .32, 350, 470) : 0);
        var next = entry is null || Host is null ? null : Host.GetMediaLibrary(entry.Id).Next(details.Title);
        Seasons.ItemsSource = details.Seasons;
        // Season choice: the one kept for the same title, else the season of the library's next
        // episode, else the first; a title with no seasons leaves no selection.
        Seasons.SelectedItem = details.Seasons.FirstOrDefault(s => s.Number == (season ?? next?.Season)) ?? details.Seasons.FirstOrDefault();
        UpdateDetails();
    }

    private void UpdateDetails()
    {
        // Nothing is refreshed while the page is hidden, before a host is set or before details
        // exist.
        if (details is not { Title: var title } shown || entry is null || Host is not { } host || Details.Visibility != Visibility.Visible) return;
        var library = host.GetMediaLibrary(entry.Id);
        bool listed = library.Bookmark(title)?.Watchlisted == true;
        bool watched = library.Watched(title);
        // For series the Play label names the library's next episode or, failing that, the first
        // episode of all seasons; a series with no episodes disables Play.
        var next = title.Kind == OnDemandKind.Series ? NextEpisode(library, shown) : null;
        PlayButton.Content = next is null ? Loc.T("Abspielen") : Loc.T($"Abspielen · S{next.Season:N0} · F{next.Number:N0}");
        PlayButton.IsEnabled = title.Kind == OnDemandKind.Movie || next is not null;
        WatchlistButton.Content = MediaCenter.BookmarkContent(listed);
        WatchedButton.Content = Loc.T(watched ? "Als ungesehen markieren" : "Als gesehen markieren");
        // Series are downloaded episode by episode in the episode list.
        DownloadButton.Visibility = title.Kind == OnDemandKind.Movie ? Visibility.Visible : Visibility.Collapsed;
        // A movie's download is found by the key of entry, title and no episode; the button is
        // enabled again only when no download exists or it failed.
        var download = host.Downloads.Snapshot().FirstOrDefault(item => item.Id == MediaDownloads.Key(entry.Id, title, null));
        DownloadButton.Content = download?.Status ?? Loc.T("Herunterladen");
        DownloadButton.IsEnabled = download is null or { State: DownloadState.Failed };
        // Episodes of the selected season are copied with their watched flag from the library;
        // with no season selected the list is null.
        Episodes.ItemsSource = (Seasons.SelectedItem as OnDemandSeason)?.Episodes
            .Select(episode => episode with { Watched = library.EpisodeWatched(title, episode.Id) }).ToArray();
    }

    private static OnDemandEpisode? NextEpisode(MediaLibrary library, OnDemandDetails shown) =>
        library.Next(shown.Title) ?? shown.Seasons.SelectMany(season => season.Episodes).FirstOrDefault();

    private void CloseDetails()
    {
        // Cancelling here makes a running OpenHubDetailsAsync drop its result; clearing details
        // then makes UpdateDetails and the handlers do nothing.
        detailLoad?.Cancel();
        Details.Visibility = Visibility.Collapsed;
        Details.DataContext = null;
        details = null;
        Hub.Visibility = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => CloseDetails();

    private void Seasons_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDetails();

    private void Details_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => Host?.RefreshArtworkTheme();

    private void DetailBackdrop_SourceChanged(object sender, EventArgs e) => Host?.RefreshArtworkTheme();

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        if (details is not { } shown || entry is null || Host is not { } host) return;
        var episode = shown.Title.Kind == OnDemandKind.Series ? NextEpisode(host.GetMediaLibrary(entry.Id), shown) : null;
        // A series without any episode plays nothing.
        if (shown.Title.Kind == OnDemandKind.Series && episode is null) return;
        await host.PlayOnDemandAsync(entry, shown.Title, episode);
    }

    private async void EpisodePlay_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: OnDemandEpisode episode } && details is { } shown && entry is not null && Host is { } host)
            await host.PlayOnDemandAsync(entry, shown.Title, episode);
    }

    private async void Watchlist_Click(object sender, RoutedEventArgs e)
    {
        if (details is not { } shown || entry is null || Host is not { } host) return;
        try
        {
            // Flips the watchlist mark; a title with no bookmark counts as not listed.
            await host.SetMediaBookmarkAsync(entry.Id, shown.Title, host.GetMediaLibrary(entry.Id).Bookmark(shown.Title)?.Watchlisted != true);
            UpdateDetails();
        }
        catch { DetailState.Text = Loc.T("Die Merkliste konnte nicht gespeichert werden."); }
    }

    private async void Watched_Click(object sender, RoutedEventArgs e)
    {
        if (details is not { } shown || entry is null || Host is not { } host) return;
        try
        {
            // Flips the watched mark from the library's current state.
            await host.SetMediaBookmarkAsync(entry.Id, shown.Title, null, !host.GetMediaLibrary(entry.Id).Watched(shown.Title));
            UpdateDetails();
        }
        catch { DetailState.Text = Loc.T("Der Sehstatus konnte nicht gespeichert werden."); }
    }

    private async void EpisodeWatched_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: OnDemandEpisode episode } || details is not { } shown || entry is null || Host is not { } host) return;
        try
        {
            // episode.Watched comes from the copy UpdateDetails built, so it reflects the library
            // at the last refresh.
            await host.SetEpisodeWatchedAsync(entry.Id, shown.Title, episode, !episode.Watched);
            UpdateDetails();
        }
        catch { DetailState.Text = Loc.T("Der Sehstatus konnte nicht gespeichert werden."); }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (details is { } shown) await QueueDownloadAsync(shown.Title, null);
    }

    private async void EpisodeDownload_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: OnDemandEpisode episode } && details is { } shown)
            await QueueDownloadAsync(shown.Title, episode);
    }

    private async Task QueueDownloadAsync(OnDemandTitle title, OnDemandEpisode? episode)
    {
        if (entry is null || Host is not { } host) return;
        try
        {
            await host.QueueDownloadAsync(entry, title, episode);
            DetailState.Text = Loc.T("Zu den Downloads hinzugefügt.");
            UpdateDetails();
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // An InvalidDataException shows its own message; any other failure shows the generic
            // notice, and OutOfMemoryException is left to propagate by the filter.
            DetailState.Text = Loc.T(error is InvalidDataException ? error.Message : "Der Download konnte nicht gestartet werden.");
        }
    }

    /// <summary>
    /// Poster loads arrive in bursts while scrolling; 600 ms after the last one the movie details
    /// of the posters shown are fetched into the reader's disk cache, one after another.
    /// </summary>
    public void ScheduleDetailPreloading()
    {
        // A null Reader fails the pattern too, so nothing is scheduled.
        if (Reader is not { PreloadMovieDetails: true }) return;
        preloadTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) => PreloadDetails(), Dispatcher);
        // Stop then Start restarts the 600 ms wait: poster loads at 0, 200 and 500 ms lead to one
        // preload at 1100 ms.
        preloadTimer.Stop();
        preloadTimer.Start();
    }

    private void PreloadDetails()
    {
        // Stopped so the timer fires once per burst rather than every 600 ms.
        preloadTimer?.Stop();
        if (Host?.ActiveEntry?.Playlist.Source is not { } source || !Hub.IsVisible) return;
        // At most 24 distinct movie titles, in visual-tree order.
        var titles = Posters(Hub).Distinct().Take(24).ToArray();
        preloading?.Cancel();
        var cancellation = preloading = new CancellationTokenSource();
        // Captured so the background loop keeps using this reader if the property is reassigned.
        var reader = Reader;
        // Titles are loaded one after another off the UI thread; cancellation ends the loop, any
        // other failure skips that title.
        _ = Task.Run(async () =>
        {
            foreach (var title in titles)
            {
                try { await reader.DetailsAsync(source, title, cancellation.Token); }
                catch (OperationCanceledException) { return; }
                catch { }
            }
        });
    }

    private static IEnumerable<OnDemandTitle> Posters(DependencyObject parent)
    {
        // Depth-first walk; a matching poster button's own children are not searched.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Button { IsVisible: true, DataContext: OnDemandTitle { Kind: OnDemandKind.Movie } title })
                yield return title;
            else
                foreach (var nested in Posters(child)) yield return nested;
        }
    }
}
