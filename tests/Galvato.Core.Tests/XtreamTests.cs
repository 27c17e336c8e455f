/*
 * Tests for XtreamReader against a LocalServer that acts as the provider. The server picks its
 * answer by the request target: live categories, live streams, or otherwise the account JSON. The
 * tests cover catalogue import, reloading through a stored PlaylistSource, the German error
 * messages, and reading account expiry.
 */
using System.Text;

namespace Galvato.Core.Tests;

public class XtreamTests
{
    private const string Account = """{"user_info":{"auth":1,"status":"Active","exp_date":"1893456000","allowed_output_formats":["m3u8"]}}""";
    /// <summary>
    /// One category_id is a string and one is a number, so both forms must map to groups.
    /// </summary>
    private const string Categories = """[{"category_id":"1","category_name":"DE | News"},{"category_id":2,"category_name":"Sport"}]""";
    /// <summary>
    /// Holds a duplicate id ("10" as a string), a non-numeric id, an empty name and a category that
    /// does not exist.
    /// </summary>
    private const string Streams = """
        [{"stream_id":10,"name":"Tagesschau 24","category_id":"1","stream_icon":"http://127.0.0.1:9/t.png","epg_channel_id":"tagesschau24.de","tv_archive":1,"tv_archive_duration":"400"},
         {"stream_id":"10","name":"Duplicate","category_id":"1"},
         {"stream_id":"x1","name":"Bad id"},
         {"stream_id":11,"name":"","category_id":"2","tv_archive":0,"tv_archive_duration":"3"},
         {"stream_id":12,"name":"Orphan","category_id":"99"}]
        """;

    private static LocalServer Provider(string account = Account, string streams = Streams, int status = 200)
        => LocalServer.Replying(request => (status, Encoding.UTF8.GetBytes(
            request.Target.Contains("get_live_categories") ? Categories :
            request.Target.Contains("get_live_streams") ? streams : account), "application/json"));

    [Fact]
    public async Task LiveCatalogueImportBuildsStreamAddressesGroupsAndArchive()
    {
        using var server = Provider();

        // The username is padded and the password contains a space, to test trimming and escaping.
        var playlist = await new XtreamReader().LoadAsync(server.Url + "get.php", " user ", "p w", null, CancellationToken.None);

        // The duplicate and the "x1" entry are dropped. The unnamed stream 11 is named "Sender
        // 11".
        Assert.Equal(["Tagesschau 24", "Sender 11", "Orphan"], playlist.Channels.Select(channel => channel.Name));
        // The unknown category 99 falls back to "Ohne Gruppe".
        Assert.Equal(["DE | News", "Sport", "Ohne Gruppe"], playlist.Channels.Select(channel => channel.Group));
        // The password is escaped in the stream URL ("p w" becomes "p%20w"), and the "get.php"
        // path is replaced.
        Assert.Equal(server.Url + "live/user/p%20w/10.m3u8", playlist.Channels[0].Url);
        Assert.Equal(("tagesschau24.de", "http://127.0.0.1:9/t.png"), (playlist.Channels[0].EpgId, playlist.Channels[0].LogoUrl));
        // An archive duration of 400 is expected to come back as 365.
        Assert.Equal(new CatchupSource("xc", null!, 365), playlist.Channels[0].Catchup);
        Assert.Null(playlist.Channels[1].Catchup);
        // Two entries are left out, but only one is expected to be counted as skipped.
        Assert.Equal(1, playlist.Skipped);
        // The source keeps the base URL and the unescaped password.
        Assert.Equal(new PlaylistSource("xtream", server.Url, "user", "p w"), playlist.Source);
        Assert.All(server.Requests, request => Assert.StartsWith("/player_api.php?username=user&password=p%20w", request.Target));
    }

    [Fact]
    public async Task StoredXtreamSourceReloadsThroughTheReader()
    {
        using var server = Provider();
        // Edit fills in the address and login on an empty xtream source.
        var source = new PlaylistSource("xtream", "").Edit(server.Url, "user", "pw");

        var playlist = await source.LoadAsync(new Progress<ImportProgress>(), CancellationToken.None);

        Assert.Equal(3, playlist.Channels.Length);
        Assert.Equal(source, playlist.Source);
    }

    [Theory]
    [InlineData("""{"user_info":{"auth":0}}""", 200, "Anmeldung fehlgeschlagen")]
    [InlineData("""{"user_info":{"auth":1,"status":"Expired"}}""", 200, "abgelaufen")]
    [InlineData("""{"user_info":{"auth":1,"status":"Banned"}}""", 200, "nicht aktiv")]
    [InlineData("""{"error":"nope"}""", 200, "keine Xtream-Kontodaten")]
    [InlineData("<html>", 200, "keine gültigen Katalogdaten")]
    [InlineData(Account, 403, "abgelehnt")]
    [InlineData(Account, 500, "HTTP 500")]
    public async Task ImportRefusesBadAccountsAndAnswers(string account, int status, string message)
    {
        using var server = Provider(account, status: status);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new XtreamReader().LoadAsync(server.Url, "user", "pw", null, CancellationToken.None));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task ImportRefusesAnEmptyCatalogue()
    {
        // The only stream has a non-numeric id, so no channels remain.
        using var server = Provider(streams: """[{"stream_id":"abc"}]""");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new XtreamReader().LoadAsync(server.Url, "user", "pw", null, CancellationToken.None));

        Assert.Contains("keine Live-TV-Sender", error.Message);
    }

    [Theory]
    [InlineData("""{"user_info":{"auth":"1","status":"Expired","exp_date":"1700000000"}}""", 1700000000L, false, "Expired")]
    [InlineData("""{"user_info":{"auth":true,"status":"Active","exp_date":null}}""", null, true, "Active")]
    [InlineData("""{"user_info":{"auth":1,"exp_date":"soon"}}""", null, false, "")]
    public async Task AccountReadsExpiryEvenForExpiredAccounts(string account, long? expires, bool unlimited, string status)
    {
        using var server = Provider(account);

        var info = await new XtreamReader().LoadAccountAsync(server.Url + "player_api.php", "user", "pw", CancellationToken.None);

        Assert.Equal(new XtreamAccountInfo(expires is { } seconds ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null, unlimited, status), info);
    }

    [Fact]
    public async Task AccountRefusesAFailedLogin()
    {
        using var server = Provider("""{"user_info":{"auth":0}}""");

        await Assert.ThrowsAsync<InvalidDataException>(() => new XtreamReader().LoadAccountAsync(server.Url, "user", "pw", CancellationToken.None));
    }
}
