/*
 * Reads MPEG transport stream data in 188-byte packets. TransportStreamOrigin follows the PAT to
 * the PMT and then to the clock PID, and keeps the first PCR base it finds.
 * TransportStreamPrebuffer cuts the stream into segments at each PAT start and marks segments that
 * begin with a video keyframe, or every segment when the stream is audio-only. It unwraps PTS
 * values, trims old segments and returns a Clip that starts at the earliest marked segment. Both
 * classes parse only whole packets counted from the start of each call's data, so a packet split
 * across two calls is never parsed.
 */
namespace Galvato.Core;

public sealed class TransportStreamOrigin
{
    public long? Timestamp { get; private set; }
    /// <summary>
    /// Both stay -1 until the PAT and then the PMT have been seen, so a clock packet that arrives
    /// before them is ignored.
    /// </summary>
    private int pmt = -1, clockPid = -1;
    public void Append(ReadOnlySpan<byte> bytes)
    {
        // Once a PCR has been captured, the value is fixed and later data is ignored.
        if (Timestamp is not null) return;
        for (var i = 0; i + TransportStreamPrebuffer.PacketBytes <= bytes.Length; i += TransportStreamPrebuffer.PacketBytes)
        {
            var packet = bytes.Slice(i, TransportStreamPrebuffer.PacketBytes);
            if (packet[0] != 0x47) continue;
            var pid = ((packet[1] & 0x1F) << 8) | packet[2];
            var mode = (packet[3] >> 4) & 0b11;
            // Adaptation field length must be at least 7, which covers the flags byte and six PCR
            // bytes. Flag 0x10 means a PCR is present.
            if (pid == clockPid && (mode & 0b10) != 0 && packet[4] >= 7 && (packet[5] & 0x10) != 0)
            {
                // Rebuilds the 33-bit PCR base from bytes 6 to 10. The low 9-bit extension is
                // dropped.
                Timestamp = (long)packet[6] << 25 | (long)packet[7] << 17 | (long)packet[8] << 9 | (long)packet[9] << 1 | packet[10] >> 7;
                return;
            }
            var offset = 4 + ((mode & 0b10) != 0 ? 1 + packet[4] : 0);
            if ((mode & 0b01) == 0 || offset >= TransportStreamPrebuffer.PacketBytes || (packet[1] & 0x40) == 0) continue;
            if (pid != 0 && pid != pmt) continue;
            // The pointer field at offset moves the start past any leftover bytes of the previous
            // section.
            var start = offset + 1 + packet[offset];
            // Packets that cannot hold the 12 header bytes read below are skipped.
            if (start + 12 > TransportStreamPrebuffer.PacketBytes) continue;
            var section = packet[start..];
            // 3 plus section_length, capped at what this packet holds. Sections that continue into
            // the next packet are read only as far as this packet goes.
            var visible = Math.Min(section.Length, 3 + (((section[1] & 0x0F) << 8) | section[2]));
            if (pid == 0 && section[0] == 0)
            {
                // Walks 4-byte program entries from byte 8 and stops before the 4-byte CRC. The
                // first entry with a nonzero program number gives the PMT PID. Number 0 is
                // skipped.
                for (var p = 8; p + 4 <= visible - 4; p += 4)
                    if (section[p] != 0 || section[p + 1] != 0) { pmt = ((section[p + 2] & 0x1F) << 8) | section[p + 3]; break; }
            }
            else if (pid == pmt && section[0] == 2) clockPid = ((section[8] & 0x1F) << 8) | section[9];
        }
    }
}

