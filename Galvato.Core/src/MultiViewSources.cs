/*
 * Hashes each entry's playlist source so entries sharing a connection compare equal, then checks
 * that opening one more view stays within that source's limit; Validate returns a message when the
 * limit is reached and null otherwise.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Collections.Generic;
namespace Galvato.Core {
public static class MultiViewSources {
    /// <summary>
    /// Xtream locations keep only scheme, host, port and path, so a differing query or trailing
    /// slash still gives the same identity; entries without a source hash their own Id instead.
    /// </summary>
    public static string Identity(PlaylistEntry entry) { var source = entry.Playlist.Source; var location = source?.Location.TrimEnd('/'); if (source?.Kind.Equals("xtream", StringComparison.OrdinalIgnoreCase) == true && Uri.TryCreate(location, UriKind.Absolute, out var uri)) location = uri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped).TrimEnd('/'); var value = source is null ? entry.Id : $"{source.Kind.ToLowerInvariant()}\n{location}\n{source.Username}"; return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))); }
    public static string? Validate(PlaylistEntry candidate, IEnumerable<PlaylistEntry> active, MultiViewPreferences preferences) { var activeEntries = active.ToArray(); var id = Identity(candidate); var sameSource = activeEntries.Count(entry => Identity(entry) == id); return sameSource >= preferences.Limit(candidate) ? "Die eingestellte Verbindungsgrenze dieser Playlist ist erreicht. Andere Playlist wählen oder die Grenze in den Multi-View-Einstellungen anpassen." : null; }
}
}
