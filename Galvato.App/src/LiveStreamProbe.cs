namespace Galvato.App;

/// <summary>Tells a media stream from an error page or playlist text in the first bytes of a reply.</summary>
internal static class LiveStreamReader
{
    /// <summary>
    /// False for an empty reply and for replies that start, after white space, like text: HTML or
    /// XML ('&lt;'), JSON ('{', '[') or an M3U playlist ('#').
    /// </summary>
    public static bool LooksLikeStream(ReadOnlySpan<byte> start)
    {
        var index = 0;
        while (index < start.Length && start[index] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') index++;
        return index < start.Length && start[index] is not ((byte)'<' or (byte)'{' or (byte)'[' or (byte)'#');
    }
}

/// <summary>
/// Finds MPEG transport stream packets. The format is the packet size: 188 bytes, 192 for M2TS
/// (time code before each packet) or 204 (error correction after each packet).
/// </summary>
internal static class LiveStreamProbe
{
    private const byte Sync = 0x47;
    private static readonly int[] PacketSizes = [188, 192, 204];

    /// <summary>The packet size whose sync bytes line up first, or 0 when none does.</summary>
    public static int DetectFormat(ReadOnlySpan<byte> data)
    {
        foreach (var size in PacketSizes)
            if (FirstSync(data, size) >= 0) return size;
        return 0;
    }

    /// <summary>
    /// Offset of the first sync byte that three packets in a row confirm (or every packet the
    /// data still holds), or -1.
    /// </summary>
    public static int FirstSync(ReadOnlySpan<byte> data, int format)
    {
        if (format <= 0) return -1;
        for (var offset = 0; offset < Math.Min(data.Length, format); offset++)
        {
            if (data[offset] != Sync) continue;
            var confirmed = true;
            for (var packet = 1; packet < 3 && offset + packet * format < data.Length; packet++)
                if (data[offset + packet * format] != Sync) { confirmed = false; break; }
            if (confirmed && offset + format <= data.Length) return offset;
        }
        return -1;
    }
}
