/*
 * A horizontal shelf panel that lays out one card per title at a fixed width and realizes only the
 * cards that reach the right edge of its parent ScrollViewer's viewport, plus two. Changes to
 * Titles or CardTemplate are coalesced onto the dispatcher and handled by UpdateCards. UpdateCards
 * matches existing presenters to titles by kind and id, reorders and trims them, and parks the
 * ones it drops in a reuse stack. ScheduleFill then adds the remaining cards a few at a time,
 * waiting for each arrange pass before adding more. In Continue mode, cards that moved slide from
 * their old positions, and the panel height never shrinks.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Galvato.Core;
using Path = System.IO.Path;

namespace Galvato.App;

public sealed class ShelfCards : Panel
{
    public static readonly DependencyProperty TitlesProperty = DependencyProperty.Register(
        nameof(Titles), typeof(IEnumerable<OnDemandTitle>), typeof(ShelfCards),
        new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty CardTemplateProperty = DependencyProperty.Register(
        nameof(CardTemplate), typeof(DataTemplate), typeof(ShelfCards),
        new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register(
        nameof(ItemWidth), typeof(double), typeof(ShelfCards),
        new FrameworkPropertyMetadata(197.0, FrameworkPropertyMetadataOptions.AffectsMeasure, Resized));

    public static readonly DependencyProperty PosterHeightProperty = DependencyProperty.Register(
        nameof(PosterHeight), typeof(double), typeof(ShelfCards),
        new FrameworkPropertyMetadata(278.0, FrameworkPropertyMetadataOptions.AffectsMeasure, Resized));

    /// <summary>
    /// The change callback copies the new value into EpisodeInfo on the panel itself, and the card
    /// contents inherit it from there.
    /// </summary>
    public static readonly DependencyProperty ContinueProperty = DependencyProperty.Register(
        nameof(Continue), typeof(bool), typeof(ShelfCards),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure,
            (sender, args) => sender.SetValue(EpisodeInfoProperty, args.NewValue)));

    /// <summary>
    /// This is an inherited attached flag. It defaults to true, but the constructor sets it to
    /// false on the panel, so cards see true only while Continue is true.
    /// </summary>
    public static readonly DependencyProperty EpisodeInfoProperty = DependencyProperty.RegisterAttached(
        "EpisodeInfo", typeof(bool), typeof(ShelfCards),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// This is a snapshot of Titles taken by UpdateCards. The fill passes and MeasureOverride read
    /// this array, not the live enumerable.
    /// </summary>
    private OnDemandTitle[] items = [];
    /// <summary>
    /// These are presenters that were taken out of Children. Create pops from this stack before it
    /// constructs a new presenter.
    /// </summary>
    private readonly Stack<ContentPresenter> spare = [];

    public static bool GetEpisodeInfo(DependencyObject element)
        => (bool)element.GetValue(EpisodeInfoProperty);

    public static void SetEpisodeInfo(DependencyObject element, bool value)
        => element.SetValue(EpisodeInfoProperty, value);

    public IEnumerable<OnDemandTitle>? Titles
    {
        get => (IEnumerable<OnDemandTitle>?)GetValue(TitlesProperty);
        set => SetValue(TitlesProperty, value);
    }

    public DataTemplate? CardTemplate
    {
        get => (DataTemplate?)GetValue(CardTemplateProperty);
        set => SetValue(CardTemplateProperty, value);
    }

    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    public double PosterHeight
    {
        get => (double)GetValue(PosterHeightProperty);
        set => SetValue(PosterHeightProperty, value);
    }

    public bool Continue
    {
        get => (bool)GetValue(ContinueProperty);
        set => SetValue(ContinueProperty, value);
    }

    // Only the cards up to the right edge of the viewport (plus a small
    // margin) are realized; presenters leaving that window are recycled, so
    // the shelf does not grow with the number of titles.
    private bool pending;
    /// <summary>
    /// Reset to 0 by Resized whenever ItemWidth or PosterHeight changes.
    /// </summary>
    private double reserved; // tallest poster ever measured here
    /// <summary>
    /// This flag is set while a fill callback is queued, so a second one is not queued.
    /// </summary>
    private bool filling;
    /// <summary>
    /// This flag is set after a fill batch and cleared in ArrangeOverride, which then requests the
    /// next batch.
    /// </summary>
    private bool awaitingLayout;
    /// <summary>
    /// This flag tells fill passes to fade their new cards in. UpdateCards sets it when it stopped
    /// early, and ScheduleFill clears it once the shelf is full.
    /// </summary>
    private bool revealing;
    /// <summary>
    /// This counts presenters newly constructed since the last ArrangeOverride. Recycled presenters
    /// do not count.
    /// </summary>
    private int freshSinceLayout;
    private const int FirstBatch = 4;

    private const int FillBatch = 3;

    public ShelfCards()
    {
        // This makes the inherited EpisodeInfo false for all cards until Continue turns it on.
        SetValue(EpisodeInfoProperty, false);
        Loaded += (_, _) =>
        {
            if (Parent is ScrollViewer scroll)
                scroll.ScrollChanged += ViewportChanged;
            ScheduleFill();
        };
        Unloaded += (_, _) =>
        {
            if (Parent is ScrollViewer scroll)
                scroll.ScrollChanged -= ViewportChanged;
            // Clearing this lets fill passes resume after the panel is loaded again. Otherwise
            // ScheduleFill would wait for an arrange that never comes.
            awaitingLayout = false;
            StopAnimations();
        };
    }

    private void ViewportChanged(object sender, ScrollChangedEventArgs args)
        => ScheduleFill();

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => ((ShelfCards)sender).Schedule();

    /// <summary>
    /// Any cached height belongs to the old size, so it is dropped and running slides are
    /// cancelled.
    /// </summary>
    private static void Resized(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var panel = (ShelfCards)sender;
        panel.reserved = 0;
        panel.StopAnimations();
    }

    private void Schedule()
    {
        // Before the panel is loaded, the cards are rebuilt at once instead of deferred.
        if (!IsLoaded)
        {
            UpdateCards();
            return;
        }
        if (pending)
            return;
        pending = true;
        // Property changes made in one dispatcher turn collapse into a single UpdateCards call at
        // Loaded priority.
        Dispatcher.BeginInvoke(() =>
        {
            pending = false;
            UpdateCards();
        }, DispatcherPriority.Loaded);
    }

    private static (OnDemandKind, string) Key(OnDemandTitle title) => (title.Kind, title.Id);

    private void UpdateCards()
    {
        var all = Titles?.ToArray() ?? [];
        items = all;

        // Presenters are keyed by the title's kind and id, so a changed title object with the same
        // key reuses its card.
        var old = Children.Cast<ContentPresenter>().ToDictionary(card => Key((OnDemandTitle)card.Content));
        // Only in Continue mode, each existing card's X offset relative to the scroll viewer is
        // recorded so moved cards can animate from there later.
        var beforeRefresh = Continue && IsLoaded && Parent is ScrollViewer refreshScroll
            ? old.ToDictionary(pair => pair.Key,
                pair => pair.Value.TranslatePoint(new Point(), refreshScroll).X)
            : new Dictionary<(OnDemandKind, string), double>();

        var wanted = all.Select(Key).ToHashSet();
        foreach (var removed in old.Where(pair => !wanted.Contains(pair.Key)).Select(pair => pair.Value))
        {
            Children.Remove(removed);
            spare.Push(removed);
        }

        // The realized count never drops below what is already shown. For example, with 3 children
        // and an InitialCount of 7 over 20 titles, the count is min(20, max(3, 7)) = 7.
        var count = Math.Min(all.Length, Math.Max(Children.Count, InitialCount()));
        var fresh = false;
        // index == position in items == horizontal offset (uniform width).
        for (int i = 0; i < count; i++)
        {
            var title = all[i];
            if (!old.TryGetValue(Key(title), out var card))
            {
                // This caps newly constructed presenters at FirstBatch per layout pass. The
                // leftover cards come from ScheduleFill with a fade-in.
                if (spare.Count == 0 && freshSinceLayout >= FirstBatch)
                {
                    // Enough new presenters for this layout pass; the rest
                    // are added by later fill passes.
                    count = i;
                    fresh = true;
                    break;
                }
                card = Create(title);
            }
            else if (!Equals(card.Content, title))
                card.Content = title;
            // The template is reassigned on every pass so that recycled and existing cards pick up
            // a changed CardTemplate.
            card.ContentTemplate = CardTemplate;

            // Move a card that crossed the window to its proper place rather
            // than always to the end: popping the first poster while the user
            // scrolls must insert at 0, or continuous index moves reorder the
            // whole shelf.
            var current = Children.IndexOf(card);
            if (current != i)
            {
                if (current >= 0)
                    Children.RemoveAt(current);
                Children.Insert(i, card);
            }
        }
        // Cards past the realized count go to the spare stack, taken from the end so the remaining
        // indices stay aligned with items.
        while (Children.Count > count)
        {
            var last = (ContentPresenter)Children[^1];
            Children.RemoveAt(Children.Count - 1);
            spare.Push(last);
        }

        revealing = fresh;
        StopAnimations();
        InvalidateMeasure();
        ScheduleFill();

        if (beforeRefresh.Count == 0 || Parent is not ScrollViewer scroll)
            return;

        // Slide cards that moved from their previous position into place.
        scroll.UpdateLayout();
        // The layout is updated before and after clamping the offset, because a shorter shelf can
        // leave the old offset past the new scrollable width. That would make the measured
        // after-positions wrong.
        scroll.ScrollToHorizontalOffset(Math.Min(scroll.HorizontalOffset, scroll.ScrollableWidth));
        scroll.UpdateLayout();
        foreach (var box in Children.Cast<ContentPresenter>())
        {
            if (!beforeRefresh.TryGetValue(Key((OnDemandTitle)box.Content), out var before))
                continue;

            var after = box.TranslatePoint(new Point(), scroll).X;
            var distance = before - after;
            // Moves of less than half a device-independent unit are skipped so cards that did not
            // really move are not animated.
            if (Math.Abs(distance) < 0.5)
                continue;

            // Create installs a TranslateTransform on every presenter, and recycled ones keep
            // theirs. With FillBehavior.Stop, X returns to 0 when the slide ends.
            var slide = (TranslateTransform)box.RenderTransform;
            slide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(distance, 0,
                TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            });
        }
    }

    private ContentPresenter Create(OnDemandTitle title)
    {
        // A recycled presenter keeps its transform and template. Only its content changes, and it
        // does not count toward freshSinceLayout.
        if (spare.TryPop(out var recycled))
        {
            recycled.Content = title;
            return recycled;
        }

        freshSinceLayout++;
        var box = new ContentPresenter
        {
            Content = title,
            ContentTemplate = CardTemplate,
            VerticalAlignment = VerticalAlignment.Top,
        };
        box.RenderTransform = new TranslateTransform();
        return box;
    }

    /// <summary>
    /// This is the number of cards needed to reach the viewport's right edge, plus two. For
    /// example, an 800-wide viewport at offset 0 with ItemWidth 197 gives ceil(4.06) + 2 = 7.
    /// Without a measured viewport, it returns 10.
    /// </summary>
    private int InitialCount()
    {
        var right = Parent is ScrollViewer scroll && scroll.ViewportWidth > 0
            ? scroll.ViewportWidth + scroll.HorizontalOffset : 0;
        return right > 0 && ItemWidth > 0
            ? (int)Math.Ceiling(right / ItemWidth) + 2
            : 10;
    }

    // Do not pile more presenters onto an unfinished measure/arrange pass;
    // the next fill is requested from ArrangeOverride.
    private void ScheduleFill()
    {
        if (filling || awaitingLayout)
            return;
        // When the shelf already covers the target, the fade-in mode ends and no pass is queued.
        if (Children.Count >= Math.Min(items.Length, InitialCount()))
        {
            revealing = false;
            return;
        }

        filling = true;
        Dispatcher.BeginInvoke(() =>
        {
            filling = false;
            if (!IsLoaded)
                return;
            var all = items;
            var target = Math.Min(all.Length, InitialCount());
            // The fade-in is skipped when the system turns off client-area animations.
            var reveal = revealing && SystemParameters.ClientAreaAnimation;
            for (int i = 0; i < FillBatch && Children.Count < target; i++)
            {
                // Children stay index-aligned with items, so Children.Count is the index of the
                // next title to append.
                var box = Create(all[Children.Count]);
                box.ContentTemplate = CardTemplate;
                Children.Add(box);
                if (reveal)
                    box.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160))
                        {
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                            FillBehavior = FillBehavior.Stop
                        });
            }
            // The next batch waits until ArrangeOverride has seen this one.
            awaitingLayout = true;
            InvalidateMeasure();
            InvalidateArrange();
        }, DispatcherPriority.Background);
    }

    private void StopAnimations()
    {
        foreach (var box in Children.Cast<ContentPresenter>())
        {
            ((TranslateTransform)box.RenderTransform)
                .BeginAnimation(TranslateTransform.XProperty, null);
            box.BeginAnimation(UIElement.OpacityProperty, null);
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // In Continue mode, the height starts from the tallest poster seen so far, so the shelf
        // does not shrink as cards are recycled.
        var height = Continue ? reserved : 0;
        foreach (UIElement child in Children)
        {
            child.Measure(new Size(ItemWidth, double.PositiveInfinity));
            height = Math.Max(height, child.DesiredSize.Height);
        }
        if (Continue)
            reserved = height;
        // The width covers every title, not just the realized ones, so the scroll range is correct
        // from the start. For example, 30 titles at 197 give 5910.
        return new Size(Math.Max(Children.Count, items.Length) * ItemWidth, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        for (int i = 0; i < Children.Count; i++)
            Children[i].Arrange(new Rect(i * ItemWidth, 0, ItemWidth, Children[i].DesiredSize.Height));

        // A finished arrange pass allows up to FirstBatch new presenters again.
        freshSinceLayout = 0;
        if (awaitingLayout)
        {
            awaitingLayout = false;
            ScheduleFill();
        }

        return finalSize;
    }
}
