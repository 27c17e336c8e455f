/*
 * Fetches release listings from a web API page by page and keeps only stable releases whose
 * version is above the current one and at or below the target. It returns them newest first, with
 * their notes and publish dates. An empty page ends the paging, while a repeated page or more than
 * 1000 pages counts as an error. Any failure other than caller cancellation becomes a warning, and
 * the results gathered so far are still returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Velopack;

namespace Galvato.App;

/// <summary>
/// Warning is null when loading finished; otherwise it holds a user-facing message next to partial
/// results.
/// </summary>
public sealed record UpdateNotesResult(UpdateReleaseNote[] Releases, string? Warning = null);

public sealed class UpdateReleaseNotes
{
    public const string Endpoint = "https://git.releases.example/api/v1/repos/Administrator/simple-tv-releases/releases";
    /// <summary>
    /// Used when no client is injected; each request is limited to 15 seconds.
    /// </summary>
    private static readonly HttpClient shared = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly HttpClient http;
    public UpdateReleaseNotes(HttpClient? client = null) => http = client ?? shared;
    public async Task<UpdateNotesResult> LoadAsync(string currentVersion, string targetVersion, string? fallback, CancellationToken token = default)
    {
        var current = SemanticVersion.Parse(currentVersion);
        var target = SemanticVersion.Parse(targetVersion);
        var notes = new Dictionary<SemanticVersion, string>();
        var published = new Dictionary<SemanticVersion, DateTimeOffset>();
        string? warning = null;
        // Caps the whole load at 30 seconds while still following the caller's token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        // Holds the raw text of each page seen, so a page that repeats an earlier one raises an
        // error and ends the loop.
        var pages = new HashSet<string>();
        try
        {
            for (var page = 1; ; page++)
            {
                using var response = await http.GetAsync($"{Endpoint}?limit=50&page={page}", deadline.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var content = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
                using var document = await JsonDocument.ParseAsync(content, cancellationToken: deadline.Token).ConfigureAwait(false);
                var items = document.RootElement;
                if (items.ValueKind != JsonValueKind.Array) throw new InvalidDataException();
                // An empty array marks the end of the listing.
                if (items.GetArrayLength() == 0) break;
                if (!pages.Add(items.GetRawText())) throw new InvalidDataException();
                foreach (var item in items.EnumerateArray())
                {
                    if (item.TryGetProperty("draft", out var d) && d.ValueKind == JsonValueKind.True) continue;
                    if (item.TryGetProperty("prerelease", out var pre) && pre.ValueKind == JsonValueKind.True) continue;
                    // A leading v is stripped, so "v1.2.3" parses as 1.2.3.
                    var tag = item.TryGetProperty("tag_name", out var value) ? value.GetString()?.Trim().TrimStart('v', 'V') : null;
                    // Versions with a prerelease suffix are skipped.
                    if (!SemanticVersion.TryParse(tag, out var version) || version.ToString().Contains('-')) continue;
                    // Lower bound exclusive, upper inclusive: with current 1.0.0 and target 1.2.0,
                    // only 1.1.0 and 1.2.0 are kept.
                    if (version <= current || version > target) continue;
                    if (!published.ContainsKey(version) && item.TryGetProperty("published_at", out var date) && date.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(date.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp)) published[version] = stamp;
                    var body = item.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : null;
                    // When a tag appears more than once, the first non-blank body wins.
                    if (!notes.TryGetValue(version, out var existing) || string.IsNullOrWhiteSpace(existing)) notes[version] = body?.Trim() ?? "";
                }
                if (page >= 1000) throw new InvalidDataException();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { warning = "Die Änderungsliste konnte nicht vollständig geladen werden. Öffne den Dialog später erneut, um es noch einmal zu versuchen."; }
        // The target always gets an entry, using the fallback text when the API gave no usable
        // notes.
        if (target > current && (!notes.TryGetValue(target, out var selected) || string.IsNullOrWhiteSpace(selected))) notes[target] = fallback?.Trim() ?? "";
        // Blank notes become placeholder text, and the date is null when none parsed.
        return new(notes.OrderByDescending(pair => pair.Key).Select(pair => new UpdateReleaseNote(pair.Key.ToString(), string.IsNullOrWhiteSpace(pair.Value) ? "Für diese Version sind keine Änderungsnotizen verfügbar." : pair.Value,
            published.TryGetValue(pair.Key, out var date) ? date : null)).ToArray(), warning);
    }
}
