/*
 * Runs a throwaway HTTP server on a free loopback port for tests. A background loop takes one
 * request at a time, records it, asks the handler for a status and body, and writes the answer
 * back. Session builds server credentials that point at it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BraveRio.Desktop.Tests;

/// <summary>
/// An HTTP server on 127.0.0.1 that answers each request through the test's handler and records
/// what it was sent.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    public sealed record Request(string Method, string PathAndQuery, string? Authorization, string ContentType, byte[] Body)
    {
        public string Text => Encoding.UTF8.GetString(Body);
    }

    private readonly HttpListener listener = new();
    private readonly Func<Request, (int Status, string Body)> handler;

    public LoopbackServer(Func<Request, (int Status, string Body)> handler)
    {
        this.handler = handler;
        // Binding port 0 lets the system choose a free port, which is read and released before
        // HttpListener takes it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    public List<Request> Requests { get; } = new();

    /// <summary>
    /// The session expires one hour from now, so it stays usable for the whole test run.
    /// </summary>
    public BraverioServerCredentials Session(string role = "chief_administrator") => new()
    {
        BaseUrl = BaseUrl, Login = "chief", UserId = "srv-chief", AccessToken = "TEST_ONLY_TOKEN", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1), FullName = "Главный Тест", Role = role
    };

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await listener.GetContextAsync(); }
            catch { return; }
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            var request = new Request(context.Request.HttpMethod, context.Request.Url!.PathAndQuery, context.Request.Headers["Authorization"], context.Request.ContentType ?? "", body.ToArray());
            // Adds are locked because the loop runs on a pool thread while the test reads the
            // list.
            lock (Requests) Requests.Add(request);
            var (status, text) = handler(request);
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            // Bodies starting with { or [ are labelled JSON; anything else, including an empty
            // body, is labelled octet-stream.
            context.Response.ContentType = text.StartsWith('{') || text.StartsWith('[') ? "application/json" : "application/octet-stream";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
