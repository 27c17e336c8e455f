/*
 * Stores how a playlist was imported so it can be rebuilt. Edit validates a new location, plus
 * credentials for xtream, into a fresh source of the same kind. LoadAsync dispatches on Kind to
 * the matching reader and passes null credentials as empty strings.
 */
namespace Galvato.Core;

using System.Text.Json.Serialization;

/// <summary>
/// The import source of a stored playlist, kept so it can be loaded again.
/// </summary>
public sealed record PlaylistSource(
    string Kind, [property: JsonConverter(typeof(PrivateStringConverter))] string Location,
    [property: JsonConverter(typeof(PrivateStringConverter))] string? Username = null,
    [property: JsonConverter(typeof(PrivateStringConverter))] string? Password = null)
{
    public PlaylistSource Edit(
        string location, string? username = null, string? password = null)
    {
        // Trimming happens before every kind's check, so surrounding spaces are never stored.
        location = location.Trim();
        if (Kind == "xtream")
        {
            var normalized = XtreamReader.NormalizeHost(location).AbsoluteUri;
            // The username is trimmed, but the password is kept exactly as entered; only an empty
            // password is rejected.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                throw new InvalidDataException("Benutzername und Passwort eingeben.");
            return new PlaylistSource(Kind, normalized, username.Trim(), password);
        }
        if (Kind == "file")
        {
            if (string.IsNullOrWhiteSpace(location)) throw new InvalidDataException(
                "Pfad zur M3U-Datei eingeben.");
            // Relative paths resolve against the current working directory, and any stored
            // credentials are dropped.
            return new PlaylistSource(Kind, Path.GetFullPath(location));
        }
        // An unknown kind falls through to here and gets the same HTTP/HTTPS error as a bad URL.
        if (Kind != "url" || !Uri.TryCreate(location, UriKind.Absolute, out Uri? target) ||
            target.Scheme is not ("http" or "https"))
            throw new InvalidDataException(
                "Eine gültige HTTP- oder HTTPS-Adresse eingeben.");
        return new PlaylistSource(Kind, target.AbsoluteUri);
    }

    /// <summary>Load this source again, doing the same work as the original import.</summary>
    public Task<Playlist> LoadAsync(IProgress<ImportProgress> progress, CancellationToken token) =>
        Kind switch
        {
            "file" => PlaylistReader.FromFileAsync(Location, progress, token),
            "url" => PlaylistReader.FromUrlAsync(Location, progress, token),
            "xtream" => new XtreamReader().LoadAsync(Location, Username ?? "", Password ?? "", progress, token),
            _ => throw new InvalidDataException(
                "Für diese Playlist ist keine Quelle gespeichert. Bitte erneut importieren.")
        };
}
