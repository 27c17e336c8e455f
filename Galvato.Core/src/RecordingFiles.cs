/*
 * Builds an .mp4 file name from a user pattern with a fixed set of placeholders, then creates a
 * unique empty file for it on disk. FileName validates the pattern and fills in channel, programme
 * and the start time as converted by WatchHistory.InBerlin, then sanitizes the result.
 * DayDirectory gives the per-day folder, and ReservePath claims a free path in it by exclusive
 * creation.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Galvato.Core;

/// <summary>Builds recording file names and reserves their paths.</summary>
public static class RecordingFiles
{
    public const string DefaultPattern = "{sender}_{datum}_{uhrzeit}";

    private static readonly Regex Tokens = new(@"\{(sender|datum|uhrzeit|sendung)\}", RegexOptions.CultureInvariant);

    public static void ValidatePattern(string pattern)
    {
        // Known placeholders are removed before the character check, so any brace that remains
        // marks an unknown placeholder such as {foo} and is rejected.
        if (string.IsNullOrWhiteSpace(pattern) || pattern.Length > 160 ||
            Tokens.Replace(pattern, "").Any(c => char.IsControl(c) || "<>:\"/\\|?*{}".Contains(c)))
            throw new InvalidDataException(
                "Dateinamensmuster prüfen. Erlaubte Platzhalter: {sender}, {datum}, {uhrzeit}, {sendung}. Keine Pfadzeichen verwenden.");
    }

    public static string FileName(string pattern, string channel, string programme, DateTimeOffset started)
    {
        ValidatePattern(pattern);
        var local = WatchHistory.InBerlin(started);
        var name = Tokens.Replace(pattern, match => match.Groups[1].Value switch
        {
            "sender" => channel,
            "sendung" => programme,
            "datum" => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => local.ToString("HH-mm-ss", CultureInfo.InvariantCulture)
        });
        // Control characters may arrive in programme metadata. Keep ordinary Unicode.
        name = new(name.Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? '_' : c)
            .Take(140).ToArray());
        // Trimming runs after the 140-character cut, so trailing spaces and dots exposed by
        // truncation are removed too.
        name = name.Trim().TrimEnd('.');
        // A Take boundary may split a non-BMP codepoint before the mp4 extension.
        if (name.Length > 0 && char.IsHighSurrogate(name[^1])) name = name[..^1];
        if (string.IsNullOrWhiteSpace(name)) name = "Aufnahme";
        // Only the part before the first dot is checked against reserved device names, so "nul.tv"
        // becomes "_nul.tv.mp4".
        if (Regex.IsMatch(name.Split('.')[0],
                "^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            name = "_" + name;
        return name + ".mp4";
    }

    /// <summary>The day folder stored inside the configured recording root.</summary>
    public static string DayDirectory(string directory, DateTimeOffset started) =>
        Path.Combine(directory, WatchHistory.InBerlin(started).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>Create the final partial file immediately. No two recordings share a path.</summary>
    public static string ReservePath(string directory, string name)
    {
        if (!Path.IsPathFullyQualified(directory) || Path.GetFileName(name) != name)
            throw new InvalidDataException("Einen vollständigen Aufnahmeordner wählen.");
        Directory.CreateDirectory(directory);
        var stem = Path.GetFileNameWithoutExtension(name);
        // Attempt 0 uses the name itself, and later attempts number from 2: "a.mp4", "a_2.mp4",
        // "a_3.mp4".
        for (var attempt = 0; attempt < 10_000; attempt++)
        {
            var candidate = Path.Combine(directory, attempt == 0 ? name :
                $"{stem}_{attempt + 1}{Path.GetExtension(name)}");
            try
            {
                // CreateNew fails if the file exists, so the check and the creation are one step
                // and two callers do not both get one path; the empty file stays as the
                // reservation.
                File.Open(candidate, FileMode.CreateNew, FileAccess.Write).Dispose();
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate)) { }
        }
        throw new IOException("Kein freier Dateiname im Aufnahmeordner.");
    }
}
