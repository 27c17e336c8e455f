/*
 * Describes a provider's catch-up archive and turns an EPG programme into a one-off playable
 * Channel that points at the archive. Available accepts only programmes that have fully ended,
 * have positive length and started within Days, with Days clamped to 1–365. Playable re-checks
 * this and applies the hour correction. It then builds a mode-specific address, fills in time
 * placeholders and accepts only absolute HTTP or HTTPS results.
 */
namespace Galvato.Core;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

public sealed record CatchupSource(string Mode,
    [property: JsonConverter(typeof(PrivateStringConverter))] string Template, int Days,
    double CorrectionHours = 0)
{
    public bool Available(EpgProgramme programme, DateTimeOffset now) =>
        Mode is "xc" or "shift" or "append" or "default" or "vod" && Days > 0 &&
        double.IsFinite(CorrectionHours) && programme.Start < now && programme.Stop <= now &&
        programme.Stop > programme.Start && programme.Start >= now.AddDays(
            -Math.Clamp(Days, 1, 365));

    /// <summary>Builds a temporary, policy-checked archive stream without changing Channel's
    /// serialized shape. The channel decides the endpoint/token placement; only validated URL
    /// values and UTC placeholders are filled in, so provider credentials remain untouched.</summary>
    public Channel Playable(Channel channel, EpgProgramme programme, DateTimeOffset now)
    {
        if (!Available(programme, now)) throw new InvalidDataException(
            "Diese Sendung liegt außerhalb des verfügbaren Archivs.");
        // The correction is limited to ±24 hours and shifts both ends equally, so it never changes
        // the duration; the duration is rounded up to whole seconds.
        DateTimeOffset start = programme.Start.ToUniversalTime().AddHours(
            Math.Clamp(CorrectionHours, -24, 24));
        DateTimeOffset end = programme.Stop.ToUniversalTime().AddHours(
            Math.Clamp(CorrectionHours, -24, 24));
        long duration = (long)Math.Ceiling((end - start).TotalSeconds);
        string location = Template ?? "";
        if (Mode == "xc")
        {
            var uri = new Uri(channel.Url);
            string[] parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int live = Array.IndexOf(parts, "live");
            // With a live segment, the three segments after it are used; otherwise the last three
            // are used, so /u/p/123.ts gives u, p and 123.ts. Any other segment count is rejected.
            int first = live >= 0 ? live + 1 : parts.Length - 3;
            if (first < 0 || parts.Length != first + 3) throw new InvalidDataException(
                "Das Xtream-Archivformat dieses Senders wird nicht erkannt.");
            // Segments before live become the base path. The trailing slash makes the relative
            // timeshift path append to it rather than replace its last segment.
            string prefix = "/" + string.Join('/', parts.Take(Math.Max(0, live))) + (live > 0 ? "/" : "");
            Uri origin = new UriBuilder(uri) { Path = prefix, Query = "", Fragment = "" }.Uri;
            string name = Path.GetFileNameWithoutExtension(parts[first + 2]),
                extension = Path.GetExtension(parts[first + 2]);
            // Any other extension, or none, falls back to .ts.
            if (extension is not (".ts" or ".m3u8")) extension = ".ts";
            // Minutes are rounded up, so a 5400-second programme gives 90 and 5430 seconds gives
            // 91. The start is written in UTC as year-month-day:hour-minute.
            location = new Uri(origin, $"timeshift/{parts[first]}/{parts[first + 1]}/{(long)Math.Ceiling(duration / 60.0)}/" +
                $"{start.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture)}/{name}{extension}").AbsoluteUri;
        }
        else if (Mode == "shift")
        {
            // The utc and lutc placeholders are filled below with the start time and the current
            // time as Unix seconds.
            location = channel.Url + (channel.Url.Contains('?') ? "&" : "?") + "utc={utc}&lutc={lutc}";
        }
        else if (Mode == "append")
        {
            // The template is appended to the channel URL, and any placeholders in it are filled
            // below.
            location = channel.Url + location;
        }
        else if (Mode is not ("default" or "vod"))
        {
            throw new InvalidDataException("Das Archivformat dieses Anbieters wird nicht unterstützt.");
        }
        var values = new Dictionary<string, string>
        {
            ["utc"] = start.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            ["start"] = start.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            ["end"] = end.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            ["utcend"] = end.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            ["lutc"] = now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            ["now"] = now.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            ["duration"] = duration.ToString(CultureInfo.InvariantCulture),
            ["Y"] = start.ToString("yyyy", CultureInfo.InvariantCulture),
            ["m"] = start.ToString("MM", CultureInfo.InvariantCulture),
            ["d"] = start.ToString("dd", CultureInfo.InvariantCulture),
            ["H"] = start.ToString("HH", CultureInfo.InvariantCulture),
            ["M"] = start.ToString("mm", CultureInfo.InvariantCulture),
            ["S"] = start.ToString("ss", CultureInfo.InvariantCulture)
        };
        // Both {key} and ${key} forms are replaced. An unknown key throws rather than leaving
        // braces in the address.
        location = Regex.Replace(location, @"\$?\{([^{}]+)\}", match =>
        {
            string key = match.Groups[1].Value;
            if (values.TryGetValue(key, out string? value)) return value;
            string[] split = key.Split(':');
            // duration:N and offset:N divide the programme length, or the seconds from start to
            // now, by N and round up. For example, {duration:60} with 5400 seconds gives 90, and a
            // divisor of zero or below is rejected.
            if (split.Length == 2 && split[0] is "duration" or "offset" &&
                int.TryParse(split[1], out int divisor) && divisor > 0)
                return ((long)Math.Ceiling((split[0] == "duration" ? duration : (now
                    - start).TotalSeconds) / divisor))
                    .ToString(CultureInfo.InvariantCulture);
            throw new InvalidDataException("Das Archiv verwendet einen nicht unterstützten Zeitplatzhalter.");
        });
        if (!Uri.TryCreate(location, UriKind.Absolute, out Uri? target) ||
            target.Scheme is not ("http" or "https"))
            throw new InvalidDataException("Ungültige Archivadresse.");
        // The copy drops catch-up data and variants so the archive plays as a single plain stream,
        // and its name gains the programme title.
        return channel with { Name = channel.Name + " · " + programme.Title, Url = target.AbsoluteUri,
            Catchup = null, Variants = null };
    }
}
