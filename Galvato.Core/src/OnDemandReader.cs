/*
 * Loads movie and series catalogs and per-title details from an Xtream-style player API, and
 * builds the stream URL used to play a title or episode. CatalogAsync downloads the category list
 * and the stream list in parallel. It reads the JSON array one item at a time and maps each entry
 * through Metadata into an OnDemandTitle. DetailsAsync checks an in-memory cache keyed by source,
 * kind and id, then joins or starts a shared DetailRequest so concurrent callers for one title
 * share one fetch; that fetch tries the optional on-disk movie cache before asking the provider.
 * Cache entries last fifteen minutes and at most 256 are kept, and a generation counter bumped by
 * ClearDetails stops fetches that started earlier from writing back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Galvato.Core;

/// <summary>Liest Filme und Serien über Xtream-Anbieter.</summary>
public sealed class OnDemandReader
{
    /// <summary>
    /// Used when no client is injected. The overall timeout is disabled, so only the cancellation
    /// tokens limit a request: five minutes for CatalogAsync and 45 seconds in ReadDetailsAsync.
    /// Opening a connection still fails after 15 seconds.
    /// </summary>
    private static readonly HttpClient Shared = new(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All, ConnectTimeout = TimeSpan.FromSeconds(15) }){Timeout=Timeout.InfiniteTimeSpan};
    private readonly HttpClient http;
    private readonly TitleMetadataReader metadataReader;
    /// <summary>
    /// One lock guards detailRequests, detailCache and detailGeneration together, so their checks
    /// and updates stay consistent with each other.
    /// </summary>
    private readonly object detailSync = new();
    private readonly OnDemandMovieCache? movieCache;
    /// <summary>
    /// Fetches still in flight, keyed like detailCache. An entry is removed when its fetch ends, or
    /// replaced when a new caller finds it already cancelled.
    /// </summary>
    private readonly Dictionary<(PlaylistSource Source, OnDemandKind Kind, string Id), DetailRequest> detailRequests = new();
    /// <summary>
    /// ClearDetails increments this. Each fetch captures the value when it starts and stores its
    /// result only if the value is unchanged.
    /// </summary>
    private long detailGeneration;
    /// <summary>
    /// Remembered is the title as the caller requested it, which Matches later compares against.
    /// CachedUntilUtc lies 15 minutes after storage, and StartedAt is passed on to movie cache
    /// saves.
    /// </summary>
    private readonly Dictionary<(PlaylistSource Source, OnDemandKind Kind, string Id), (OnDemandTitle Remembered, OnDemandDetails Details, DateTimeOffset CachedUntilUtc, DateTimeOffset StartedAt)> detailCache = new();

    /// <summary>
    /// The metadata reader shares the same client. A disk cache exists only when a directory is
    /// given, and PreloadMovieDetails reports exactly that.
    /// </summary>
    public OnDemandReader(HttpClient? client = null, string? movieCacheDirectory = null) {http=client??Shared;metadataReader=new TitleMetadataReader(client??Shared);movieCache=movieCacheDirectory==null?null:new OnDemandMovieCache(movieCacheDirectory);}
    public bool PreloadMovieDetails=>movieCache!=null;

    public bool TryGetDetails(PlaylistSource source,OnDemandTitle title,out OnDemandDetails details)
    {
        // A hit needs an unexpired entry that OnDemandMovieCache.Matches accepts for the title
        // passed in. Expired entries stay in the map until they are overwritten or evicted.
        lock(detailSync)if(detailCache.TryGetValue((source,title.Kind,title.Id),out var cached)&&cached.CachedUntilUtc>DateTimeOffset.UtcNow&&OnDemandMovieCache.Matches(cached.Remembered,cached.Details,title)){details=cached.Details;return true;}
        // On a miss, details is null, so callers must check the return value first.
        details=null!;return false;
    }

    /// <summary>Verwirft nur die Laufzeitansicht; dateibasierte Titelübersichten bleiben erhalten.</summary>
    public void ClearDetails()
    {
        lock(detailSync)
        {
            // Bumping the generation first means fetches that finish after this point skip
            // Remember, even if they ignore the cancellation.
            detailGeneration++;detailCache.Clear();
            // Cancels every in-flight fetch. Their finally blocks then find no entry left to
            // remove.
            foreach(var request in detailRequests.Values)request.Cancellation.Cancel();detailRequests.Clear();
        }
    }
    /// <summary>
    /// Clears the disk cache on a pool thread before clearing memory, so nothing is read back from
    /// disk in between.
    /// </summary>
    public async Task ClearDetailsAsync() {if(movieCache!=null)await Task.Run(movieCache.ClearAsync).ConfigureAwait(false);ClearDetails();}

    /// <summary>
    /// Stores under details.Title's kind and id, and returns the same details object so callers can
    /// chain the call.
    /// </summary>
    private OnDemandDetails Remember(PlaylistSource source,OnDemandTitle requested,OnDemandDetails details,DateTimeOffset startedAt)
    {
        lock(detailSync)
        {
            var key=(source,details.Title.Kind,details.Title.Id);
            // At 256 entries, adding a new key removes whichever key the dictionary enumerates
            // first. Because only this method adds keys, the map never grows beyond 256.
            if(detailCache.Count>=256&&!detailCache.ContainsKey(key))detailCache.Remove(detailCache.Keys.First());
            // Expiry counts from the moment of storage, not from requestStartedAt.
            detailCache[key]=(requested,details,DateTimeOffset.UtcNow.AddMinutes(15),startedAt);
        }
        return details;
    }

    /// <summary>
    /// After the metadata reader enriches the details, every cache entry holding this exact
    /// instance (reference equality) gets the enriched value, keeping its expiry and remembered
    /// title. Each such entry is then persisted when enriched differs from the input.
    /// </summary>
    public async Task<OnDemandDetails> EnrichAsync(OnDemandDetails details,CancellationToken token)
    {
        var enriched=await metadataReader.EnrichDetailsAsync(details,token).ConfigureAwait(false);
        var writes=new List<(PlaylistSource Source,OnDemandTitle Remembered,DateTimeOffset StartedAt)>();
        // The matching keys are collected into an array first, and the entries are rewritten
        // afterwards.
        lock(detailSync)foreach(var key in detailCache.Where(pair=>ReferenceEquals(pair.Value.Details,details)).Select(pair=>pair.Key).ToArray())
        {
            var cached=detailCache[key];detailCache[key]=(cached.Remembered,enriched,cached.CachedUntilUtc,cached.StartedAt);
            writes.Add((key.Source,cached.Remembered,cached.StartedAt));
        }
        // Disk writes run after the lock is released, one after another, once for each matching
        // cache entry.
        if(movieCache!=null&&enriched!=details)foreach(var write in writes)await Task.Run(()=>movieCache.SaveAsync(write.Source,write.Remembered,enriched,write.StartedAt)).ConfigureAwait(false);
        return enriched;
    }

    /// <summary>
    /// Returns the first named property that is a string or number and is neither blank nor the
    /// literal "null". Numbers keep their raw text. For example, with {"name":"","title":"X"} and
    /// names name, title, the result is "X"; a non-object item gives "".
    /// </summary>
    private static string Value(JsonElement item,params string[] names) =>
        names.Select(name=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(name,out var value)&&value.ValueKind is JsonValueKind.String or JsonValueKind.Number?value.ValueKind==JsonValueKind.String?value.GetString()??"":value.GetRawText():"")
        .FirstOrDefault(value=>!string.IsNullOrWhiteSpace(value)&&value!="null")??"";
    /// <summary>
    /// Missing properties and non-object items yield a default (Undefined) element, so chained
    /// lookups such as Property(root,"info") never throw.
    /// </summary>
    private static JsonElement Property(JsonElement item,string name)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(name,out var value)?value:default;
    /// <summary>
    /// For each name in turn, a string array is joined with ", " from at most 30 non-blank entries;
    /// otherwise Value is used. For example, cast ["A","","B"] becomes "A, B". The first non-empty
    /// result wins.
    /// </summary>
    private static string Names(JsonElement item,params string[] names) => names.Select(delegate(string name){var value=Property(item,name);if(value.ValueKind==JsonValueKind.Array){var result=string.Join(", ",value.EnumerateArray().Where(entry=>entry.ValueKind==JsonValueKind.String).Select(entry=>entry.GetString()).Where(text=>!string.IsNullOrWhiteSpace(text)).Take(30));if(result.Length>0)return result;}return Value(item,name);}).FirstOrDefault(value=>value.Length>0)??"";
    /// <summary>
    /// Zero stands for missing or unparsable. A value like "12.5" also gives 0.
    /// </summary>
    private static int Number(JsonElement item,params string[] keys)=>int.TryParse(Value(item,keys),out var number)?number:0;
    /// <summary>
    /// Tries three sources in order and accepts each only below one day. First, "duration" as clock
    /// text ("01:30:00" gives 5400). Next, duration_secs. Last, runtime or duration as minutes
    /// ("95" gives 5700).
    /// </summary>
    private static int Duration(JsonElement item)
    {
        var clock=Value(item,"duration");
        if(clock.Contains(':')&&TimeSpan.TryParse(clock,System.Globalization.CultureInfo.InvariantCulture,out var parsed)&&parsed.TotalSeconds is > 0 and < 86400) return (int)parsed.TotalSeconds;
        var seconds=Number(item,"duration_secs");if(seconds is > 0 and < 86400)return seconds;
        var minutes=Number(item,"runtime","duration");return minutes is > 0 and < 1440?minutes*60:0;
    }
    /// <summary>
    /// Each key may hold a string or an array of strings. The first absolute http or https URL
    /// found wins and is returned in normalized form.
    /// </summary>
    private static string? Image(JsonElement item,params string[] keys)
    {
        foreach(var key in keys)
        {
            var value=Property(item,key);
            foreach(var candidate in value.ValueKind==JsonValueKind.Array?value.EnumerateArray().ToArray():[value])
                if(candidate.ValueKind==JsonValueKind.String&&Uri.TryCreate(candidate.GetString(),UriKind.Absolute,out var uri)&&uri.Scheme is "http" or "https")return uri.AbsoluteUri;
        }
        return null;
    }
    private static string Identifier(string id)
    {
        // Only 1 to 32 ASCII digits pass. This lets the id go into the query and the path without
        // escaping; anything else throws.
        if(id.Length is <= 0 or > 32||!id.All(char.IsAsciiDigit)) throw new InvalidDataException("Ungültige Medienkennung des Anbieters.");
        return id;
    }
    /// <summary>
    /// For example, "MKV" becomes "mkv", while null, empty, longer than eight characters or any
    /// non-alphanumeric value falls back to "mp4".
    /// </summary>
    public static string Extension(string? value)=>value is not null&&value.Length is > 0 and <= 8&&value.All(char.IsAsciiLetterOrDigit)?value.ToLowerInvariant():"mp4";
    private static Uri Api(PlaylistSource source,string action,string? key=null,string? id=null)
    {
        // Needs an xtream source with both a username and a password; both are escaped before
        // going into the query.
        if(source.Kind!="xtream"||string.IsNullOrEmpty(source.Username)||string.IsNullOrEmpty(source.Password)) throw new InvalidDataException("Für Filme und Serien einen Xtream-Zugang auswählen.");
        // The key/id pair is appended only when a key is given, and the id must pass Identifier,
        // so a missing id throws.
        return new(XtreamReader.NormalizeHost(source.Location),$"player_api.php?username={Uri.EscapeDataString(source.Username)}&password={Uri.EscapeDataString(source.Password)}&action={action}{(key is null?"":"&"+key+"="+Identifier(id??""))}");
    }
    public static Channel Playable(PlaylistSource source,OnDemandTitle title,OnDemandEpisode? episode=null)
    {
        // Called only to validate the source; the URI it builds is discarded.
        Api(source,"");
        if(title.Kind==OnDemandKind.Series&&episode is null) throw new InvalidDataException("Zuerst eine Folge auswählen.");
        // The episode's id and extension take precedence over the title's. The kind chooses the
        // movie or series path segment.
        var id=Identifier(episode?.Id??title.Id);var extension=Extension(episode?.Extension??title.Extension);var kind=title.Kind==OnDemandKind.Movie?"movie":"series";
        var uri=new Uri(XtreamReader.NormalizeHost(source.Location),$"{kind}/{Uri.EscapeDataString(source.Username)}/{Uri.EscapeDataString(source.Password)}/{id}.{extension}");
        // Episode display names read like "Show · S01E05 · Pilot". The cover falls back from the
        // episode to the title.
        return new(episode is null?title.Name:$"{title.Name} · S{episode.Season:00}E{episode.Number:00} · {episode.Name}",title.Category,uri.AbsoluteUri,null,null,episode?.Cover??title.Cover);
    }

    /// <summary>
    /// Uses ResponseHeadersRead so bodies can be streamed, and the caller must dispose a successful
    /// response. A failed response is disposed here and becomes an InvalidDataException, with its
    /// own message for 401 and 403.
    /// </summary>
    private async Task<HttpResponseMessage> GetAsync(Uri uri,CancellationToken token)
    {
        using var request=new HttpRequestMessage(HttpMethod.Get,uri);request.Headers.UserAgent.ParseAdd("SimpleTV/0.7");
        var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false);
        if(response.IsSuccessStatusCode)return response;
        var status=(int)response.StatusCode;response.Dispose();
        throw new InvalidDataException(status is 401 or 403 ? "Der Anbieter hat den VOD-Zugriff abgelehnt." : $"VOD-Abfrage fehlgeschlagen (HTTP {status}).");
    }

    /// <summary>
    /// Maps category_id to category name. Items without an id are skipped, and for duplicate ids
    /// the last one wins. A top-level value that is not an array ends in JsonException.
    /// </summary>
    private async Task<Dictionary<string,string>> CategoriesAsync(PlaylistSource source,OnDemandKind kind,CancellationToken token)
    {
        var categories=new Dictionary<string,string>();
        using var response=await GetAsync(Api(source,kind==OnDemandKind.Movie?"get_vod_categories":"get_series_categories"),token).ConfigureAwait(false);
        var raw=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);await using var body=new LimitedReadStream(raw,16777216);
        await foreach(var item in JsonSerializer.DeserializeAsyncEnumerable<JsonElement>(body,cancellationToken:token).ConfigureAwait(false))
        {
            var id=Value(item,"category_id");if(id!=null&&id.Length>0)categories[id]=Value(item,"category_name");
        }
        return categories;
    }

    /// <summary>
    /// Shared by every caller waiting on one key. Users counts those callers, and Cancellation
    /// stops the fetch for all of them.
    /// </summary>
    private sealed class DetailRequest
    {
        public Task<OnDemandDetails> Task{get;set;}=null!;
        public int Users{get;set;}
        public CancellationTokenSource Cancellation{get;}=new();
    }

    /// <summary>Fragt nur den gewünschten VOD-Katalog des jeweiligen Anbieters ab.</summary>
    public async Task<OnDemandCatalog> CatalogAsync(PlaylistSource source,OnDemandKind kind,CancellationToken token,IProgress<OnDemandCatalog>? progress=null)
    {
        // One linked source puts the whole load, including the category request, under a
        // five-minute limit and also honours the caller's token.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromMinutes(5));
        try
        {
            // The category request starts without being awaited, so both downloads overlap.
            var categoryRequest=CategoriesAsync(source,kind,timeout.Token);HttpResponseMessage streams;
            try {streams=await GetAsync(Api(source,kind==OnDemandKind.Movie?"get_vod_streams":"get_series"),timeout.Token).ConfigureAwait(false);}
            catch {timeout.Cancel();try {await categoryRequest.ConfigureAwait(false);} catch {}throw;}
            using(streams)
            {
                // Categories must be ready before parsing so each title gets a category name. A
                // category failure surfaces here, and the using block disposes the streams
                // response.
                var categories=await categoryRequest.ConfigureAwait(false);
                var raw=await streams.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);await using var stream=new LimitedReadStream(raw,268435456);
                var titles=new List<OnDemandTitle>();var seen=new HashSet<string>();var lastReport=Environment.TickCount64;var reported=0;
                await foreach(var item in JsonSerializer.DeserializeAsyncEnumerable<JsonElement>(stream,cancellationToken:timeout.Token).ConfigureAwait(false))
                {
                    // Over-long ids are skipped early. Non-digit ids and repeats are skipped too,
                    // so the first occurrence of an id is kept.
                    var id=Value(item,kind==OnDemandKind.Movie?"stream_id":"series_id");if(id.Length>32)continue;
                    if(id.Length>0&&id.All(char.IsAsciiDigit)&&seen.Add(id))
                    {
                        if(titles.Count>=1000000)throw new InvalidDataException("Der VOD-Katalog ist zu groß.");
                        // Unknown category ids fall back to "Ohne Kategorie"; Metadata then fills
                        // the remaining fields from the same item.
                        var seed=new OnDemandTitle(id,kind,Value(item,"name"),categories.GetValueOrDefault(Value(item,"category_id"),"Ohne Kategorie"),null,null,null,null,null,null,null,false,null,null,null,null,0,null);
                        titles.Add(Metadata(seed,item));
                        // The first report comes at exactly 128 titles. Later reports need at
                        // least 1024 new titles and 500 ms since the previous one, for example
                        // 128, then 1152 or later. Every report copies the full list.
                        if(progress is not null&&(titles.Count==128||(titles.Count-reported>=1024&&Environment.TickCount64-lastReport>=500)))
                        {
                            progress.Report(new(titles.ToArray(),DateTimeOffset.UtcNow));reported=titles.Count;lastReport=Environment.TickCount64;
                        }
                    }
                }
                // The complete catalog is returned even when progress reports were sent.
                return new(titles.ToArray(),DateTimeOffset.UtcNow);
            }
        }
        catch(OperationCanceledException) when(!token.IsCancellationRequested){throw new InvalidDataException("Zeitüberschreitung beim Laden des VOD-Katalogs.");}
        catch(JsonException) {throw new InvalidDataException("Der Anbieter liefert keinen gültigen VOD-Katalog.");}
        catch(HttpRequestException) {throw new InvalidDataException("Der VOD-Anbieter ist nicht erreichbar.");}
    }
    /// <summary>
    /// Overlays provider fields onto an existing title, and each field keeps the original value
    /// when the provider's value is absent or invalid. This lets ReadDetailsAsync apply the method
    /// twice to stack sources.
    /// </summary>
    private static OnDemandTitle Metadata(OnDemandTitle original,JsonElement info)
    {
        // Accepts only values above 0 and at most the maximum, parsed with invariant culture;
        // anything else gives null.
        double? Score(string field,double maximum)=>double.TryParse(Value(info,field),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var score)&&score>0&&score<=maximum?score:null;
        var imdbRating=Score("imdb_rating",10);
        // A five-point rating is doubled, so 4.2 becomes 8.4; a missing one stays null.
        var rating=Score("rating",10)??Score("rating_5based",5)*2;
        var released=Value(info,"releasedate","releaseDate","release_date","year");
        // Takes the first four characters only if they are digits, so "2019-05-03" gives "2019".
        var year=released.Length>=4&&released[..4].All(char.IsAsciiDigit)?released[..4]:original.Year;
        // Read as Unix seconds. The upper bound keeps the value within what FromUnixTimeSeconds
        // accepts.
        var added=long.TryParse(Value(info,"added","last_modified"),out var seconds)&&seconds>0&&seconds<=253402300799?DateTimeOffset.FromUnixTimeSeconds(seconds):original.AddedAtUtc;
        var duration=Duration(info);
        // IsImdbRating becomes true when imdb_rating was found, and keeps the original flag only
        // when no rating was found at all. SourceCountry comes from the original CountryCode, not
        // from the provider data.
        return original with{Name=FallbackIfEmpty(Value(info,"name"),original.Name),Cover=Image(info,"movie_image","cover_big","cover","stream_icon")??original.Cover,Backdrop=Image(info,"backdrop_path","backdrop")??original.Backdrop,Logo=Image(info,"logo","clearlogo","clear_logo")??original.Logo,SourceCountry=!string.IsNullOrEmpty(original.CountryCode)?original.CountryCode:null,Cast=StringPool.GetOptional(FallbackIfEmpty(Names(info,"cast","actors"),original.Cast)),Director=StringPool.GetOptional(FallbackIfEmpty(Names(info,"director","directors"),original.Director)),DurationSeconds=duration>0?duration:original.DurationSeconds,Plot=FallbackIfEmpty(Value(info,"plot","description"),original.Plot),Genre=StringPool.GetOptional(FallbackIfEmpty(Value(info,"genre"),original.Genre)),Year=StringPool.GetOptional(year),Rating=imdbRating??rating??original.Rating,AddedAtUtc=added,ReleasedAtUtc=ReleaseDates.Parse(released)??original.ReleasedAtUtc,Extension=StringPool.GetOptional(FallbackIfEmpty(Value(info,"container_extension"),original.Extension)),ImdbId=StringPool.GetOptional(FallbackIfEmpty(Value(info,"imdb_id","imdb"),original.ImdbId)),IsImdbRating=imdbRating!=null||rating==null&&original.IsImdbRating};
    }
    /// <summary>
    /// Only an empty string counts as missing; Value already turns blank text into "".
    /// </summary>
    internal static string? FallbackIfEmpty(string value,string? fallback)=>value.Length>0?value:fallback;
    /// <summary>
    /// A movie uses get_vod_info with vod_id, and a series uses get_series_info with series_id.
    /// </summary>
    private async Task<JsonDocument> DetailsDocumentAsync(PlaylistSource source,OnDemandTitle title,CancellationToken token)
    {
        var uri=Api(source,title.Kind==OnDemandKind.Movie?"get_vod_info":"get_series_info",title.Kind==OnDemandKind.Movie?"vod_id":"series_id",title.Id);
        // Two attempts are made. A body that parses but lacks the expected object is disposed,
        // followed by a 300 ms pause and one retry. HTTP and parse errors leave the loop at once.
        for(var attempt=0;attempt<2;attempt++)
        {
            using var response=await GetAsync(uri,token).ConfigureAwait(false);var raw=await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);await using var stream=new LimitedReadStream(raw,33554432);
            var document=await JsonDocument.ParseAsync(stream,default,token).ConfigureAwait(false);var root=document.RootElement;
            // Accepted when the root holds an "info" object, or "movie_data" for movies, or
            // "episodes" as an object or array for series. The caller then owns the returned
            // document.
            if(root.ValueKind==JsonValueKind.Object&&(Property(root,"info").ValueKind==JsonValueKind.Object||title.Kind==OnDemandKind.Movie&&Property(root,"movie_data").ValueKind==JsonValueKind.Object||title.Kind==OnDemandKind.Series&&Property(root,"episodes").ValueKind is JsonValueKind.Object or JsonValueKind.Array))return document;
            document.Dispose();if(attempt==0)await Task.Delay(300,token).ConfigureAwait(false);
        }
        throw new InvalidDataException("Der Anbieter liefert keine Details für diesen Titel.");
    }

    /// <summary>Beantwortet Hover- und Öffnenabfragen nur einmal je Titel vom Anbieter.</summary>
    public async Task<OnDemandDetails> DetailsAsync(PlaylistSource source,OnDemandTitle title,CancellationToken token)
    {
        // A caller that has already cancelled gets no cached answer.
        token.ThrowIfCancellationRequested();
        if(TryGetDetails(source,title,out var cached)) return cached;
        var key=(source,title.Kind,title.Id);
        DetailRequest request;
        lock(detailSync)
        {
            // An existing request is joined unless it was already cancelled because all of its
            // callers left; in that case a fresh one replaces it.
            if(!detailRequests.TryGetValue(key,out request!)||request.Cancellation.IsCancellationRequested)
            {
                var generation=detailGeneration;
                var requestStartedAt=DateTimeOffset.UtcNow;
                request=new DetailRequest();
                var active=request;

                // Reads the disk cache first when one exists, and otherwise the provider.
                // Cancellation is checked again before storing, so a cancelled fetch leaves no
                // memory entry behind.
                async Task<OnDemandDetails> StartFetch()
                {
                    try
                    {
                        var persisted=movieCache==null?null:await movieCache.LoadAsync(source,title,active.Cancellation.Token).ConfigureAwait(false);
                        // A persisted copy always takes its SourceCountry from the title passed in
                        // now.
                        if(persisted!=null)persisted=persisted with{Title=persisted.Title with{SourceCountry=!string.IsNullOrEmpty(title.CountryCode)?title.CountryCode:null}};
                        var details=persisted??await ReadDetailsAsync(source,title,active.Cancellation.Token).ConfigureAwait(false);
                        active.Cancellation.Token.ThrowIfCancellationRequested();
                        // Remember locks detailSync again, which Monitor allows on the same
                        // thread. The result is stored only if ClearDetails has not run since the
                        // fetch started.
                        lock(detailSync)if(generation==detailGeneration)Remember(source,title,details,requestStartedAt);
                        // Only details fetched from the provider are written to disk, and this
                        // step does not check the generation.
                        if(persisted is null&&movieCache!=null)await movieCache.SaveAsync(source,title,details,requestStartedAt).ConfigureAwait(false);
                        return details;
                    }
                    finally
                    {
                        // Removes the entry only if it still points to this request, so a
                        // replacement started after cancellation stays registered.
                        lock(detailSync)if(detailRequests.GetValueOrDefault(key)==active)detailRequests.Remove(key);
                    }
                }

                // Task.Run keeps the beginning of StartFetch from running inline while this thread
                // holds detailSync. Its finally block then waits for the lock, so the entry below
                // is registered before it can be removed.
                request.Task=Task.Run(StartFetch);
                // Reading the exception marks a faulted fetch as observed even after every caller
                // has stopped waiting on it.
                _=request.Task.ContinueWith(failed=>failed.Exception,CancellationToken.None,TaskContinuationOptions.OnlyOnFaulted|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
                detailRequests[key]=request;
            }
            request.Users++;
        }

        // WaitAsync lets this caller give up on its own token while the shared fetch keeps running
        // for the others.
        try {return await request.Task.WaitAsync(token).ConfigureAwait(false);}
        finally
        {
            // Nur den Anbieter abbrechen, wenn keine wartende Abfrage mehr übrig bleibt.
            lock(detailSync)if(--request.Users==0&&!request.Task.IsCompleted)request.Cancellation.Cancel();
        }
    }

    /// <summary>
    /// Places the whole detail load under a 45-second limit that is linked to the caller's token.
    /// </summary>
    private async Task<OnDemandDetails> ReadDetailsAsync(PlaylistSource source,OnDemandTitle title,CancellationToken token)
    {
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        try
        {
            using var document=await DetailsDocumentAsync(source,title,timeout.Token).ConfigureAwait(false);
            // Applies movie_data first and info second, so info wins wherever both supply a field.
            // Movies end here with no seasons.
            var root=document.RootElement;title=Metadata(Metadata(title,Property(root,"movie_data")),Property(root,"info"));
            if(title.Kind==OnDemandKind.Movie)return new OnDemandDetails(title,[]);
            // Season metadata is keyed by season_number, and the first entry for each number is
            // kept; a missing number lands under 0.
            var seasons=Property(root,"seasons");var seasonInfo=seasons.ValueKind==JsonValueKind.Array?seasons.EnumerateArray().GroupBy(s=>Number(s,"season_number")).ToDictionary(g=>g.Key,g=>g.First()):new Dictionary<int,JsonElement>();
            var result=new Dictionary<int,List<OnDemandEpisode>>();var episodes=Property(root,"episodes");
            // Adds only episodes with 1 to 32 digit ids. The season comes from the item, or from
            // the fallback when the item's value is 0; for example, an item without a season under
            // key "2" goes to season 2.
            void Add(JsonElement array,int fallback)
            {
                if(array.ValueKind!=JsonValueKind.Array)return;
                foreach(var item in array.EnumerateArray())
                {
                    timeout.Token.ThrowIfCancellationRequested();
                    var id=Value(item,"id","stream_id");if(id.Length>32)continue;
                    if(id.Length>0&&id.All(char.IsAsciiDigit))
                    {
                        var season=Number(item,"season");if(season==0&&fallback!=0)season=fallback;var info=Property(item,"info");
                        if(!result.TryGetValue(season,out var list))result[season]=list=[];
                        var number=Number(item,"episode_num");
                        // Episode names are cleaned against the title's PosterTitle and the
                        // episode number. A missing container extension becomes "mp4".
                        list.Add(new(id,season,number,EpisodeNames.Clean(Value(item,"title","name"),title.PosterTitle,number),Extension(Value(item,"container_extension")),Image(info,"movie_image","cover_big","cover"),Value(info,"plot"),Duration(info),null));
                    }
                }
            }
            // The object form uses keys such as "1" as season numbers, and non-numeric keys fall
            // back to 0. The array form expects nested arrays and uses no fallback.
            if(episodes.ValueKind==JsonValueKind.Object)foreach(var season in episodes.EnumerateObject())Add(season.Value,int.TryParse(season.Name,out var n)?n:0);
            else if(episodes.ValueKind==JsonValueKind.Array)foreach(var season in episodes.EnumerateArray())if(season.ValueKind==JsonValueKind.Array)Add(season,0);
            // Seasons are ordered by number and labelled "Extras" for 0, otherwise "Staffel N". A
            // season's cover falls back to the title cover. Within a season, duplicate episode ids
            // keep their first entry, and episodes are ordered by number, then by id as text.
            return new(title,result.OrderBy(g=>g.Key).Select(g=>new OnDemandSeason(g.Key,g.Key==0?"Extras":$"Staffel {g.Key:N0}",Image(seasonInfo.GetValueOrDefault(g.Key),"cover_big","cover")??title.Cover,g.Value.DistinctBy(e=>e.Id).OrderBy(e=>e.Number).ThenBy(e=>e.Id).ToArray())).ToArray());
        }
        catch(OperationCanceledException) when(!token.IsCancellationRequested){throw new InvalidDataException("Zeitüberschreitung beim Laden der Titeldetails.");}
        catch(JsonException) {throw new InvalidDataException("Der Anbieter liefert ungültige Titeldetails.");}
        catch(HttpRequestException) {throw new InvalidDataException("Die Titeldetails sind nicht erreichbar.");}
    }
}
