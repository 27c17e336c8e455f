using Galvato.Core;

namespace Galvato.Core.Tests;

public class PlaylistImportTests
{
    [Fact]
    public async Task FileImportReadsChannelsWithTheirAttributes()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".m3u");
        await File.WriteAllTextAsync(path, """
            #EXTM3U url-tvg="http://127.0.0.1:9/guide.xml"
            #EXTINF:-1 tvg-id="das.erste.de" tvg-logo="http://127.0.0.1:9/erste.png" group-title="DE | Vollprogramm",Das Erste HD
            http://127.0.0.1:9/live/erste.ts
            #EXTINF:-1 group-title="DE | Vollprogramm",ZDF
            http://127.0.0.1:9/live/zdf.ts
            """);
        try
        {
            var playlist = await PlaylistReader.FromFileAsync(path, null, CancellationToken.None);

            Assert.Equal(["Das Erste HD", "ZDF"], playlist.Channels.Select(channel => channel.Name));
            Assert.Equal("das.erste.de", playlist.Channels[0].EpgId);
            Assert.Equal("DE | Vollprogramm", playlist.Channels[1].Group);
            Assert.Equal("http://127.0.0.1:9/live/zdf.ts", playlist.Channels[1].Url);
            Assert.Equal("http://127.0.0.1:9/guide.xml", playlist.EpgUrl);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
