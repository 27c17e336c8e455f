/*
 * Test helpers that give each test an isolated temp directory, a real loopback HTTP server, or an
 * in-process HttpClient handler. LocalServer starts listening in its constructor and accepts
 * connections on a background loop; each connection is read up to the blank line after the
 * headers, recorded in Requests, and then passed with its stream to the test's handler. The
 * handler writes the raw response, usually through Send or SendHead. Dispose cancels the shared
 * token, which ends pending accepts and reads, and then stops the listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Galvato.Core.Tests;

/// <summary>A temporary directory under the system temp path, removed on dispose.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// The directory is created as soon as the instance is constructed, and a GUID in the name
    /// keeps concurrent tests apart.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "galvato-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Delete errors are swallowed so a file still held open by the code under test cannot fail
        // the test during cleanup.
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

public sealed record HttpRequestLine(string Method, string Target, IReadOnlyDictionary<string, string> Headers)
{
    /// <summary>
    /// Drops the query string, so "/a?x=1" gives "/a".
    /// </summary>
    public string Path => Target.Split('?')[0];
}

/// <summary>
/// A minimal HTTP/1.1 server on 127.0.0.1: one request per connection, answered by the test's
/// handler, which writes the raw response to the stream.
/// </summary>
public sealed class LocalServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the operating system choose a free port, and the constructor reads it back from
    /// LocalEndpoint.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly Func<HttpRequestLine, Stream, Task> handler;
    private readonly CancellationTokenSource stop = new();

    public ConcurrentQueue<HttpRequestLine> Requests { get; } = new();
    public string Url { get; }

    public LocalServer(Func<HttpRequestLine, Stream, Task> handler)
    {
        this.handler = handler;
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        // Started without awaiting; the loop runs until Dispose cancels the token.
        _ = AcceptAsync();
    }

    /// <summary>Answers every request through <paramref name="reply"/> with status, body and content type.</summary>
    public static LocalServer Replying(Func<HttpRequestLine, (int Status, byte[] Body, string Type)> reply)
        => new((request, stream) => { var (status, body, type) = reply(request); return Send(stream, status, body, type); });

    public static LocalServer Text(Func<HttpRequestLine, string> body)
        => Replying(request => (200, Encoding.UTF8.GetBytes(body(request)), "text/plain"));

    public static async Task Send(Stream stream, int status, byte[] body, string type = "text/plain", params (string Name, string Value)[] headers)
    {
        await SendHead(stream, status, body.Length, type, headers);
        await stream.WriteAsync(body);
    }

    public static async Task SendHead(Stream stream, int status, long length, string type = "text/plain", params (string Name, string Value)[] headers)
    {
        // The reason phrase is always the word "Status". Connection: close matches the server's
        // one request per connection.
        var head = new StringBuilder($"HTTP/1.1 {status} Status\r\nContent-Type: {type}\r\nContent-Length: {length}\r\nConnection: close\r\n");
        foreach (var (name, value) in headers) head.Append(name).Append(": ").Append(value).Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
        await stream.FlushAsync();
    }

    private async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            // Cancelling the token makes the accept throw, which ends the loop.
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception) { return; }
            // Not awaited, so a slow handler does not hold up later connections.
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                // Reads one byte at a time so that nothing after the header block is consumed.
                // Each byte becomes one char, so this only reads single-byte header text
                // correctly.
                while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await stream.ReadAsync(one, stop.Token) == 1)
                    head.Append((char)one[0]);
                var lines = head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0) return;
                var parts = lines[0].Split(' ');
                var headers = lines.Skip(1).Select(line => line.Split(':', 2))
                    .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
                var request = new HttpRequestLine(parts[0], parts[1], headers);
                // The request is queued before the handler runs, so tests can see it even when the
                // handler throws.
                Requests.Enqueue(request);
                await handler(request, stream);
                await stream.FlushAsync();
            }
            catch (Exception) { }
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}

/// <summary>Answers an HttpClient's requests in process, for classes that call a fixed public address.</summary>
public sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
{
    /// <summary>
    /// Holds every request URI in the order it was sent.
    /// </summary>
    public ConcurrentQueue<Uri> Requests { get; } = new();

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Enqueue(request.RequestUri!);
        // The reply is built synchronously, and the request is recorded before it is built.
        return Task.FromResult(reply(request));
    }
}

/// <summary>Tests that change process-wide Core settings (country aliases, UI language) run alone.</summary>
[CollectionDefinition("Global state", DisableParallelization = true)]
public sealed class GlobalStateCollection;
