/*
 * Code-behind for a live-channel row that shows the name, flag, bundle badge, catch-up badge,
 * current programme and logo of the Channel in its DataContext. Refresh runs when the DataContext
 * changes and when the row loads. It does the full setup only when the channel differs from the
 * one last presented; otherwise it only refreshes the programme. The global ChannelPresentation
 * events are handled only while the row is loaded: Changed refreshes the programme, and
 * SourcesChanged forces a full refresh. The logo loads asynchronously under a per-load
 * CancellationTokenSource stored in `loading`, which a newer Refresh or unloading cancels.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Galvato.Core;
using Orientation = System.Windows.Controls.Orientation;

namespace Galvato.App;

/// <summary>One live-channel row.</summary>
public partial class ChannelRow : UserControl
{
    /// <summary>
    /// `loading` is the source of the logo load in flight, and `presented` is the channel the row
    /// last fully set up.
    /// </summary>
    CancellationTokenSource? loading;
    Channel? presented;

    public ChannelRow()
    {
        InitializeComponent();
        // This fires when a virtualised row is handed a different channel.
        DataContextChanged += (_, _) => Refresh();
        Loaded += (_, _) =>
        {
            // Subscribing on Loaded and unsubscribing on Unloaded stops the static events from
            // holding or updating rows that are off screen.
            ChannelPresentation.Changed += RefreshProgramme;
            ChannelPresentation.SourcesChanged += RefreshSources;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            ChannelPresentation.Changed -= RefreshProgramme;
            ChannelPresentation.SourcesChanged -= RefreshSources;
            loading?.Cancel();
            Logo.Source = null;
            ProgrammeProgressMotion.Stop(Progress, 0);
        };
    }

    void RefreshSources()
    {
        // Clearing `presented` defeats the same-channel shortcut in Refresh, so flags, badges and
        // logo are rebuilt from the new sources.
        presented = null;
        Refresh();
    }

    void RefreshProgramme()
    {
        if (DataContext is not Channel channel) return;
        // Attach runs on every programme refresh. It re-applies the badge styling, but it builds
        // the quality button only once.
        ChannelQualityMenu.Attach(this, BundleBadge, BundleCount, channel);
        ChannelName.Text = Loc.T(ChannelCountries.Display(channel.Name, channel.Group).Display.TrimStart('|', ' '));
        ChannelName.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        CountryFlag.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        FavoriteMark.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        if (ChannelName.Parent is Grid nameLine) nameLine.MinHeight = 28;
        var station = ChannelPresentation.Epg?.Match(channel, ChannelPresentation.Mappings);
        var now = DateTimeOffset.UtcNow;
        // With no EPG match, or no current programme, the text falls back to the channel's group
        // display and the progress bar is collapsed.
        var programme = station is null ? null : ChannelPresentation.Epg?.Current(station.Id, now);
        Programme.Text = Loc.T(programme?.Title ?? ChannelCountries.Display(channel.Group, null).Display.TrimStart('|', ' '));
        ProgrammeProgress.Visibility = programme is null ? Visibility.Collapsed : Visibility.Visible;
        ProgrammeProgressMotion.Track(Progress, programme, now);
        if (programme is not null) Times.Text = Loc.T($"{programme.Start.ToLocalTime():HH:mm}–{programme.Stop.ToLocalTime():HH:mm}");
    }

    async void Refresh()
    {
        // With no channel, any pending logo load is cancelled and the row is cleared.
        if (DataContext is not Channel channel) { loading?.Cancel(); presented = null; Logo.Source = null; return; }
        // Reapplying the same channel is only a timing refresh. Never restart its
        // metadata or blank its already-loaded logo.
        if (ReferenceEquals(presented, channel) && loading is { IsCancellationRequested: false })
        {
            RefreshProgramme();
            return;
        }
        // The previous channel's load is cancelled before this row takes the new channel.
        loading?.Cancel();
        presented = channel;
        var country = ChannelCountries.Display(channel.Name, channel.Group);
        CountryFlag.Source = CountryFlags.Get(country.Code);
        CountryFlag.Visibility = CountryFlag.Source is null ? Visibility.Collapsed : Visibility.Visible;
        BundleBadge.Visibility = channel.Variants is { Length: > 1 } ? Visibility.Visible : Visibility.Collapsed;
        // Four variants, for example, give "4 Kanäle". With no variants, N0 formats null as an
        // empty string, and the badge is collapsed anyway.
        BundleCount.Text = Loc.T($"{channel.Variants?.Length:N0} Kanäle");
        // Distinct acts on the (quality, label) pair, so several variants with the same label are
        // listed once. Entries run from highest quality down, and unknown quality reads "Ohne
        // Qualitätsangabe".
        BundleQualities.Text = Loc.T(channel.Variants is { Length: > 1 } variants
            ? "Verfügbare Qualitäten:\n" + string.Join("\n", variants
                .Select(value => (Quality: ChannelBundles.Quality(value.Name), Label: ChannelBundles.QualityLabel(value.Name)))
                .Distinct()
                .OrderByDescending(q => q.Quality)
                .ThenBy(q => q.Label, StringComparer.Ordinal)
                .Select(q => q.Quality == ChannelQuality.Unknown ? "Ohne Qualitätsangabe" : q.Label + q.Quality switch
                {
                    ChannelQuality.SD => " (480p / 576p)",
                    ChannelQuality.HD => " (720p)",
                    ChannelQuality.FHD => " (1080p)",
                    ChannelQuality.UHD => " (2160p)",
                    ChannelQuality.EightK => " (4320p)",
                    _ => ""
                })) + "\n\nTypische Auflösung laut Qualitätsbezeichnung; der Stream kann abweichen."
            : "");
        // With catch-up disabled, or no tooltip for the channel, the label is empty and the badge
        // is collapsed.
        var catchupLabel = PlaybackFeatures.CatchupEnabled ? CatchupNavigation.Tooltip(channel) : "";
        CatchupBadge.Visibility = catchupLabel.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        CatchupBadge.ToolTip = UiText.O("Catch-up laut Anbieter:\n" + catchupLabel);
        Initial.Text = Loc.T(channel.Initial);
        Initial.Visibility = Visibility.Visible;
        // The initial acts as a placeholder until a logo is found.
        Logo.Source = null;
        LogoPlate.SetResourceReference(Border.BackgroundProperty, "Background");
        var station = ChannelPresentation.Epg?.Match(channel, ChannelPresentation.Mappings);
        RefreshProgramme();
        // A synchronous cache hit sets the logo and returns without starting an async load.
        var cached = LogoCache.Shared.GetCachedForChannel(channel, station?.LogoUrl);
        if (cached is not null)
        {
            Logo.Source = cached;
            LogoPlate.Background = LogoCache.BackgroundFor(cached);
            Initial.Visibility = Visibility.Collapsed;
            return;
        }

        // `loading` is cleared in `finally` only if it still refers to this source, so a newer
        // Refresh's source is not erased.
        using var cancellation = new CancellationTokenSource();
        try
        {
            loading = cancellation;
            // A Refresh within these 16 ms cancels this load before any logo work begins.
            await Task.Delay(16, cancellation.Token);
            var preparedLogo = await ChannelLogos.GetBundledAsync(channel, cancellation.Token);
            if (cancellation.IsCancellationRequested || !ReferenceEquals(DataContext, channel)) return;
            if (preparedLogo is not null)
            {
                Logo.Source = preparedLogo;
                LogoPlate.Background = LogoCache.BackgroundFor(preparedLogo);
                Initial.Visibility = Visibility.Collapsed;
                return;
            }

            // A row that has already unloaded skips the download.
            if (!IsLoaded) return;
            var logo = await LogoCache.Shared.GetForChannelAsync(channel, station?.LogoUrl, cancellation.Token);
            // A virtualised row may display another channel while its download
            // finishes; never stamp one channel's logo on another channel.
            if (cancellation.IsCancellationRequested || !ReferenceEquals(DataContext, channel) || !IsLoaded) return;
            Logo.Source = logo;
            if (logo is not null) LogoPlate.Background = LogoCache.BackgroundFor(logo);
            // A null result keeps the initial visible in place of a logo.
            Initial.Visibility = logo is null ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (ReferenceEquals(loading, cancellation)) loading = null;
        }
    }
}
