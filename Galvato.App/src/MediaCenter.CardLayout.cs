/*
 * Holds the card-layout sizing defaults and panel animation durations, plus helpers for showing
 * on-demand details. Refreshed merges a live details lookup with the selected title's IMDb rating.
 * Present stores that merged result in selectedDetails, then pushes the presented description to
 * the preview. CardList pairs a ListBox with a page name and caches what was last shown and built,
 * so Reset clears the cache and unbinds the box in one step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Animation;
using System.Windows;
using Galvato.Core;
using LibVLCSharp.WPF;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Galvato.App
{
    public partial class MediaCenter : UserControl
    {
        private static readonly TimeSpan PanelMotion = TimeSpan.FromMilliseconds(280);
        private static readonly TimeSpan PanelClose = TimeSpan.FromMilliseconds(200);

        public static readonly DependencyProperty CoverWidthProperty = DependencyProperty.Register(
            "CoverWidth", typeof(double), typeof(MediaCenter), new PropertyMetadata(185.0));

        public static readonly DependencyProperty PosterWidthProperty = DependencyProperty.Register(
            "PosterWidth", typeof(double), typeof(MediaCenter), new PropertyMetadata(197.0));

        public static readonly DependencyProperty CardHeightProperty = DependencyProperty.Register(
            "CardHeight", typeof(double), typeof(MediaCenter), new PropertyMetadata(278.0));

        /// <summary>
        /// Catalog and library rows both default to 368, which is 90 more than the 278 card height.
        /// </summary>
        public static readonly DependencyProperty CatalogRowHeightProperty = DependencyProperty.Register(
            "CatalogRowHeight", typeof(double), typeof(MediaCenter), new PropertyMetadata(368.0));

        public static readonly DependencyProperty LibraryRowHeightProperty = DependencyProperty.Register(
            "LibraryRowHeight", typeof(double), typeof(MediaCenter), new PropertyMetadata(368.0));

        private static readonly string[] DiscoverOrders = ["Beliebt", "Neu", "IMDb: beste zuerst", "IMDb: schlechteste zuerst"];

        // Ids alone are ambiguous across services, so the source is compared
        // as well.
        private bool Unlisted((string Id, PlaylistSource Source) key)
        {
            // Host is read once, so the null check and the query use the same reference. With no
            // host, every key counts as unlisted.
            var host = Host;
            return host is null || !host.Playlists.Any(item => item.Id == key.Id && item.Playlist.Source == key.Source);
        }

        // Keeps the IMDb rating of the selected title when the live lookup
        // has none for the same title.
        internal OnDemandDetails Refreshed(OnDemandDetails details, OnDemandTitle selected)
        {
            var title = Ratings.Apply(details.Title);
            // For example, suppose the live title has no IMDb rating and the selected one has 7.8
            // with id X. If the live id is empty or X, the live title takes 7.8, IsImdbRating and
            // id X. If the live id differs, nothing is copied.
            if (!title.IsImdbRating && selected.IsImdbRating)
                if (string.IsNullOrEmpty(title.ImdbId) || title.ImdbId == selected.ImdbId)
                    title = title with { Rating = selected.Rating, IsImdbRating = true, ImdbId = selected.ImdbId };
            // Record equality returns the original details instance when Ratings.Apply and the
            // merge changed nothing.
            return title == details.Title ? details : details with { Title = title };
        }

        private void Present(OnDemandDetails details, OnDemandTitle selected, bool descriptionReady = false)
        {
            // selectedDetails keeps the full refreshed details, even when descriptionReady is
            // false and the shown version differs.
            var refreshed = Refreshed(details, selected);
            selectedDetails = refreshed;
            var shown = OnDemandLibrary.PresentDescription(refreshed, descriptionReady);
            // Assigning only on a change avoids rebinding the preview when an equal object
            // arrives.
            if (!Equals(Preview.DataContext, shown))
                Preview.DataContext = shown;
        }

        // The structures built from catalog data share one lifetime: they are
        // dropped or rebuilt together, so they travel together.
        private sealed record CatalogSession(
            OnDemandCatalogLoad[] Loads,
            OnDemandCatalog[] Catalogs,
            OnDemandTitle[] Titles,
            DiscoveryMatchIndex Index,
            Dictionary<(OnDemandKind, bool), OnDemandTitle[]> Rankings,
            Dictionary<(OnDemandKind, bool), int> Offsets,
            HashSet<(OnDemandKind, bool)> Exhausted,
            string[] Genres,
            Dictionary<OnDemandKind, Dictionary<string, int>> Counts,
            int Aliases);

        private sealed class CardList
        {
            public OnDemandTitle[] Shown;
            /// <summary>
            /// Only Columns is named here. Reset returns the whole tuple to its default of zero,
            /// false and null.
            /// </summary>
            public (int Columns, double, bool, string) Built;
            public double RowHeight;
            public (string, string, bool)? Result;
            public OnDemandTitle[] Pool;
            public int PoolTotal;

            public CardList(ListBox box, string page)
            {
                Box = box;
                Page = page;
                // Shown starts as an empty array rather than null, while Pool starts as null.
                Shown = Array.Empty<OnDemandTitle>();
            }

            public ListBox Box { get; }

            public string Page { get; }

            public void Reset()
            {
                Shown = Array.Empty<OnDemandTitle>();
                Built = default;
                Result = default;
                Pool = null;
                PoolTotal = 0;
                // Clearing ItemsSource detaches the box from the old array, so it shows nothing
                // until it is rebuilt.
                Box.ItemsSource = null;
            }
        }
    }
}