public sealed class TransportStreamPrebuffer
{
    public const int PacketBytes = 188;
    /// <summary>
    /// Ordered oldest first. Each segment begins at a PAT packet with payload_unit_start set.
    /// </summary>
    private readonly LinkedList<Segment> segments = new();
    private readonly Dictionary<int, byte> videoTypes = new();
    /// <summary>
    /// For each video PID, a rolling window of the last bytes seen, so a start code split across
    /// packets is still found.
    /// </summary>
    private readonly Dictionary<int, uint> prefixes = new();
    /// <summary>
    /// Total bytes held in all segments. Used for the 32 MiB cap.
    /// </summary>
    private long size;
    private int pmt = -1;
    public long? LatestTimestamp { get; private set; }
    private bool audioOnly;
    public bool Ready => segments.Any(s => s.Keyframe);
    /// <summary>
    /// First PTS found from the earliest keyframe segment onward. It can come from a later segment
    /// if that one has none.
    /// </summary>
    public long? FirstTimestamp => segments.SkipWhile(s => !s.Keyframe).Select(s => s.FirstTimestamp).FirstOrDefault(t => t is not null);
    public void Clear()
    {
        segments.Clear(); prefixes.Clear(); videoTypes.Clear();
        (size, pmt, audioOnly, LatestTimestamp) = (0, -1, false, null);
    }
    public void Append(byte[] bytes, long at, long? playbackTimestamp = null)
    {
        var unstored = 0;
        for (var i = 0; i + PacketBytes <= bytes.Length; i += PacketBytes)
        {
            var packet = bytes.AsSpan(i, PacketBytes);
            if (packet[0] != 0x47) continue;
            var pid = ((packet[1] & 0x1F) << 8) | packet[2];
            var unit = (packet[1] & 0x40) != 0;
            var mode = (packet[3] >> 4) & 0b11;
            var offset = 4 + ((mode & 0b10) != 0 ? 1 + packet[4] : 0);
            // Bytes before this packet go to the previous segment. If no segment exists yet, Store
            // discards them.
            if (pid == 0 && unit)
            {
                Store(bytes, unstored, i);
                unstored = i;
                // In audio-only streams every segment can start playback, so it is marked as a
                // keyframe at once.
                segments.AddLast(new Segment(at) { Keyframe = audioOnly });
            }
            if ((mode & 0b01) == 0 || offset >= PacketBytes) continue;
            if ((pid == 0 || pid == pmt) && unit)
            {
                var start = offset + 1 + packet[offset];
                if (start + 12 > PacketBytes) continue;
                var section = packet[start..];
                var visible = Math.Min(section.Length, 3 + (((section[1] & 0x0F) << 8) | section[2]));
                if (pid == 0 && section[0] == 0)
                {
                    for (var p = 8; p + 4 <= visible - 4; p += 4)
                        if (section[p] != 0 || section[p + 1] != 0) { pmt = ((section[p + 2] & 0x1F) << 8) | section[p + 3]; break; }
                }
                else if (pid == pmt && section[0] == 2)
                {
                    videoTypes.Clear();
                    var audio = false;
                    // Each elementary-stream entry is 5 bytes plus its ES_info length. The loop
                    // starts after program_info and stops before the CRC.
                    for (var track = 12 + (((section[10] & 0x0F) << 8) | section[11]); track + 5 <= visible - 4; track += 5 + (((section[track + 3] & 0x0F) << 8) | section[track + 4]))
                    {
                        var streamType = section[track]; var trackPid = ((section[track + 1] & 0x1F) << 8) | section[track + 2];
                        // 1 and 2 are MPEG-1/2 video, 27 is H.264 and 36 is HEVC.
                        if ((streamType is 1 or 2 or 27 or 36)) videoTypes[trackPid] = streamType;
                        audio |= streamType is 3 or 4 or 15 or 17 or 129 or 135;
                    }
                    audioOnly = videoTypes.Count == 0 && audio;
                    // The segment already open when the PMT reveals audio-only is marked too.
                    if (audioOnly && segments.Last is { } opened) opened.Value.Keyframe = true;
                }
                continue;
            }
            // A PES start with the PTS flag (0x80 in byte 7) on a video PID, or on any PID when
            // audio-only.
            if (segments.Last is { } current && (videoTypes.ContainsKey(pid) || audioOnly) && unit && offset + 14 <= PacketBytes &&
                packet[offset] == 0 && packet[offset + 1] == 0 && packet[offset + 2] == 1 && (packet[offset + 7] & 0x80) != 0)
            {
                var bits = packet[(offset + 9)..];
                var pts = ((long)(bits[0] & 0x0E) << 29) | ((long)bits[1] << 22) | ((long)(bits[2] & 0xFE) << 14) |
                    ((long)bits[3] << 7) | ((long)bits[4] >> 1);
                if (LatestTimestamp is { } latest)
                {
                    // Shifts the raw 33-bit value into latest's wrap period, then moves it by one
                    // period if it lies more than half a period away. Example: latest 0x1FFFFFF00
                    // and raw 0x100 give 0x100 + 0 = 0x100. That is below latest - 2^32, so the
                    // result becomes 0x200000100.
                    pts += latest / 0x200000000 * 0x200000000;
                    if (pts < latest - 0x100000000) pts += 0x200000000;
                    if (pts > latest + 0x100000000) pts -= 0x200000000;
                }
                current.Value.FirstTimestamp ??= pts;
                LatestTimestamp = Math.Max(LatestTimestamp ?? pts, pts);
            }
            if (!videoTypes.TryGetValue(pid, out var type) || segments.Last is null) continue;
            if (unit && offset + 9 <= PacketBytes && packet[offset] == 0 && packet[offset + 1] == 0 && packet[offset + 2] == 1)
            {
                // Skips the 9 fixed PES header bytes plus the header data length. The window
                // resets so bytes from the old PES cannot form a start code.
                offset += 9 + packet[offset + 8];
                prefixes[pid] = uint.MaxValue;
            }
            var window = prefixes.GetValueOrDefault(pid, uint.MaxValue);
            for (var x = offset; x < PacketBytes; x++)
            {
                var value = packet[x];
                // After 00 00 01, the next byte is tested. H.264 NAL type 5 is IDR. HEVC types 16
                // to 21 are IRAP. 0xB3 is an MPEG-1/2 sequence header.
                if ((window & 0xFFFFFF) == 1 && ((type == 27 && (value & 0x1F) == 5) ||
                    (type == 36 && (value >> 1 & 0x3F) is >= 16 and <= 21) || ((type == 1 || type == 2) && value == 0xB3)))
                    segments.Last.Value.Keyframe = true;
                window = (window << 8) | value;
            }
            prefixes[pid] = window;
        }
        // Trailing bytes, including any partial packet, go to the last segment.
        Store(bytes, unstored, bytes.Length);
        var removable = segments.First;
        // Picks the newest keyframe segment that is at least 10_000 older than at. When
        // playbackTimestamp is given, its PTS must also trail playback by 90_000 ticks, one second
        // at 90 kHz. A null FirstTimestamp fails that test.
        for (var s = segments.First; s is not null; s = s.Next)
            if (s.Value.Keyframe && s.Value.At <= at - 10_000 && (playbackTimestamp is not { } current ||
                s.Value.FirstTimestamp <= current - 90_000)) removable = s;
        // Drops every segment before that one. When size exceeds 32 MiB, removal continues past
        // it, possibly to an empty list.
        while (segments.First is { } first && (first != removable || size > 32 << 20)) { size -= first.Value.Size; segments.RemoveFirst(); }
    }
    private void Store(byte[] bytes, int start, int end)
    {
        if (segments.Last is not { } current || end <= start) return;
        // A call that covers the whole array keeps the caller's array itself rather than a copy.
        var chunk = start == 0 && end == bytes.Length ? bytes : bytes[start..end];
        current.Value.Chunks.Add(chunk); current.Value.Size += chunk.Length; size += chunk.Length;
    }
    public Clip? Snapshot()
    {
        // Returns null until some segment holds a keyframe.
        var start = segments.First; while (start is not null && !start.Value.Keyframe) start = start.Next; if (start is null) return null;
        var chunks = new List<byte[]>(); for (var s = start; s is not null; s = s.Next) chunks.AddRange(s.Value.Chunks);
        return new(start.Value.At, [.. chunks], segments.SkipWhile(s => s != start.Value).Select(s => s.FirstTimestamp).FirstOrDefault(t => t is not null), LatestTimestamp);
    }
    public sealed record Clip(long StartedAt, byte[][] Chunks, long? FirstTimestamp = null, long? LatestTimestamp = null);
    private sealed class Segment(long at)
    {
        public long At { get; } = at; public List<byte[]> Chunks { get; } = []; public long Size { get; set; } public bool Keyframe { get; set; } public long? FirstTimestamp { get; set; }
    }
}

public sealed record GuideChannel(Channel Channel, EpgStation Station, EpgProgramme[] Programmes)
{
    /// <summary>
    /// Both properties call ChannelCountries.Display again on each access and take different items
    /// of its result.
    /// </summary>
    public string DisplayName => ChannelCountries.Display(Channel.Name, Channel.Group).Item2;
    public string CountryCode => ChannelCountries.Display(Channel.Name, Channel.Group).Item1;
}
public sealed record GuideSearchResult(GuideSearchHit[] Hits, bool Truncated);
public sealed record GuideSearchHit(GuideChannel Row, EpgProgramme Programme)
{
    public string ChannelName => Row.DisplayName;
    public string CountryCode => Row.CountryCode;
    /// <summary>
    /// A null Programme or label falls back to the fixed text, which is passed through Loc.T.
    /// </summary>
    public string Label => Loc.T(Programme?.Label ?? "Sender anzeigen");
}
