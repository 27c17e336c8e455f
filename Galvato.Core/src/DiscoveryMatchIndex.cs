/*
 * Matches externally ranked metadata entries against an on-demand catalog, using two indexes:
 * (kind, IMDb id) and (kind, name key). It merges each hit's metadata into the catalog entry and
 * builds browse, recent and country lists from the results. Every list filters by a country
 * selection, puts "DE" entries and non-enhanced versions first, and drops duplicates by IMDb id or
 * by name plus year. Results go into small caches keyed partly by array reference and the current
 * UTC date from the injected TimeProvider. Locks guard the caches and the seen sets that Browse
 * reuses, so one instance can serve concurrent calls.
 */
using System.Globalization;

namespace Galvato.Core;

public sealed partial class DiscoveryMatchIndex
{
    /// <summary>
    /// Holds only titles whose IMDb id normalizes to a non-null value; each array keeps catalog
    /// order.
    /// </summary>
    private readonly Dictionary<(OnDemandKind Kind,string ImdbId),OnDemandTitle[]> ids;
    private readonly Dictionary<(OnDemandKind Kind,string Name),OnDemandTitle[]> names;
    private readonly OnDemandTitle[] all;
    private readonly TimeProvider clock;
    /// <summary>
    /// A tuple holding an array compares that array by reference, so an equal but new metadata
    /// array misses the cache; the date part stops entries from being reused on a later day.
    /// </summary>
    private readonly Dictionary<(OnDemandKind,OnDemandTitle[],string,DateOnly),OnDemandTitle[]> recentCache=[];
    private readonly Dictionary<(OnDemandKind,OnDemandTitle[],string,DateOnly),string[]> recentCountryCache=[];
    private readonly Dictionary<(OnDemandKind,OnDemandTitle[],string),OnDemandTitle[]> browseCache=[];
    private readonly Dictionary<(OnDemandKind,string,int),OnDemandTitle[]> orderCache=[];
    /// <summary>
    /// Cached per kind, country and year; the key can omit selected because callers derive it from
    /// country. Ties fall through to Id, which makes the order fully deterministic.
    /// </summary>
    private OnDemandTitle[] CatalogOrder(OnDemandKind kind,string country,IReadOnlySet<string> selected,int currentYear)
    {
        var key=(kind,country,currentYear);
        // Lookup and insert take separate locks, so two threads can compute the same key; both
        // produce equal arrays and the last write wins.
        lock(orderCache)
            if(orderCache.TryGetValue(key,out var ordered))
                return ordered;
        var result=all.Where(t=>t.Kind==kind&&(selected.Count==0||selected.Contains(t.CountryCode))).OrderByDescending(t=>t.CountryCode=="DE").ThenByDescending(t=>!string.IsNullOrWhiteSpace(t.Cover)).ThenByDescending(t=>PopularityScore(t,currentYear)).ThenBy(t=>t.PosterTitle,StringComparer.CurrentCultureIgnoreCase).ThenBy(t=>t.IsEnhancedVersion).ThenBy(t=>t.Id,StringComparer.Ordinal).ToArray();
        lock(orderCache)
        {
            // At 8 entries, the first key the dictionary enumerates is removed before the new one
            // is added.
            if(orderCache.Count>=8)
                orderCache.Remove(orderCache.Keys.First());
            orderCache[key]=result;
        }
        return result;
    }
    private readonly HashSet<string> seenIds=new(StringComparer.Ordinal);
    private readonly TitleIdentities seenTitles=new();
    /// <summary>
    /// Titles are prepared before either index is built; grouping first means ToDictionary never
    /// sees a duplicate key.
    /// </summary>
    public DiscoveryMatchIndex(IEnumerable<OnDemandTitle> titles,TimeProvider timeProvider=null){clock=timeProvider??TimeProvider.System;all=titles.ToArray();Prepare(all);ids=all.Where(t=>TitleMetadataReader.ImdbId(t.ImdbId)!=null).GroupBy(t=>(t.Kind,TitleMetadataReader.ImdbId(t.ImdbId))).ToDictionary(g=>g.Key,g=>g.ToArray());names=all.GroupBy(t=>(t.Kind,t.NameKey)).ToDictionary(g=>g.Key,g=>g.ToArray());}
    public static void Prepare(OnDemandTitle[] titles)
    {
        // Small catalogs run sequentially; larger ones are split into chunks of 2048 indices on
        // half the processors, clamped to 1..8 (16 cores give 8 workers, 4 cores give 2).
        if(titles.Length<4096){foreach(var t in titles)t.PrepareFacts();return;}
        var workers=Math.Clamp(Environment.ProcessorCount/2,1,8);
        System.Threading.Tasks.Parallel.ForEach(
            System.Collections.Concurrent.Partitioner.Create(0,titles.Length,2048),
            new System.Threading.Tasks.ParallelOptions{MaxDegreeOfParallelism=workers},
            range=>{for(var i=range.Item1;i<range.Item2;i++)titles[i].PrepareFacts();});
    }
    /// <summary>
    /// Output follows the ranked order and holds at most one catalog entry per metadata item.
    /// </summary>
    public OnDemandTitle[] Match(IEnumerable<OnDemandTitle> ranked,string country=null)
    {
        var result=new List<OnDemandTitle>();
        var selected=CountrySelection.Codes(country);
        foreach(var meta in ranked)
        {
            var exact=Candidates(meta).Where(t=>selected.Count==0||selected.Contains(t.CountryCode))
                .OrderByDescending(t=>t.CountryCode=="DE").ThenBy(t=>t.IsEnhancedVersion).ThenBy(t=>t.Id,StringComparer.Ordinal).FirstOrDefault();
            if(exact!=null)result.Add(Merge(exact,meta));
        }
        // Merged titles carry the metadata's IMDb id, so duplicates collapse on (kind, IMDb id);
        // titles without one are kept apart by their own Id.
        return result.DistinctBy(t=>(t.Kind,t.ImdbId,t.ImdbId==null?t.Id:null)).ToArray();
    }
    public OnDemandTitle[] Versions(OnDemandTitle title)
    {
        var imdb=TitleMetadataReader.ImdbId(title.ImdbId);
        // Looks up every catalog entry sharing the normalized IMDb id.
        var indexed=imdb==null?[]:ids.GetValueOrDefault((title.Kind,imdb))??[];
        // Same-name entries count only if they are the title itself, or have the same known year
        // and no conflicting IMDb id; an unknown year excludes them.
        var same=(names.GetValueOrDefault((title.Kind,title.NameKey))??[]).Where(t=>
        {
            if(t.Id==title.Id)return true;
            var year=Year(t);
            if(year==null||year!=Year(title))return false;
            var other=TitleMetadataReader.ImdbId(t.ImdbId);
            return other==null||imdb==null||other==imdb;
        });
        // Appending the title keeps it in the result even when it is absent from both indexes;
        // DistinctBy keeps the first occurrence.
        return indexed.Concat(same).Append(title).DistinctBy(t=>t.Id).ToArray();
    }
    public OnDemandTitle[] Browse(OnDemandKind kind,OnDemandTitle[] ranked,string country=null)
    {
        var key=(kind,ranked,country);
        lock(browseCache)
            if(browseCache.TryGetValue(key,out var browsed))
                return browsed;
        var selected=CountrySelection.Codes(country);
        var currentYear=clock.GetUtcNow().Year;
        var ordered=CatalogOrder(kind,country,selected,currentYear);
        // Collects (name, year) pairs that have an enhanced version; regular then groups the
        // non-enhanced entries for those pairs, in catalog order.
        var enhanced=ordered.Where(t=>t.IsEnhancedVersion).Select(t=>(t.NameKey,Year(t))).ToHashSet();
        var regular=ordered.Where(t=>!t.IsEnhancedVersion&&enhanced.Contains((t.NameKey,Year(t)))).ToLookup(t=>(t.NameKey,Year(t)));
        OnDemandTitle[] result;
        // seenIds and seenTitles are instance fields, so this lock serializes the dedup step
        // across Browse calls, and they are cleared each time.
        lock(seenIds)
        {
            seenIds.Clear();
            seenTitles.Clear();
            // Matched titles come first, then the catalog. An enhanced entry is swapped for the
            // first regular one with a non-conflicting IMDb id that is German whenever the
            // enhanced one is; otherwise it stays. Because && short-circuits, a repeated Id is
            // never recorded in seenTitles.
            result=Match(ranked,country).Concat(ordered.Select(title=>title.IsEnhancedVersion?regular[(title.NameKey,Year(title))].FirstOrDefault(t=>(t.CountryCode=="DE"||title.CountryCode!="DE")&&(TitleMetadataReader.ImdbId(t.ImdbId) is not {} imdb||TitleMetadataReader.ImdbId(title.ImdbId) is not {} other||imdb==other))??title:title)).Where(t=>seenIds.Add(t.Id)&&seenTitles.Add(t)).ToArray();
        }
        lock(browseCache)
        {
            if(browseCache.Count>=8)
                browseCache.Remove(browseCache.Keys.First());
            browseCache[key]=result;
        }
        return result;
    }
    public static double PopularityScore(OnDemandTitle title,int currentYear)
    {
        // Null ratings and ratings outside (0,10] count as 5.
        var rating=title.Rating is {} r&&r>0&&r<=10?r:5;
        var age=int.TryParse(Year(title),out var year)?Math.Max(0,currentYear-year):30;
        // Each year beyond 10 costs 0.05: rating 8 from 2000 in 2025 is age 25, giving 8 - 0.75 =
        // 7.25; an unparsable year gives age 30 and costs 1.0.
        var recency=Math.Max(0,age-10)*.05;
        return rating-recency;
    }
    public static int? ReleaseYear(OnDemandTitle title)=>int.TryParse(Year(title),out var year)?year:null;
    public static bool InYears(OnDemandTitle title,IReadOnlySet<int> years)=>years.Count==0||ReleaseYear(title) is {} year&&years.Contains(year);
    /// <summary>
    /// Rank 0 is a valid IMDb rating, 1 another valid rating, 2 missing or out of range, so unrated
    /// titles stay last in both directions.
    /// </summary>
    public static OnDemandTitle[] ByRating(IEnumerable<OnDemandTitle> titles,bool bestFirst)
        =>(bestFirst?titles.OrderBy(t=>t.Rating is {} r&&r>0&&r<=10?t.IsImdbRating?0:1:2).ThenByDescending(t=>t.Rating):titles.OrderBy(t=>t.Rating is {} r&&r>0&&r<=10?t.IsImdbRating?0:1:2).ThenBy(t=>t.Rating))
            .ThenBy(t=>t.PosterTitle,StringComparer.CurrentCultureIgnoreCase).ThenBy(t=>t.Id,StringComparer.Ordinal).ToArray();
    public static string YearsLabel(IReadOnlyCollection<int> years)
    {
        if(years.Count==0)return "Alle Jahre";
        var ordered=years.Order().ToArray();
        if(ordered.Length==1)return ordered[0].ToString(CultureInfo.InvariantCulture);
        // Consecutive years print as a range: {2021,2022,2023} gives "2021–2023", while
        // {2019,2021} gives "2019, 2021".
        if(ordered[^1]-ordered[0]==ordered.Length-1)return $"{ordered[0]}–{ordered[^1]}";
        return ordered.Length>3?Loc.F("{0} Jahre",ordered.Length):string.Join(", ",ordered);
    }
    /// <summary>
    /// Empty country codes are left out.
    /// </summary>
    public string[] CatalogCountries(OnDemandKind kind,string genre=null)
        =>all.Where(t=>t.Kind==kind&&MediaGenres.Matches(t,genre)).Select(t=>t.CountryCode).Where(c=>c.Length>0).Distinct().ToArray();
    public OnDemandTitle[] Recent(OnDemandKind kind,IEnumerable<OnDemandTitle> metadata,string country=null)
    {
        // Arrays are used as given, so the caller's array reference becomes part of the cache key.
        var data=metadata as OnDemandTitle[]??metadata.ToArray();
        var today=DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        var key=(kind,data,country,today);
        lock(recentCache)
            if(recentCache.TryGetValue(key,out var recent))
                return recent;
        var selected=CountrySelection.Codes(country);
        // First ordered so German, non-enhanced, lowest-Id entries reach the fresh TitleIdentities
        // first and win; then re-sorted newest first.
        var result=RecentCandidates(kind,data,today).Where(t=>(selected.Count==0||selected.Contains(t.CountryCode))&&ReleaseDates.IsReleased(t,today))
            .OrderByDescending(t=>t.CountryCode=="DE").ThenBy(t=>t.IsEnhancedVersion)
            .ThenBy(t=>t.Id,StringComparer.Ordinal).Where(new TitleIdentities().Add)
            .OrderByDescending(ReleaseDates.SortValue).ThenBy(t=>t.PosterTitle,StringComparer.CurrentCultureIgnoreCase).ThenBy(t=>t.Id,StringComparer.Ordinal).ToArray();
        lock(recentCache)
        {
            if(recentCache.Count>=8)
                recentCache.Remove(recentCache.Keys.First());
            recentCache[key]=result;
        }
        return result;
    }
    public string[] RecentCountries(OnDemandKind kind,IEnumerable<OnDemandTitle> metadata,string genre=null)
    {
        var data=metadata as OnDemandTitle[]??metadata.ToArray();
        var today=DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime);
        var key=(kind,data,genre,today);
        lock(recentCountryCache)
            if(recentCountryCache.TryGetValue(key,out var recent))
                return recent;
        var result=RecentCandidates(kind,data,today).Where(t=>ReleaseDates.IsReleased(t,today)&&MediaGenres.Matches(t,genre)).Select(t=>t.CountryCode).Where(c=>c.Length>0).Distinct().ToArray();
        lock(recentCountryCache)
        {
            // Holds up to 16 entries.
            if(recentCountryCache.Count>=16)
                recentCountryCache.Remove(recentCountryCache.Keys.First());
            recentCountryCache[key]=result;
        }
        return result;
    }
    /// <summary>
    /// Merged matches come before raw catalog entries, so DistinctBy keeps the merged one. Because
    /// upcoming items are filtered after DistinctBy, a title whose metadata is upcoming also loses
    /// its raw catalog entry.
    /// </summary>
    private IEnumerable<OnDemandTitle> RecentCandidates(OnDemandKind kind,OnDemandTitle[] ranked,DateOnly today)
        => ranked.Where(t=>t.Kind==kind).SelectMany(meta=>Candidates(meta).Select(title=>(Title:Merge(title,meta),Upcoming:ReleaseDates.IsUpcoming(meta,today))))
            .Concat(all.Where(t=>t.Kind==kind).Select(title=>(Title:title,Upcoming:false)))
            .DistinctBy(item=>item.Title.Id).Where(item=>!item.Upcoming).Select(item=>item.Title);
    /// <summary>
    /// The IMDb id always comes from meta; meta wins for release time, cover and logo, the catalog
    /// entry wins for most other fields, and a rating survives only if one side's rating is from
    /// IMDb.
    /// </summary>
    private static OnDemandTitle Merge(OnDemandTitle title,OnDemandTitle meta)=>title with{ImdbId=meta.ImdbId,Year=title.Year??meta.Year,ReleasedAtUtc=meta.ReleasedAtUtc??title.ReleasedAtUtc,Cover=meta.Cover??title.Cover,Logo=meta.Logo??title.Logo,Backdrop=title.Backdrop??meta.Backdrop,Genre=string.IsNullOrWhiteSpace(title.Genre)?meta.Genre:title.Genre,Cast=title.Cast??meta.Cast,Director=title.Director??meta.Director,Plot=string.IsNullOrWhiteSpace(title.Plot)?meta.Plot:title.Plot,Rating=meta.IsImdbRating?meta.Rating:title.IsImdbRating?title.Rating:null,IsImdbRating=meta.IsImdbRating||title.IsImdbRating};
    /// <summary>
    /// An IMDb hit returns every entry under that id regardless of year. Otherwise the result is
    /// same-name entries whose year equals meta.Year and that lack an IMDb id of their own.
    /// </summary>
    private IEnumerable<OnDemandTitle> Candidates(OnDemandTitle meta)
        => (ids.GetValueOrDefault((meta.Kind,TitleMetadataReader.ImdbId(meta.ImdbId))) as IEnumerable<OnDemandTitle>)??(names.GetValueOrDefault((meta.Kind,Name(meta.Name)))??[])
            .Where(t=>Year(t) is {} year&&year==meta.Year&&TitleMetadataReader.ImdbId(t.ImdbId)==null);


    /// <summary>
    /// For each metadata item and country, only the lowest-Id candidate is genre-checked, using the
    /// metadata's genre when the candidate has none.
    /// </summary>
    public string[] AvailableCountries(IEnumerable<OnDemandTitle> ranked,string genre=null)
        =>ranked.SelectMany(meta=>Candidates(meta).GroupBy(t=>t.CountryCode).Select(g=>g.OrderBy(t=>t.Id,StringComparer.Ordinal).First()).Where(t=>MediaGenres.Matches(string.IsNullOrWhiteSpace(t.Genre)?meta:t,genre))).Select(t=>t.CountryCode).Where(c=>c.Length>0).Distinct().ToArray();

    public static string Name(string value)
    {
        var withoutYear=value.Trim();
        // The regex runs only when the text ends in a bracket: "Heat (1995) [4K]" becomes "Heat"
        // before normalizing.
        if(withoutYear.Length>0&&withoutYear[^1] is ')' or ']')withoutYear=YearSuffix().Replace(withoutYear,"");
        return TitleMetadataReader.Normalize(withoutYear);
    }
    /// <summary>
    /// Treats two titles as the same when they share an IMDb id, or share name and year without two
    /// different known IMDb ids.
    /// </summary>
    private sealed class TitleIdentities
    {
        private readonly HashSet<string> imdbs=new(StringComparer.Ordinal);
        private readonly Dictionary<(string Name,string Year),string> names=new();
        public void Clear(){imdbs.Clear();names.Clear();}
        public bool Add(OnDemandTitle title)
        {
            var imdb=TitleMetadataReader.ImdbId(title.ImdbId);
            var key=(title.NameKey,Year(title)??"");
            if(imdb!=null&&imdbs.Contains(imdb))return false;
            // With "X"/2020 stored under tt1, a second "X"/2020 with tt2 passes, while one with no
            // IMDb id is rejected.
            if(names.TryGetValue(key,out var known)&&(known==null||imdb==null||known==imdb))return false;
            if(imdb!=null)imdbs.Add(imdb);
            // TryAdd keeps the first IMDb id recorded for a name/year pair.
            names.TryAdd(key,imdb);
            return true;
        }
    }
    [System.Text.RegularExpressions.GeneratedRegex(@"\s+[\[(](?:19|20)\d{2}[\])](?:\s*[\[(](?:4K|UHD|HDR|FHD|HD|3D)[\])])*$",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant,100)]
    private static partial System.Text.RegularExpressions.Regex YearSuffix();
    /// <summary>
    /// Year is used only when it has exactly four characters; otherwise PosterYear is used.
    /// </summary>
    public static string Year(OnDemandTitle title)=>title.Year is {Length:4}?title.Year:title.PosterYear;
    internal static string YearFromTitle(string posterTitle)
    {
        // Returns the captured year, e.g. "1995" from "Heat (1995) [4K]", or null when there is no
        // trailing bracket.
        if(posterTitle.Length==0||posterTitle[^1] is not (')' or ']'))return null;
        var match=TitleYear().Match(posterTitle);
        return match.Success?match.Groups[1].Value:null;
    }
    [System.Text.RegularExpressions.GeneratedRegex(@"[\[(]((?:19|20)\d{2})[\])](?:\s*[\[(](?:4K|UHD|HDR|FHD|HD|3D)[\])])*$",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.CultureInvariant,100)]
    private static partial System.Text.RegularExpressions.Regex TitleYear();
}
