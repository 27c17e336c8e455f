/*
 * Imports an M3U channel list from a file or an HTTP URL into a Playlist. Both sources feed
 * ParseAsync, which reads the text in chunks, splits it into lines and hands each line to Apply;
 * tag lines set pending attributes, which the next stream URL line turns into a Channel before
 * they are cleared. Size, line length and channel count are capped, duplicate URLs are dropped,
 * and unusable URL lines are counted as skipped. XtreamUrl builds an m3u_plus download URL from
 * server credentials.
 */
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace Galvato.Core;

public static partial class PlaylistReader
{
    public const long MaxBytes = 256L * 1024 * 1024;
    public const int MaxChannels = 1_000_000;
    /// <summary>
    /// Shared client with no overall timeout; each download is bounded by its own cancellation
    /// token instead, and connecting is capped at 15 s.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All, ConnectTimeout = TimeSpan.FromSeconds(15) }) { Timeout = Timeout.InfiniteTimeSpan };

    public static async Task<Playlist> FromFileAsync(string path, IProgress<ImportProgress>? progress, CancellationToken token)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        // File size is checked before any parsing starts.
        if (stream.Length > MaxBytes) throw new InvalidDataException("Die Playlist ist größer als 256 MB.");
        return await ParseAsync(stream, Path.GetFileName(path), null, stream.Length, progress, token) with { Source = new("file", Path.GetFullPath(path)) };
    }

    public static async Task<Playlist> FromUrlAsync(string url, IProgress<ImportProgress>? progress, CancellationToken token)
    {
        // Linked user input and timeout. The HTTP client owns its timeout outside this linked operation.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 60 s limit covers the headers and the whole streamed body, not just the connection.
        source.CancelAfter(TimeSpan.FromSeconds(60));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("Galvato/" + Brand.Version);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, source.Token);
        if (!response.IsSuccessStatusCode) throw new InvalidDataException("Die Playlist konnte nicht geladen werden.");
        // A declared length at or above the cap is rejected early; a missing length is caught by
        // the byte count while parsing.
        if (response.Content.Headers.ContentLength is >= MaxBytes) throw new InvalidDataException("Die Playlist ist größer als 256 MB.");
        await using var stream = await response.Content.ReadAsStreamAsync(source.Token);
        // The request URI supplies the source name and the base for resolving relative entries.
        return await ParseAsync(stream, response.RequestMessage?.RequestUri?.Host ?? "URL", response.RequestMessage?.RequestUri, response.Content.Headers.ContentLength, progress, source.Token) with { Source = new("url", url) };
    }

    public static string XtreamUrl(string host, string username, string password)
    {
        if (!Uri.TryCreate(host.Trim(), UriKind.Absolute, out var server) || server.Scheme is not ("http" or "https") || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            throw new InvalidDataException("Server inklusive http:// oder https://, Benutzername und Passwort eingeben.");
        var builder = new UriBuilder(server) { Query = "", Fragment = "", Path = server.AbsolutePath.TrimEnd('/') + "/get.php" };
        // The username is trimmed, but the password is escaped as typed.
        builder.Query = $"username={Uri.EscapeDataString(username.Trim())}&password={Uri.EscapeDataString(password)}&type=m3u_plus&output=ts";
        return builder.Uri.AbsoluteUri;
    }

    public static async Task<Playlist> ParseAsync(Stream stream, string sourceName, Uri? baseUri, long? total, IProgress<ImportProgress>? progress, CancellationToken token)
    {
        // Invalid UTF-8 does not throw, a BOM is detected, and the caller's stream stays open for
        // the caller to dispose.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, false), true, 65536, true);
        var channels = new List<Channel>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Pending attributes from tag lines, waiting for the next URL line.
        string? name = null, agent = null, referrer = null, logo = null, epgId = null, tvgName = null, epgUrl = null, catchupMode = null, catchupTemplate = null;
        int? catchupDays = null;
        double correction = 0;
        var group = "Ohne Gruppe"; int skipped = 0; long bytes = 0;
        var buffer = new char[32768]; var line = new StringBuilder();
        var lastReport = Environment.TickCount64;
        int read;
        while ((read = await reader.ReadAsync(buffer.AsMemory(), token)) > 0)
        {
            // Counts the UTF-8 size of the decoded text, so compressed downloads are limited by
            // their unpacked size.
            bytes += Encoding.UTF8.GetByteCount(buffer.AsSpan(0, read));
            if (bytes > MaxBytes) throw new InvalidDataException("Die entpackte Playlist ist größer als 256 MB.");
            for (var i = 0; i < read; i++)
            {
                // Cancellation is checked every 1024 characters.
                if ((i & 1023) == 0) token.ThrowIfCancellationRequested();
                // Carriage returns are dropped, so CRLF and LF files split alike; a lone CR does
                // not end a line.
                if (buffer[i] == '\n') { Apply(line.ToString()); line.Clear(); continue; }
                if (buffer[i] != '\r') { line.Append(buffer[i]); if (line.Length > 65536) throw new InvalidDataException("Die Playlist enthält eine ungültig lange Zeile."); }
            }
            // Progress is reported at most once per 100 ms, and only between chunks.
            if (Environment.TickCount64 - lastReport > 100) { progress?.Report(new(bytes, total, channels.Count)); lastReport = Environment.TickCount64; }
        }
        // The last line may lack a trailing newline.
        if (line.Length > 0) Apply(line.ToString());
        if (channels.Count == 0) throw new InvalidDataException("Keine gültigen Sender gefunden. Bitte Playlist oder Zugang prüfen.");
        progress?.Report(new(bytes, total, channels.Count));
        return new(channels.ToArray(), sourceName, skipped, EpgUrl: epgUrl);

        void Apply(string value)
        {
            // Strips a byte order mark left at the start of the first line.
            var line = value.Trim().TrimStart('\uFEFF'); if (line.Length == 0) return;
            if (line.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                foreach (Match match in AttributePattern().Matches(line))
                {
                    var key = match.Groups[1].Value.ToLowerInvariant();
                    // Only the first of a comma-separated list of guide URLs is kept.
                    if (key is "url-tvg" or "x-tvg-url") epgUrl = match.Groups[2].Value.Split(',')[0].Trim();
                }
            }
            else if (line.StartsWith("#EXT-X-", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Das ist ein einzelner HLS-Stream. Bitte eine M3U-Senderliste importieren.");
            else if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                var quoted = false; var comma = -1;
                // Finds the first comma outside quotes after the 8-character tag; in #EXTINF:-1
                // group-title="A, B",News the title is News.
                for (var i = 8; i < line.Length; i++) { if (line[i] == '"') quoted = !quoted; else if (line[i] == ',' && !quoted) { comma = i; break; } }
                // Each #EXTINF discards earlier pending attributes, so #EXTGRP and #EXTVLCOPT
                // lines apply only when they come after it.
                name = comma >= 0 ? line[(comma + 1)..].Trim() : null; group = "Ohne Gruppe"; agent = referrer = logo = epgId = tvgName = catchupMode = catchupTemplate = null; catchupDays = null; correction = 0;
                // Attributes are read only before the title comma, so quoted text inside the title
                // is ignored.
                foreach (Match match in AttributePattern().Matches(comma >= 0 ? line[..comma] : line))
                {
                    var key = match.Groups[1].Value.ToLowerInvariant();
                    switch (key)
                    {
                        case "catchup": catchupMode = match.Groups[2].Value.ToLowerInvariant(); break;
                        case "catchup-source": catchupTemplate = match.Groups[2].Value; break;
                        case "catchup-days" when int.TryParse(match.Groups[2].Value, out var days): catchupDays = Math.Clamp(days, 0, 365); break;
                        // A positive timeshift sets shift mode; a catchup attribute later on the
                        // same line overrides the mode.
                        case "timeshift" when int.TryParse(match.Groups[2].Value, out var shift) && shift > 0: catchupMode = "shift"; catchupDays = Math.Clamp(shift, 1, 365); break;
                        // Parsed with the invariant culture and kept within ±24; non-numeric or
                        // infinite values leave 0.
                        case "catchup-correction" when double.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var offset) && double.IsFinite(offset): correction = Math.Clamp(offset, -24, 24); break;
                    }
                    if (match.Groups[1].Value.Equals("group-title", StringComparison.OrdinalIgnoreCase) && match.Groups[2].Value.Length > 0) group = match.Groups[2].Value;
                    // tvg-name fills in the name only when the title is empty.
                    if (string.IsNullOrEmpty(name) && match.Groups[1].Value.Equals("tvg-name", StringComparison.OrdinalIgnoreCase)) name = match.Groups[2].Value;
                    if (match.Groups[1].Value.Equals("tvg-name", StringComparison.OrdinalIgnoreCase)) tvgName = match.Groups[2].Value;
                    if (match.Groups[1].Value.Equals("tvg-logo", StringComparison.OrdinalIgnoreCase)) logo = match.Groups[2].Value;
                    if (match.Groups[1].Value.Equals("tvg-id", StringComparison.OrdinalIgnoreCase)) epgId = match.Groups[2].Value;
                }
            }
            else if (line.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase)) group = line[8..].Trim();
            else if (line.StartsWith("#EXTVLCOPT:http-user-agent=", StringComparison.OrdinalIgnoreCase)) agent = line[(line.IndexOf('=') + 1)..];
            else if (line.StartsWith("#EXTVLCOPT:http-referrer=", StringComparison.OrdinalIgnoreCase)) referrer = line[(line.IndexOf('=') + 1)..];
            else if (line.StartsWith('#')) return;
            else
            {
                var parsed = Uri.TryCreate(line, UriKind.Absolute, out var url);
                // A relative line is resolved against the base URI only if it has no whitespace or
                // angle brackets and contains a slash or a dot, so stray text counts as skipped.
                if (!parsed && baseUri is not null && line.Any(char.IsWhiteSpace) == false && line.Any(c => c is '<' or '>') == false && (line.Contains('/') || line.Contains('.'))) parsed = Uri.TryCreate(baseUri, line, out url);
                // Lines with unsupported schemes also count as skipped, while duplicate URLs are
                // dropped without being counted.
                if (!parsed || url is null || url.Scheme is not ("http" or "https" or "rtsp" or "rtmp" or "udp" or "rtp")) skipped++;
                else if (seen.Add(url.AbsoluteUri))
                {
                    // The cap applies only to new URLs.
                    if (channels.Count >= MaxChannels) throw new InvalidDataException("Die Playlist enthält mehr als 1.000.000 Sender.");
                    if (baseUri is not null && !string.IsNullOrEmpty(logo) && Uri.TryCreate(baseUri, logo, out var logoUri)) logo = logoUri.AbsoluteUri;
                    // Untitled entries are named by their position, such as Sender 1,234 with the
                    // current culture's group separator.
                    channels.Add(new(string.IsNullOrWhiteSpace(name) ? $"Sender {channels.Count + 1:N0}" : name, StringPool.Get(group), url.AbsoluteUri, StringPool.GetOptional(agent), StringPool.GetOptional(referrer), StringPool.GetOptional(logo), StringPool.GetOptional(epgId), StringPool.GetOptional(tvgName))
                    {
                        Catchup = catchupMode is not null and not "none" ? new(catchupMode, catchupTemplate, catchupDays ?? 7, correction) : null
                    });
                }
                // Runs after every URL line, whether accepted, duplicate or skipped, so the next
                // entry starts from defaults.
                name = agent = referrer = logo = epgId = tvgName = catchupMode = catchupTemplate = null; catchupDays = null; correction = 0; group = "Ohne Gruppe";
            }
        }
    }

    /// <summary>
    /// Matches key="value" pairs; keys are word characters or hyphens, and values cannot contain
    /// quotes.
    /// </summary>
    [GeneratedRegex(@"([\w-]+)=""([^""]*)""", RegexOptions.CultureInvariant)]
    private static partial Regex AttributePattern();
}
