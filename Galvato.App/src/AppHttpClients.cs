using System.Net;
using System.Net.Http;

namespace Galvato.App;

/// <summary>HTTP clients for stream sources.</summary>
internal static class AppHttpClients
{
    /// <summary>A client of its own that follows at most maxRedirects redirects; the caller disposes it.</summary>
    public static HttpClient CreateRedirecting(TimeSpan timeout, int maxRedirects) => new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = maxRedirects,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = timeout
    }) { Timeout = timeout };
}
