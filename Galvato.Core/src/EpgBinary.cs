/*
 * Serializes an EPG data set into a compact binary cache and reads it back, with a rolling date
 * window applied on load. Write emits a header, the station list, a table of distinct strings and
 * then fixed-width programme rows that refer to that table by index. Read accepts format versions
 * 1 to 3 and checks every count, index and date before using it, throwing InvalidDataException
 * when one is out of range. Preview trims an already loaded data set to the same forward window.
 */
using System.Text;
namespace Galvato.Core;

public static class EpgBinary
{
    // Version history: v1 stored descriptions inline; v2 stores them in the
    // shared string table; v3 adds programme artwork.
    private const int Version = 3;
    private static ReadOnlySpan<byte> Magic => "STVE"u8;
    /// <summary>
    /// Only the magic prefix is checked here, and more than 8 bytes are required; the version is
    /// checked later in Read.
    /// </summary>
    public static bool IsBinary(ReadOnlySpan<byte> data) => data.Length > 8 && data[..4].SequenceEqual(Magic);

    public static byte[] Write(EpgData data)
    {
        using var memory = new MemoryStream(); using var writer = new BinaryWriter(memory, Encoding.UTF8, true);
        // Header order is magic, Int32 version, Int32 total, a flag and an optional latest-stop
        // date; Read consumes the fields in exactly this order.
        writer.Write(Magic); writer.Write(Version); writer.Write(data.TotalProgrammes); writer.Write(data.LatestStop is not null);
        if (data.LatestStop is { } latest) WriteDate(writer, latest);
        writer.Write(data.Stations.Length);
        foreach (var station in data.Stations)
        {
            writer.Write(station.Id); writer.Write(station.Names.Length);
            foreach (var name in station.Names) writer.Write(name);
            WriteOptional(writer, station.LogoUrl);
        }
        // A weekly cache repeats IDs and description strings many times;
        // store each distinct value once.
        var table = new Dictionary<string, int>(StringComparer.Ordinal);
        var strings = new List<string>();
        // The first occurrence of a value takes the next free index, so channel IDs "a", "b", "a"
        // encode as 0, 1, 0.
        int Intern(string value)
        {
            if (!table.TryGetValue(value, out var index)) { index = strings.Count; table[value] = index; strings.Add(value); }
            return index;
        }
        // Absent descriptions and icons are encoded as -1 so that they never collide with a table
        // index.
        var encoded = new (int Id, int Title, int Description, int Icon)[data.Programmes.Length];
        for (var i = 0; i < encoded.Length; i++)
            encoded[i] = (Intern(data.Programmes[i].ChannelId), Intern(data.Programmes[i].Title),
                data.Programmes[i].Description is { } d ? Intern(d) : -1, data.Programmes[i].IconUrl is { } icon ? Intern(icon) : -1);
        // The whole table is written before any programme row so that the reader can resolve
        // indices while streaming the rows.
        writer.Write(strings.Count);
        foreach (var value in strings) writer.Write(value);
        writer.Write(data.Programmes.Length);
        for (var i = 0; i < encoded.Length; i++)
        {
            var programme = data.Programmes[i];
            // Each row is ID index, title index, start, stop, description index and icon index,
            // matching the v3 branch of Read.
            writer.Write(encoded[i].Id); writer.Write(encoded[i].Title); WriteDate(writer, programme.Start); WriteDate(writer, programme.Stop); writer.Write(encoded[i].Description); writer.Write(encoded[i].Icon);
        }
        return memory.ToArray();
    }

