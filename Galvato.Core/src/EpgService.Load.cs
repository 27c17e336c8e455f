using System.Security.Cryptography;
using System.Xml;

namespace Galvato.Core;

public sealed partial class EpgService
{
    /// <summary>How often the guide is downloaded again; a younger cache stands in for the download.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Loads one source from its cache unless <paramref name="refresh"/> is set or the cache is
    /// missing, unreadable or older than <see cref="RefreshInterval"/>; otherwise downloads it, one
    /// fetch at a time through <paramref name="downloads"/>. The selective German feeds are cut to
    /// their listed stations.
    /// </summary>
    private async Task<EpgIndex> LoadAsync(string source, bool refresh, IProgress<EpgProgress>? progress, CancellationToken token, SemaphoreSlim? downloads)
    {
        string path = CachePath(source);
        EpgIndex? index = null;
        if (!refresh && File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < RefreshInterval)
        {
            try
            {
                index = await ReadCacheAsync(path, progress, token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is CryptographicException or InvalidDataException or IOException or XmlException)
            {
                // An unreadable cache is replaced by a fresh download.
            }
        }

        if (index is null)
        {
            if (downloads is not null) await downloads.WaitAsync(token).ConfigureAwait(false);
            try
            {
                Directory.CreateDirectory(_directory);
                index = await DownloadAsync(new Uri(source), path, progress, token).ConfigureAwait(false);
            }
            finally
            {
                downloads?.Release();
            }
        }

        return GermanEpgSupplement.Select(source, index);
    }
}
