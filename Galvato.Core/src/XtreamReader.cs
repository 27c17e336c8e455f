/*
 * Imports a live-TV catalogue from an Xtream-style player_api.php endpoint and turns it into a
 * Playlist. LoadAsync first authenticates and picks the stream format, then streams the category
 * list into a lookup table, then streams the live stream list into Channel records while reporting
 * throttled progress. LoadAccountAsync repeats only the authentication call to read expiry and
 * status. Both build every URL from a root normalised by NormalizeHost and send requests through
 * GetAsync. JSON fields are read via Value, which treats strings and numbers alike.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace Galvato.Core;

public sealed class XtreamReader
{
    /// <summary>
    /// The client's own timeout is infinite; each call instead sets its deadline on a linked
    /// CancellationTokenSource (5 minutes for the import, 15 seconds for the account lookup).
    /// </summary>
    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15)
    }) { Timeout = Timeout.InfiniteTimeSpan };
    private readonly HttpClient http;
    public XtreamReader(HttpClient? client = null) { http = client ?? SharedHttp; }
    public async Task<Playlist> LoadAsync(string host, string username, string password, IProgress<ImportProgress>? progress, CancellationToken token)
    {
        var root = NormalizeHost(host);
        // The username is trimmed but the password is escaped as given, so surrounding spaces in
        // the password are sent.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) throw new InvalidDataException("Benutzername und Passwort eingeben.");
        var user = Uri.EscapeDataString(username.Trim());
        var pass = Uri.EscapeDataString(password);
        var api = new Uri(root, $"player_api.php?username={user}&password={pass}");
        // Linking the caller's token lets the catch filter below separate a caller cancellation,
        // which propagates as is, from the 5-minute deadline, which becomes a readable error.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        try
        {
            using var authResponse = await GetAsync(api, timeout.Token);
            await using var authRaw = await authResponse.Content.ReadAsStreamAsync(timeout.Token);
            await using var authBody = new LimitedReadStream(authRaw, 2_097_152);
            using var auth = await JsonDocument.ParseAsync(authBody, cancellationToken: timeout.Token);
            // Authentication runs before any catalogue request, so a rejected or inactive account
            // fails before the large downloads start; it also yields the file extension used in
            // every stream URL.
            var format = ValidateAccount(auth.RootElement);
            var groups = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var response = await GetAsync(new Uri($"{api.AbsoluteUri}&action=get_live_categories"), timeout.Token))
            {
                await using var raw = await response.Content.ReadAsStreamAsync(timeout.Token);
                await using var body = new LimitedReadStream(raw, 16_777_216);
                // Entries without both an id and a name are dropped; a repeated id keeps its last
                // name.
                await foreach (var item in JsonSerializer.DeserializeAsyncEnumerable<JsonElement>(body, cancellationToken: timeout.Token))
                {
                    var id = Value(item, "category_id"); var name = Value(item, "category_name");
                    if (id.Length > 0 && name.Length > 0) groups[id] = name;
                }
            }
            using var streamsResponse = await GetAsync(new Uri($"{api.AbsoluteUri}&action=get_live_streams"), timeout.Token);
            await using var streamsRaw = await streamsResponse.Content.ReadAsStreamAsync(timeout.Token);
            // The stream list is the largest response, so it gets a 256 MiB bound instead of the
            // 16 MiB used for categories.
            await using var streamsBody = new LimitedReadStream(streamsRaw, 256L * 1024 * 1024);
            var channels = new List<Channel>(); var seen = new HashSet<string>(StringComparer.Ordinal); int skipped = 0;
            long lastReport = Environment.TickCount64;
            await foreach (var item in JsonSerializer.DeserializeAsyncEnumerable<JsonElement>(streamsBody, cancellationToken: timeout.Token))
            {
                timeout.Token.ThrowIfCancellationRequested();
                var id = Value(item, "stream_id");
                // Only ids made entirely of ASCII digits are accepted, because the id becomes a
                // path segment of the stream URL; such rejects are counted in skipped, while
                // duplicate ids below are ignored without counting.
                if (id.Length == 0 || !id.All(char.IsAsciiDigit)) { skipped++; continue; }
                if (!seen.Add(id)) continue;
                // The limit is checked before adding, so an oversized catalogue fails instead of
                // being silently truncated.
                if (channels.Count >= PlaylistReader.MaxChannels) throw new InvalidDataException("Der Katalog enthält mehr als 1.000.000 Sender.");
                var name = Value(item, "name"); var group = groups.GetValueOrDefault(Value(item, "category_id"), "Ohne Gruppe");
                var url = new Uri(root, $"live/{user}/{pass}/{id}.{format}");
                channels.Add(new Channel(name.Length > 0 ? name : "Sender " + id, group, url.AbsoluteUri, null, null,
                    StringPool.Get(Value(item, "stream_icon")), StringPool.Get(Value(item, "epg_channel_id")))
                {
                    // A numeric tv_archive of 1 also matches, since Value returns a number's raw
                    // text; for example a duration of 900 is clamped to 365, and 0 or unparsable
                    // text gives no catch-up.
                    Catchup = Value(item, "tv_archive") == "1" && int.TryParse(Value(item, "tv_archive_duration"), out var archiveDays) && archiveDays > 0
                        ? new CatchupSource("xc", null, Math.Clamp(archiveDays, 1, 365)) : null
                });
                // Progress is reported at most once per 100 ms of TickCount64; ContentLength may
                // be null when the server sends no length.
                if (Environment.TickCount64 - lastReport >= 100)
                {
                    progress?.Report(new ImportProgress(streamsBody.BytesRead, streamsResponse.Content.Headers.ContentLength, channels.Count));
                    lastReport = Environment.TickCount64;
                }
            }
            if (channels.Count == 0) throw new InvalidDataException("Zugang bestätigt, aber der Anbieter liefert keine Live-TV-Sender.");
            // A final report after the loop ensures the last count is delivered even if the
            // throttle skipped it.
            progress?.Report(new ImportProgress(streamsBody.BytesRead, streamsResponse.Content.Headers.ContentLength, channels.Count));
            // The source keeps the trimmed username and the unescaped password so the import can
            // be repeated with the same credentials.
            return new Playlist(channels.ToArray(), root.Host + " · Xtream", skipped,
                new PlaylistSource("xtream", root.AbsoluteUri, username.Trim(), password));
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new InvalidDataException("Zeitüberschreitung beim Xtream-Abruf. Bitte erneut versuchen."); }
        catch (JsonException)
        { throw new InvalidDataException("Die Xtream-Schnittstelle liefert keine gültigen Katalogdaten. Serveradresse prüfen."); }
    }
    public async Task<XtreamAccountInfo> LoadAccountAsync(string host, string username, string password, CancellationToken token)
    {
        var root = NormalizeHost(host);
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) throw new InvalidDataException("Benutzername und Passwort eingeben.");
        var api = new Uri(root, $"player_api.php?username={Uri.EscapeDataString(username.Trim())}&password={Uri.EscapeDataString(password)}");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await GetAsync(api, timeout.Token);
        await using var raw = await response.Content.ReadAsStreamAsync(timeout.Token);
        await using var body = new LimitedReadStream(raw, 2_097_152);
        using var auth = await JsonDocument.ParseAsync(body, cancellationToken: timeout.Token);
        if (auth.RootElement.ValueKind != JsonValueKind.Object || !auth.RootElement.TryGetProperty("user_info", out var info) || info.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Die Antwort enthält keine Xtream-Kontodaten. Serveradresse prüfen.");
        var status = Value(info, "status");
        var authValue = Value(info, "auth");
        if (authValue is not ("1" or "true")) throw new InvalidDataException("Xtream-Anmeldung fehlgeschlagen. Benutzername und Passwort prüfen.");
        DateTimeOffset? expires = null;
        // An explicit JSON null exp_date marks an unlimited account; a missing property or any
        // other value does not.
        var unlimited = info.TryGetProperty("exp_date", out var expiry) && expiry.ValueKind == JsonValueKind.Null;
        // The bound 253_402_300_799 is the largest Unix second that
        // DateTimeOffset.FromUnixTimeSeconds accepts, so out-of-range values leave expires null
        // instead of throwing.
        if (long.TryParse(Value(info, "exp_date"), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var seconds) &&
            seconds > 0 && seconds <= 253_402_300_799)
            expires = DateTimeOffset.FromUnixTimeSeconds(seconds);
        // Unlike ValidateAccount, an expired or inactive status is not rejected here but returned
        // for display.
        return new XtreamAccountInfo(expires, unlimited, status);
    }
    public static Uri NormalizeHost(string host)
    {
        // Addresses carrying user info in the URI are refused, so credentials can only arrive
        // through the username and password arguments.
        if (!Uri.TryCreate(host.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0)
            throw new InvalidDataException("Serveradresse inklusive http:// oder https:// eingeben.");
        var path = uri.AbsolutePath.TrimEnd('/');
        foreach (var suffix in new[] { "/get.php", "/player_api.php", "/xmltv.php" })
            if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { path = path[..^suffix.Length]; break; }
        return new UriBuilder(uri) { Path = path + "/", Query = "", Fragment = "" }.Uri;
    }
    /// <summary>
    /// Recognises an M3U download link of the form .../get.php?username=...&amp;password=... and
    /// splits it into a normalised host and credentials; returns false and leaves all outputs empty
    /// otherwise.
    /// </summary>
    public static bool TryReadM3uAccess(Uri uri, out string host, out string username, out string password)
    {
        host = username = password = "";
        if (!uri.AbsolutePath.EndsWith("/get.php", StringComparison.OrdinalIgnoreCase)) return false;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in uri.Query.TrimStart('?').Split('&'))
        {
            var pair = raw.Split('=', 2);
            // Parameter names match case-insensitively and a repeated name keeps its last value; a
            // plus sign in a value is read as a space before unescaping.
            if (pair.Length == 2) values[Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1].Replace('+', ' '));
        }
        if (!values.TryGetValue("username", out var user) || !values.TryGetValue("password", out var pass) || user.Length == 0 || pass.Length == 0) return false;
        host = NormalizeHost(uri.AbsoluteUri).AbsoluteUri;
        username = user;
        password = pass;
        return true;
    }
    private async Task<HttpResponseMessage> GetAsync(Uri uri, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.UserAgent.ParseAdd("Galvato-IPTV/0.1.2");
        // ResponseHeadersRead returns as soon as headers arrive, so bodies are streamed; the
        // caller owns and must dispose the returned response.
        var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        if (response.IsSuccessStatusCode) return response;
        var code = (int)response.StatusCode; response.Dispose();
        // 401 and 403 get a credentials message; every other failing status reports its numeric
        // code.
        throw new InvalidDataException(code is 401 or 403
            ? "Xtream-Anmeldung vom Anbieter abgelehnt. Zugangsdaten und Kontostatus prüfen."
            : $"Die Xtream-Schnittstelle antwortet mit HTTP {code}. Serveradresse und Anbieter prüfen.");
    }
    /// <summary>
    /// Rejects a response without a user_info object, without auth 1 or true, or with a status
    /// other than Active; an empty status is accepted.
    /// </summary>
    private static string ValidateAccount(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("user_info", out var info) || info.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Die Antwort enthält keine Xtream-Kontodaten. Serveradresse prüfen.");
        var auth = Value(info, "auth");
        if (auth is not ("1" or "true")) throw new InvalidDataException("Xtream-Anmeldung fehlgeschlagen. Benutzername und Passwort prüfen.");
        var status = Value(info, "status");
        if (status.Equals("Expired", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Der Anbieter meldet: Zugang abgelaufen.");
        if (status.Length > 0 && !status.Equals("Active", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Der Anbieter meldet: Zugang nicht aktiv oder gesperrt.");
        if (info.TryGetProperty("allowed_output_formats", out var formats) && formats.ValueKind == JsonValueKind.Array)
        {
            var values = formats.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).ToArray();
            // Prefers ts, then m3u8, and falls back to ts, for example ["m3u8","rtmp"] gives m3u8
            // and an empty array gives ts.
            return values.Contains("ts") ? "ts" : values.Contains("m3u8") ? "m3u8" : "ts";
        }
        return "ts";
    }
    /// <summary>
    /// Reads a property as text: strings as given, numbers as their raw JSON text (42 gives "42"),
    /// true as "true"; false, null, objects, arrays and missing properties give an empty string.
    /// </summary>
    private static string Value(JsonElement item, string name)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var value)) return "";
        return value.ValueKind switch { JsonValueKind.String => value.GetString() ?? "", JsonValueKind.Number => value.GetRawText(), JsonValueKind.True => "true", _ => "" };
    }
}
