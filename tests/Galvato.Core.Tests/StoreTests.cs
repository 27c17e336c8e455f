/*
 * Tests persistence of the library state. The full state must come back from PrivateJsonStore
 * intact, older single-playlist state must migrate into entries, and unreadable or older files
 * must be handled on load. ProtectedPayload is checked for compression and for detecting any
 * change. EncryptedBackup is checked for password-bound round trips and for refusing content of
 * the wrong type. State builds one rich LibraryState that several tests reuse, freshly built on
 * every call.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galvato.Core.Tests;

public class StoreTests
{
    /// <summary>
    /// Sets a user agent, logo, guide id and catch-up, so that each of these optional channel
    /// fields must survive serialization.
    /// </summary>
    private static readonly Channel Zdf = new("ZDF", "DE | Vollprogramm", "http://127.0.0.1:9/live/u/p/1.ts", "Agent", null, "http://127.0.0.1:9/z.png", "zdf.de")
    {
        Catchup = new CatchupSource("xc", null!, 7),
    };

    private static LibraryState State()
    {
        // The password's surrounding spaces must survive, as the later Source comparison checks.
        var playlist = new Playlist([Zdf], "Main", 1, new PlaylistSource("xtream", "http://127.0.0.1:9/", "u", " p "), "http://127.0.0.1:9/guide.xml");
        // The second mapping key mixes a non-ASCII path, a query string and 300 extra characters,
        // and its value holds quotes and an umlaut. This exercises escaping and long keys.
        var entry = new PlaylistEntry("main", "Main", playlist, [Zdf.Url], null!, new Dictionary<string, string> { [Zdf.Url] = "zdf.de", ["http://127.0.0.1:9/über?a=1&b=" + new string('x', 300)] = "\"quoted\" ü" },
            ["http://127.0.0.1:9/a.xml"], LastRefreshedUtc: new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.FromHours(2)),
            FavoriteGroups: new Dictionary<string, string> { [Zdf.Url] = "Abends" }, PinnedCategories: ["DE | Vollprogramm"],
            PinnedChannels: [new CategoryChannelPin("DE | Vollprogramm", [Zdf.Url])], CategoryNames: new Dictionary<string, string> { ["DE | Vollprogramm"] = "Öffentlich" });
        // The connection limit of 0 stored under an arbitrary key must come back exactly as
        // stored.
        return new LibraryState(null, [], 55, 1500, [entry], "main", PreferredQuality: ChannelQuality.FHD,
            CountryAliases: new Dictionary<string, string> { ["DACH"] = "DE", ["ÖSTERREICH"] = "AT" },
            History: [new WatchHistoryEntry("main", "Main", Zdf, new DateTimeOffset(2024, 5, 1, 6, 0, 0, TimeSpan.Zero))],
            MultiView: new MultiViewPreferences(MultiViewSourceMode.Other, new Dictionary<string, int> { ["abc"] = 0 }), Language: "en");
    }

    [Fact]
    public async Task ApplicationStateRoundTripsThroughTheEncryptedStore()
    {
        using var dir = new TempDir();
        var path = dir.File("library.dat");
        // The state serializes through the generated CoreJsonContext metadata. Loading through a
        // separate instance makes the data come from the file.
        var store = new PrivateJsonStore<LibraryState>(path, true, CoreJsonContext.Default.LibraryState, true);

        await store.SaveAsync(State());
        var loaded = await new PrivateJsonStore<LibraryState>(path, true, CoreJsonContext.Default.LibraryState, true).LoadAsync();

        // Latin1 maps each byte to one character, so this searches the raw file. The loopback
        // address must not appear there in readable form.
        Assert.True(ProtectedPayload.IsCompact(await File.ReadAllBytesAsync(path)));
        Assert.DoesNotContain("127.0.0.1", Encoding.Latin1.GetString(await File.ReadAllBytesAsync(path)));
        var expected = State();
        // Record equality compares array and dictionary members by reference, so the state is
        // compared piece by piece instead of as a whole.
        var entry = Assert.Single(loaded!.GetPlaylists());
        var original = expected.Playlists![0];
        Assert.Equal((expected.Volume, expected.CacheMs, expected.ActiveId, expected.PreferredQuality, expected.Language), (loaded.Volume, loaded.CacheMs, loaded.ActiveId, loaded.PreferredQuality, loaded.Language));
        Assert.Equal(expected.CountryAliases, loaded.CountryAliases);
        Assert.Equal(original.EpgMappings, entry.EpgMappings);
        Assert.Equal(original.FavoriteGroups, entry.FavoriteGroups);
        Assert.Equal(original.CategoryNames, entry.CategoryNames);
        Assert.Equal(original.Playlist.Channels, entry.Playlist.Channels);
        Assert.Equal((original.Playlist.Source, original.Playlist.EpgUrl), (entry.Playlist.Source, entry.Playlist.EpgUrl));
        // Default tuple equality would compare the three arrays by reference, so SequenceComparer
        // compares them element by element.
        Assert.Equal((original.Favorites, original.EpgUrls, original.PinnedCategories), (entry.Favorites, entry.EpgUrls, entry.PinnedCategories), new SequenceComparer());
        Assert.Equal(original.PinnedChannels![0].Urls, entry.PinnedChannels![0].Urls);
        // DateTimeOffset equality compares instants, so this passes even if the +02:00 offset is
        // not kept.
        Assert.Equal(original.LastRefreshedUtc, entry.LastRefreshedUtc);
        Assert.Equal(expected.History![0], loaded.History![0]);
        Assert.Equal(expected.MultiView!.ConnectionLimits, loaded.MultiView!.ConnectionLimits);
        Assert.Equal(MultiViewSourceMode.Other, loaded.MultiView.SourceMode);
    }

    private sealed class SequenceComparer : IEqualityComparer<(string[], string[], string[])>
    {
        public bool Equals((string[], string[], string[]) x, (string[], string[], string[]) y)
            => x.Item1.SequenceEqual(y.Item1) && x.Item2.SequenceEqual(y.Item2) && x.Item3.SequenceEqual(y.Item3);

        /// <summary>
        /// A constant hash puts every tuple in one bucket and leaves the decision to Equals.
        /// </summary>
        public int GetHashCode((string[], string[], string[]) obj) => 0;
    }

    [Fact]
    public async Task LegacyStateWithOnePlaylistMigratesToEntries()
    {
        using var dir = new TempDir();
        var path = dir.File("library.dat");
        // The state is in the older shape: one top-level Playlist with its own EpgUrl, top-level
        // Favorites, and no Playlists list.
        var json = """
            {"Playlist":{"Channels":[{"Name":"ZDF","Group":"DE","Url":"http://127.0.0.1:9/1"}],"Name":"Old","Skipped":0,"EpgUrl":"http://127.0.0.1:9/old.xml"},
             "Favorites":["http://127.0.0.1:9/1"],"Volume":40,"CacheMs":1000}
            """;
        await File.WriteAllBytesAsync(path, ProtectedPayload.Protect(Encoding.UTF8.GetBytes(json), false));

        var state = await new PrivateJsonStore<LibraryState>(path, false, CoreJsonContext.Default.LibraryState).LoadAsync();

        var entry = Assert.Single(state!.GetPlaylists());
        // Migration wraps the old playlist in a single entry with id default, named after the
        // playlist.
        Assert.Equal(("default", "Old", "ZDF"), (entry.Id, entry.Name, entry.Playlist.Channels[0].Name));
        Assert.Equal(["http://127.0.0.1:9/1"], entry.Favorites);
        Assert.Equal(["http://127.0.0.1:9/old.xml"], entry.GetEpgSources());
        // AutoRefresh and the German supplement default to on for a migrated entry.
        Assert.True(entry.AutoRefresh && entry.GermanEpgSupplement);
        // The playlist's own EpgUrl wins over the fallback address passed to GetPlaylists. Without
        // one, the fallback is used in trimmed form.
        Assert.Equal(["http://127.0.0.1:9/old.xml"], state.GetPlaylists("http://127.0.0.1:9/installer.xml")[0].GetEpgSources());
        Assert.Equal(["http://127.0.0.1:9/installer.xml"], (state with { Playlist = state.Playlist! with { EpgUrl = null! } }).GetPlaylists(" http://127.0.0.1:9/installer.xml ")[0].GetEpgSources());
        // A state without playlists yields no entries, whatever fallback is given.
        Assert.Empty(new LibraryState(null, [], 0, 0).GetPlaylists("http://127.0.0.1:9/x.xml"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnUnreadableStoreIsKeptAsideOnlyWhenAsked(bool keep)
    {
        using var dir = new TempDir();
        var path = dir.File("state.dat");
        // These bytes were never protected, so loading them must throw.
        await File.WriteAllBytesAsync(path, Encoding.UTF8.GetBytes("not protected"));
        var store = new PrivateJsonStore<string[]>(path, keepUnreadable: keep);

        await Assert.ThrowsAsync<CryptographicException>(() => store.LoadAsync());
        // Saving over an unreadable file still works. With two saves, the count below shows that
        // only one corrupt copy is kept.
        await store.SaveAsync(["fresh"]);
        await store.SaveAsync(["again"]);

        Assert.Equal(["again"], (await new PrivateJsonStore<string[]>(path).LoadAsync())!);
        var kept = Directory.GetFiles(dir.Path, "state.dat.corrupt-*");
        Assert.Equal(keep ? 1 : 0, kept.Length);
        // The kept copy holds the original bytes unchanged.
        if (keep) Assert.Equal("not protected", await File.ReadAllTextAsync(kept[0]));
    }

    [Fact]
    public async Task StoresMigrateOlderFilesToTheCompactFormat()
    {
        using var dir = new TempDir();
        var path = dir.File("state.dat");
        // A store without the compact option writes the older format.
        await new PrivateJsonStore<string[]>(path).SaveAsync(["a", "b"]);
        var written = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        // Back-dating the file shows whether the migrating rewrite keeps the last-write time.
        File.SetLastWriteTimeUtc(path, written);
        Assert.False(ProtectedPayload.IsCompact(await File.ReadAllBytesAsync(path)));

        // Loading with compact set rewrites the file in compact form as a side effect.
        Assert.Equal(["a", "b"], (await new PrivateJsonStore<string[]>(path, compact: true).LoadAsync())!);

        Assert.True(ProtectedPayload.IsCompact(await File.ReadAllBytesAsync(path)));
        Assert.Equal(written, File.GetLastWriteTimeUtc(path));
        // A missing file loads as null instead of throwing.
        Assert.Null(await new PrivateJsonStore<string[]>(dir.File("missing.dat")).LoadAsync());
        // No .tmp files are left behind by these writes.
        Assert.Empty(Directory.GetFiles(dir.Path, "*.tmp"));
    }

    [Fact]
    public void ProtectedPayloadsDetectEveryChange()
    {
        // Five hundred repeats of one word compress well, so the compressed form must come out
        // shorter.
        var plain = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Galvato ", 500)));

        var compressed = ProtectedPayload.Protect(plain, true);
        var stored = ProtectedPayload.Protect(plain, false);

        Assert.True(compressed.Length < stored.Length);
        Assert.Equal(plain, ProtectedPayload.Unprotect(compressed));
        Assert.Equal(plain, ProtectedPayload.Unprotect(stored));
        // A single flipped bit near the start, further in, or in the last byte must each be
        // detected.
        foreach (var index in new[] { 5, 20, compressed.Length - 1 })
        {
            var damaged = (byte[])compressed.Clone();
            damaged[index] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => ProtectedPayload.Unprotect(damaged));
        }
        // A payload cut to 40 bytes is refused as well; ThrowsAny accepts derived exception types.
        Assert.ThrowsAny<CryptographicException>(() => ProtectedPayload.Unprotect(compressed[..40]));
    }

    [Fact]
    public async Task BackupsOpenOnlyWithTheirPassword()
    {
        using var dir = new TempDir();
        var path = dir.File("backup.galvato");

        // Reading with the right password must restore the aliases, the mappings and the full
        // channel record.
        await EncryptedBackup.WriteAsync(path, State(), "correct horse");
        var restored = await EncryptedBackup.ReadAsync<LibraryState>(path, "correct horse");

        Assert.Equal(State().CountryAliases, restored.CountryAliases);
        Assert.Equal(State().Playlists![0].EpgMappings, restored.GetPlaylists()[0].EpgMappings);
        Assert.Equal(Zdf, restored.GetPlaylists()[0].Playlist.Channels[0]);
        // A wrong password surfaces as an InvalidDataException whose message names the wrong
        // password, not as a cryptographic exception.
        var wrong = await Assert.ThrowsAsync<InvalidDataException>(() => EncryptedBackup.ReadAsync<LibraryState>(path, "wrong horse"));
        Assert.Contains("Falsches Passwort", wrong.Message);
        // An empty password is refused, and the failed write leaves the directory holding just the
        // earlier backup.
        await Assert.ThrowsAsync<InvalidDataException>(() => EncryptedBackup.WriteAsync(path, State(), ""));
        Assert.Equal(["backup.galvato"], Directory.GetFiles(dir.Path).Select(Path.GetFileName));

        await File.WriteAllTextAsync(dir.File("other.txt"), new string('x', 100));
        // A file that is no backup, and one too short to hold a backup, are both refused as
        // invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => EncryptedBackup.ReadAsync<LibraryState>(dir.File("other.txt"), "correct horse"));
        await File.WriteAllTextAsync(dir.File("short.txt"), "SimpleTVBackup1\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => EncryptedBackup.ReadAsync<LibraryState>(dir.File("short.txt"), "correct horse"));
    }

    [Fact]
    public async Task BackupContentThatIsNotTheExpectedTypeIsRefused()
    {
        using var dir = new TempDir();
        var path = dir.File("backup.galvato");
        // An int array is a valid backup payload in itself; only reading it as LibraryState must
        // fail.
        await EncryptedBackup.WriteAsync(path, new[] { 1, 2, 3 }, "pw");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => EncryptedBackup.ReadAsync<LibraryState>(path, "pw"));

        Assert.Contains("Ungültiger Inhalt", error.Message);
        // Reading the same file as JsonElement succeeds, so the refusal comes from the content
        // type and not from decryption.
        Assert.Equal(JsonValueKind.Array, (await EncryptedBackup.ReadAsync<JsonElement>(path, "pw")).ValueKind);
    }
}
