/*
 * Searches, indexes and lays out on-demand titles for the media center's board, search, discover
 * and personal pages, and runs the navigation rail and filter menus that switch between them.
 * Search results merge index hits with a local name search; personal titles are found in the
 * catalog through a key index. Both results are cached only while the `all` array is the same
 * instance. Titles are shown in poster rows whose column count follows the list width, and
 * BuildRows records that layout in list.Built so RowsCurrent and Cards_SizeChanged can tell when
 * to rebuild. Most filter choices set a shared field and then call RefilterAsync, which relabels
 * the buttons, closes the preview and reruns FilterAsync.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Galvato.Core;
using LibVLCSharp.Shared;
using Velopack;

namespace Galvato.App;

public partial class MediaCenter : UserControl
{
        /// <summary>
        /// Results come in priority order: index hits on found.Named, then local name matches, then
        /// index hits on found.Credited. DistinctBy keeps the first title per MediaLibrary.Key, so
        /// a title found both by name and by credit stays in the earlier group. With a null index
        /// only local matches remain.
        /// </summary>
        OnDemandTitle[] MergeSearch(DiscoveryMatchIndex index, DiscoveryPage found, OnDemandKind kind, string query, string selectedCountry) =>
            (index?.Match(found.Named, selectedCountry) ?? Array.Empty<OnDemandTitle>()).Concat(LocalSearch(kind, query, selectedCountry)).Concat(index?.Match(found.Credited, selectedCountry) ?? Array.Empty<OnDemandTitle>()).DistinctBy(MediaLibrary.Key).ToArray();
        IEnumerable<OnDemandTitle> LocalSearch(OnDemandKind kind, string query, string selectedCountry)
        {
            // An empty code set means no country was chosen, and then every country passes.
            HashSet<string> countries = CountrySelection.Codes(selectedCountry);
            return LocalMatches(query).Where(t => t.Kind == kind && (countries.Count == 0 || countries.Contains(t.CountryCode)));
        }
        OnDemandTitle[] LocalMatches(string query)
        {
            OnDemandTitle[] source = all;
            // Single-entry cache: it is reused only for the same query string and the same `all`
            // array instance, compared by reference, so replacing the catalog array invalidates
            // it.
            if (localSearch is (var cachedQuery, var cachedSource, var cached) && cachedQuery == query && cachedSource == source) return cached;
            // A title matches when its Name contains every word, ignoring case and word order. A
            // blank query gives no words, and All over no words is true, so every title matches.
            string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string exact = DiscoveryMatchIndex.Name(query);
            // Sorting by the boolean descending puts titles whose normalized PosterTitle equals
            // the normalized query first; the rest follow alphabetically in the current culture.
            OnDemandTitle[] matches = source.Where(t => words.All(w => t.Name.Contains(w, StringComparison.OrdinalIgnoreCase))).OrderByDescending(t => DiscoveryMatchIndex.Name(t.PosterTitle) == exact).ThenBy(t => t.PosterTitle, StringComparer.CurrentCultureIgnoreCase).ToArray();
            localSearch = (query, source, matches);
            return matches;
        }
        sealed partial record TitleKeyIndex(OnDemandTitle[] Source, Dictionary<string, int> First, int[] Next)
        {
            /// <summary>
            /// First holds the lowest index for each key and Next links each index to the next
            /// higher one with the same key, or -1. A key that is not in First yields nothing.
            /// </summary>
            public IEnumerable<int> Indexes(string key)
            {
                int index = First.GetValueOrDefault(key, -1);
                for (; index >= 0; index = Next[index]) yield return index;
            }
        }
        TitleKeyIndex TitlesByKey()
        {
            OnDemandTitle[] source = all;
            TitleKeyIndex? cached = titleKeys;
            if (cached?.Source == source) return cached;
            Dictionary<string, int> first = new(source.Length, StringComparer.Ordinal);
            int[] next = new int[source.Length];
            // Walking backwards makes each key's chain ascend. For one key at indexes 1, 4 and 7:
            // 7 gets next -1 and first 7, then 4 gets next 7 and first 4, then 1 gets next 4 and
            // first 1, so Indexes yields 1, 4, 7.
            for (int index = source.Length - 1; index >= 0; index--)
            {
                string key = MediaLibrary.Key(source[index]);
                next[index] = first.TryGetValue(key, out int higher) ? higher : -1;
                first[key] = index;
            }
            // Cached by reference to `all`, like the local search cache.
            return titleKeys = new(source, first, next);
        }
        OnDemandTitle[] PersonalTitles(MediaLibrary personal, OnDemandKind? kind, string order)
        {
            TitleKeyIndex byKey = TitlesByKey();
            // Order() sorts the collected indexes, so titles come back in catalog order. Only
            // titles that are watchlisted, watched or have a latest entry are kept.
            IEnumerable<OnDemandTitle> titles = personal.Keys.SelectMany(byKey.Indexes).Order().Select(index => byKey.Source[index]).Where(t =>
                (kind == null || t.Kind == kind.Value) && (
                    personal.Bookmark(t)?.Watchlisted == true ||
                    personal.Watched(t) ||
                    personal.Latest(t) != null));
            // The first switch narrows the list for the filter-style choices; the second sorts it.
            // Filter choices fall through to the default sort, newest update first, then by title.
            titles = order switch
            {
                "Merkliste" => titles.Where(t => personal.Bookmark(t)?.Watchlisted == true),
                "Angesehen" => titles.Where(personal.Watched),
                "Ungesehen" => titles.Where(t => !personal.Watched(t)),
                "Weiterschauen" => titles.Where(personal.CanContinue),
                _ => titles
            };
            titles = order switch
            {
                "A–Z" => titles.OrderBy(t => t.PosterTitle, StringComparer.CurrentCultureIgnoreCase),
                "Z–A" => titles.OrderByDescending(t => t.PosterTitle, StringComparer.CurrentCultureIgnoreCase),
                "Am häufigsten" => titles.OrderByDescending(personal.PlayCount).ThenByDescending(t => personal.Latest(t)?.UpdatedAtUtc),
                _ => titles.OrderByDescending(t => personal.Latest(t)?.UpdatedAtUtc).ThenBy(t => t.PosterTitle, StringComparer.CurrentCultureIgnoreCase)
            };
            return personal.Select(titles, MediaShelf.All, MediaSort.Provider);
        }
        /// <summary>
        /// Example with the default cover width of 185: a card is 277.5 high, so a row is 367.5, or
        /// 416.5 when any title in the list shows a resume episode.
        /// </summary>
        double RowHeightFor(OnDemandTitle[] titles) => CardHeight + 90 + (titles.Any(t => t.ResumeEpisode != null) ? 49 : 0);
        void UpdatePosterMetrics()
        {
            CoverWidth = Host?.Experience.CoverWidth ?? 185;
            // The 12 extra pixels are the horizontal space each poster takes beyond its cover;
            // ColumnsFor divides by this width.
            PosterWidth = CoverWidth + 12;
            CardHeight = CoverWidth * 1.5;
            CatalogRowHeight = RowHeightFor(DiscoverList.Shown);
            LibraryRowHeight = RowHeightFor(LibraryList.Shown);
        }
        /// <summary>
        /// 20 pixels are kept off the width before dividing. Example: width 1000 and poster width
        /// 197 give 980 / 197 = 4.97, truncated to 4 columns. At least one column is always
        /// returned.
        /// </summary>
        int ColumnsFor(double width) => Math.Max(1, (int)((width - 20) / PosterWidth));
        bool RowsCurrent(CardList list)
        {
            UpdatePosterMetrics();
            // The rows are current only if columns, poster width, whether the "more" card is
            // included and the UI culture all match what BuildRows last recorded; a change in any
            // of them needs a rebuild.
            return list.Box.ItemsSource != null && list.Built == (ColumnsFor(list.Box.ActualWidth), PosterWidth, list.Page == "discover" && hasMore, CultureInfo.CurrentCulture.Name);
        }
        void BuildRows(CardList list, bool keepPosition = false)
        {
            CloseMediaMenu();
            // The scroll viewer is looked up only when the caller wants the position kept and rows
            // already exist; otherwise no scroll position is restored.
            ScrollViewer? catalog = keepPosition && list.Box.ItemsSource != null ? SidebarScrollbarTransition.FindScrollViewer(list.Box) : null;
            // Built.Columns is 0 before the first build, and Math.Max keeps it at least 1 for the
            // scroll arithmetic below.
            int oldColumns = Math.Max(1, list.Built.Columns);
            double oldHeight = list.RowHeight;
            double oldOffset = catalog?.VerticalOffset ?? 0;
            UpdatePosterMetrics();
            double height = list.Page == "personal" ? LibraryRowHeight : CatalogRowHeight;
            int columns = ColumnsFor(list.Box.ActualWidth);
            if (list.Page == "discover" && list.Pool != null)
            {
                // The discover list is sliced to the new column count before the rows are built.
                // The visible count and state change only if discover is the current page.
                list.Shown = SliceDiscover(list, columns);
                if (page == "discover")
                {
                    shown = list.Shown;
                    resultCount = shown.Length == 0 ? "" : Loc.T($"{shown.Length:N0} Titel");
                    ShowState();
                }
            }
            bool showMore = list.Page == "discover" && hasMore;
            // A WPF element can have only one visual parent, so the More button is detached from
            // its current panel before CoverRows places it in the new last row.
            if (showMore) (VisualTreeHelper.GetParent(More) as Panel)?.Children.Remove(More);
            UpdateMoreVisibility();
            UpdateMoreLabel();
            list.Box.ItemsSource = new CoverRows(list.Shown, columns, showMore ? More : null);
            list.Built = (columns, PosterWidth, showMore, CultureInfo.CurrentCulture.Name);
            list.RowHeight = height;
            if (catalog != null && oldOffset > 0 && oldHeight > 0)
            {
                int oldRow = (int)(oldOffset / oldHeight);
                // Keeps the first title of the old top row roughly in view. Example: offset 1000
                // with old row height 367.5 gives old row 2 and a remainder of 265; with 4 old and
                // 5 new columns, 2 * 4 / 5 is 1 in integer math, so the new offset is 1 * height +
                // 265.
                catalog.ScrollToVerticalOffset(oldRow * oldColumns / columns * height + (oldOffset - oldRow * oldHeight));
            }
        }
        void Cards_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CardList list = sender == LibraryCards ? LibraryList : DiscoverList;
            // Height-only changes, lists with no rows yet and hidden lists are ignored; rows are
            // rebuilt only when the column count actually changes.
            if (!e.WidthChanged || list.Box.ItemsSource == null || list.Box.Visibility != Visibility.Visible) return;
            UpdatePosterMetrics();
            if (ColumnsFor(e.NewSize.Width) != list.Built.Columns) BuildRows(list, true);
        }
        void Hub_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The preview column gets 27% of the width, clamped to 320–400. Example: width 1400
            // gives 378. It is not resized while a column animation runs or while the preview is
            // not taking input.
            if (Preview.Visibility == Visibility.Visible && columnMotion == null && Preview.IsHitTestVisible) PreviewColumn.Width = new GridLength(Math.Clamp(ActualWidth * .27, 320, 400));
        }

        async Task NavigateAsync(string target)
        {
            CloseMediaMenu();
            filtering?.Cancel();
            // SwapFilters receives the old page before `page` is reassigned; reversing these two
            // lines would pass the new page twice.
            SwapFilters(page, target);
            page = target;
            UpdateChoices();
            ClosePreview();
            UpdateNavigation();
            // The cached page is shown first so the switch looks immediate, and FilterAsync then
            // replaces it with fresh results.
            ShowCachedPage();
            if (target == "settings") BuildSettings(); else await FilterAsync();
        }
        void UpdateNavigation()
        {
            foreach ((Button button, string value) in new (Button, string)[] { (BoardNav, "board"), (DiscoverNav, "discover"), (PersonalNav, "personal"), (SettingsNav, "settings") })
            {
                // The search page has no rail button of its own, so it highlights the board
                // button.
                bool active = page == value || (page == "search" && value == "board");
                button.Tag = active;
                button.Background = Brushes.Transparent;
                button.SetResourceReference(Control.ForegroundProperty, active ? "Accent" : "Muted");
            }
            MoveNavigationIndicator(IsLoaded);
            Settings.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
            BrowseArea.Visibility = page == "settings" ? Visibility.Collapsed : Visibility.Visible;
            Board.Visibility = page == "board" ? Visibility.Visible : Visibility.Collapsed;
            SearchBoard.Visibility = page == "search" ? Visibility.Visible : Visibility.Collapsed;
            // Hidden rather than Collapsed keeps the card lists in layout, so the ActualWidth that
            // ColumnsFor reads stays measured while another page is shown.
            Cards.Visibility = page == "discover" ? Visibility.Visible : Visibility.Hidden;
            LibraryCards.Visibility = page == "personal" ? Visibility.Visible : Visibility.Hidden;
            Filters.Visibility = Visibility.Visible;
            KindFilter.Visibility = GenreFilter.Visibility = YearFilter.Visibility = page is "discover" or "personal" ? Visibility.Visible : Visibility.Collapsed;
            CountryFilter.Visibility = Visibility.Visible;
            More.Visibility = Visibility.Collapsed;
            PersonalFilters.Visibility = page == "personal" ? Visibility.Visible : Visibility.Collapsed;
            OrderFilter.Visibility = page == "discover" ? Visibility.Visible : Visibility.Collapsed;
            ResultInfo.Visibility = page is "discover" or "personal" ? Visibility.Visible : Visibility.Collapsed;
            ShowState();
        }
        void NavigationRail_Loaded(object sender, RoutedEventArgs e) => MoveNavigationIndicator(false);
        void MoveNavigationIndicator(bool animate)
        {
            Button[] buttons = { BoardNav, DiscoverNav, PersonalNav, SettingsNav };
            // Search and board both map to index 0, matching the highlight in UpdateNavigation.
            int index = page switch { "discover" => 1, "personal" => 2, "settings" => 3, _ => 0 };
            double target = buttons.Take(index).Sum(button => button.Height + button.Margin.Top + button.Margin.Bottom);
            // Nothing is done when the indicator is already at the target and no animation holds
            // the property.
            if (Math.Abs(NavigationShift.Y - target) < .01 && !NavigationShift.HasAnimatedProperties) return;
            // Y is read before the animation is removed, because clearing it makes Y fall back to
            // its base value instead of the animated position.
            double start = NavigationShift.Y;
            NavigationShift.BeginAnimation(TranslateTransform.YProperty, null);
            // Without animation, or when the system turns client-area animation off, the indicator
            // jumps straight to the target.
            NavigationShift.Y = animate && MotionEnabled ? start : target;
            if (!animate || !MotionEnabled) return;
            NavigationShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(start, target, TimeSpan.FromMilliseconds(190)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        void UpdateChoices()
        {
            PersonalOrderFilter.Content = UiText.O(ChoiceLabel(personalOrder));
            KindFilter.Content = UiText.O(KindLabel(selectedKind));
            // The same order button shows the personal order on the personal page and the discover
            // order everywhere else.
            OrderFilter.Content = UiText.O(ChoiceLabel(page == "personal" ? personalOrder : DiscoverOrder));
            YearFilter.Content = UiText.O(ChoiceLabel(DiscoveryMatchIndex.YearsLabel(years)));
            GenreFilter.Content = UiText.O(ChoiceLabel(genre == null ? "Alle Genres" : MediaGenres.Label(genre)));
            CountryFilter.Content = UiText.O(CountryLabel(country));
        }
        static MenuIcons.Kind KindIcon(OnDemandKind? kind) => kind == OnDemandKind.Movie ? MenuIcons.Kind.Movie : kind == OnDemandKind.Series ? MenuIcons.Kind.Series : MenuIcons.Kind.AllMedia;
        static TextBlock KindLabel(OnDemandKind? kind) => ChoiceLabel(kind == OnDemandKind.Movie ? "Filme" : kind == OnDemandKind.Series ? "Serien" : "Alle");
        static TextBlock ChoiceLabel(string text) => new() { Text = Loc.T(text), FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        static TextBlock PlaylistLabel(PlaylistEntry? entry)
        {
            if (entry == null) return ChoiceLabel("Playlist wählen");
            // Unlike ChoiceLabel, the playlist name is not passed through Loc.T, and the label is
            // flagged with UiLocalizer.SetIgnore.
            TextBlock label = new() { Text = entry.Name, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
            UiLocalizer.SetIgnore(label, true);
            return label;
        }
        ContextMenu Menu(Button button, IEnumerable<(string Label, bool Current, Action Choose)> options, bool centered = false)
        {
            ContextMenu menu = new() { PlacementTarget = button, Placement = PlacementMode.Bottom, MaxHeight = 380, MaxWidth = 380 };
            ChoiceMenu.Style(menu);
            foreach ((string label, bool current, Action choose) in options)
            {
                MenuItem item = new() { Header = UiText.O(label), IsCheckable = true, IsChecked = current, FontSize = 16 };
                // The click is marked handled and the menu closed before the choice runs. Callers
                // open the returned menu by setting IsOpen.
                item.Click += (_, e) => { e.Handled = true; menu.IsOpen = false; choose(); };
                menu.Items.Add(item);
            }
            if (centered) ChoiceMenu.Below(menu, button, true); else ChoiceMenu.Attach(menu, button);
            return menu;
        }
        void Kind_Click(object sender, RoutedEventArgs e)
        {
            // Only the personal page offers "Alle"; the other pages always filter by movie or
            // series.
            OnDemandKind?[] values = page == "personal" ? new OnDemandKind?[] { null, OnDemandKind.Movie, OnDemandKind.Series } : new OnDemandKind?[] { OnDemandKind.Movie, OnDemandKind.Series };
            ContextMenu menu = Menu(KindFilter, values.Select(v => ((v == null ? "Alle" : v == OnDemandKind.Movie ? "Filme" : "Serien"), selectedKind == v, (Action)(async () => await ChooseKindAsync(v)))));
            // Icons are matched to items by position, which relies on Menu adding the items in the
            // order of values.
            for (int i = 0; i < values.Length; i++) ((MenuItem)menu.Items[i]).Icon = MenuIcons.Create(KindIcon(values[i]));
            menu.IsOpen = true;
        }
        async Task ChooseKindAsync(OnDemandKind? value)
        {
            if (selectedKind == value) return;
            selectedKind = value;
            // The genre is reset because the genre choices depend on the selected kind.
            genre = null;
            Task save = Task.CompletedTask;
            if (page != "personal" && country != null && value is OnDemandKind kind)
            {
                var counts = countryCounts.GetValueOrDefault(kind); int? found = counts?.GetValueOrDefault(country);
                // A null count and a zero count both clear the country. The save is started here,
                // runs while FilterAsync works, and is awaited after it.
                if (found is not > 0) { country = null; save = Host?.SaveCountryFilterAsync(entry?.Id, "Mediathek", null) ?? Task.CompletedTask; }
            }
            UpdateChoices();
            ClosePreview();
            await FilterAsync();
            await save;
        }
        void Order_Click(object sender, RoutedEventArgs e) => OrderMenu((Button)sender).IsOpen = true;
        /// <summary>
        /// The personal page orders and narrows the own titles; every other page picks one of the
        /// discover orders, where the two rating orders exclude the newest-first list.
        /// </summary>
        ContextMenu OrderMenu(Button button)
        {
            if (page == "personal")
                return Menu(button, new[] { "Zuletzt angesehen", "Am häufigsten", "A–Z", "Z–A", "Weiterschauen", "Merkliste", "Angesehen", "Ungesehen" }
                    .Select(order => (order, personalOrder == order, (Action)(async () => { personalOrder = order; await RefilterAsync(); }))));
            return Menu(button, DiscoverOrders.Select((order, index) => (order, DiscoverOrder == order, (Action)(async () =>
            {
                // The index sets both flags, and DiscoverOrder maps them back: index 1 sets
                // recent, 2 gives ratingOrder 1, 3 gives -1, and 0 clears both.
                recent = index == 1;
                ratingOrder = index == 2 ? 1 : index == 3 ? -1 : 0;
                await RefilterAsync();
            }))));
        }
        string DiscoverOrder => DiscoverOrders[recent ? 1 : ratingOrder > 0 ? 2 : ratingOrder < 0 ? 3 : 0];
        static TextBlock CountryLabel(string? country)
        {
            HashSet<string> codes = CountrySelection.Codes(country);
            // The stored country value can stand for several codes: none shows "Alle Länder", one
            // shows its name, more show their count.
            return ChoiceLabel(codes.Count == 0 ? "Alle Länder" : codes.Count == 1 ? OnDemandCountries.Name(codes.First()) : Loc.F("{0} Länder", codes.Count));
        }
        /// <summary>
        /// Follows the Windows setting for client-area animations.
        /// </summary>
        static bool MotionEnabled => SystemParameters.ClientAreaAnimation;
        async Task RefilterAsync()
        {
            UpdateChoices();
            ClosePreview();
            await FilterAsync();
        }
        async void Nav_Click(object sender, RoutedEventArgs e) =>
            await NavigateAsync(sender == DiscoverNav ? "discover" : sender == PersonalNav ? "personal" : sender == SettingsNav ? "settings" : "board");
        async void Query_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // The trimmed text is kept in submittedQuery, where later filtering can read it.
            submittedQuery = Query.Text.Trim();
            // Discover searches within its own list; elsewhere a query opens the search page and an
            // empty one returns to the board.
            string target = page == "discover" ? page : submittedQuery.Length > 0 ? "search" : "board";
            if (target != page) await NavigateAsync(target);
            else { ClosePreview(); await FilterAsync(); }
        }
        void Genre_Click(object sender, RoutedEventArgs e) =>
            Menu(GenreFilter, GenreChoices(selectedKind, page == "personal" ? null : country).Prepend(null)
                .Select(value => (value == null ? "Alle Genres" : MediaGenres.Label(value), genre == value, (Action)(async () => { genre = value; await RefilterAsync(); })))).IsOpen = true;
        void Year_Click(object sender, RoutedEventArgs e)
        {
            // Picking a year adds it to the selection or removes it again; "Alle Jahre" clears it.
            int[] choices = (page == "personal" ? personalAll : all).Select(DiscoveryMatchIndex.ReleaseYear).OfType<int>()
                .Where(year => year is >= 1800 and <= 2200).Distinct().OrderDescending().ToArray();
            Menu(YearFilter, choices.Select(year => (year.ToString(CultureInfo.InvariantCulture), years.Contains(year), (Action)(async () =>
            {
                if (!years.Remove(year)) years.Add(year);
                await RefilterAsync();
            }))).Prepend(("Alle Jahre", years.Count == 0, async () => { years.Clear(); await RefilterAsync(); }))).IsOpen = true;
        }
        void Country_Click(object sender, RoutedEventArgs e)
        {
            // The personal page uses matchingCountries in its given order; the others list every
            // country code sorted by display name in the current culture.
            string[] codes = page == "personal" ? matchingCountries : CountryCodes.OrderBy(OnDemandCountries.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            Menu(CountryFilter, codes.Prepend(null).Select(code => (code == null ? "Alle Länder" : OnDemandCountries.Name(code), country == code, (Action)(async () =>
            {
                // A pick replaces the whole selection with one code, or with null for all
                // countries.
                country = code;
                // Only the pages outside the personal one keep the country for the next visit.
                Task save = page == "personal" ? Task.CompletedTask : Host?.SaveCountryFilterAsync(entry?.Id, "Mediathek", code) ?? Task.CompletedTask;
                await RefilterAsync();
                await save;
            })))).IsOpen = true;
        }
        void Playlist_Click(object sender, RoutedEventArgs e)
        {
            if (Host is not { } host) return;
            // Only playlists whose source kind is "xtream" are offered. After the host switches
            // playlists, OpenAsync loads the media center again.
            Menu(Playlist, host.Playlists.Where(item => item.Playlist.Source is { Kind: "xtream" }).Select(item => (item.Name, item.Id == entry?.Id, (Action)(async () =>
            {
                await host.SwitchPlaylistAsync(item.Id);
                await OpenAsync();
            })))).IsOpen = true;
        }
}
