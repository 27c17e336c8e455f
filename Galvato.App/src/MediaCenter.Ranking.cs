/*
 * Grows the cached ranking for one kind and sort order, page by page, until it holds enough titles
 * matching the chosen country and genre. Each pass counts matches on a worker thread, reads the
 * next page at the stored offset and merges it by id. A semaphore runs one pass at a time, and a
 * version snapshot drops the work once the catalog changes.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Galvato.Core;

namespace Galvato.App;

public partial class MediaCenter : UserControl
{
    /// <summary>Pages more titles into the ranking for this kind until enough of them match the selected
    /// country and genre, the source runs dry, or the catalog changes underneath.</summary>
    private async Task ExtendRankingAsync(string? selectedCountry, string? selectedGenre,
        OnDemandKind kind, bool newest, int target, CancellationToken token)
    {
        // Snapshot taken before any await, so later checks can tell whether the catalog was
        // swapped mid-read.
        int version = catalogVersion;
        var index = matchIndex;
        var key = (kind, newest);
        if (index is null || all.Length == 0) return;

        var counts = countryCounts.GetValueOrDefault(kind);
        int available = selectedCountry is null
            ? counts?.Values.Sum() ?? 0
            : counts?.GetValueOrDefault(selectedCountry) ?? 0;
        // Caps the goal at what the country counts allow; with 30 titles available and a target of
        // 50, the loop stops at 30.
        target = Math.Min(target, available);

        await rankingGate.WaitAsync(token);
        try
        {
            while (!closed && version == catalogVersion && !exhausted.Contains(key))
            {
                token.ThrowIfCancellationRequested();
                OnDemandTitle[] ranked = rankings.GetValueOrDefault(key) ?? Array.Empty<OnDemandTitle>();
                int matched = await Task.Run(() => CountMatches(index, ranked, selectedCountry, selectedGenre), token);
                if (matched >= target) return;

                int offset = pageOffsets.GetValueOrDefault(key);
                DiscoveryPage page = await DiscoveryReader.ReadAsync(kind, newest, null, offset, token);
                token.ThrowIfCancellationRequested();
                if (version != catalogVersion || closed) return;

                OnDemandTitle[] merged = ranked.Concat(page.Titles).DistinctBy(t => t.Id).ToArray();
                rankings[key] = merged;
                pageOffsets[key] = page.NextOffset;
                // Stops paging when the source says it is done, the offset fails to advance, the
                // depth limit is reached, or the page added no new ids.
                if (!page.HasMore || page.NextOffset <= offset || page.NextOffset >= RankingDepth
                    || merged.Length == ranked.Length)
                {
                    exhausted.Add(key);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { }
        finally { rankingGate.Release(); }
    }

    /// <summary>How many ranked titles the playlist offers in the country and genre.</summary>
    private static int CountMatches(DiscoveryMatchIndex index, OnDemandTitle[] ranked, string? selectedCountry, string? selectedGenre) =>
        index.Match(ranked, selectedCountry).Count(t => MediaGenres.Matches(t, selectedGenre));
}
