using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.HostServices.Mcp;

/// <summary>
/// The MCP Streamable HTTP endpoint (protocol 2025-11-25) over a bare <see cref="HttpListener"/>.
/// One POST per message. There is no session id: every request already names its tool and
/// carries its own credentials, and FEA tools don't need call ordering. The token rides in the
/// URL path because Claude Desktop's "add custom connector" dialog takes a name and a URL and
/// has nowhere else to put a secret. On 127.0.0.1 paths aren't logged anywhere, so that is no
/// worse than a header, and Claude Code still sees a standard `Authorization: Bearer`.
/// </summary>
public sealed class McpHttpServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly McpServer server;
    private readonly string token;
    private readonly CancellationTokenSource stopping = new();
    private readonly Action<string>? log;
    private Task? loop;

    public McpHttpServer(McpServer server, int port, string token, Action<string>? log = null)
    {
        this.server = server;
        this.token = token;
        this.log = log;
        Port = port;
        // HttpListener matches prefixes against the request's Host header, so both loopback names
        // are registered for clients that use either.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}/mcp";

    public void Start()
    {
        listener.Start();
        loop = Task.Run(AcceptLoop);
    }

    /// <summary>A url-safe 32-character token from 24 random bytes.</summary>
    public static string NewToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(24);
        // 24 bytes encode to exactly 32 Base64 characters with no padding; the replacements give
        // the URL-safe alphabet so the token fits in a path.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private async Task AcceptLoop()
    {
        while (!stopping.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (stopping.IsCancellationRequested || !listener.IsListening) { break; }
            catch (HttpListenerException ex) { log?.Invoke("MCP listener error: " + ex.Message); continue; }
            // Not awaited, so a slow tool call never holds up accepting; HandleAsync catches its
            // own exceptions.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            // Trailing slashes go first, so "/mcp/" is treated as "/mcp" and "/mcp/abc/" yields
            // the token "abc".
            var path = request.Url?.AbsolutePath.TrimEnd('/') ?? "";
            // `/mcp/<token>` is how Claude Desktop's "Add custom connector" form is given a secret.
            var pathToken = path.StartsWith("/mcp/", StringComparison.Ordinal) ? path["/mcp/".Length..] : null;
            if (path != "/mcp" && pathToken is null)
            {
                await WriteAsync(response, 404, "text/plain", "Not found. The MCP endpoint is /mcp.");
                return;
            }
            if (!IsAllowedOrigin(request.Headers["Origin"]))
            {
                await WriteAsync(response, 403, "text/plain", "Forbidden origin.");
                return;
            }
            // A path token, when present, is the only credential checked; the Authorization header
            // is then ignored.
            if (!Authorized(request.Headers["Authorization"], pathToken))
            {
                response.AddHeader("WWW-Authenticate", "Bearer");
                await WriteAsync(response, 401, "text/plain",
                    "Missing or wrong access token. Copy the connection settings from the app (Help › AI Assistants (MCP)).");
                return;
            }
            // Checked after auth, so an unauthenticated GET gets 401 rather than 405.
            if (request.HttpMethod != "POST")
            {
                response.AddHeader("Allow", "POST");
                await WriteAsync(response, 405, "text/plain", "Use POST.");
                return;
            }
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = await reader.ReadToEndAsync();
            // The stopping token lets Dispose cancel calls still in progress.
            var json = await server.HandleAsync(body, stopping.Token);
            if (json is null)
            {
                response.StatusCode = (int)HttpStatusCode.Accepted;   // a notification or a response
                response.Close();
                return;
            }
            await WriteAsync(response, 200, "application/json", json);
        }
        catch (Exception ex)
        {
            log?.Invoke("MCP request failed: " + ex.Message);
            // Headers may already be sent or the client gone; the write's failure is swallowed.
            try { await WriteAsync(response, 500, "text/plain", ex.Message); }
            catch { }
        }
    }

    private bool Authorized(string? header, string? pathToken)
    {
        var candidate = pathToken
            ?? (header is not null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? header[7..].Trim() : null);
        // Different lengths compare false at once; equal lengths take the same time wherever the
        // bytes differ.
        return candidate is not null && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(candidate), Encoding.UTF8.GetBytes(token));
    }

    /// <summary>
    /// DNS rebinding: a page can name a port on any domain it likes, so the domain check is the
    /// whole defence against another site driving the app. An empty Origin is a CLI client.
    /// </summary>
    public static bool IsAllowedOrigin(string? origin)
    {
        if (string.IsNullOrEmpty(origin)) return true;
        // Any scheme or port passes if the host is loopback.
        return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, string contentType, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = status;
        response.ContentType = contentType + "; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    public void Dispose()
    {
        stopping.Cancel();
        try { listener.Stop(); listener.Close(); }
        catch (ObjectDisposedException) { }
        try { loop?.Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
    }
}
