/*
 * Renders one channel row of the programme guide: the left side shows the channel's name, group,
 * flag and logo, and the right side is a canvas of programme buttons scaled to the shared
 * GuideContext's time window. The row listens to the context's Changed event only while loaded,
 * and it redraws when the context, the data context or the canvas size changes. RenderProgrammes
 * remembers the last row, start, width and duration, so cards are rebuilt only when one of these
 * changes. Otherwise it only restyles the existing cards. LoadLogo fills in the identity column,
 * then tries a cached logo, then a bundled one, then an async fetch, cancelling any earlier fetch
 * first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Galvato.Core;

#nullable enable
namespace Galvato.App;

/// <summary>Provider-style EPG row: channel identity on the left, airtime as time-scaled programme cards on the right.</summary>
public partial class GuideRow : UserControl
{
    /// <summary>
    /// Setting Context runs Subscribe, which moves the Changed handler from the old context to the
    /// new one.
    /// </summary>
    public static readonly DependencyProperty ContextProperty =
        DependencyProperty.Register(nameof(Context), typeof(GuideContext), typeof(GuideRow),
            new PropertyMetadata(null, ContextChanged));

    /// <summary>
    /// Token source of the logo load in flight; a newer LoadLogo call or Unloaded cancels it, and
    /// only the load that created it clears the field.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Kept apart from Context so the handler is removed from the same instance it was attached to,
    /// even after Context has been replaced.
    /// </summary>
    private GuideContext? subscribed;
    private GuideChannel? renderedRow;
    private DateTimeOffset renderedStart;
    /// <summary>
    /// Starts at -1, which ActualWidth never equals, so the first render always counts as a range
    /// change.
    /// </summary>
    private double renderedWidth = -1;
    private int renderedDuration;

    public GuideContext? Context { get => (GuideContext?)GetValue(ContextProperty); set => SetValue(ContextProperty, value); }

    static void ContextChanged(System.Windows.DependencyObject owner, DependencyPropertyChangedEventArgs args)
        => ((GuideRow)owner).Subscribe();

    public GuideRow()
    {
        InitializeComponent();
        ChannelButton.MouseDoubleClick += Channel_DoubleClick;
        // EmptyCard is not a Button and has no MouseDoubleClick event, so a second click is
        // detected through ClickCount.
        EmptyCard.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) Channel_DoubleClick(EmptyCard, e); };
        Loaded += (_, _) => { Subscribe(); LoadLogo(); };
        Unloaded += (_, _) =>
        {
            // Detaching here stops the context's event from keeping the unloaded row referenced
            // and redrawn.
            if (subscribed != null) subscribed.Changed -= RenderProgrammes;
            subscribed = null;
            loading?.Cancel();
            Logo.Source = null;
        };
        DataContextChanged += (_, _) => { LoadLogo(); RenderProgrammes(); };
    }

    void Subscribe()
    {
        if (subscribed is not null) subscribed.Changed -= RenderProgrammes;
        // Before Loaded this leaves subscribed null; the Loaded handler calls Subscribe again to
        // attach.
        subscribed = IsLoaded ? Context : null;
        if (subscribed is not null) subscribed.Changed += RenderProgrammes;
        // Context can be set before the named canvas exists, so drawing waits until it does.
        if (Programmes is not null) RenderProgrammes();
    }

    void Channel_Click(object sender, System.Windows.RoutedEventArgs e)
        { if (DataContext is GuideChannel row) Context?.Select(row); }
    void Channel_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || DataContext is not GuideChannel row) return;
        // Marking the event handled keeps the double-click from being processed again further
        // along its route.
        e.Handled = true;
        Context?.RequestPlayback(row);
    }
    void Timeline_SizeChanged(object sender, SizeChangedEventArgs e) => RenderProgrammes();

    /// <summary>Builds cards only when the visible period or row actually changes — what keeps a full-week window responsive.</summary>
    public void RenderProgrammes()
    {
        if (Context is null || DataContext is not GuideChannel row || Programmes is null) return;
        var width = Programmes!.ActualWidth;
        // A change to any of these four values makes the stored card positions stale, so all cards
        // are rebuilt.
        var rangeChanged = renderedRow != row || renderedStart != Context.Start || renderedWidth != width
            || renderedDuration != Context.DurationMinutes;
        if (rangeChanged) Programmes.Children.Clear();
        // At most 256 programmes become cards per row, which bounds the work for long windows.
        var visible = TvGuide.Visible(row, Context.Start, Context.Stop).Take(256).ToArray();
        EmptyCard.Visibility = visible.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyChannelName.Text = Loc.T(row.DisplayName.TrimStart('|', ' '));
        if (rangeChanged) foreach (var programme in visible)
        {
            // Times map to pixels as a fraction of the window. For example, a start of 20:00, 120
            // minutes and width 600 turn a 19:30–20:30 programme into left 0 (clamped from -0.25)
            // and right 150.
            var left = Math.Clamp((programme.Start - Context.Start).TotalMinutes / Context.DurationMinutes, 0, 1) * width;
            var right = Math.Clamp((programme.Stop - Context.Start).TotalMinutes / Context.DurationMinutes, 0, 1) * width;
            // Programmes that collapse to zero width after clamping lie outside the window and are
            // skipped.
            if (right <= left) continue;
            // A gap of a quarter of the span, at most 3 px, separates neighbouring cards: 150 px
            // gives 147, 8 px gives 6, and the width never drops below 1.
            var cardWidth = Math.Max(1, right - left - Math.Min(3, (right - left) / 4));
            // Below 52 px a card shows only a dot, and the channel and time line appears only from
            // 110 px.
            var minimal = cardWidth < 52;
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var meta = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            meta.SetResourceReference(TextBlock.ForegroundProperty, "GuideText");
            meta.Inlines.Add(new Run(Loc.T(row.DisplayName.TrimStart('|', ' '))) { FontWeight = FontWeights.SemiBold });
            var times = new Run($"  ·  {programme.Start.ToLocalTime():HH:mm}–{programme.Stop.ToLocalTime():HH:mm}") { FontSize = 11 };
            times.SetResourceReference(TextElement.ForegroundProperty, "GuideMuted");
            meta.Inlines.Add(times);
            if (cardWidth >= 110) panel.Children.Add(meta);
            panel.Children.Add(new TextBlock { Text = Loc.T(programme.Title), FontSize = 15,
                Margin = new Thickness(0, cardWidth >= 110 ? 3 : 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            var tooltip = new StackPanel { MaxWidth = 360 };
            tooltip.Children.Add(new TextBlock { Text = Loc.T(programme.Title), FontSize = 14, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap });
            tooltip.Children.Add(new TextBlock { Text = Loc.T($"{programme.Start.ToLocalTime():HH:mm}–{programme.Stop.ToLocalTime():HH:mm} · {(programme.Stop - programme.Start).TotalMinutes:0.#} Min."),
                FontSize = 13, Margin = new Thickness(0, 5, 0, 0) });
            FrameworkElement content = minimal
                ? new TextBlock { Text = "•", FontSize = 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                : panel;
            var card = new Button
            {
                Content = UiText.O(content),
                Width = cardWidth,
                Style = (Style)FindResource("GuideCard"),
                Height = 53,
                Padding = minimal ? new Thickness(0) : new Thickness(11, 5, 11, 5),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                ToolTip = new ToolTip { Content = UiText.O(tooltip) },
                Tag = programme,
                ClipToBounds = true
            };
            ToolTipService.SetInitialShowDelay(card, 200);
            card.SetResourceReference(Button.BackgroundProperty, GuidePalette.Programme(programme));
            card.BorderBrush = Context.SelectedRow == row && Context.Selected == programme ? (Brush)FindResource("GuideLive") : System.Windows.Media.Brushes.Transparent;
            AutomationProperties.SetName(card, Loc.T(programme.Label));
            card.Click += (_, _) => Context.Select(row, programme);
            card.MouseDoubleClick += Channel_DoubleClick;
            Canvas.SetLeft(card, left);
            Canvas.SetTop(card, 0);
            Programmes.Children.Add(card);
        }
        renderedRow = row;
        renderedStart = Context.Start;
        renderedWidth = width;
        renderedDuration = Context.DurationMinutes;
        // This runs on every call, so a selection change restyles the existing cards without
        // rebuilding them; Tag always holds the programme set when the card was created.
        foreach (var card in Programmes.Children.OfType<Button>())
        {
            var programme = (EpgProgramme)card.Tag!;
            card.SetResourceReference(Button.BackgroundProperty, GuidePalette.Programme(programme));
            card.BorderBrush = Context.SelectedRow == row && Context.Selected == programme ? (Brush)FindResource("GuideLive") : System.Windows.Media.Brushes.Transparent;
        }
        // Elapsed is the fraction of the window already past. With 60 of 120 minutes gone and a
        // width of 600, the line sits at 300 px, and it is hidden outside [0, 1).
        var elapsed = (Context.Now - Context.Start).TotalMinutes / Context.DurationMinutes;
        NowLine.Visibility = elapsed >= 0 && elapsed < 1 ? Visibility.Visible : Visibility.Collapsed;
        NowLine.Margin = new Thickness(Math.Max(0, elapsed * width), 0, 0, 0);
    }

    async void LoadLogo()
    {
        // Cancelled first, so a row that is recycled to another channel never receives the
        // previous channel's logo.
        loading?.Cancel();
        // Initial is null until the named parts exist, so only the image is cleared then.
        if (DataContext is not GuideChannel row || Initial is null)
        {
            if (Logo is not null) Logo.Source = null;
            return;
        }
        Initial!.Text = Loc.T(row.Channel.Initial);
        Initial.Visibility = Visibility.Visible;
        Logo!.Source = null;
        ChannelButton!.Background = GuidePalette.Brand(row.Channel);
        ChannelName.Text = Loc.T(row.DisplayName.TrimStart('|', ' '));
        CountryFlag!.Source = CountryFlags.Get(row.CountryCode);
        CountryFlag.Visibility = CountryFlag.Source == null ? Visibility.Collapsed : Visibility.Visible;
        var (flag, cleanGroup) = ChannelCountries.Display(row.Channel.Group);
        GroupName!.Text = Loc.T(cleanGroup.TrimStart('|', ' '));
        ChannelButton.ToolTip = null;
        AutomationProperties.SetName(ChannelButton, row.DisplayName.TrimStart('|', ' '));
        // Profile bundles show which qualities are actually reachable, so the choice is known
        // before the channel is clicked.
        if (row.Channel.Variants is { Length: > 1 } variants)
            GroupName.Text = Loc.T($"{variants.Length:N0} Kanäle · " +
                string.Join(", ", variants.Select(c => ChannelBundles.QualityName(ChannelBundles.Quality(c.Name))).Distinct()));
        // A logo already in memory is applied at once and needs no async work.
        var cached = LogoCache.Shared.GetCachedForChannel(row.Channel, row.Station?.LogoUrl);
        if (cached is not null)
        {
            Logo!.Source = cached;
            ChannelButton!.Background = GuidePalette.Brand(row.Channel, cached);
            Initial!.Visibility = Visibility.Collapsed;
            return;
        }
        // Local bundled assets are immediate. Never block the virtualized EPG on remote I/O.
        using var cancellation = new CancellationTokenSource();
        // The using statement disposes this source when the method ends; the finally block resets
        // loading only if no newer call has replaced it.
        loading = cancellation;
        try
        {
            var bundled = await ChannelLogos.GetBundledAsync(row.Channel, cancellation.Token);
            // The row may have been rebound or cancelled while awaiting, so the result is applied
            // only if it still belongs to this channel.
            if (cancellation.IsCancellationRequested || DataContext != row) return;
            if (bundled is not null) { Logo!.Source = bundled; ChannelButton!.Background = GuidePalette.Brand(row.Channel, bundled); Initial!.Visibility = Visibility.Collapsed; return; }
            // A fetch through the shared logo cache starts only for rows that are still on screen.
            if (!IsLoaded) return;
            var image = await LogoCache.Shared.GetForChannelAsync(row.Channel, row.Station?.LogoUrl, cancellation.Token);
            if (cancellation.IsCancellationRequested || DataContext != row || !IsLoaded) return;
            if (image is not null) { Logo!.Source = image; ChannelButton!.Background = GuidePalette.Brand(row.Channel, image); Initial!.Visibility = Visibility.Collapsed; }
        }
        catch (OperationCanceledException) { }
        finally { if (loading == cancellation) loading = null; }
    }
}
