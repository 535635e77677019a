using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using GalveRix.HostServices.Mcp;

namespace GalveRix.Tests.HostServices;

/// <summary>The app's side of MCP, as the desktop's AgentHost answers it for the page.</summary>
internal sealed class EchoTools : IMcpTools
{
    public Task<string?> GetInstructionsAsync(CancellationToken ct) => Task.FromResult<string?>("Use echo.");

    public Task<JsonArray> ListAsync(CancellationToken ct) =>
        Task.FromResult(new JsonArray(new JsonObject { ["name"] = "echo", ["inputSchema"] = new JsonObject { ["type"] = "object" } }));

    /// <summary>
    /// An unknown tool throws McpException, which the server returns as error -32602.
    /// </summary>
    public Task<JsonObject> CallAsync(string name, JsonObject? arguments, CancellationToken ct) =>
        name == "echo"
            ? Task.FromResult(new JsonObject
            {
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = arguments?["text"]?.GetValue<string>() }),
            })
            : throw new McpException(-32602, "Unknown tool: " + name);
}

/// <summary>
/// xUnit builds a new instance per test, so each test has its own server on its own port.
/// </summary>
public sealed class McpTests : IDisposable
{
    private const string Token = "secret-token";
    private readonly McpHttpServer http;
    private readonly HttpClient client = new();

    public McpTests()
    {
        var server = new McpServer(new EchoTools(), "galverix", "GalveRix", "1.0");
        http = new McpHttpServer(server, FreePort(), Token);
        http.Start();
    }

    public void Dispose()
    {
        http.Dispose();
        client.Dispose();
    }

    /// <summary>
    /// Port 0 lets the system pick a free port; the probe is stopped so the server can bind it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task<(HttpStatusCode Status, string Body)> PostAsync(string url, string body, string? bearer = Token, string? origin = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (bearer is not null) request.Headers.Authorization = new("Bearer", bearer);
        if (origin is not null) request.Headers.Add("Origin", origin);
        using var response = await client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task HttpEndpointChecksTokenOriginAndMethod()
    {
        const string ping = """{"jsonrpc":"2.0","id":1,"method":"ping"}""";
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(http.Url, ping)).Status);
        // The token may come in the path instead of an Authorization header.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(http.Url + "/" + Token, ping, bearer: null)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(http.Url, ping, bearer: "wrong")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync(http.Url, ping, bearer: null)).Status);
        // A foreign Origin is refused even with a valid token, while a localhost origin is
        // accepted.
        Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync(http.Url, ping, origin: "http://evil.example")).Status);
        Assert.Equal(HttpStatusCode.OK, (await PostAsync(http.Url, ping, origin: "http://localhost:5173")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync(http.Url.Replace("/mcp", "/other"), ping)).Status);

        using var get = new HttpRequestMessage(HttpMethod.Get, http.Url);
        get.Headers.Authorization = new("Bearer", Token);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.SendAsync(get)).StatusCode);
    }

    [Fact]
    public async Task HttpEndpointAnswersJsonRpc()
    {
        var notification = await PostAsync(http.Url, """{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        // A notification gets 202 with an empty body, as it has no id to answer.
        Assert.Equal(HttpStatusCode.Accepted, notification.Status);
        Assert.Equal("", notification.Body);

        var batch = JsonNode.Parse((await PostAsync(http.Url,
            """[{"jsonrpc":"2.0","id":1,"method":"tools/list"},{"jsonrpc":"2.0","method":"notifications/x"},{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"echo","arguments":{"text":"hi"}}}]""")).Body)!.AsArray();
        // Three messages, one of them a notification, give two answers in request order.
        Assert.Equal(2, batch.Count);
        Assert.Equal("echo", batch[0]!["result"]!["tools"]![0]!["name"]!.GetValue<string>());
        Assert.Equal("hi", batch[1]!["result"]!["content"]![0]!["text"]!.GetValue<string>());

        var unknown = JsonNode.Parse((await PostAsync(http.Url, """{"jsonrpc":"2.0","id":3,"method":"nope"}""")).Body)!;
        // JSON-RPC codes: -32601 method not found, -32602 invalid params, -32700 parse error.
        Assert.Equal(-32601, unknown["error"]!["code"]!.GetValue<int>());
        var badTool = JsonNode.Parse((await PostAsync(http.Url, """{"jsonrpc":"2.0","id":4,"method":"tools/call","params":{"name":"zap"}}""")).Body)!;
        Assert.Equal(-32602, badTool["error"]!["code"]!.GetValue<int>());
        var parse = JsonNode.Parse((await PostAsync(http.Url, "{not json")).Body)!;
        Assert.Equal(-32700, parse["error"]!["code"]!.GetValue<int>());
    }

    /// <summary>Starts the built bridge the way an MCP client does, sends lines and reads one answer per request.</summary>
    private static async Task<List<JsonNode>> BridgeAsync(string[] args, params string[] lines)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GalveRix.Mcp.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // Standard error is drained so the bridge never blocks on a full pipe.
        _ = process.StandardError.ReadToEndAsync();
        var answers = new List<JsonNode>();
        foreach (var line in lines)
        {
            await process.StandardInput.WriteLineAsync(line);
            await process.StandardInput.FlushAsync();
            // Only requests with an id get an answer; reading after a notification would wait
            // forever.
            if (!line.Contains("\"id\"")) continue;
            var read = process.StandardOutput.ReadLineAsync();
            // A request with no answer fails the test after 30 s instead of hanging it.
            Assert.True(await Task.WhenAny(read, Task.Delay(30_000)) == read, "the bridge did not answer " + line);
            answers.Add(JsonNode.Parse((await read)!)!);
        }
        // Closing standard input ends the bridge's input so it can exit.
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(30_000));
        return answers;
    }

    [Fact]
    public async Task BridgeRelaysToTheApp()
    {
        var answers = await BridgeAsync(["--product", "GalveRix", "--url", http.Url, "--token", Token],
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","clientInfo":{"name":"test"}}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"echo","arguments":{"text":"over the bridge"}}}""");

        Assert.Equal("galverix", answers[0]["result"]!["serverInfo"]!["name"]!.GetValue<string>());
        Assert.Equal("Use echo.", answers[0]["result"]!["instructions"]!.GetValue<string>());
        Assert.Equal("echo", answers[1]["result"]!["tools"]![0]!["name"]!.GetValue<string>());
        // The answer to id 3 is the third, since the notification gets none.
        Assert.Equal(3, answers[2]["id"]!.GetValue<int>());
        Assert.Equal("over the bridge", answers[2]["result"]!["content"]![0]!["text"]!.GetValue<string>());
    }

    [Fact]
    public async Task BridgeAnswersByItselfWhenTheAppIsNotRunning()
    {
        // A fresh product name, so no running app answers the bridge.
        var product = "GalveRix Test " + Guid.NewGuid().ToString("N")[..8];
        var answers = await BridgeAsync(["--product", product],
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2024-11-05"}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"echo"}}""");

        Assert.Equal("2024-11-05", answers[0]["result"]!["protocolVersion"]!.GetValue<string>());
        // The server name is the product in lower case, spaces turned to hyphens.
        Assert.Equal(product.ToLowerInvariant().Replace(' ', '-'), answers[0]["result"]!["serverInfo"]!["name"]!.GetValue<string>());
        // The failed call is reported as a tool result with isError, not as a JSON-RPC error.
        Assert.True(answers[1]["result"]!["isError"]!.GetValue<bool>());
        Assert.Contains("is not running", answers[1]["result"]!["content"]![0]!["text"]!.GetValue<string>());
    }
}
