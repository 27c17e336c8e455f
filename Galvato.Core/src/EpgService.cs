/*
 * Resolves a playlist's EPG address list and loads each source into an EpgIndex, keeping each
 * parsed source in an encrypted binary cache file named from a hash of its address.
 * LoadSourcesAsync normalizes and resolves the list, starts one load per source with a shared
 * single-slot semaphore, turns expected failures into per-source statuses, enforces combined size
 * limits and merges the indexes that loaded. DownloadAsync fetches under a per-source timeout and
 * size cap, parses plain or gzip XMLTV, writes the cache through WriteCacheAsync and returns a
 * preview index. ReadCacheAsync decrypts a cache and rewrites an older XMLTV cache in the binary
 * format.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Galvato.Core;

/// <summary>
/// Validates the configured EPG sources and, on request, appends the German
/// supplement feeds.
/// </summary>
public static class EpgSources
{
    public const string GermanSupplement = "https://epgshare01.online/epgshare01/epg_ripper_DE1.xml.gz";
    public const string GermanAdditionalSupplement = "https://deswird.org/iptv/GuideFull.xml.gz";
    public const string GermanRegionalSupplement = "https://iptv-epg.org/files/epg-de.xml.gz";
    public const string GermanServusSupplement = "https://www.open-epg.com/files/germany4.xml.gz";

    /// <summary>
    /// Returns the addresses validated by Parse, followed by the supplements when requested; the
    /// six-source limit is checked on the configured list only, so up to ten addresses can come
    /// back.
    /// </summary>
    public static string[] Resolve(string[] sources, bool germanSupplement)
    {
        string[] configured = Parse(string.Join('\n', sources));
        if (!germanSupplement)
        {
            return configured;
        }

        // Distinct keeps the first occurrence, so a configured address that matches a supplement
        // apart from letter case is kept once, in its configured spelling and position.
        return configured.Concat([GermanSupplement, GermanAdditionalSupplement, GermanRegionalSupplement, GermanServusSupplement])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static string[] Parse(string text)
    {
        string[] values = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var result = new List<string>();
        foreach (string value in values)
        {
            // A single invalid line rejects the whole list; Uri lowercases the scheme, so "HTTPS"
            // also passes.
            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https"))
            {
                throw new InvalidDataException("Für jede EPG-Quelle eine gültige HTTP- oder HTTPS-Adresse eingeben.");
            }

            // Duplicates are compared after AbsoluteUri normalization, so addresses differing only
            // in host case or an explicit default port collapse into one.
            if (!result.Contains(uri.AbsoluteUri, StringComparer.Ordinal))
            {
                result.Add(uri.AbsoluteUri);
            }
        }

        // The limit counts distinct addresses; empty text yields an empty array, which
        // LoadSourcesAsync then rejects.
        if (result.Count > 6)
        {
            throw new InvalidDataException("Maximal sechs EPG-Quellen pro Playlist möglich.");
        }

        return [.. result];
    }
}

/// <summary>Load outcome of one configured source (Position = index in the configured array).</summary>
public sealed record EpgSourceStatus(int Position, bool Available, bool Cached, DateTimeOffset? UpdatedUtc, string? Error, string Source, int Stations, int Programs);

public sealed record EpgLoadResult(EpgIndex Index, EpgSourceStatus[] Sources);

/// <summary>Downloads EPG files and stores a compact, protected cache.</summary>
public sealed partial class EpgService(string directory)
{
    private const long MaximumDownloadBytes = 256L * 1024 * 1024;

    private readonly string _directory = directory;

    /// <summary>
    /// The cache file name is the 64-character hex SHA-256 of the normalized address plus ".dat",
    /// so the same address maps to the same file.
    /// </summary>
    private string CachePath(string source)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(new Uri(source).AbsoluteUri));
        return Path.Combine(_directory, Convert.ToHexString(hash) + ".dat");
    }

    public TimeSpan SourceTimeout { get; init; } = TimeSpan.FromMinutes(5);

    /// <param name="sources">XMLTV or gzip-compressed XMLTV sources, one HTTP or HTTPS address each.</param>
    public async Task<EpgLoadResult> LoadSourcesAsync(string[] sources, bool refresh, IProgress<EpgProgress>? progress, CancellationToken token, bool germanSupplement = false)
    {
        // The caller's list is kept, each line normalized as Resolve normalizes it, so a source
        // can be reported by its position there rather than in the resolved list.
        string[] configured = [.. sources.Select(source => Uri.TryCreate(source.Trim(), UriKind.Absolute, out Uri? uri) ? uri.AbsoluteUri : source)];
        // Resolution can add supplement addresses that are absent from configured; Array.IndexOf
        // then gives them a status Position of -1.
        sources = EpgSources.Resolve(sources, germanSupplement);
        if (sources.Length == 0)
        {
            throw new InvalidDataException("Keine EPG-Quelle eingerichtet.");
        }

        using var downloads = new SemaphoreSlim(1);
        // Sources are started together; the downloads gate still serializes
        // the actual fetches.
        (EpgIndex? Index, EpgSourceStatus Status)[] results = await Task.WhenAll(Enumerable.Range(0, sources.Length).Select(async i =>
        {
            try
            {
                // Loaded and failed sources are both looked up in the caller's list.
                EpgIndex index = await LoadAsync(sources[i], refresh, progress, token, downloads).ConfigureAwait(false);
                return (index, new EpgSourceStatus(Array.IndexOf(configured, sources[i]), true, true, null, null, sources[i], index.Data.Stations.Length, index.Data.Programmes.Length));
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates out of WhenAll and ends the whole load instead of being
                // recorded as a failed source.
                throw;
            }
            catch (Exception exception) when (exception is InvalidDataException or HttpRequestException or IOException or UnauthorizedAccessException or XmlException)
            {
                int position = Array.IndexOf(configured, sources[i]);
                // A failed source still reports the write time of an earlier cache file if one
                // exists, and Cached is true exactly in that case.
                DateTimeOffset? updated = File.Exists(CachePath(sources[i])) ? File.GetLastWriteTimeUtc(CachePath(sources[i])) : null;
                return (default(EpgIndex), new EpgSourceStatus(position, false, updated != null, updated, exception.Message, sources[i], 0, 0));
            }
        }));

        List<EpgIndex> loaded = results.Select(static result => result.Index).OfType<EpgIndex>().ToList();
        EpgSourceStatus[] statuses = results.Select(static result => result.Status).ToArray();
        // Totals are summed as long over loaded sources only; above 3,000,000 programmes or
        // 400,000 stations the result is rejected rather than merged.
        if (loaded.Sum(static index => (long)index.Data.Programmes.Length) > 3_000_000 ||
            loaded.Sum(static index => (long)index.Data.Stations.Length) > 400_000)
        {
            throw new InvalidDataException("Die kombinierten EPG-Quellen enthalten zu viele Einträge.");
        }

        if (loaded.Count == 0)
        {
            throw new InvalidDataException("Keine EPG-Quelle erreichbar. Vorhandene Programmdaten bleiben erhalten.");
        }

        token.ThrowIfCancellationRequested();
        return new EpgLoadResult(loaded.Count == 1 ? loaded[0] : EpgIndex.Merge(loaded), statuses);
    }

    private static async Task<EpgIndex> ReadCacheAsync(string path, IProgress<EpgProgress>? progress, CancellationToken token)
    {
        byte[] encrypted = await File.ReadAllBytesAsync(path, token);
        // Decryption and decoding run on the thread pool; the finally below wipes the decrypted
        // bytes whether the method returns or throws.
        byte[] bytes = await Task.Run(() => ProtectedPayload.Unprotect(encrypted), token);
        try
        {
            if (EpgBinary.IsBinary(bytes))
            {
                EpgData data = await Task.Run(() => EpgBinary.Read(bytes, DateTimeOffset.UtcNow), token);
                progress?.Report(new EpgProgress(encrypted.Length, data.Stations.Length, data.TotalProgrammes, "EPG geladen"));
                return new EpgIndex(data);
            }

            // An older cache holds the XMLTV document itself: read it and
            // rewrite it in the binary format, keeping its age.
            using var cached = new MemoryStream(bytes);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The first two bytes 0x1f 0x8b are the gzip signature and tell the reader to
            // decompress.
            EpgData legacy = await EpgReader.ReadAsync(cached, bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b, now, progress, token, EpgReader.CachedPreviewDays);
            try
            {
                // The write time is restored after the rewrite so the cache still shows when its
                // data was downloaded, which LoadSourcesAsync reports for failed sources.
                DateTime modified = File.GetLastWriteTimeUtc(path);
                await WriteCacheAsync(path, legacy, token);
                File.SetLastWriteTimeUtc(path, modified);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The older cache stays usable as it is.
            }

            // The full legacy data is written back, while the returned index uses
            // EpgBinary.Preview of it at the same now used for parsing.
            return new EpgIndex(EpgBinary.Preview(legacy, now));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private static async Task WriteCacheAsync(string path, EpgData data, CancellationToken token)
    {
        byte[] bytes = await Task.Run(() => EpgBinary.Write(data), token);
        byte[] protectedBytes;
        try
        {
            protectedBytes = await Task.Run(() => ProtectedPayload.Protect(bytes, true), token);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }

        // Writing to a uniquely named temporary file and then moving it over the target leaves the
        // previous cache in place if the write is interrupted, and concurrent writers never share
        // a temporary file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, protectedBytes, token);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Passes null in place of the shared download semaphore that LoadSourcesAsync supplies.
    /// </summary>
    public Task<EpgIndex> LoadAsync(string source, bool refresh, IProgress<EpgProgress>? progress, CancellationToken token) =>
        LoadAsync(source, refresh, progress, token, null);

    private async Task<EpgIndex> DownloadAsync(Uri uri, string cachePath, IProgress<EpgProgress>? progress, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source cancels on either the caller's token or SourceTimeout, and the catch
        // below tells the two apart.
        timeout.CancelAfter(SourceTimeout);
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // A non-success status becomes InvalidDataException, which LoadSourcesAsync records as
            // a failed source.
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidDataException($"EPG-Abruf fehlgeschlagen: HTTP {(int)response.StatusCode}.");
            }

            // The pattern is false when no length is declared, so only a declared oversize body is
            // rejected before reading.
            if (response.Content.Headers.ContentLength is > MaximumDownloadBytes)
            {
                throw new InvalidDataException("Die EPG-Datei ist größer als 256 MB.");
            }

            await using var input = new LimitedReadStream(await response.Content.ReadAsStreamAsync(timeout.Token), MaximumDownloadBytes);
            using var buffer = new MemoryStream();
            byte[] block = new byte[64 * 1024];
            // Progress is reported at most once per 150 ms, with zero station and programme counts
            // while downloading.
            long lastProgress = Environment.TickCount64;
            int read;
            while ((read = await input.ReadAsync(block, timeout.Token)) > 0)
            {
                await buffer.WriteAsync(block.AsMemory(0, read), timeout.Token);
                if (Environment.TickCount64 - lastProgress >= 150)
                {
                    progress?.Report(new EpgProgress(input.BytesRead, 0, 0, "EPG wird heruntergeladen"));
                    lastProgress = Environment.TickCount64;
                }
            }

            byte[] content = buffer.GetBuffer();
            bool gzip = buffer.Length > 2 && content[0] == 0x1f && content[1] == 0x8b;
            buffer.Position = 0;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            EpgData data = await EpgReader.ReadAsync(buffer, gzip, now, progress, timeout.Token, EpgReader.CachedPreviewDays);
            await WriteCacheAsync(cachePath, data, timeout.Token);
            return new EpgIndex(EpgBinary.Preview(data, now));
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached when the linked token fired but the caller's did not, meaning SourceTimeout
            // elapsed; caller cancellation passes through unchanged.
            throw new InvalidDataException("Zeitüberschreitung beim EPG-Abruf.");
        }
        catch (XmlException)
        {
            throw new InvalidDataException("Die Quelle enthält kein gültiges XMLTV-EPG.");
        }
    }

    /// <summary>
    /// Shared by all downloads; the infinite client timeout leaves SourceTimeout as the only
    /// overall limit, while connecting is capped at 15 seconds and transport compression is undone
    /// by the handler.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    })
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };
}
