/*
 * Builds the media center's settings page from the host's MediaExperience and writes every change
 * back through the host. Keeps the shelf rows of the board and search views current, sliding moved
 * rows from their old positions. A cached home snapshot can fill the board before fresh rows
 * arrive, and finished home rows are saved in a chain of background writes. PrepareView sanitizes
 * and applies a saved view state first; RestoreViewportAsync later scrolls to its offset only if
 * the page and query still match.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galvato.Core;

namespace Galvato.App;

/// <summary>Eingebettetes Medienraster im Stil der Mediathek.</summary>
public partial class MediaCenter : UserControl {
    /// <summary>
    /// Rebuilds the whole panel on each call and does nothing without a host. Each control starts
    /// from the current host.Experience value and saves a `with` copy of it.
    /// </summary>
    void BuildSettings() {
        if (Host is not { } host) return;
        SettingsContent.Children.Clear();
        // Shared by every choice handler below but appended only at the end, so the restart note
        // sits under all controls.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new(0, 20, 0, 0) };
        (string Name, string Code)[] spoken = [.. CultureInfo.GetCultures(CultureTypes.NeutralCultures)
            .Where(c => c.Name.Length > 0).GroupBy(c => c.TwoLetterISOLanguageName)
            .Select(g => g.First()).OrderBy(c => c.DisplayName).Select(c => (c.DisplayName, c.TwoLetterISOLanguageName))];
        AddHeading("Untertitel");
        AddToggle("Untertitel automatisch aktivieren", host.Experience.SubtitlesEnabled, (v, enabled) => v with { SubtitlesEnabled = enabled });
        // The language list holds one neutral culture per two-letter code, sorted by display name.
        // The prepended entry with an empty code is selected when the stored language is empty.
        AddChoice("Bevorzugte Sprache", host.Experience.SubtitleLanguage, spoken.Prepend(("Anbieterauswahl", "")), (v, language) => v with { SubtitleLanguage = language });
        AddChoice("Untertitelgröße", host.Experience.SubtitleScale,
            new[] { 50, 75, 100, 125, 150, 200 }.Select(s => ($"{s} %", s)), (v, scale) => v with { SubtitleScale = scale });
        (string Name, int Color)[] colors = [("Weiß", 0xFFFFFF), ("Gelb", 0xFFFF00), ("Schwarz", 0), ("Grau", 0x808080), ("Rot", 0xFF0000), ("Grün", 0x00FF00), ("Blau", 0x0080FF)];
        // Colors are 0xRRGGBB integers, e.g. Gelb is 0xFFFF00 and Schwarz is 0.
        AddChoice("Textfarbe", host.Experience.SubtitleColor, colors, (v, color) => v with { SubtitleColor = color });
        // The -1 for Transparent lies outside 0..0xFFFFFF, so it cannot equal any listed color.
        AddChoice("Hintergrundfarbe", host.Experience.SubtitleBackground, colors.Prepend(("Transparent", -1)),
            (v, color) => v with { SubtitleBackground = color });
        AddChoice("Konturfarbe", host.Experience.SubtitleOutline, colors, (v, color) => v with { SubtitleOutline = color });
        AddHeading("Audio");
        AddChoice("Bevorzugte Tonspur", host.Experience.AudioLanguage, spoken.Prepend(("Anbieterauswahl", "")), (v, language) => v with { AudioLanguage = language });
        AddHeading("Bedienung");
        AddChoice("Sprungweite mit Pfeiltasten", host.Experience.SeekSeconds,
            new[] { 5, 10, 15, 30, 60 }.Select(s => ($"{s} Sekunden", s)), (v, seconds) => v with { SeekSeconds = seconds });
        AddChoice("Sprungweite mit Umschalttaste", host.Experience.ShiftSeekSeconds,
            new[] { 1, 3, 5, 10, 30 }.Select(s => ($"{s} Sekunden", s)), (v, seconds) => v with { ShiftSeekSeconds = seconds });
        AddToggle("Beim Durchsuchen der Mediathek weiterspielen", host.Experience.PlayInBackground, (v, enabled) => v with { PlayInBackground = enabled });
        AddToggle("Beim Minimieren pausieren", host.Experience.PauseWhenMinimized, (v, enabled) => v with { PauseWhenMinimized = enabled });
        AddToggle("Mediathek beim Start vorbereiten", host.Experience.PreloadLibrary, (v, enabled) => v with { PreloadLibrary = enabled });
        AddHeading("Automatische Wiedergabe");
        AddToggle("Nächste Folge automatisch abspielen", host.Experience.AutoNext, (v, enabled) => v with { AutoNext = enabled });
        // A delay of 0 is shown as "Sofort" instead of "0 Sekunden".
        AddChoice("Wartezeit bis zur nächsten Folge", host.Experience.NextEpisodeDelaySeconds,
            new[] { 0, 5, 10, 15, 30, 35, 60 }.Select(s => (s == 0 ? "Sofort" : $"{s} Sekunden", s)),
            (v, seconds) => v with { NextEpisodeDelaySeconds = seconds });
        AddHeading("Darstellung und Wiedergabe");
        AddChoice("Postergröße", host.Experience.CoverWidth, [
            ("Klein", 150), ("Standard", 185), ("Groß", 240), ("Sehr groß", 300)
        ], (v, width) => v with { CoverWidth = width });
        AddToggle("Hardwarebeschleunigte Dekodierung", host.Experience.HardwareDecoding, (v, enabled) => v with { HardwareDecoding = enabled });
        SettingsContent.Children.Add(new TextBlock { Text = Loc.T("Sprachen, Untertitelgestaltung und Dekodierung gelten beim nächsten Film- oder Folgenstart. Manuell gewählte Ton- und Untertitelspuren bleiben pro Titel gespeichert."), TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new(0, 16, 0, 0) });
        SettingsContent.Children.Add(status);

        void AddHeading(string s) => SettingsContent.Children.Add(Section(s, 0));
        void AddToggle(string label, bool value, Func<MediaExperience, bool, MediaExperience> update) {
            var check = new CheckBox { Content = Loc.T(label), IsChecked = value, FontSize = 13, Margin = new(0, 8, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
            // The update is built from host.Experience at event time, not at build time, so
            // changes made meanwhile by other controls are kept. The reload is started without
            // being awaited.
            check.Checked += async (_, _) => { await host.SetExperienceAsync(update(host.Experience, true)); _ = ApplyAndReloadAsync(); };
            check.Unchecked += async (_, _) => { await host.SetExperienceAsync(update(host.Experience, false)); _ = ApplyAndReloadAsync(); };
            SettingsContent.Children.Add(check);
        }
        // The label column stretches between 190 and 420 pixels, and the combo box takes its
        // natural width beside it.
        void AddChoice<T>(string label, T value, IEnumerable<(string Name, T Value)> choices, Func<MediaExperience, T, MediaExperience> update) {
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star), MinWidth = 190, MaxWidth = 420 });
            inner.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var text = new TextBlock { Text = Loc.T(label), Foreground = (Brush)FindResource("Text"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 18, 0) };
            var choiceList = choices.Select(c => new MediaChoice<T>(Loc.T(c.Name), c.Value)).ToList();
            var combo = new ComboBox { MinWidth = 150, Height = 34, DisplayMemberPath = nameof(MediaChoice<T>.Name), Padding = new(9, 0, 9, 0), ItemsSource = choiceList };
            // If no entry equals the stored value, FirstOrDefault yields null and the box starts
            // empty. For example, a CoverWidth of 200 matches none of 150, 185, 240 or 300.
            combo.SelectedItem = choiceList.FirstOrDefault(c => EqualityComparer<T>.Default.Equals(c.Value, value));
            inner.Children.Add(text);
            Grid.SetColumn(combo, 1);
            inner.Children.Add(combo);
            var item = new Border { Child = inner, Padding = new(0, 6, 0, 6) };
            // The handler is attached after the initial selection is set, so that assignment does
            // not save anything. Unlike the toggles, a choice does not call ApplyAndReloadAsync.
            combo.SelectionChanged += async (_, _) => {
                if (combo.SelectedItem is not MediaChoice<T> choice) return;
                await host.SetExperienceAsync(update(host.Experience, choice.Value));
                // value is the captured local and tracks the last saved choice. A choice equal to
                // it clears the shared status; any other choice stores it and shows the note.
                if (EqualityComparer<T>.Default.Equals(choice.Value, value)) status.Text = "";
                else { value = choice.Value; status.Text = Loc.T("Die Änderung gilt beim nächsten Start."); }
            };
            SettingsContent.Children.Add(item);
        }
    }

    /// <summary>
    /// ComboBox shows Name through DisplayMemberPath, and the handler reads Value back from the
    /// selected item.
    /// </summary>
    sealed record MediaChoice<T>(string Name, T Value);

    /// <summary>Überschrift eines Einstellungsabschnitts; top kommt zum üblichen Abstand hinzu.</summary>
    static TextBlock Section(string text, double top) => new() { Text = Loc.T(text), FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new(0, 28 + top, 0, 22) };

    /// <summary>Wendet die gespeicherten Einstellungen auf die Poster an und lädt die aktuelle Seite neu.</summary>
    Task ApplyAndReloadAsync() { UpdatePosterMetrics(); return FilterAsync(); }

    /// <summary>Der für den aktiven Ansichtsmodus gebundene Regalrahmen.</summary>
    ScrollViewer ShelfBoard => page == "search" ? SearchBoard : Board;

    /// <summary>Aktualisiert bestehende Regalcontainer in ihrer Liste, also innerhalb des gebundenen Ansichtsfensters.</summary>
    void UpdateShelves(List<HubShelf> rows, string target) {
        // Closes any open item menu before the shelf containers can be replaced or moved.
        CloseMediaMenu();
        bool search = target == "search";
        ItemsControl shelves = search ? SearchShelves : this.Shelves;
        ScrollViewer board = search ? SearchBoard : this.Board;
        (string Identity, int Version, string View, string Country, string? Search) context = (entry?.Id, catalogVersion, target, country, search ? submittedQuery : null);
        // On the first call, or when any context part changes, the rows replace the list wholesale
        // with no animation.
        if (!shelfContexts.TryGetValue(shelves, out var oldContext) || !Equals(oldContext, context) || shelves.ItemsSource is not ObservableCollection<HubShelf> itemCollection) {
            shelfContexts[shelves] = context;
            shelves.ItemsSource = new ObservableCollection<HubShelf>(rows);
            return;
        }
        // Records each realized container's Y offset inside the board before any change. Rows
        // without a generated container get no entry and are not animated.
        var tops = itemCollection.Where(row => shelves.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement)
            .ToDictionary(row => row, row => ((FrameworkElement)shelves.ItemContainerGenerator.ContainerFromItem(row)).TranslatePoint(new(), board).Y);
        bool structure = false;
        // Iterates a copy because the collection is changed inside the loop. Rows matched by Name
        // keep their object and receive the new titles.
        foreach (var previous in itemCollection.ToArray()) {
            if (rows.FirstOrDefault(row => row.Name == previous.Name) is { } current) previous.Update(current.Titles);
            else { _ = itemCollection.Remove(previous); structure = true; }
        }
        for (int position = 0; position < rows.Count; position++) {
            var next = rows[position];
            // A new row goes to its target index, capped at the current count. For example, with
            // [A, B] present and rows [A, X, B], X is inserted at 1. Existing rows keep their
            // relative order.
            if (itemCollection.All(row => row.Name != next.Name)) { itemCollection.Insert(Math.Min(position, itemCollection.Count), next); structure = true; }
        }
        // Updates that only change titles, or that happen while the control is not loaded, skip
        // the slide.
        if (!structure || !IsLoaded) return;
        foreach (var row in itemCollection)
            if (shelves.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement leaving) leaving.RenderTransform = new TranslateTransform();
        // Forces layout now so TranslatePoint returns the new positions synchronously.
        board.UpdateLayout();
        foreach (var row in itemCollection)
            if (tops.TryGetValue(row, out var before) && shelves.ItemContainerGenerator.ContainerFromItem(row) is FrameworkElement element) {
                // For example, a row that was at 300 and now sits at 520 gets -220 and animates
                // from -220 to 0, starting at its old place. Moves under half a pixel are ignored.
                double offset = before - element.TranslatePoint(new(), board).Y;
                if (Math.Abs(offset) >= .5) {
                    var slide = new TranslateTransform();
                    element.RenderTransform = slide;
                    // FillBehavior.Stop lets the transform fall back to 0 after 240 ms instead of
                    // holding the last animated value.
                    slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(offset, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop });
                }
            }
    }

    /// <summary>
    /// Created lazily; both callers check Host before reaching it.
    /// </summary>
    MediaHomeCache HomeCache => homeCache ??= new MediaHomeCache(Path.Combine(Host!.DataDirectory, "media-home.dat"));

    async Task ShowSavedHomeAsync(CancellationToken token) {
        if (page != "board" || Host is not { } host || entry?.Playlist.Source is not { } source) return;
        var identity = entry.Id;
        // Identity and version are captured so the check after the await can drop a snapshot that
        // no longer fits the entry or catalog.
        var version = catalogVersion;
        MediaHomeSnapshot? saved;
        // Cancellation propagates, and any other read failure leaves the board as it is.
        try { saved = await HomeCache.ReadAsync(identity, OnDemandCatalogCache.Key(source, OnDemandKind.Movie), country, Loc.Language, DateTimeOffset.UtcNow, token); }
        catch (OperationCanceledException) { throw; } catch { return; }
        if (saved is null || closed || version != catalogVersion || entry?.Id != identity || page != "board") return;
        MediaLibrary personal = host.GetMediaLibrary(identity);
        // Saved titles are re-selected through the personal library: continue rows use the
        // Continue shelf, others All, in provider order. Rows left empty are dropped.
        var rows = saved.Rows.Select(row => new HubShelf(row.Name, row.Kind, row.Recent, personal.Select(row.Titles, row.Continue ? MediaShelf.Continue : MediaShelf.All, MediaSort.Provider), row.Continue)).Where(row => row.Titles.Length > 0).ToList();
        if (rows.Count == 0) return;
        showingHomeSnapshot = true; LoadingIndicator.Visibility = Visibility.Collapsed; UpdatePosterMetrics(); UpdateShelves(rows, "board");
        State.Text = Loc.T("Gespeicherte Übersicht · Inhalte werden aktualisiert …");
    }
    void RememberHome(IEnumerable<HubShelf> rows) {
        // Saves nothing while any load is running or has failed, so partial home rows are never
        // stored.
        if (Host is null || entry?.Playlist.Source is not { } source || loading is not null || loads.Any(load => load.State.Loading || load.State.Error is not null)) return;
        var snapshot = new MediaHomeSnapshot(entry.Id, OnDemandCatalogCache.Key(source, OnDemandKind.Movie), country, Loc.Language, DateTimeOffset.UtcNow, rows.Select(row => new MediaHomeRow(row.Name, row.Kind, row.Recent, row.Continue, row.Titles)).ToArray());
        var cache = HomeCache; var previous = homeSaving;
        // Each save first awaits the previous one, so writes run in call order. Failures other
        // than OutOfMemoryException are swallowed.
        homeSaving = Task.Run(async () => { try { await previous; await cache.SaveAsync(snapshot); } catch (Exception error) when (error is not OutOfMemoryException) { } });
    }

    // MARK: Ansichtsumschaltung

    internal bool HasOpenedView => openedView;

    internal void CancelViewRestore() { startupView = null; }

    internal MediaViewState CaptureView() {
        // Pages other than the four named ones, "board" included, read the offset of Board.
        var offset = page switch { "personal" => ViewScroll.Offset(LibraryCards), "discover" => ViewScroll.Offset(Cards), "settings" => ViewScroll.Offset(Settings), "search" => ViewScroll.Offset(SearchBoard), _ => ViewScroll.Offset(Board) };
        return new(page, selectedKind, Query.Text, country, genre, [.. years], recent, ratingOrder, personalOrder, offset);
    }

    /// <summary>
    /// Sanitizes the saved state: an unknown page becomes "board", an undefined kind becomes Movie
    /// (null stays null), the query is cut to 512 characters, years outside 1800–2200 are dropped,
    /// and the rating order is clamped to -1..1. Scrolling is left to RestoreViewportAsync.
    /// </summary>
    internal void PrepareView(MediaViewState state) {
        startupView = state;
        page = state.Page is "board" or "discover" or "personal" or "search" or "settings" ? state.Page : "board";
        selectedKind = state.Kind is { } kind && !Enum.IsDefined(kind) ? OnDemandKind.Movie : state.Kind;
        Query.Text = (state.Query ?? "")[..Math.Min(state.Query?.Length ?? 0, 512)];
        submittedQuery = Query.Text.Trim();
        country = state.Country;
        genre = state.Genre;
        years.Clear(); years.UnionWith((state.Years ?? []).Where(year => year is >= 1800 and <= 2200));
        recent = state.Recent;
        ratingOrder = Math.Clamp(state.RatingOrder, -1, 1);
        personalOrder = state.PersonalOrder;
        UpdateChoices();
        UpdateNavigation();
        // The settings page has no content until BuildSettings runs.
        if (page == "settings") BuildSettings();
    }

    /// <summary>
    /// Clears startupView even when it returns early. It skips restoring if the page or query text
    /// no longer matches the saved state.
    /// </summary>
    internal async Task RestoreViewportAsync(MediaViewState state, CancellationToken token) {
        startupView = null;
        if (page != state.Page || Query.Text != state.Query) return;
        FrameworkElement target = page switch { "personal" => LibraryCards, "discover" => Cards, "settings" => Settings, "search" => SearchBoard, _ => Board };
        await ViewScroll.RestoreAsync(target, state.Offset, token);
    }

    public double CoverWidth { get => (double)GetValue(CoverWidthProperty); set => SetValue(CoverWidthProperty, value); }
    public double PosterWidth { get => (double)GetValue(PosterWidthProperty); set => SetValue(PosterWidthProperty, value); }
    public double CardHeight { get => (double)GetValue(CardHeightProperty); set => SetValue(CardHeightProperty, value); }
    public double CatalogRowHeight { get => (double)GetValue(CatalogRowHeightProperty); set => SetValue(CatalogRowHeightProperty, value); }
    public double LibraryRowHeight { get => (double)GetValue(LibraryRowHeightProperty); set => SetValue(LibraryRowHeightProperty, value); }
    /// <summary>
    /// Each list is created on first use; ListFor maps every target other than "personal" to the
    /// discover list.
    /// </summary>
    CardList DiscoverList => discoverList ??= new(Cards, "discover");
    CardList LibraryList => libraryList ??= new(LibraryCards, "personal");
    CardList ListFor(string target) => target == "personal" ? LibraryList : DiscoverList;

    /// <summary>
    /// Years are sorted before joining, so {2001, 1999} always gives "1999,2001" and set order
    /// never changes the key.
    /// </summary>
    string ViewKey(string target) => target == "personal"
        ? $"personal|{selectedKind}|{personalOrder}|{genre}|{country}|{string.Join(",", years.Order())}"
        : (selectedKind, country, genre, recent, ratingOrder, string.Join(",", years.Order())).ToString();
    public OnDemandLibrary? Owner { get; set; }
    /// <summary>
    /// Dropping the cached ratings makes the next Ratings access build a new instance.
    /// </summary>
    public DiscoveryCatalogReader? DiscoveryReader {
        get => discoveryReader;
        set { discoveryReader = value; ratings = null; }
    }
    /// <summary>
    /// Falls back to the temp directory when there is no host.
    /// </summary>
    ImdbRatings Ratings => ratings ??= new(Path.Combine(Host?.DataDirectory ?? Path.GetTempPath(), "imdb-ratings.dat"), DiscoveryReader.Http);
    MainWindow? Host => Owner?.Host;

    /// <summary>Die im Katalog vorhandenen Ländercodes.</summary>
    internal string[] CountryCodes => all.Select(t => t.CountryCode).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Rounds up to one less than a whole number of rows and never goes below recentLimit. For
    /// example, recentLimit 50 and 6 columns give 56 / 6 = 9, 9 * 6 - 1 = 53. With 48, the result
    /// is also 53.
    /// </summary>
    int DiscoveryLimitFor(int columns) => Math.Max(recentLimit, (recentLimit + columns) / columns * columns - 1);
    int DiscoveryLimit => DiscoveryLimitFor(ColumnsFor(Cards.ActualWidth));
    OnDemandTitle[] SliceDiscover(CardList list, int columns) {
        int limit = DiscoveryLimitFor(columns);
        // hasMore is set as a side effect whenever the pool holds more titles than fit the limit.
        hasMore = list.PoolTotal > limit;
        return list.Pool.Take(limit).ToArray();
    }
    /// <summary>
    /// Returns unless the switch crosses between "personal" and another page. Otherwise it
    /// exchanges genre, years and country with otherFilters, so each side keeps its own filters.
    /// </summary>
    void SwapFilters(string from, string to) { if (from is "personal" == (to == "personal")) return; (string Genre, int[] Years, string Country) values = (genre, [.. years], country); (genre, int[] stored, country) = otherFilters; years.Clear(); years.UnionWith(stored); otherFilters = values; }

}
