using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Galvato.Core;

public sealed record EpgData(EpgStation[] Stations, EpgProgramme[] Programmes, int TotalProgrammes, DateTimeOffset? LatestStop);

public sealed record EpgProgress(long Bytes, int Stations, int Programmes, string Stage);

public static class EpgReader
{
    // Broadcaster providers distribute several weeks of program data including reruns and later time shifts.
    // The guide in memory keeps only this many days ahead of now.
    public const int PreviewDays = 7;

    // The cache on disk keeps this many days ahead of now and drops programmes that ended more than this many
    // days ago, so memory scales with actual broadcasts rather than with an entire year of XMLTV history.
    public const int CachedPreviewDays = 14;

    public static Task<EpgData> ReadAsync(
        Stream input,
        bool gzip,
        DateTimeOffset now,
        IProgress<EpgProgress>? progress,
        CancellationToken token,
        int previewDays = PreviewDays)
        => Task.Run(() => Read(input, gzip, now, previewDays, progress, token), token);

    private static EpgData Read(
        Stream input,
        bool gzip,
        DateTimeOffset now,
        int previewDays,
        IProgress<EpgProgress>? progress,
        CancellationToken token)
    {
        // leaveOpen keeps the caller's stream alive after decompression; the caller still owns
        // input.
        using var gz = gzip ? new GZipStream(input, CompressionMode.Decompress, leaveOpen: true) : null;
        // The byte limit counts decompressed bytes, so a small gzip file cannot expand past 1 GiB.
        using var limited = new LimitedReadStream(gz ?? input, 1024L * 1024L * 1024L);
        using var reader = XmlReader.Create(limited, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            MaxCharactersInDocument = 1024L * 1024L * 1024L,
            MaxCharactersFromEntities = 0,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true
        });

        var stations = new List<EpgStation>();
        var programmes = new List<EpgProgramme>();
        // Many EPG providers repeat long descriptions and artwork for series, films and repeats. Interning those
        // values detaches the parser from large provider buffers and collapses duplicate strings without rejecting data.
        var dedupe = new Dictionary<string, string>(StringComparer.Ordinal);
        var channelDedupe = new Dictionary<string, string>(StringComparer.Ordinal);
        var descriptionDedupe = new Dictionary<string, string>(StringComparer.Ordinal);
        var total = 0;
        DateTimeOffset? latestStop = null;
        var lastProgress = Environment.TickCount64;
        // Programmes that ended more than CachedPreviewDays (14) days before now are dropped,
        // independent of previewDays; e.g. with now on the 20th, anything stopping before the 6th
        // is skipped.
        var cutoff = now.AddDays(-CachedPreviewDays);
        var horizon = now.AddDays(previewDays);

