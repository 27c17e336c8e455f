/*
 * Settings screen for the main window: a sidebar button per settings page, with one page visible
 * at a time. Refresh copies the host's current values into the controls. Change handlers write
 * values back through host methods and then call Changed, which stamps the time and plays the
 * saved toast. The ready flag is cleared while controls are set from code, so the handlers raised
 * by those assignments do not write anything back. IndexRows and UpdateLayoutMode track every
 * setting row, so the row search and the responsive label/content layout cover rows added later by
 * BuildAppearance and BuildMultiView. Nothing reads or saves until Host has been given a window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using Galvato.Core;
using WatchHistory = Galvato.Core.WatchHistory;
using Loc = Galvato.Core.Loc;
using Path = System.Windows.Shapes.Path;

namespace Galvato.App;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Set once through the Host setter. While it is null, almost every handler and refresh method
    /// returns at once.
    /// </summary>
    private MainWindow? host;
    /// <summary>
    /// ready is false during Refresh and ShowVolumeOverlaySettings, so Checked and Click events
    /// raised by setting values in code do not save. savingRecording is true while
    /// SaveRecordingSettingsAsync runs; a second call made during that time returns without saving.
    /// </summary>
    private bool ready, savingRecording;
    private bool searchHasText;
    /// <summary>
    /// Completes when the running recording save finishes, so RecordingFolder_Click can wait for
    /// it. It starts out completed, so the first wait returns at once.
    /// </summary>
    private Task recordingSave = Task.CompletedTask;
    /// <summary>
    /// Search index that IndexRows rebuilds from the page trees. Search_Changed filters it.
    /// </summary>
    private readonly List<SettingEntry> entries = [];
    /// <summary>
    /// Grid parts of each prepared SettingRow, keyed by the row's Border. PrepareRow adds a row
    /// only once. BuildMultiView and BuildAppearance remove the rows they replace, so
    /// UpdateLayoutMode does not keep laying out detached grids.
    /// </summary>
    private readonly Dictionary<Border, RowLayout> layouts = [];
    /// <summary>
    /// The array order sets the order of the navigation buttons the constructor creates.
    /// </summary>
    private readonly StackPanel[] pages;
    /// <summary>
    /// The row that Reveal gave an accent border. ClearHighlight resets it when highlightTimer
    /// fires.
    /// </summary>
    private Border? highlighted;
    /// <summary>
    /// Runs only while the control is visible and the playback page is shown (see
    /// UpdateDiagnosticTimer). It refreshes the sleep and diagnostics text once a second.
    /// </summary>
    private readonly DispatcherTimer diagnosticTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer highlightTimer = new() { Interval = TimeSpan.FromMilliseconds(1600) };
    /// <summary>
    /// The page now shown. ShowPage sets it, and CurrentPage, UpdateAppearancePreviewLayout and
    /// UpdateDiagnosticTimer read it.
    /// </summary>
    private StackPanel current;
    /// <summary>
    /// null means not loaded yet, and the language menus then show a placeholder item. An empty
    /// array means no languages were found or loading failed.
    /// </summary>
    private MediaLanguage[]? languages;
    /// <summary>
    /// Rises with every search-box transition. A fade's Completed handler only hides the clear
    /// button if no newer transition has started since.
    /// </summary>
    private int searchAnimation;
    /// <summary>
    /// Unit of each recording padding box. The number typed in the box is read in this unit when it
    /// is saved.
    /// </summary>
    private bool earlyInHours, lateInHours;

    /// <summary>
    /// Builds one navigation button per page, wires the size and visibility events that keep the
    /// indicators and layout in step, and indexes the rows written in XAML. The host is still
    /// unknown at this point.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
        // Page names carry a four-letter prefix that page.Name[4..] removes for the icon lookup.
        // For example, "PageMultiView" becomes "MultiView", which picks the AllMedia icon.
        pages = [PageGeneral, PageAppearance, PageChannels, PagePlayback, PageOverlay, PageAudio, PageLibrary, PageMultiView, PageRecordings, PageHistory, PageBackup];
        current = PageGeneral;
        foreach (StackPanel page in pages)
        {
            // Tag holds a bool that is true for the active page; MoveIndicator looks for it.
            // CommandParameter keeps the page so ShowPage can mark the matching button.
            Button button = new()
            {
                Content = MenuIcons.Label(page.Name[4..] switch
                {
                    "Channels" or "Audio" => MenuIcons.Kind.Live,
                    "Playback" => MenuIcons.Kind.Play,
                    "Overlay" => MenuIcons.Kind.Guide,
                    "Library" or "MultiView" => MenuIcons.Kind.AllMedia,
                    "Recordings" => MenuIcons.Kind.Record,
                    "History" => MenuIcons.Kind.Restore,
                    "Backup" => MenuIcons.Kind.Download,
                    "Appearance" => MenuIcons.Kind.Rename,
                    _ => MenuIcons.Kind.Settings
                }, Loc.T((string)page.Tag)),
                CommandParameter = page,
                Tag = page == current,
                Style = (Style)FindResource("NavButton")
            };
            SetAutomationName(button, (string)page.Tag);
            // Each foreach iteration has its own page variable, so every button opens its own
            // page.
            button.Click += (_, _) => ShowPage(page);
            Navigation.Children.Add(button);
        }
        EnglishFlag.Source = CountryFlags.Get("US");
        GermanFlag.Source = CountryFlags.Get("DE");
        BuildOverlaySlots();
        BuildVolumeOverlaySlots();
        diagnosticTimer.Tick += (_, _) => UpdateDiagnostics();
        highlightTimer.Tick += (_, _) => ClearHighlight();
        // Hiding the control stops any page transition in progress. Showing or hiding it starts or
        // stops the diagnostics timer.
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible) PageTransition.Stop();
            UpdateDiagnosticTimer();
        };
        // The indicator positions depend on real layout sizes, so they are set again without
        // animation whenever those sizes change.
        Navigation.SizeChanged += (_, _) => MoveIndicator(false);
        LanguageGrid.SizeChanged += (_, _) => MoveLanguageIndicator(false);
        SettingsScroll.SizeChanged += (_, _) => UpdateLayoutMode();
        // Below 820 px of total width the sidebar narrows from 250 to 200.
        SizeChanged += (_, _) => SidebarColumn.Width = new GridLength(ActualWidth < 820 ? 200 : 250);
        Loaded += (_, _) =>
        {
            MoveIndicator(false);
            MoveLanguageIndicator(false);
            UpdateLayoutMode();
        };
        // Indexes the static rows right away. Refresh indexes again after it adds the generated
        // appearance and multi-view rows.
        IndexRows();
    }

    public SettingsView(MainWindow owner) : this() => Host = owner;

    /// <summary>
    /// Accepts only the first non-null window. Later assignments are ignored, so the host events
    /// are subscribed exactly once and Refresh runs once here.
    /// </summary>
    public MainWindow? Host
    {
        get => host;
        set
        {
            if (host is not null || value is null) return;
            host = value;
            host.UpdateStatusChanged += ShowUpdateStatus;
            host.AudioDetailsChanged += ShowAudioDetails;
            Refresh();
        }
    }
    /// <summary>
    /// The active page's Tag string. ShowPage(string) and CaptureView use it as the page key.
    /// </summary>
    public string CurrentPage => (string)current.Tag;

    protected override AutomationPeer OnCreateAutomationPeer() => new VisibleUserControlAutomationPeer(this);

    /// <summary>
    /// The automation name is the value Loc.T returns for the settings prefix joined with the page
    /// Tag.
    /// </summary>
    private static void SetAutomationName(Button button, string name) =>
        AutomationProperties.SetName(button, Loc.T("Einstellungen: " + name));

    /// <summary>
    /// Copies all host state into the controls. ready stays false until the end, so every IsChecked
    /// or Text assignment here leaves the handlers without effect. BuildAppearance and
    /// BuildMultiView run before IndexRows, so their new rows become searchable and get layouts.
    /// UpdateLayoutMode then applies the current column widths to them.
    /// </summary>
    public void Refresh()
    {
        if (host is null) return;
        ready = false;
        RestoreViewOption.IsChecked = host.RestoreLastView;
        DarkOption.IsChecked = !host.IsLightTheme;
        LightOption.IsChecked = host.IsLightTheme;
        HideSeparatorsOption.IsChecked = host.HidePlaylistSeparators;
        ShareCountryFilterOption.IsChecked = host.ShareCountryFilter;
        SearchProgrammesOption.IsChecked = host.SearchCurrentProgrammes;
        BundleOption.IsChecked = host.BundleChannels;
        AutoQualityOption.IsChecked = host.AutomaticQuality;
        // A quality button is checked only when its Tag string equals the enum name of the
        // preferred quality. If no Tag matches, none is checked.
        foreach (RadioButton option in new[] { Quality8K, QualityUHD, QualityFHD, QualityHD, QualitySD })
            option.IsChecked = Equals(option.Tag, host.PreferredQuality.ToString());
        CountryAliasesInput.Text = host.CountryAliasText;
        foreach (RadioButton audio in new[] { AudioOriginal, AudioStereo, AudioMono, AudioReverse })
            audio.IsChecked = Equals(audio.Tag, host.SelectedAudioMode.ToString());
        VolumeBoostOption.IsChecked = host.ExperimentalVolumeBoost;
        // Only the five listed cache sizes have a button. Any other stored value leaves all five
        // unchecked.
        FastOption.IsChecked = host.NetworkCacheMs == 500;
        NormalOption.IsChecked = host.NetworkCacheMs == 1500;
        SafeOption.IsChecked = host.NetworkCacheMs == 3000;
        LongOption.IsChecked = host.NetworkCacheMs == 6000;
        LongestOption.IsChecked = host.NetworkCacheMs == 10000;
        RecordingFolder.Text = host.RecordDirectory;
        RecordingPattern.Text = host.RecordingSettings.Pattern;
        ShowRecordingPadding();
        AutoNextOption.IsChecked = host.Experience.AutoNext;
        PauseLiveOnClickOption.IsChecked = host.Experience.PauseLiveOnClick;
        PreloadLibraryOption.IsChecked = host.Experience.PreloadLibrary;
        ShowOverlaySettings();
        BuildAppearance();
        UpdateChoices();
        UpdateRecordingPreview();
        ShowAudioDetails();
        // ToString(3) gives major.minor.build. The development label is added only for development
        // builds.
        VersionText.Text = Loc.T("Simple TV " + typeof(SettingsView).Assembly.GetName().Version!.ToString(3))
            + (DevelopmentBuild.Active ? " · " + DevelopmentBuild.Label : "");
        ShowUpdateStatus(host.UpdateMessage);
        UpdateLanguagePicker();
        BuildMultiView();
        IndexRows();
        UpdateLayoutMode();
        UpdateDiagnostics();
        ready = true;
    }

    /// <summary>
    /// Looks the page up by its Tag string. An unknown name does nothing.
    /// </summary>
    public void ShowPage(string name)
    {
        StackPanel? page = pages.FirstOrDefault(page => (string)page.Tag == name);
        if (page is not null) ShowPage(page);
    }

    /// <summary>
    /// PageTransition.Begin gets a flag that is false when the same page is shown again or
    /// client-area animation is off. The value it returns goes back to Reveal only after the
    /// visibility, layout, scroll position and indicator have all been updated.
    /// </summary>
    private void ShowPage(StackPanel page)
    {
        int transition = PageTransition.Begin(current != page && SystemParameters.ClientAreaAnimation, (Brush)FindResource("Background"));
        current = page;
        foreach (StackPanel candidate in pages) candidate.Visibility = candidate == page ? Visibility.Visible : Visibility.Collapsed;
        // Marks the active button with Tag true. MoveIndicator then finds it.
        foreach (Button item in Navigation.Children.OfType<Button>()) item.Tag = item.CommandParameter == page;
        UpdateLayoutMode();
        SettingsScroll.ScrollToTop();
        MoveIndicator(true);
        UpdateDiagnosticTimer();
        // Opening the library page starts loading the media languages in the background, so the
        // language menus usually have data when opened.
        if (page == PageLibrary) _ = LoadLanguagesAsync();
        PageTransition.Reveal(transition);
    }

    /// <summary>
    /// Puts the highlight bar over the button whose Tag is true. It returns while that button has
    /// no height yet, before the first layout; the Loaded and SizeChanged handlers call it again
    /// later.
    /// </summary>
    private void MoveIndicator(bool animate)
    {
        Button? active = Navigation.Children.OfType<Button>().FirstOrDefault(button => Equals(button.Tag, true));
        if (active is null || active.ActualHeight <= 0) return;
        // TranslatePoint from (0,0) gives the button's top edge in Navigation coordinates. For
        // example, the third of three 40 px buttons sits at y = 80.
        double y = active.TranslatePoint(default, Navigation).Y;
        NavIndicator.Width = active.ActualWidth;
        NavIndicator.Height = active.ActualHeight;
        Slide(NavIndicatorOffset, TranslateTransform.YProperty, y, animate, 220);
    }

    /// <summary>
    /// Moves a TranslateTransform property to target, eased out over the given milliseconds when
    /// animation is requested and allowed, or at once otherwise.
    /// </summary>
    private static void Slide(TranslateTransform transform, System.Windows.DependencyProperty property, double target,
        bool animate, int milliseconds)
    {
        if (animate && SystemParameters.ClientAreaAnimation)
            transform.BeginAnimation(property, new DoubleAnimation(target, TimeSpan.FromMilliseconds(milliseconds))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        else
        {
            // An animation's value overrides local values, so the running animation is removed
            // first. Otherwise SetValue would be hidden behind the old animated value.
            transform.BeginAnimation(property, null);
            transform.SetValue(property, target);
        }
    }

    private void UpdateLanguagePicker()
    {
        // Every value except "en", including a missing host, counts as the German side.
        bool english = host?.UiLanguage == "en";
        EnglishOption.SetResourceReference(Control.ForegroundProperty, english ? "OnAccent" : "Muted");
        GermanOption.SetResourceReference(Control.ForegroundProperty, english ? "Muted" : "OnAccent");
        // Animates only once the control is loaded. During construction and the first Refresh the
        // indicator jumps straight to its place.
        MoveLanguageIndicator(IsLoaded);
    }

    /// <summary>
    /// The indicator fills half the grid: at 0 for English, at half the width otherwise. For
    /// example, a 240 px grid gives a 120 px indicator at x = 120 for German.
    /// </summary>
    private void MoveLanguageIndicator(bool animate)
    {
        if (LanguageGrid.ActualWidth <= 0) return;
        double half = LanguageGrid.ActualWidth / 2;
        LanguageIndicator.Width = half;
        Slide(LanguageOffset, TranslateTransform.XProperty, host?.UiLanguage == "en" ? 0 : half, animate, 240);
    }

    private void Language_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks during Refresh, buttons whose Tag is not a string, and the language
        // already active.
        if (!ready || host is null || sender is not Button { Tag: string language } || language == host.UiLanguage) return;
        host.SetUiLanguage(language);
        UpdateLanguagePicker();
        Changed();
    }

    /// <summary>
    /// Rebuilds the search index from every page's logical tree. Borders styled SettingRow or
    /// SettingCard become entries. The search text joins the page Tag, the first TextBlock's text
    /// and the border's Tag keywords. The list is copied first because PrepareRow changes the same
    /// tree that the lazy Descendants walk is reading. Only SettingRow borders are prepared for
    /// layout; cards can only be searched.
    /// </summary>
    private void IndexRows()
    {
        entries.Clear();
        Style row = (Style)FindResource("SettingRow"), card = (Style)FindResource("SettingCard");
        foreach (StackPanel page in pages)
            foreach (Border border in Descendants(page).OfType<Border>()
                .Where(border => border.Style == row || border.Style == card).ToList())
            {
                // The first TextBlock in logical order is the title. A border without one gets an
                // empty title.
                string title = Descendants(border).OfType<TextBlock>().FirstOrDefault()?.Text ?? "";
                entries.Add(new(page, border, title, $"{page.Tag} {title} {border.Tag}"));
                if (border.Style == row) PrepareRow(border);
            }
    }

    /// <summary>
    /// Prepares a row whose Grid has a label at index 0 and content at index 1. Hint-styled
    /// TextBlocks directly inside a content panel are removed and joined into the tooltip of an
    /// info icon next to the label. The grid is then padded to three columns and three rows for
    /// UpdateLayoutMode. Rows already in layouts, or without that grid shape, are left as they are.
    /// </summary>
    private void PrepareRow(Border row)
    {
        if (layouts.ContainsKey(row) || row.Child is not Grid grid || grid.Children.Count < 2) return;
        UIElement label = grid.Children[0], content = grid.Children[1];
        Style hintStyle = (Style)FindResource("Hint");
        List<TextBlock> hints = content is Panel contentPanel
            ? contentPanel.Children.OfType<TextBlock>().Where(text => text.Style == hintStyle).ToList() : [];
        // Hints move only when the label is a plain TextBlock. Otherwise they stay inline under
        // the content.
        if (hints.Count > 0 && label is TextBlock text)
        {
            foreach (TextBlock hint in hints) ((Panel)content).Children.Remove(hint);
            // Several hints become one tooltip with one hint per line.
            string tip = string.Join("\n", hints.Select(static hint => hint.Text));
            FrameworkElement icon = InfoIcon();
            icon.ToolTip = tip;
            AutomationProperties.SetHelpText(icon, tip);
            ToolTipService.SetInitialShowDelay(icon, 150);
            // The tooltip opens after 150 ms and stays up for 60 s, so long hints can be read in
            // full.
            ToolTipService.SetShowDuration(icon, 60_000);
            ToolTipService.SetPlacement(icon, System.Windows.Controls.Primitives.PlacementMode.Right);
            // The label is wrapped in a horizontal panel together with the icon. That panel goes
            // back in at index 0, so the label-first layout holds.
            grid.Children.Remove(text);
            text.Margin = new Thickness(0);
            StackPanel labelHost = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            labelHost.Children.Add(text);
            labelHost.Children.Add(icon);
            grid.Children.Insert(0, labelHost);
            label = labelHost;
        }
        while (grid.ColumnDefinitions.Count < 3) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
        while (grid.RowDefinitions.Count < 3) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Stores the wrapper panel as the label when one was created, so UpdateLayoutMode moves
        // the label and the icon together.
        layouts[row] = new(grid, label, content);
    }

    private static FrameworkElement InfoIcon()
    {
        // The transparent background makes the whole 16 px square hit-testable, so the tooltip
        // opens anywhere on the icon and not only on its strokes.
        Grid icon = new()
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(8, 2, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent,
            Cursor = Cursors.Help
        };
        Ellipse circle = new() { StrokeThickness = 1.3 };
        // The resource references make the strokes follow theme and appearance changes without a
        // rebuild.
        circle.SetResourceReference(Shape.StrokeProperty, "Muted");
        Path mark = new()
        {
            Data = Geometry.Parse("M8,7 L8,11.5 M8,4.6 L8,4.7"),
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        mark.SetResourceReference(Shape.StrokeProperty, "Muted");
        icon.Children.Add(circle);
        icon.Children.Add(mark);
        return icon;
    }

    /// <summary>
    /// Lazy depth-first, parent-first walk of the logical tree. Children that are not
    /// DependencyObjects, such as plain string content, are skipped.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (DependencyObject item in Descendants(child)) yield return item;
        }
    }

    /// <summary>
    /// The preview panel shows only on the appearance page. With at least 940 px beside the
    /// sidebar, it takes a 300 px side column that the 354 px right margin of Pages leaves free.
    /// Otherwise its width is clamped to 260–380 px and it sits below, with a 208 px bottom margin
    /// on the scroll viewer. For example, 1000 − 250 = 750 is below 940, so the width is min(380,
    /// max(260, 710)) = 380.
    /// </summary>
    private void UpdateAppearancePreviewLayout()
    {
        bool appearance = current == PageAppearance;
        AppearancePreview.Visibility = appearance ? Visibility.Visible : Visibility.Collapsed;
        bool wide = ActualWidth - SidebarColumn.ActualWidth >= 940;
        AppearancePreview.Width = wide ? 300 : Math.Min(380, Math.Max(260, ActualWidth - SidebarColumn.ActualWidth - 40));
        SettingsScroll.Margin = appearance && !wide ? new Thickness(0, 0, 0, 208) : new Thickness(0);
        Pages.Margin = new Thickness(28, 22, appearance && wide ? 354 : 22, 28);
        AppearancePreview.Margin = new Thickness(16, 16, 32, 16);
    }

    /// <summary>
    /// Fits the editor column to the viewport and switches every prepared row between side-by-side
    /// and stacked. The preview layout runs first because it changes Pages.Margin, which is used
    /// below. The method stops if the scroll viewer has not been measured yet.
    /// </summary>
    private void UpdateLayoutMode()
    {
        UpdateAppearancePreviewLayout();
        if (SettingsScroll.ActualWidth <= 0) return;
        FrameworkElement? scrollBar = SettingsScroll.Template?
            .FindName("PART_VerticalScrollBar", SettingsScroll) as FrameworkElement;
        // Uses the template scrollbar's width when it has a fixed one, otherwise the system
        // scrollbar width.
        double scrollBarWidth = scrollBar is null || double.IsNaN(scrollBar.Width)
            ? SystemParameters.VerticalScrollBarWidth : Math.Max(scrollBar.Width, scrollBar.MinWidth);
        double viewportWidth = SettingsScroll.ActualWidth - SettingsScroll.Padding.Right - scrollBarWidth;
        // Clamped to 280–960 px. For example, a 800 px viewer with no right padding, a 17 px
        // scrollbar and margins 28 + 22 gives 733 px: not stacked, with 200 px labels.
        double editorWidth = Math.Max(280, Math.Min(960, viewportWidth - Pages.Margin.Left - Pages.Margin.Right));
        Pages.Width = editorWidth;
        // Below 520 px the label spans all three columns in row 0 and the content moves to row 1.
        // Column 0 collapses to zero width.
        bool stacked = editorWidth < 520;
        int labelWidth = editorWidth < 700 ? 180 : 200;
        foreach (RowLayout layout in layouts.Values)
        {
            var columns = layout.Grid.ColumnDefinitions;
            columns[0].Width = stacked ? new GridLength(0) : new GridLength(labelWidth);
            columns[1].Width = new GridLength(1, GridUnitType.Star);
            columns[2].Width = new GridLength(0);
            Grid.SetRow(layout.Label, 0);
            Grid.SetColumn(layout.Label, 0);
            Grid.SetColumnSpan(layout.Label, stacked ? 3 : 1);
            // Rows whose content starts with a CheckBox get a 5 px top label margin instead of 8,
            // which lines the label up with the check box text.
            bool checkBoxContent = layout.Content is CheckBox || layout.Content is Panel p 
                && p.Children.Count > 0 && p.Children[0] is CheckBox;
            if (layout.Label is FrameworkElement label)
                label.Margin = stacked ? new Thickness(0, 0, 0, 8)
                    : new Thickness(0, checkBoxContent ? 5 : 8, 16, 0);
            // Leaves 24 px for the info icon, which is 16 px wide with an 8 px margin. For
            // example, a 200 px label column gives 200 − 16 − 24 = 160.
            if (layout.Label is StackPanel labelHost && labelHost.Children.Count >= 1
                && labelHost.Children[0] is TextBlock text)
                text.MaxWidth = (stacked ? editorWidth - 32 : labelWidth - 16) - 24;
            Grid.SetRow(layout.Content, stacked ? 1 : 0);
            Grid.SetColumn(layout.Content, 1);
        }
    }

    /// <summary>
    /// Filters the index on every edit. The placeholder follows the raw text, but matching uses the
    /// trimmed query, so a query of only spaces shows the navigation again. Every space-separated
    /// word must occur, ignoring case, in the entry's search text or in its Loc.T form. At most 40
    /// results are listed.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        string query = SearchInput.Text.Trim();
        SearchPlaceholder.Visibility = SearchInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AnimateSearch(SearchInput.Text.Length > 0);
        SearchResults.Children.Clear();
        if (query.Length == 0)
        {
            ResultsScroll.Visibility = Visibility.Collapsed;
            NavigationScroll.Visibility = Visibility.Visible;
            return;
        }
        string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (SettingEntry entry in entries.Where(entry => words.All(word =>
            entry.Search.Contains(word, StringComparison.CurrentCultureIgnoreCase)
            || Loc.T(entry.Search).Contains(word, StringComparison.CurrentCultureIgnoreCase))).Take(40))
        {
            Button button = new()
            {
                Style = (Style)FindResource("ResultButton"),
                Content = new TextBlock
                {
                    Inlines =
                    {
                        new Run(Loc.T((string)entry.Page.Tag)) { Foreground = (Brush)FindResource("Muted") },
                        new Run(Loc.T("  ›  ")) { Foreground = (Brush)FindResource("Muted") },
                        new Run(Loc.T(entry.Title))
                    },
                    TextWrapping = TextWrapping.Wrap
                }
            };
            // Each button captures its own entry, so a click reveals that row.
            button.Click += (_, _) => Reveal(entry);
            SearchResults.Children.Add(button);
        }
        // The empty notice shows when no entry matches. The results list replaces the navigation
        // while a query is active.
        SearchEmpty.Visibility = SearchResults.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NavigationScroll.Visibility = Visibility.Collapsed;
        ResultsScroll.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Slides the search icon 30 px left and fades the clear button in when text appears, and
    /// reverses this when it empties. Calls that do not change the filled state return at once. The
    /// current animated values are pinned as local values before the old animations are removed, so
    /// a reversal continues from where the last motion stopped.
    /// </summary>
    private void AnimateSearch(bool filled)
    {
        if (searchHasText == filled) return;
        searchHasText = filled;
        int version = ++searchAnimation;
        double from = SearchShift.X;
        double fadeFrom = ClearSearch.Opacity;
        SearchShift.BeginAnimation(TranslateTransform.XProperty, null);
        SearchShift.X = from;
        ClearSearch.BeginAnimation(OpacityProperty, null);
        // When filling starts before the icon has moved past −20 px, the fade starts from fully
        // transparent and, further down, is delayed by 60 ms.
        if (filled && from > -20) fadeFrom = 0;
        ClearSearch.Opacity = fadeFrom;
        ClearSearch.Visibility = Visibility.Visible;
        // Only a filled box makes the clear button clickable, so a fading button cannot be
        // clicked.
        ClearSearch.IsHitTestVisible = filled;
        // Without client-area animation both values jump to their end states, and an emptied box
        // hides the clear button at once.
        if (!SystemParameters.ClientAreaAnimation)
        {
            SearchShift.X = filled ? -30 : 0;
            ClearSearch.Opacity = filled ? 1 : 0;
            if (!filled) ClearSearch.Visibility = Visibility.Hidden;
            return;
        }
        // When emptying while the clear button is still visible (opacity above .01), the slide
        // waits 40 ms, so the 40 ms fade-out ends first.
        DoubleAnimation shift = new(from, filled ? -30 : 0, TimeSpan.FromMilliseconds(filled ? 160 : 200))
        {
            BeginTime = TimeSpan.FromMilliseconds(!filled && fadeFrom > .01 ? 40 : 0),
            EasingFunction = filled ? new CubicEase { EasingMode = EasingMode.EaseOut }
                : new SineEase { EasingMode = EasingMode.EaseInOut }
        };
        SearchShift.BeginAnimation(TranslateTransform.XProperty, shift);
        DoubleAnimation fade = new(fadeFrom, filled ? 1 : 0, TimeSpan.FromMilliseconds(filled ? 100 : 40))
        {
            BeginTime = TimeSpan.FromMilliseconds(filled && from > -20 ? 60 : 0)
        };
        // Hides the button only if the box is still empty and no newer transition has started.
        fade.Completed += (_, _) =>
        {
            if (!searchHasText && version == searchAnimation) ClearSearch.Visibility = Visibility.Hidden;
        };
        ClearSearch.BeginAnimation(OpacityProperty, fade);
    }

    private void SearchAction_Click(object sender, RoutedEventArgs e)
    {
        SearchInput.Focus();
        SearchInput.SelectAll();
    }
    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchInput.Clear();
        SearchInput.Focus();
    }

    /// <summary>
    /// Escape is only handled while there is text, so an Escape in an empty box still reaches outer
    /// handlers. Enter acts like a click on the first result.
    /// </summary>
    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && SearchInput.Text.Length > 0)
        {
            SearchInput.Clear();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && SearchResults.Children.OfType<Button>().FirstOrDefault() is { } first)
        {
            first.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Clearing the search also hides the results and brings back the navigation through
    /// Search_Changed. The row and the viewer are laid out before measuring because the page was
    /// only just made visible. The scroll leaves 24 px above the row, never going below 0. The
    /// accent border lasts until highlightTimer fires 1.6 s later, and the timer restarts on every
    /// reveal.
    /// </summary>
    private void Reveal(SettingEntry entry)
    {
        SearchInput.Clear();
        ShowPage(entry.Page);
        entry.Row.UpdateLayout();
        SettingsScroll.UpdateLayout();
        double y = entry.Row.TranslatePoint(default, (UIElement)SettingsScroll.Content).Y;
        SettingsScroll.ScrollToVerticalOffset(Math.Max(0, y - 24));
        ClearHighlight();
        highlighted = entry.Row;
        entry.Row.SetResourceReference(BorderBrushProperty, "Accent");
        highlightTimer.Stop(); highlightTimer.Start();
    }

    private void ClearHighlight()
    {
        highlightTimer.Stop();
        // ClearValue drops the local accent brush so the style's border brush applies again.
        highlighted?.ClearValue(BorderBrushProperty);
        highlighted = null;
    }

    private void Changed()
    {
        // The status line shows the local time as HH:mm:ss.
        SaveStatus.Text = Loc.T("Zuletzt geändert: ") + DateTime.Now.ToString("HH:mm:ss");
        ShowSaved();
    }

    /// <summary>
    /// The toast rises 18 px into place while fading in, holds for 1.4 s, then moves up 18 px while
    /// fading out: 200 + 1400 + 220 = 1820 ms in total. Without client-area animation the rise and
    /// fall take 1 ms, so the toast still shows for the hold time. Starting new animations replaces
    /// running ones, so quick repeated changes restart the toast.
    /// </summary>
    private void ShowSaved()
    {
        SavedToastText.Text = Loc.T("Gespeichert");
        bool motion = SystemParameters.ClientAreaAnimation;
        TimeSpan rise = TimeSpan.FromMilliseconds(motion ? 200 : 1);
        TimeSpan hold = TimeSpan.FromMilliseconds(1_400);
        TimeSpan fall = TimeSpan.FromMilliseconds(motion ? 220 : 1);
        DoubleAnimationUsingKeyFrames opacity = new();
        opacity.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(rise)));
        opacity.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(rise + hold)));
        opacity.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(rise + hold + fall)));
        DoubleAnimationUsingKeyFrames slide = new();
        slide.KeyFrames.Add(new DiscreteDoubleKeyFrame(18, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        slide.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(rise),
            new CubicEase { EasingMode = EasingMode.EaseOut }));
        slide.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(rise + hold)));
        slide.KeyFrames.Add(new EasingDoubleKeyFrame(-18, KeyTime.FromTimeSpan(rise + hold + fall),
            new CubicEase { EasingMode = EasingMode.EaseIn }));
        SavedToast.BeginAnimation(OpacityProperty, opacity);
        SavedToastOffset.BeginAnimation(TranslateTransform.YProperty, slide);
    }

    private void UpdateDiagnosticTimer()
    {
        // Refreshes once right away, so the page never shows values up to a second old when it
        // opens.
        if (IsVisible && current == PagePlayback) { UpdateDiagnostics(); diagnosticTimer.Start(); }
        else diagnosticTimer.Stop();
    }

    /// <summary>
    /// Updates the sleep choice and diagnostics text on each timer tick.
    /// </summary>
    private void UpdateDiagnostics()
    {
        if (host is null) return;
        SleepChoice.Content = UiText.O(ChoiceContent(host.SleepStatus));
        DiagnosticText.Text = Loc.T(host.PlaybackDiagnosticText);
    }

    /// <summary>
    /// Label for a watched threshold in seconds. For example, 45 gives seconds, 60 the singular
    /// minute, 90 gives 1.5 minutes formatted with Loc.Culture, and 120 gives 2 minutes.
    /// </summary>
    private static string WatchedLabel(int seconds) => seconds switch
    {
        < 60 => $"{seconds} Sekunden vor Ende",
        60 => "1 Minute vor Ende",
        _ when seconds % 60 != 0 => (seconds / 60.0).ToString("0.#", Loc.Culture) + " Minuten vor Ende",
        _ => $"{seconds / 60} Minuten vor Ende"
    };

    /// <summary>
    /// Content for a choice button: trimmed text in a star column and a chevron in an auto column.
    /// The chevron stroke follows the theme's Text resource.
    /// </summary>
    private static Grid ChoiceContent(string value)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = Loc.T(value),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Path chevron = new()
        {
            Data = Geometry.Parse("M0,0 L4,4 L8,0"),
            Width = 8,
            Height = 4,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Margin = new Thickness(15, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.SetResourceReference(Shape.StrokeProperty, "Text");
        Grid.SetColumn(chevron, 1);
        grid.Children.Add(chevron);
        return grid;
    }

    /// <summary>
    /// Refreshes the label of every choice button from the host and the audio output selection. The
    /// buttons stretch their content, so the chevron sits at the right edge.
    /// </summary>
    private void UpdateChoices()
    {
        if (host is null) return;
        foreach (Button button in new[] { CoverChoice, AudioLanguageChoice, SubtitleChoice,
            SleepChoice, AudioDeviceChoice, WatchedChoice, SkipChoice })
        {
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.MinWidth = 200;
        }
        // Die volle Gerätebezeichnung bleibt im aufgeklappten Listenfeld maßgeblich.
        AudioDeviceChoice.MaxWidth = 420;
        string? deviceId = AudioOutputSelection.DeviceId;
        // A null device id means the system default. An id that is not in the device list gives a
        // default tuple from FirstOrDefault; its null Item2 selects the not-connected text.
        string device = deviceId is null ? "Windows-Standardgerät"
            : AudioOutputSelection.Devices().FirstOrDefault(entry => entry.Item1 == deviceId).Item2 ?? "Nicht verbunden";
        AudioDeviceChoice.Content = UiText.O(ChoiceContent(device));
        CoverChoice.Content = UiText.O(ChoiceContent($"{host.Experience.CoverWidth} px"));
        WatchedChoice.Content = UiText.O(ChoiceContent(WatchedLabel(host.Experience.WatchedThresholdSeconds)));
        SkipChoice.Content = UiText.O(ChoiceContent($"{host.Experience.SkipButtonSeconds} Sekunden"));
        // An empty audio language means the provider's choice.
        AudioLanguageChoice.Content = UiText.O(ChoiceContent(host.Experience.AudioLanguage.Length == 0
            ? "Anbieterauswahl" : MediaLanguages.Name(host.Experience.AudioLanguage)));
        SubtitleChoice.Content = UiText.O(ChoiceContent(host.Experience.SubtitlesEnabled
            ? MediaLanguages.Name(host.Experience.SubtitleLanguage) : "Aus"));
        SleepChoice.Content = UiText.O(ChoiceContent(host.SleepStatus));
    }

    /// <summary>
    /// Loads the media languages once. Failure stores an empty array. An empty array does not count
    /// as loaded, so a later call asks the host again.
    /// </summary>
    private async Task LoadLanguagesAsync()
    {
        if (host is null || languages is { Length: > 0 }) return;
        try { languages = await host.MediaLanguagesAsync(); }
        catch { languages = []; }
    }

    /// <summary>
    /// Opens the menu for the clicked choice button below it. If the languages are not loaded yet,
    /// the language menus open with a placeholder, and RefreshLanguageMenuAsync swaps in the real
    /// items once loading ends.
    /// </summary>
    private void Choice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || BuildChoiceMenu(button) is not { } menu) return;
        ChoiceMenu.Below(menu, button, false);
        menu.IsOpen = true;
        if ((button == AudioLanguageChoice || button == SubtitleChoice) && languages is null)
            _ = RefreshLanguageMenuAsync(menu, button);
    }

    /// <summary>
    /// Rebuilds the menu after loading and moves the fresh items into the menu that is already
    /// open, unless it has been closed meanwhile. The items are copied out and removed from the
    /// fresh menu first, because WPF lets an element have only one logical parent.
    /// </summary>
    private async Task RefreshLanguageMenuAsync(ContextMenu menu, Button button)
    {
        await LoadLanguagesAsync();
        if (!menu.IsOpen || BuildChoiceMenu(button) is not { } fresh) return;
        object[] items = [.. fresh.Items.Cast<object>()];
        fresh.Items.Clear();
        menu.Items.Clear();
        foreach (object item in items) menu.Items.Add(item);
    }

    /// <summary>
    /// Builds the menu whose entries depend on which button asked. Any button not matched earlier,
    /// which includes the sleep choice, gets the sleep timer entries. Returns null while there is
    /// no host.
    /// </summary>
    public ContextMenu? BuildChoiceMenu(Button button)
    {
        if (host is null) return null;
        ContextMenu menu = new() { MaxHeight = 360, MaxWidth = 360, MinWidth = Math.Max(160, button.ActualWidth) };
        ChoiceMenu.Style(menu);
        menu.MinWidth = Math.Max(160, button.ActualWidth);
        // Adds one entry. A non-null flag code puts a flag image before the label, and the
        // selected entry is shown semi-bold. A click awaits the save, then refreshes all choice
        // labels and stamps the change.
        void Add(string label, Func<Task> apply, string? flag = null, bool selected = false)
        {
            object content = Loc.T(label);
            if (flag is not null)
                content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new CountryFlagImage
                        {
                            Source = CountryFlags.Get(flag), Width = 20, Height = 14,
                            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock { Text = Loc.T(label), VerticalAlignment = VerticalAlignment.Center }
                    }
                };
            MenuItem item = new()
            {
                Header = UiText.O(content),
                FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal
            };
            item.Click += async (_, _) => { await apply(); UpdateChoices(); Changed(); };
            menu.Items.Add(item);
        }
        if (button == AudioDeviceChoice)
        {
            // Picking the system default stores a null device id.
            Add("Windows-Standardgerät", () => { host.SetAudioDevice(null); return Task.CompletedTask; }, selected: AudioOutputSelection.DeviceId is null);
            foreach ((string id, string name) device in AudioOutputSelection.Devices())
                Add(device.name, () => { host.SetAudioDevice(device.id); return Task.CompletedTask; },
                    selected: AudioOutputSelection.DeviceId == device.id);
        }
        else if (button == RecordingEarlyUnit || button == RecordingLateUnit)
        {
            bool early = button == RecordingEarlyUnit;
            // For the padding unit buttons, closing the menu yields at background priority so work
            // already queued at higher priority runs first, then saves the padding.
            // RecordingPadding_LostFocus skips its save while focus is in the menu.
            menu.Closed += async (_, _) =>
            {
                await Dispatcher.Yield(DispatcherPriority.Background);
                await SaveRecordingPaddingAsync();
            };
            foreach (bool hours in new[] { false, true })
                Add(hours ? "Stunden" : "Minuten", async () =>
                {
                    // Only the unit changes; the number in the box stays. For example, "2" in
                    // minutes becomes 2 hours, which is saved as 120 minutes.
                    if (early) earlyInHours = hours; else lateInHours = hours;
                    UpdatePaddingUnits();
                    await SaveRecordingPaddingAsync();
                }, selected: (early ? earlyInHours : lateInHours) == hours);
        }
        else if (button == SkipChoice)
            foreach (int seconds in MediaExperience.SkipButtonIntervals)
                Add($"{seconds} Sekunden", () => SaveExperienceAsync(host.Experience with { SkipButtonSeconds = seconds }),
                    selected: host.Experience.SkipButtonSeconds == seconds);
        else if (button == WatchedChoice)
            foreach (int seconds in MediaExperience.WatchedThresholds)
                Add(WatchedLabel(seconds), () => SaveExperienceAsync(host.Experience with { WatchedThresholdSeconds = seconds }),
                    selected: host.Experience.WatchedThresholdSeconds == seconds);
        else if (button == CoverChoice)
            foreach (int width in new[] { 150, 185, 240, 300 })
                Add($"{width} px", () => SaveExperienceAsync(host.Experience with { CoverWidth = width }), selected: host.Experience.CoverWidth == width);
        else if (button == AudioLanguageChoice || button == SubtitleChoice)
        {
            bool subtitles = button == SubtitleChoice;
            // The first entry turns subtitles off, or for audio leaves the choice to the provider
            // by storing an empty code.
            if (subtitles) Add("Aus", () => SaveExperienceAsync(host.Experience with { SubtitlesEnabled = false }), selected: !host.Experience.SubtitlesEnabled);
            else Add("Anbieterauswahl", () => SaveExperienceAsync(host.Experience with { AudioLanguage = "" }), selected: host.Experience.AudioLanguage.Length == 0);
            if (languages is null)
                menu.Items.Add(new MenuItem { Header = Loc.T("Sprachen werden ermittelt …"), IsEnabled = false });
            else if (languages.Length == 0)
                menu.Items.Add(new MenuItem { Header = Loc.T("Keine Sprachangaben in der Playlist gefunden."), IsEnabled = false });
            else foreach (MediaLanguage language in languages)
            {
                // A subtitle language is marked only while subtitles are on. Choosing one also
                // turns subtitles on.
                bool selected = subtitles ? host.Experience.SubtitlesEnabled && host.Experience.SubtitleLanguage == language.Code
                    : host.Experience.AudioLanguage == language.Code;
                Add(MediaLanguages.Name(language.Code), () => SaveExperienceAsync(subtitles
                        ? host.Experience with { SubtitleLanguage = language.Code, SubtitlesEnabled = true }
                        : host.Experience with { AudioLanguage = language.Code }), language.CountryCode, selected);
            }
        }
        else
        {
            // 0 minutes turns the timer off. None of the sleep entries is marked as selected.
            foreach (int minutes in new[] { 0, 30, 60, 90 })
                Add(minutes == 0 ? "Aus" : $"Nach {minutes} Minuten", () =>
                {
                    host.SetSleepTimer(minutes, false);
                    return Task.CompletedTask;
                });
            Add("Nach Film- oder Folgenende", () => { host.SetSleepTimer(0, true); return Task.CompletedTask; });
        }
        return menu;
    }

    /// <summary>
    /// Saves a new experience record through the host. Success clears the library status line; any
    /// exception is turned into a status message instead of being passed on.
    /// </summary>
    private async Task SaveExperienceAsync(MediaExperience value)
    {
        if (host is null) return;
        try { await host.SetExperienceAsync(value); LibraryStatus.Text = ""; }
        catch { LibraryStatus.Text = Loc.T("Einstellungen konnten nicht gespeichert werden."); }
    }

    /// <summary>
    /// Builds one radio button per placement in the 3×3 preview grid. The placement is kept in Tag
    /// for OverlayPlacement_Checked.
    /// </summary>
    private void BuildOverlaySlots()
    {
        int index = 0;
        foreach (OverlayPlacement placement in OverlayPlacements.All)
        {
            RadioButton slot = new()
            {
                Style = (Style)FindResource("OverlaySlot"), GroupName = "OverlayPlacement", Tag = placement,
                ToolTip = UiText.O(OverlayPlacements.Label(placement))
            };
            AutomationProperties.SetName(slot, Loc.T("Senderinfo " + OverlayPlacements.Label(placement)));
            // Slot 4 is the centre cell of the 3x3 grid and stays empty; placements fill the other
            // eight cells, so the fifth placement lands at row 1, column 2.
            if (index == 4) index++;
            Grid.SetRow(slot, index / 3);
            Grid.SetColumn(slot, index % 3);
            index++;
            slot.Checked += OverlayPlacement_Checked;
            OverlaySlots.Children.Add(slot);
        }
    }

    /// <summary>
    /// For example, a width of 321 gives 321 × 9 / 16 = 180.5625, rounded to a height of 181.
    /// Height-only changes are ignored.
    /// </summary>
    private void OverlayPreview_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Beide Vorschauen bilden denselben 16:9-Ausschnitt ab; so fallen Größen,
        // freie Zielplätze und die späteren Klickflächen nicht auseinander.
        if (e.WidthChanged && sender is FrameworkElement preview) preview.Height = Math.Round(e.NewSize.Width * 9 / 16);
    }

    /// <summary>
    /// Shows the stored overlay options. It runs inside Refresh while ready is false, so checking
    /// the slots does not save. ShowVolumeOverlaySettings then disables the cells each overlay
    /// blocks for the other.
    /// </summary>
    private void ShowOverlaySettings()
    {
        if (host is null) return;
        MediaExperience experience = host.Experience;
        OverlayPlacement placement = OverlayPlacements.From(experience.OverlayPlacement);
        foreach (RadioButton slot in OverlaySlots.Children.OfType<RadioButton>())
            slot.IsChecked = Equals(slot.Tag, placement);
        OverlayPlacementLabel.Text = Loc.T(OverlayPlacements.Label(placement));
        ShowVolumeOverlaySettings();
        OverlayFavoriteOption.IsChecked = experience.OverlayFavorite;
        OverlayFlagOption.IsChecked = experience.OverlayFlag;
        OverlayStreamInfoOption.IsChecked = experience.OverlayStreamInfo;
        (experience.OverlayLarge ? OverlayLargeOption : OverlayNormalOption).IsChecked = true;
        (experience.SidebarRight ? SidebarRightOption : SidebarLeftOption).IsChecked = true;
    }

    /// <summary>
    /// The label follows the checked slot even during Refresh, but a save happens only when ready
    /// and the placement actually differs. Disabled slots are ignored. After saving, the volume
    /// grid is updated so the newly taken cell is disabled there.
    /// </summary>
    private async void OverlayPlacement_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: OverlayPlacement placement } option || !option.IsEnabled) return;
        OverlayPlacementLabel.Text = Loc.T(OverlayPlacements.Label(placement));
        if (!ready || host is null || host.Experience.OverlayPlacement == (int)placement) return;
        await SaveExperienceAsync(host.Experience with { OverlayPlacement = (int)placement });
        ShowVolumeOverlaySettings();
        Changed();
    }

    /// <summary>
    /// Saves all three content check boxes together from their current states.
    /// </summary>
    private async void OverlayContent_Click(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        await SaveExperienceAsync(host.Experience with
        {
            OverlayFavorite = OverlayFavoriteOption.IsChecked == true,
            OverlayFlag = OverlayFlagOption.IsChecked == true,
            OverlayStreamInfo = OverlayStreamInfoOption.IsChecked == true
        });
        Changed();
    }

    /// <summary>
    /// Returns when the stored size already matches the buttons, so an event that brings no change
    /// writes nothing.
    /// </summary>
    private async void OverlaySize_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null || host.Experience.OverlayLarge == (OverlayLargeOption.IsChecked == true)) return;
        await SaveExperienceAsync(host.Experience with { OverlayLarge = OverlayLargeOption.IsChecked == true });
        Changed();
    }

    /// <summary>
    /// Same rule for the sidebar side: only a real change is saved.
    /// </summary>
    private async void SidebarSide_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null || host.Experience.SidebarRight == (SidebarRightOption.IsChecked == true)) return;
        await SaveExperienceAsync(host.Experience with { SidebarRight = SidebarRightOption.IsChecked == true });
        Changed();
    }

    private async void PreloadLibrary_Click(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        await SaveExperienceAsync(host.Experience with { PreloadLibrary = PreloadLibraryOption.IsChecked == true });
        Changed();
    }

    private async void PauseLiveOnClick_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        await SaveExperienceAsync(host.Experience with { PauseLiveOnClick = PauseLiveOnClickOption.IsChecked == true });
        Changed();
    }

    private async void AutoNext_Click(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        await SaveExperienceAsync(host.Experience with { AutoNext = AutoNextOption.IsChecked == true });
        Changed();
    }

    /// <summary>
    /// Rebuilds the multi-view page from the host's playlists and replaces the previous content.
    /// Layout entries for rows of the old content are removed first. The new rows get layouts only
    /// when IndexRows runs afterwards, as it does in Refresh.
    /// </summary>
    private void BuildMultiView()
    {
        if (host is null) return;
        DependencyObject? previous = MultiViewHost.Content as DependencyObject;
        foreach (Border row in layouts.Keys.Where(row => IsDescendant(previous, row)).ToArray()) layouts.Remove(row);
        StackPanel page = new();
        page.Children.Add(Section("QUELLE"));
        WrapPanel modes = new();
        foreach ((MultiViewSourceMode mode, string label) in new[]
        {
            (MultiViewSourceMode.Choose, "Jedes Mal wählen"),
            (MultiViewSourceMode.Current, "Aktuelle Playlist"),
            (MultiViewSourceMode.Other, "Andere Playlist")
        })
        {
            // Each mode button saves its own mode when checked. Its ready check keeps the initial
            // IsChecked assignment, and the rebuilds during Refresh, from saving.
            RadioButton option = new() { Content = UiText.O(label), GroupName = "MultiViewSource", IsChecked = host.MultiViewSettings.SourceMode == mode };
            option.Checked += (_, _) =>
            {
                if (!ready) return;
                host.SetMultiViewPreferences(host.MultiViewSettings with { SourceMode = mode });
                Changed();
            };
            modes.Children.Add(option);
        }
        page.Children.Add(Row("Zusätzliche Streams", "Multi-View Quelle Playlist zusätzliche Streams", modes,
            "Playlist für zusätzliche Multi-View-Streams."));
        page.Children.Add(Section("VERBINDUNGEN PRO ZUGANG"));
        // Playlists that share an identity appear once, as the first one in host order. GroupBy
        // keeps the order of first occurrence. For example, three playlists where the last two
        // share an identity give two rows.
        string[] identities = host.Playlists.Select(MultiViewSources.Identity).ToArray();
        PlaylistEntry[] playlists = identities.Zip(host.Playlists, (identity, playlist) => (identity, playlist))
            .GroupBy(pair => pair.identity).Select(group => group.First().playlist).ToArray();
        if (playlists.Length == 0)
            page.Children.Add(new TextBlock { Text = Loc.T("Noch keine Playlist vorhanden."), Style = (Style)FindResource("Value") });
        for (int index = 0; index < playlists.Length; index++)
            page.Children.Add(Row(playlists[index].Name, "Multi-View Verbindungen gleichzeitig Streams Grenze unbegrenzt " + playlists[index].Name,
                new ConnectionLimitEditor(host, playlists[index], Changed),
                index == 0 ? "Ohne Haken unbegrenzt. Die Grenze sollte zu deinem Anbieter passen; andere Geräte zählen nicht mit." : null));
        MultiViewHost.Content = UiText.O(page);
    }

    /// <summary>
    /// Walks logical parents up from item and returns true on reaching root; item itself counts. A
    /// null root never matches, so the result is false.
    /// </summary>
    private static bool IsDescendant(DependencyObject? root, DependencyObject? item)
    {
        for (; item is not null; item = LogicalTreeHelper.GetParent(item)) if (item == root) return true;
        return false;
    }

    private Border Section(string text) => new()
    {
        Style = (Style)FindResource("SectionLabel"),
        Child = new TextBlock { Text = Loc.T(text), Style = (Style)FindResource("SectionText") }
    };

    /// <summary>
    /// Builds a row in the shape PrepareRow expects: a label TextBlock at index 0 and a StackPanel
    /// at index 1, with the content and an optional Hint-styled TextBlock that later becomes the
    /// info icon tooltip. The 210 px label column applies only until UpdateLayoutMode resizes it.
    /// The keywords go into Tag, which IndexRows adds to the search text.
    /// </summary>
    private Border Row(string title, string keywords, UIElement content, string? hint)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new TextBlock
        {
            Text = Loc.T(title),
            Style = (Style)FindResource("RowLabel"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        StackPanel stack = new();
        stack.Children.Add(content);
        if (hint is not null)
            stack.Children.Add(new TextBlock { Text = Loc.T(hint), Style = (Style)FindResource("Hint") });
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        return new Border { Style = (Style)FindResource("SettingRow"), Tag = keywords, Child = grid };
    }

    /// <summary>
    /// Key names the brush resource in the application resources and in the appearance data. Label
    /// is the row title. BuildAppearance writes a section header whenever Group changes from the
    /// previous entry, so entries of one group must stay next to each other.
    /// </summary>
    internal static readonly (string Key, string Label, string Group)[] AppearanceFields =
    [
        ("Accent", "Akzentfarbe", "OBERFLÄCHE"),
        ("OnAccent", "Text auf Akzentflächen", "OBERFLÄCHE"),
        ("Background", "Hintergrund", "OBERFLÄCHE"),
        ("Surface", "Karten und Listen", "OBERFLÄCHE"),
        ("Raised", "Schaltflächen und Auswahl", "OBERFLÄCHE"),
        ("Outline", "Umrandungen", "OBERFLÄCHE"),
        ("Text", "Textfarbe", "OBERFLÄCHE"),
        ("Muted", "Begleittexte", "OBERFLÄCHE"),
        ("ProgrammeBlue", "Senderfortschritt", "PROGRAMMANZEIGE"),
        ("ProgrammeBlueSurface", "Aktuelle Sendung: Hintergrund", $"PROGRAMMANZEIGE"),
        ("ProgrammeBlueBorder", "Aktuelle Sendung: Umrandung", "PROGRAMMANZEIGE"),
        ("ProgrammeNowBackground", "Jetzt: Hintergrund", "PROGRAMMANZEIGE"),
        ("ProgrammeNowForeground", "Jetzt: Text", "PROGRAMMANZEIGE"),
        ("ProgrammeNextBackground", "Danach: Hintergrund", "PROGRAMMANZEIGE"),
        ("ProgrammeNextForeground", "Danach: Text", "PROGRAMMANZEIGE"),
        ("ChannelCountForeground", "Senderanzahl", "PROGRAMMANZEIGE")
    ];
    /// <summary>
    /// Recreates the colour rows for the active theme, with a section header at each group change,
    /// and drops the layouts of the removed rows. Refresh, Theme_Changed and ResetAppearance_Click
    /// call IndexRows and UpdateLayoutMode afterwards, so the new rows become searchable and laid
    /// out.
    /// </summary>
    private void BuildAppearance()
    {
        if (host is null) return;
        foreach (Border row in layouts.Keys.Where(row => IsDescendant(AppearanceRows, row)).ToArray()) layouts.Remove(row);
        AppearanceRows.Children.Clear();
        AppearanceThemeLabel.Text = Loc.T(host.IsLightTheme ? "Farbschema: Hell" : "Farbschema: Dunkel");
        string? previousGroup = null;
        foreach ((string key, string label, string group) in AppearanceFields)
        {
            if (group != previousGroup) { AppearanceRows.Children.Add(Section(group)); previousGroup = group; }
            AppearanceRows.Children.Add(Row(label, "Anpassung Farben " + label, ColorEditor(key, label), null));
        }
    }

    /// <summary>
    /// Editor for one colour key: swatch button, hex box, default button and an error line.
    /// Apply(null) resets the key to its default. An unparsable value shows the error and leaves
    /// the text as typed. A value equal to the current colour only normalises the box, for example
    /// "#60a5fa" to "#60A5FA", without saving. Any other value is saved in upper case.
    /// </summary>
    private FrameworkElement ColorEditor(string key, string label)
    {
        StackPanel stack = new();
        WrapPanel row = new();
        Button swatch = new()
        {
            Width = 36, Height = 34, Padding = new Thickness(0), Margin = new Thickness(0, 0, 8, 0),
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), ToolTip = Loc.T("Farbe auswählen")
        };
        AutomationProperties.SetName(swatch, Loc.T("Farbe auswählen") + ": " + Loc.T(label));
        TextBox input = new()
        {
            Width = 110, MaxLength = 7, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0), ToolTip = "#RRGGBB", Tag = key
        };
        AutomationProperties.SetName(input, Loc.T(label));
        Button reset = new() { Content = Loc.T("Standard"), Padding = new Thickness(10, 5, 10, 5) };
        TextBlock error = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
        Action<System.Windows.Media.Color>? preview = null;
        void UpdateSwatch()
        {
            // The current colour is read from the application resource, which is expected to be a
            // SolidColorBrush. The box shows it as #RRGGBB without alpha.
            System.Windows.Media.Color color = ((SolidColorBrush)Application.Current.Resources[key]).Color;
            input.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            swatch.Background = new SolidColorBrush(color);
            error.Visibility = Visibility.Collapsed;
        }
        void Apply(string? value)
        {
            if (host is null) return;
            if (value is not null && !ThemePalette.TryColor(value, out System.Windows.Media.Color parsed))
            {
                error.Text = Loc.T("Farbe als #RRGGBB eingeben, zum Beispiel #60A5FA.");
                error.Visibility = Visibility.Visible;
                return;
            }
            if (value is not null && ThemePalette.TryColor(value, out System.Windows.Media.Color requested)
                && requested == ((SolidColorBrush)Application.Current.Resources[key]).Color)
            {
                UpdateSwatch();
                return;
            }
            host.SetAppearance(host.Appearance.WithColor(host.IsLightTheme, key, value?.ToUpperInvariant()));
            UpdateSwatch();
            Changed();
        }
        // Losing focus or pressing Enter applies the text. Escape restores the box to the current
        // colour.
        input.LostKeyboardFocus += (_, _) => Apply(input.Text.Trim());
        input.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Apply(input.Text.Trim());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                UpdateSwatch();
                e.Handled = true;
            }
        };
        reset.Click += (_, _) => Apply(null);
        // Applies a temporary palette built from the stored appearance with this one colour
        // replaced, without saving it. The host is not null here because the swatch click returns
        // early without one.
        void PreviewColor(System.Windows.Media.Color color)
        {
            string value = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            ThemePalette.Apply(Application.Current, host!.IsLightTheme, host.Appearance.WithColor(host.IsLightTheme, key, value));
            swatch.Background = new SolidColorBrush(color);
        }
        // Opens the picker as a modal dialog; previews recolour the whole app live. The same
        // preview delegate is created once per editor and then reused. The finally block puts the
        // stored palette back whether the dialog was accepted, cancelled or threw. This must
        // happen before Apply: otherwise the previewed colour would still be in the resources,
        // Apply would find the choice equal to the current colour, and nothing would be saved.
        swatch.Click += (_, _) =>
        {
            if (host is null) return;
            ColorPickerWindow picker = new(((SolidColorBrush)Application.Current.Resources[key]).Color, host.IsLightTheme)
            {
                Owner = Window.GetWindow(this)
            };
            picker.PreviewChanged += preview ??= PreviewColor;
            bool selected;
            try { selected = picker.ShowDialog() == true; }
            finally
            {
                ThemePalette.Apply(Application.Current, host.IsLightTheme, host.Appearance);
                UpdateSwatch();
            }
            if (selected)
            {
                System.Windows.Media.Color color = picker.SelectedColor;
                Apply($"#{color.R:X2}{color.G:X2}{color.B:X2}");
            }
        };
        row.Children.Add(swatch);
        row.Children.Add(input);
        row.Children.Add(reset);
        stack.Children.Add(row);
        stack.Children.Add(error);
        UpdateSwatch();
        return stack;
    }

    /// <summary>
    /// Resets all colours of both themes, then rebuilds, re-indexes and re-lays out the colour
    /// rows.
    /// </summary>
    private void ResetAppearance_Click(object sender, RoutedEventArgs e)
    {
        if (host is null) return;
        host.SetAppearance(new(null, null));
        BuildAppearance();
        IndexRows();
        UpdateLayoutMode();
        Changed();
    }

    /// <summary>
    /// Captures the active page key and scroll offset for RestoreViewAsync.
    /// </summary>
    internal SettingsViewState CaptureView() => new(CurrentPage, SettingsScroll.VerticalOffset);

    /// <summary>
    /// Shows the page first, because the offset only applies to that page's content.
    /// </summary>
    internal async Task RestoreViewAsync(SettingsViewState state, CancellationToken token)
    {
        ShowPage(state.Page);
        await ViewScroll.RestoreAsync(SettingsScroll, state.Offset, token);
    }

    /// <summary>
    /// On a failed save the check box is set back to the host's stored value.
    /// </summary>
    private async void RestoreView_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        try
        {
            await host.SetRestoreLastViewAsync(RestoreViewOption.IsChecked == true);
            Changed();
        }
        catch { RestoreViewOption.IsChecked = host.RestoreLastView; }
    }

    /// <summary>
    /// Same grid mapping as BuildOverlaySlots, with the centre cell skipped. Each slot saves its
    /// own placement unless the control is not ready, the slot is disabled or the value is
    /// unchanged. The volume grid is refreshed afterwards.
    /// </summary>
    private void BuildVolumeOverlaySlots()
    {
        int index = 0;
        foreach (OverlayPlacement placement in OverlayPlacements.All)
        {
            RadioButton slot = new()
            {
                Style = (Style)FindResource("OverlaySlot"), GroupName = "VolumeOverlayPlacement", Tag = placement
            };
            AutomationProperties.SetName(slot, Loc.T("Lautstärke") + ": " + Loc.T(OverlayPlacements.Label(placement)));
            if (index == 4) index++;
            Grid.SetRow(slot, index / 3);
            Grid.SetColumn(slot, index % 3);
            index++;
            slot.Checked += async (_, _) =>
            {
                if (!ready || host is null || !slot.IsEnabled || host.Experience.VolumeOverlayPlacement == (int)placement) return;
                await SaveExperienceAsync(host.Experience with { VolumeOverlayPlacement = (int)placement });
                ShowVolumeOverlaySettings();
                Changed();
            };
            VolumeOverlaySlots.Children.Add(slot);
        }
    }
    /// <summary>
    /// Keeps the two placement grids exclusive: the channel overlay's cell is disabled in the
    /// volume grid, and the volume overlay's cell in the channel grid. Disabled slots are dimmed to
    /// .55 and keep a tooltip that explains why. ready is suspended and then set back to its
    /// previous value, so checking slots in code saves nothing, including when this runs inside
    /// Refresh.
    /// </summary>
    private void ShowVolumeOverlaySettings()
    {
        if (host is null) return;
        bool original = ready;
        ready = false;
        OverlayPlacement channel = OverlayPlacements.From(host.Experience.OverlayPlacement);
        // The volume placement comes from OverlayPlacements.Volume, which also receives the
        // channel placement.
        OverlayPlacement volume = OverlayPlacements.Volume(host.Experience.VolumeOverlayPlacement, host.Experience.OverlayPlacement);
        foreach (RadioButton slot in VolumeOverlaySlots.Children.OfType<RadioButton>())
        {
            OverlayPlacement placement = (OverlayPlacement)slot.Tag;
            slot.IsEnabled = placement != channel;
            slot.Opacity = slot.IsEnabled ? 1 : .55;
            slot.ToolTip = Loc.T(slot.IsEnabled ? OverlayPlacements.Label(placement) : "Durch Senderinfo belegt");
            ToolTipService.SetShowOnDisabled(slot, true);
            slot.IsChecked = placement == volume;
        }
        foreach (RadioButton slot in OverlaySlots.Children.OfType<RadioButton>())
        {
            OverlayPlacement placement = (OverlayPlacement)slot.Tag;
            slot.IsEnabled = placement != volume;
            slot.Opacity = slot.IsEnabled ? 1 : .55;
            slot.ToolTip = Loc.T(slot.IsEnabled ? OverlayPlacements.Label(placement) : "Durch Lautstärke belegt");
            ToolTipService.SetShowOnDisabled(slot, true);
        }
        VolumeOverlayPlacementLabel.Text = Loc.T(OverlayPlacements.Label(volume));
        ready = original;
    }

    /// <summary>
    /// Needs a loaded playlist. The button stays disabled until the clear and its save finish,
    /// successful or not.
    /// </summary>
    private async void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (host is null) return;
        if (host.ActiveEntry is null) { HistoryStatus.Text = Loc.T("Keine Playlist geladen"); return; }
        ClearHistoryButton.IsEnabled = false;
        try { await host.ClearHistoryAsync(); HistoryStatus.Text = Loc.T("Verlauf dieser Playlist geleert."); Changed(); }
        catch { HistoryStatus.Text = Loc.T("Der geleerte Verlauf konnte nicht gespeichert werden."); }
        finally { ClearHistoryButton.IsEnabled = true; }
    }

    private void ShowAudioDetails()
    {
        if (host is null) return;
        AudioSourceText.Text = Loc.T(host.AudioSourceLabel);
        AudioOutputText.Text = Loc.T(host.AudioOutputLabel);
    }

    private void VolumeBoost_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        host.SetExperimentalVolumeBoost(VolumeBoostOption.IsChecked == true);
        Changed();
    }

    private void Audio_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        // The button's Tag must hold the name of an AudioMode member.
        host.SetAudioMode(Enum.Parse<AudioMode>((string)((RadioButton)sender).Tag));
        Changed();
    }

    /// <summary>
    /// Colours are stored per theme, so the colour rows are rebuilt and re-indexed after the
    /// switch.
    /// </summary>
    private void Theme_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        host.SetTheme(LightOption.IsChecked == true);
        BuildAppearance();
        IndexRows();
        UpdateLayoutMode();
        Changed();
    }

    private async void Separators_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        await host.SetHidePlaylistSeparatorsAsync(HideSeparatorsOption.IsChecked == true);
        Changed();
    }

    private async void SearchProgrammes_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        await host.SetSearchCurrentProgrammesAsync(SearchProgrammesOption.IsChecked == true);
    }

    private async void ShareCountryFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        await host.SetShareCountryFilterAsync(ShareCountryFilterOption.IsChecked == true);
        Changed();
    }

    private void Buffer_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        // The Tag holds the cache size in milliseconds, parsed with the invariant culture.
        host.SetNetworkCache(int.Parse((string)((RadioButton)sender).Tag, System.Globalization.CultureInfo.InvariantCulture));
        Changed();
    }

    /// <summary>
    /// Sends the bundling, automatic quality and preferred quality together. With no quality button
    /// checked, SD is used.
    /// </summary>
    private async void Quality_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready || host is null) return;
        RadioButton? selected = new RadioButton[] { Quality8K, QualityUHD, QualityFHD, QualityHD, QualitySD }
            .FirstOrDefault(x => x.IsChecked == true);
        ChannelQuality quality = selected is null
            ? ChannelQuality.SD : (ChannelQuality)Enum.Parse(typeof(ChannelQuality), (string)selected.Tag);
        await host.SetChannelOptionsAsync(BundleOption.IsChecked == true, AutoQualityOption.IsChecked == true, quality);
        Changed();
    }

    /// <summary>
    /// Only an InvalidDataException is shown as a message in the alias status line.
    /// </summary>
    private async void Aliases_Click(object sender, RoutedEventArgs e)
    {
        if (host is null) return;
        try
        {
            await host.SetCountryAliasesAsync(CountryAliasesInput.Text);
            AliasesStatus.Text = Loc.T("Länderkennungen gespeichert.");
            Changed();
        }
        catch (InvalidDataException ex) { AliasesStatus.Text = Loc.T(ex.Message); }
    }

    /// <summary>
    /// Passes true and the owning window to the host's update check.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (host is not null) await host.CheckUpdatesAsync(true, Window.GetWindow(this));
    }

    /// <summary>
    /// Called from the host's update event as well as from Refresh. The check button stays disabled
    /// while the host is checking.
    /// </summary>
    private void ShowUpdateStatus(string message)
    {
        if (host is null) return;
        UpdateStatus.Text = Loc.T(message);
        CheckUpdateButton.IsEnabled = !host.IsCheckingUpdate;
    }

    /// <summary>
    /// Shows an example recording path: a folder named by year-month-day, then the file name that
    /// RecordingFiles builds from the current pattern with sample channel and title names. An
    /// invalid pattern shows the exception's message instead.
    /// </summary>
    private void UpdateRecordingPreview()
    {
        try
        {
            RecordingPreview.Text = Loc.F("Beispiel: {0}", WatchHistory.InBerlin(DateTimeOffset.Now)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + System.IO.Path.DirectorySeparatorChar + RecordingFiles.FileName(RecordingPattern.Text,
                "Das Erste HD", "Tagesschau", DateTimeOffset.Now));
        }
        catch (InvalidDataException ex) { RecordingPreview.Text = Loc.T(ex.Message); }
    }

    /// <summary>
    /// The preview follows every keystroke. Saving happens only on focus loss or Enter.
    /// </summary>
    private void RecordingPattern_Changed(object sender, TextChangedEventArgs e) => UpdateRecordingPreview();

    private async void RecordingPattern_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        => await SaveRecordingPatternAsync();

    private async void RecordingPattern_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await SaveRecordingPatternAsync();
    }

    /// <summary>
    /// Saves only when the trimmed pattern differs from the stored one. The current folder is
    /// passed along because both are saved together.
    /// </summary>
    private async Task SaveRecordingPatternAsync()
    {
        if (ready && host is not null && RecordingPattern.Text.Trim() != host.RecordingSettings.Pattern)
            await SaveRecordingSettingsAsync(host.RecordDirectory);
    }

    /// <summary>
    /// A value of 60 or more that divides evenly by 60 is shown in hours. For example, 120 shows as
    /// 2 hours, while 90 and 0 show as minutes.
    /// </summary>
    private void ShowRecordingPadding()
    {
        if (host is null) return;
        RecordingPreferences value = host.RecordingSettings;
        earlyInHours = value.StartEarlyMinutes >= 60 && value.StartEarlyMinutes % 60 == 0;
        lateInHours = value.StopLateMinutes >= 60 && value.StopLateMinutes % 60 == 0;
        RecordingEarlyAmount.Text = (earlyInHours ? value.StartEarlyMinutes / 60 : value.StartEarlyMinutes).ToString();
        RecordingLateAmount.Text = (lateInHours ? value.StopLateMinutes / 60 : value.StopLateMinutes).ToString();
        UpdatePaddingUnits();
    }

    private void UpdatePaddingUnits()
    {
        RecordingEarlyUnit.Content = UiText.O(ChoiceContent(earlyInHours ? "Stunden" : "Minuten"));
        RecordingLateUnit.Content = UiText.O(ChoiceContent(lateInHours ? "Stunden" : "Minuten"));
        RecordingEarlyUnit.MinWidth = RecordingLateUnit.MinWidth = 140;
        RecordingEarlyUnit.HorizontalContentAlignment = RecordingLateUnit.HorizontalContentAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>
    /// Focus moving to another element with the same parent as the amount box, such as the unit
    /// button beside it, also skips the save. Leaving for anywhere else saves.
    /// </summary>
    private async void RecordingPadding_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Der Einheitenknopf öffnet ein Menü; dieses Verlassen speichert über seinen Abschluss,
        // um die bereits neue Zeit nicht gegen die alte Einheit zu prüfen.
        if (e.NewFocus is System.Windows.Controls.MenuItem or System.Windows.Controls.ContextMenu
            || e.NewFocus is FrameworkElement targetInRow && targetInRow.Parent == ((FrameworkElement)sender).Parent)
            return;
        await SaveRecordingPaddingAsync();
    }

    private async void RecordingPadding_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await SaveRecordingPaddingAsync();
    }

    /// <summary>
    /// Reads one padding box as minutes, or null when the text is not a non-negative integer in the
    /// current culture or exceeds MaximumPaddingMinutes. The hour product is computed as long, so a
    /// huge hour value cannot overflow int before the check. For example, 3 in hours gives 180.
    /// </summary>
    private static int? PaddingMinutes(string text, bool hours)
    {
        if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out int value)
            || value < 0 || (hours ? (long)value * 60 : value) > RecordingPreferences.MaximumPaddingMinutes) return null;
        return hours ? value * 60 : value;
    }

    /// <summary>
    /// Validates both boxes before saving either. Any invalid box shows the range message and
    /// nothing is saved. Unchanged values only clear the status. The two values are stored together
    /// through the host.
    /// </summary>
    private async Task SaveRecordingPaddingAsync()
    {
        if (!ready || host is null) return;
        int? early = PaddingMinutes(RecordingEarlyAmount.Text, earlyInHours);
        int? late = PaddingMinutes(RecordingLateAmount.Text, lateInHours);
        if (early is null || late is null)
        {
            RecordingPaddingStatus.Text = Loc.T("Ganze Zahl von 0 bis 720 Minuten bzw. 0 bis 12 Stunden eingeben.");
            return;
        }
        if (early == host.RecordingSettings.StartEarlyMinutes && late == host.RecordingSettings.StopLateMinutes)
        {
            RecordingPaddingStatus.Text = "";
            return;
        }
        try
        {
            await host.SetRecordingPaddingAsync(early.Value, late.Value);
            RecordingPaddingStatus.Text = "";
            Changed();
        }
        catch (Exception ex) { RecordingPaddingStatus.Text = Loc.T(ex is InvalidDataException ? ex.Message : "Vor- und Nachlauf konnten nicht gespeichert werden."); }
    }

    /// <summary>
    /// Saves the folder and pattern together. A call made while another save is running returns at
    /// once. recordingSave is replaced with a task that completes in the finally block, so anyone
    /// waiting is released even when the save fails. After a save the folder box shows the
    /// directory the host now holds.
    /// </summary>
    private async Task SaveRecordingSettingsAsync(string directory)
    {
        if (savingRecording || host is null) return;
        savingRecording = true;
        TaskCompletionSource saved = new();
        recordingSave = saved.Task;
        try
        {
            await host.SetRecordingPreferencesAsync(directory, RecordingPattern.Text);
            RecordingFolder.Text = host.RecordDirectory;
            RecordingSettingsStatus.Text = "";
            Changed();
        }
        catch (Exception ex) { RecordingSettingsStatus.Text = Loc.T(ex is InvalidDataException ? ex.Message : "Aufnahmeeinstellungen konnten nicht gespeichert werden. Schreibzugriff auf den Ordner prüfen."); }
        finally { savingRecording = false; saved.SetResult(); }
    }

    /// <summary>
    /// After the folder dialog, waits in a loop until no save is running, because another save can
    /// start as soon as one finishes. Only then is the chosen folder saved.
    /// </summary>
    private async void RecordingFolder_Click(object sender, RoutedEventArgs e)
    {
        if (host is null) return;
        OpenFolderDialog dialog = new() { Title = Loc.T("Aufnahmeordner wählen"), InitialDirectory = host.RecordDirectory };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Nach ⏎ in der Pfadleiste löst WPF den Fokusverlust verzögert aus; erst danach
        // dürfen Ordnerwahl und Musterspeicherung denselben Wert schreiben.
        while (savingRecording) await recordingSave;
        await SaveRecordingSettingsAsync(dialog.FolderName);
    }

    /// <summary>
    /// Creates the folder if it is missing, then opens it through the shell. Any failure becomes a
    /// status message.
    /// </summary>
    private void OpenRecordings_Click(object sender, RoutedEventArgs e)
    {
        if (host is null) return;
        try
        {
            Directory.CreateDirectory(host.RecordDirectory);
            Process.Start(new ProcessStartInfo(host.RecordDirectory) { UseShellExecute = true });
        }
        catch { RecordingSettingsStatus.Text = Loc.T("Aufnahmeordner konnte nicht geöffnet werden."); }
    }

    /// <summary>
    /// The suggested file name carries today's date in invariant year-month-day form. Both backup
    /// buttons stay disabled until the export ends, successful or not.
    /// </summary>
    private async void BackupExport_Click(object sender, RoutedEventArgs e)
    {
        if (host is null) return;
        SaveFileDialog dialog = new()
        {
            Filter = Loc.T("Simple-TV-Sicherung") + "|*.stvb",
            FileName = "Simple-TV-" + DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".stvb"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        BackupExportButton.IsEnabled = BackupImportButton.IsEnabled = false;
        try
        {
            await host.ExportBackupAsync(dialog.FileName, BackupPassword.Password, BackupCredentials.IsChecked == true);
            BackupStatus.Text = Loc.T("Sicherung erstellt.");
        }
        catch (Exception ex) { BackupStatus.Text = Loc.T(ex is InvalidDataException ? ex.Message : "Die Sicherung konnte nicht geschrieben werden."); }
        finally { BackupExportButton.IsEnabled = BackupImportButton.IsEnabled = true; }
    }

    /// <summary>
    /// The password is read on the UI thread before Task.Run, because WPF controls may only be
    /// touched from their own thread. Decrypting and reading happen on the thread pool. A summary
    /// asks for confirmation; answering no returns, and the finally block still re-enables the
    /// buttons. After a restore, Refresh reloads every control from the restored state.
    /// </summary>
    private async void BackupImport_Click(object sender, RoutedEventArgs e)
    {
        if (host is null) return;
        Window owner = Window.GetWindow(this)!;
        OpenFileDialog dialog = new() { Filter = Loc.T("Simple-TV-Sicherung") + "|*.stvb" };
        if (dialog.ShowDialog(owner) != true) return;
        BackupExportButton.IsEnabled = BackupImportButton.IsEnabled = false;
        try
        {
            string secret = BackupPassword.Password;
            ApplicationBackup backup = await Task.Run(() => EncryptedBackup.ReadAsync<ApplicationBackup>(dialog.FileName, secret));
            string summary = Loc.T($"Sicherung vom {backup.CreatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}") + "\n"
                + Loc.T($"{backup.Personal.Length:N0} Playlists · {backup.Media.Progress.Length:N0} Wiedergabepositionen") + "\n"
                + Loc.T("Zugangsdaten enthalten: " + (backup.IncludesSources ? "Ja" : "Nein"))
                + "\n\n" + Loc.T("Vorhandene Einstellungen und passende Einträge werden übernommen. Zuvor wird der aktuelle Zustand lokal gesichert. Jetzt wiederherstellen?");
            if (MessageBox.Show(owner, summary, Loc.T("Wiederherstellung prüfen"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            BackupRestoreResult result = await host.RestoreBackupAsync(backup);
            BackupStatus.Text = Loc.T($"Wiederhergestellt: {result.Playlists:N0} Playlists. Nicht zugeordnet: {result.UnmatchedPlaylists:N0} Playlists, {result.UnmatchedChannels:N0} Sender.");
            Refresh(); Changed();
        }
        catch (Exception ex) { BackupStatus.Text = Loc.T(ex is InvalidDataException ? ex.Message : "Die Sicherung konnte nicht wiederhergestellt werden."); }
        finally { BackupExportButton.IsEnabled = BackupImportButton.IsEnabled = true; }
    }

    /// <summary>
    /// Search index entry: the page to show, the row to reveal, the title listed in results and the
    /// text the query words are matched against.
    /// </summary>
    private sealed record SettingEntry(StackPanel Page, Border Row, string Title, string Search);

    /// <summary>
    /// The grid of a prepared row with its label element (the wrapper panel when an info icon was
    /// added) and its content element, which UpdateLayoutMode places.
    /// </summary>
    private sealed record RowLayout(Grid Grid, UIElement Label, UIElement Content);
}