    public static EpgData Read(byte[] bytes, DateTimeOffset now)
    {
        using var reader = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8);
        if (!reader.ReadBytes(4).AsSpan().SequenceEqual(Magic)) throw new InvalidDataException("Unbekanntes EPG-Cacheformat.");
        // Versions 1 and 2 stay readable; all three versions share the header, station and
        // string-table layout.
        var version = reader.ReadInt32(); if (version is not 1 and not 2 and not Version) throw new InvalidDataException("Unbekanntes EPG-Cacheformat.");
        var total = reader.ReadInt32(); DateTimeOffset? latest = reader.ReadBoolean() ? ReadDate(reader) : null;
        // Each Count caps the length before allocating, so a corrupt length cannot request a huge
        // array.
        var stations = new EpgStation[Count(reader, 200_000)];
        for (var i = 0; i < stations.Length; i++)
        {
            var id = reader.ReadString(); var names = new string[Count(reader, 10000)];
            for (var n = 0; n < names.Length; n++) names[n] = reader.ReadString();
            stations[i] = new EpgStation(id, names, ReadOptional(reader));
        }
        var stringCount = Count(reader, 10_000_000);
        var strings = new string[stringCount];
        for (var i = 0; i < stringCount; i++) strings[i] = reader.ReadString();
        var programmeCount = Count(reader, 3_000_000);
        // v1 stored a fresh string for every description; interning keeps the
        // retained heap at the number of distinct descriptions instead of one
        // per programme.
        Dictionary<string, string>? descriptions = version == 1 ? new(StringComparer.Ordinal) : null;
        var programmes = new List<EpgProgramme>(programmeCount);
        for (var i = 0; i < programmeCount; i++)
        {
            var channel = Lookup(strings, reader.ReadInt32()); var title = Lookup(strings, reader.ReadInt32());
            var start = ReadDate(reader); var stop = ReadDate(reader);
            // In v1 the description follows the dates as an inline optional string; later versions
            // store a table index instead.
            string? description; if (version != 1) { var index = reader.ReadInt32(); description = index >= 0 ? Lookup(strings, index) : null; }
            else description = ReadOptional(reader);
            string? icon = null;
            // Only v3 rows carry an icon index; programmes from older caches keep a null IconUrl.
            if (version >= 3) { var index = reader.ReadInt32(); icon = index >= 0 ? Lookup(strings, index) : null; }
            if (descriptions != null && description != null) { if (descriptions.TryGetValue(description, out var existing)) description = existing; else descriptions[description] = description; }
            // Rows outside the window from CachedPreviewDays back to PreviewDays ahead are
            // skipped, but the header's total is returned unchanged rather than recounted.
            if (stop >= now.AddDays(-EpgReader.CachedPreviewDays) && start <= now.AddDays(EpgReader.PreviewDays))
                programmes.Add(new EpgProgramme(channel, start, stop, title, description) { IconUrl = icon });
        }
        return new EpgData(stations, [.. programmes], total, latest);
    }

    public static EpgData Preview(EpgData data, DateTimeOffset now)
    {
        // Unlike Read, only the forward limit is applied here; past programmes are kept.
        var newest = now.AddDays(EpgReader.PreviewDays);
        // The on-disk file remains authoritative; only this deserialized object
        // drops days the UI will never show. `Any` usually proves the common
        // already-bounded cache without a second array.
        if (!data.Programmes.Any(programme => programme.Start > newest)) return data;
        var programmes = Array.FindAll(data.Programmes, programme => programme.Start <= newest);
        return data with { Programmes = programmes };
    }

    /// <summary>
    /// The unsigned cast folds the negative check into one comparison: -1 becomes 4294967295 and
    /// fails the length test.
    /// </summary>
    private static string Lookup(string[] strings, int index) =>
        (uint)index < (uint)strings.Length ? strings[index] : throw new InvalidDataException("Ungültiger EPG-Cache.");

    private static int Count(BinaryReader reader, int maximum)
    {
        var count = reader.ReadInt32(); if (count is < 0 || count > maximum) throw new InvalidDataException("Ungültiger EPG-Cache."); return count;
    }

    /// <summary>
    /// The instant is stored as UTC ticks and the offset separately as whole minutes, so +01:00 is
    /// written as 60.
    /// </summary>
    private static void WriteDate(BinaryWriter writer, DateTimeOffset value) { writer.Write(value.UtcTicks); writer.Write((short)value.Offset.TotalMinutes); }

    // `ToUniversalTime()` uses the host's zone rules, while XMLTV/provider
    // offsets are absolute. Keep persisted values offset-based.
    private static DateTimeOffset ReadDate(BinaryReader reader)
    {
        var ticks = reader.ReadInt64();
        var offset = TimeSpan.FromMinutes(reader.ReadInt16());
        // Offsets beyond 14 hours and ticks outside the DateTime range are rejected before
        // constructing the value.
        if (ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks || offset.Duration() > TimeSpan.FromHours(14))
            throw new InvalidDataException("Ungültiger EPG-Cache.");
        // Building at UTC first and then shifting keeps the stored instant, so 60 minutes yields
        // the same moment shown as +01:00.
        return new DateTimeOffset(ticks, TimeSpan.Zero).ToOffset(offset);
    }

    /// <summary>
    /// A bool prefix marks presence, so null and an empty string round-trip as different values.
    /// </summary>
    private static void WriteOptional(BinaryWriter writer, string? value) { writer.Write(value != null); if (value != null) writer.Write(value); }

    private static string? ReadOptional(BinaryReader reader) => reader.ReadBoolean() ? reader.ReadString() : null;
}