        // XmlReader never resolves general entities in this mode, so a provider-supplied EPG cannot turn a tiny
        // payload into an arbitrarily large document by expanding nested entity references into memory.
        reader.Read();
        while (!reader.EOF)
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                reader.Read();
                continue;
            }

            if (reader.LocalName == "channel")
            {
                token.ThrowIfCancellationRequested();
                var id = reader.GetAttribute("id");
                var names = new List<string>();
                string? logo = null;
                ReadChildren(reader, child =>
                {
                    // XMLTV starts child elements on following lines. XmlReader deliberately reports such
                    // indentation as whitespace, so only the expected text node is treated as a display name.
                    if (child.LocalName == "display-name")
                    {
                        names.Add(Text(child));
                    }
                    else if (child.LocalName == "icon")
                    {
                        logo ??= child.GetAttribute("src");
                        child.Skip();
                    }
                    else
                    {
                        child.Skip();
                    }
                });
                // ReadChildren stops on the channel's end tag, so this read moves past it.
                reader.Read();
                // Channels without an id are read fully but not kept; the 200,000 limit counts
                // only kept channels.
                if (!string.IsNullOrWhiteSpace(id)) stations.Add(new EpgStation(id, [.. names], logo));
                if (stations.Count > 200_000) throw new InvalidDataException("Die EPG-Datei enthält zu viele Sender.");
            }
            else if (reader.LocalName == "programme")
            {
                // total counts every programme element, including those later skipped for bad
                // dates, missing titles or the window, so the limit applies to file size rather
                // than kept entries.
                if (++total > 3_000_000) throw new InvalidDataException("Die EPG-Datei enthält zu viele Programmeinträge.");
                var channel = reader.GetAttribute("channel");
                if (!TryDate(reader.GetAttribute("start"), out var start) ||
                    !TryDate(reader.GetAttribute("stop"), out var stop) ||
                    channel is null ||
                    stop <= start)
                {
                    reader.Skip();
                    continue;
                }

                // latestStop is updated before the window check, so it reflects the newest
                // broadcast in the file even when that broadcast lies beyond the horizon and is
                // not kept.
                if (latestStop is null || stop > latestStop.Value) latestStop = stop;
                if (stop < cutoff || start > horizon)
                {
                    reader.Skip();
                    continue;
                }

                string? title = null, description = null, icon = null;
                ReadChildren(reader, child =>
                {
                    if (child.LocalName == "title" && title is null) title = Text(child);
                    else if (child.LocalName == "desc" && description is null) description = Text(child);
                    else if (child.LocalName == "icon")
                    {
                        icon ??= child.GetAttribute("src");
                        child.Skip();
                    }
                    else child.Skip();
                });
                // Same as for channels: step past the programme's end tag.
                reader.Read();

                // Entries with no usable title are dropped after they have been counted in total.
                if (string.IsNullOrWhiteSpace(title)) continue;
                // Titles are cut to 512 characters before deduplication, so titles sharing the
                // same first 512 characters share one instance.
                title = title[..Math.Min(title.Length, 512)];
                if (!dedupe.TryGetValue(title, out var sharedTitle)) dedupe[title] = sharedTitle = title;
                if (!channelDedupe.TryGetValue(channel, out var sharedChannel)) channelDedupe[channel] = sharedChannel = channel;
                if (description is not null)
                {
                    // Descriptions are cut to 4000 characters before they are deduplicated.
                    description = description[..Math.Min(description.Length, 4000)];
                    if (!descriptionDedupe.TryGetValue(description, out var sharedDescription)) descriptionDedupe[description] = sharedDescription = description;
                    description = sharedDescription;
                }
                programmes.Add(new EpgProgramme(sharedChannel, start, stop, sharedTitle, description)
                {
                    IconUrl = icon is { Length: <= 4096 } ? icon : null
                });
                // Cancellation is checked once every 1024 counted programmes to keep the per-entry
                // cost low; skipped entries do not reach this check.
                if ((total & 1023) == 0) token.ThrowIfCancellationRequested();
            }
            else
            {
                reader.Read();
                continue;
            }

            // Progress is sent at most about every 150 ms, measured after each channel or kept
            // programme.
            if (Environment.TickCount64 - lastProgress >= 150)
            {
                progress?.Report(new EpgProgress(limited.BytesRead, stations.Count, total, "EPG wird verarbeitet"));
                lastProgress = Environment.TickCount64;
            }
        }

        // A file with programmes but no valid channel is rejected as not being XMLTV.
        if (stations.Count == 0) throw new InvalidDataException("Die Datei enthält keine XMLTV-Sender.");
        progress?.Report(new EpgProgress(limited.BytesRead, stations.Count, total, "EPG geladen"));
        return new EpgData([.. stations], [.. programmes], total, latestStop);
    }

    // The current element owns the reader until it emits EndElement. Processing immediate children this way keeps
    // memory bounded and avoids a second DOM/LINQ pass for inputs that can contain hundreds of thousands of nodes.
    private static void ReadChildren(XmlReader reader, Action<XmlReader> child)
    {
        // An empty element has no end tag, so the caller's following Read already moves past it.
        if (reader.IsEmptyElement) return;
        var depth = reader.Depth;
        reader.Read();
        while (!reader.EOF && reader.Depth > depth)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
            {
                // The callback must leave the reader past the child (via Text or Skip); otherwise
                // this loop would revisit the same node indefinitely.
                child(reader);
                // A child can consume to its EndElement or return at EOF when malformed XML ends early. Only advance
                // from an open child; blindly reading after EOF would throw and mask the parser's normal fallback.
                continue;
            }
            reader.Read();
        }
    }

    private static string Text(XmlReader reader)
    {
        if (reader.IsEmptyElement)
        {
            reader.Read();
            return "";
        }
        var depth = reader.Depth;
        var text = new StringBuilder();
        reader.Read();
        while (!reader.EOF && reader.Depth > depth)
        {
            if (reader.NodeType is XmlNodeType.Text or XmlNodeType.Whitespace or XmlNodeType.CDATA or XmlNodeType.SignificantWhitespace)
                text.Append(reader.Value);
            reader.Read();
        }
        // Only consume the end tag when it belongs to this element; at EOF on truncated input
        // there is nothing left to read.
        if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth) reader.Read();
        return text.ToString();
    }

    public static bool TryDate(string? text, out DateTimeOffset result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The timestamp length picks the format: 14 digits give seconds, 8 digits give midnight.
        // Any other length rejects the value.
        var format = parts[0].Length switch { 14 => "yyyyMMddHHmmss", 12 => "yyyyMMddHHmm", 10 => "yyyyMMddHH", 8 => "yyyyMMdd", _ => "" };
        if (format.Length == 0 || !DateTime.TryParseExact(parts[0], format, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed))
            return false;
        var offset = TimeSpan.Zero;
        // A missing suffix or the literal "UTC" both mean offset zero.
        if (parts.Length > 1 && parts[1] != "UTC")
        {
            // The offset must be exactly sign plus four digits, e.g. "+0130" gives 90 minutes and
            // "-0500" gives -300.
            if (parts[1].Length != 5 || parts[1][0] is not ('+' or '-') ||
                !int.TryParse(parts[1].AsSpan(1, 2), out var h) || !int.TryParse(parts[1].AsSpan(3, 2), out var m) || h > 14 || m > 59)
                return false;
            offset = TimeSpan.FromMinutes((h * 60 + m) * (parts[1][0] == '-' ? -1 : 1));
        }
        // The DateTimeOffset constructor throws when the offset pushes the value outside the
        // representable range, which is reported as a failed parse.
        try
        {
            result = new DateTimeOffset(parsed, offset);
            return true;
        }
        catch (ArgumentException) { return false; }
    }
}
