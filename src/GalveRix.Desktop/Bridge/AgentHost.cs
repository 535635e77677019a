using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using GalveRix.HostServices.Mcp;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace GalveRix.Desktop.Bridge;

// The AI-agent side of the host. It lets a client remote-control a running app over MCP.
//
//  • The app runs the MCP server. Every tool call goes to the page, which answers it with Reply.
//  • The tools come from the catalogue the page registers. The server also writes that catalogue
//    out for the bridge.
//
// The remote server runs inside the app, because its tools act on the one place the model
// lives.
public sealed class AgentHost : IMcpTools, IDisposable
{
    const string EnabledKey = "mcp.enabled";
    const string PortKey = "mcp.port";
    const string TokenKey = "mcp.token";
    static readonly TimeSpan CallTimeout = TimeSpan.FromMinutes(15);

    readonly HostEvents events;
    readonly ILogger<AgentHost> logger;

    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> pending = new();
    /// <summary>
    /// Continuations run asynchronously, so SetResult in Register never runs waiting callers inline
    /// on the page's thread.
    /// </summary>
    TaskCompletionSource<JsonObject> catalog = new(TaskCreationOptions.RunContinuationsAsynchronously);
    int nextId;

    // Remote-control server state — built by Start, torn down by Stop.
    McpHttpServer? http;
    string? error;
    readonly List<string> clients = [];
    bool exitHooked;
    // The catalogue as JSON text, written out so the bridge can read it.
    string? catalogJson;

    public AgentHost(HostEvents events, ILogger<AgentHost> logger)
    {
        this.events = events;
        this.logger = logger;
    }

    // Each product gets its own default port, so two apps that run at the same time don't
    // collide on one port.
    public static int DefaultPort =>
        ProductInfo.Name.Contains("Offshore", StringComparison.OrdinalIgnoreCase) ? 47821
        : ProductInfo.Name.Contains("OpenSees Bridge", StringComparison.OrdinalIgnoreCase) ? 47823
        : ProductInfo.Name.Contains("OpenSees", StringComparison.OrdinalIgnoreCase) ? 47822
        : 47820;

    // The app's own catalogue, sent by the page. Until it arrives, every question waits on it,
    // so the UI never has to notice the server starting up.
    public void Register(string catalogJsonText)
    {
        var document = JsonNode.Parse(catalogJsonText) as JsonObject
            ?? throw new ArgumentException("The tool catalog must be a JSON object.");

        // A new catalogue means the page just (re)loaded. Calls still pending belong to the
        // previous page and will never be answered, so they fail with an error instead.
        if (catalog.Task.IsCompleted) catalog = new(TaskCreationOptions.RunContinuationsAsynchronously);
        catalog.SetResult(document);
        catalogJson = catalogJsonText;
        // TryRemove keeps this safe against a concurrent Reply or a CallAsync finally removing the
        // same id.
        foreach (var id in pending.Keys)
            if (pending.TryRemove(id, out var call))
                call.TrySetResult(McpServer.ToolError("The app was reloaded while this tool ran. Try again."));

        // While disabled, the catalogue is still kept, so a later Start can publish it.
        if (!Enabled) return;

        // A server that is already running keeps running. Only the catalogue it serves changes,
        // so just write the fresh one out.
        if (http is null) Start();
        else McpDiscovery.WriteCatalog(ProductInfo.Name, catalogJsonText);
    }

    // The page's answer to a tool call, or the failure that replaces one.
    public void Reply(int id, string resultJson)
    {
        if (!pending.TryRemove(id, out var call)) return; // already timed out, or the app reloaded
        // Both unparsable text and JSON that is not an object end as a tool error rather than an
        // exception.
        try { call.TrySetResult(JsonNode.Parse(resultJson) as JsonObject ?? McpServer.ToolError("The tool returned no result.")); }
        catch (Exception e) { call.TrySetResult(McpServer.ToolError($"The tool returned an unreadable result: {e.Message}")); }
    }

    // ---- Remote control: the IMcpTools the network server calls ----

    public async Task<string?> GetInstructionsAsync(CancellationToken ct) =>
        (await WaitForCatalog(ct))["instructions"]?.GetValue<string>();

    public async Task<JsonArray> ListAsync(CancellationToken ct)
    {
        // The clone is handed out because a JsonNode can have only one parent, and the stored
        // catalogue must stay intact.
        return (JsonArray)((await WaitForCatalog(ct))["tools"]?.DeepClone() ?? new JsonArray());
    }

    public async Task<JsonObject> CallAsync(string name, JsonObject arguments, CancellationToken ct)
    {
        await WaitForCatalog(ct);
        // Calls arrive concurrently from the network server, hence the atomic id.
        var id = Interlocked.Increment(ref nextId);
        var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The call is registered before Publish, so even an immediate Reply finds it.
        pending[id] = answer;

        // The page is just another subscriber. It runs the call and answers with Reply.
        events.Publish("agentCall", new { id, name, arguments });
        try
        {
            // Cancellation propagates to the caller. Only a timeout becomes a tool error, and the
            // finally block always removes the entry.
            return await answer.Task.WaitAsync(CallTimeout, ct);
        }
        catch (TimeoutException)
        {
            // A Reply that still comes later finds no pending call and is dropped.
            return McpServer.ToolError($"{name} did not finish within {CallTimeout.TotalMinutes:0} minutes.");
        }
        finally
        {
            pending.TryRemove(id, out _);
        }
    }

    // Waits for the page's catalogue, for a minute at most.
    async Task<JsonObject> WaitForCatalog(CancellationToken ct)
    {
        try
        {
            return await catalog.Task.WaitAsync(TimeSpan.FromSeconds(60), ct);
        }
        catch (TimeoutException)
        {
            // -32603 is the JSON-RPC internal-error code.
            throw new McpException(-32603, $"{ProductInfo.Name} is still starting. Try again in a moment.");
        }
    }

    // ---- Remote control: network server, settings, desktop AI client ----

    static bool Enabled => Preferences.Default.Get(EnabledKey, false);
    static int Port => Preferences.Default.Get(PortKey, DefaultPort);
    /// <summary>
    /// The token is created on first read and saved, so it stays the same across runs until
    /// Configure asks for a new one.
    /// </summary>
    static string Token
    {
        get
        {
            var value = Preferences.Default.Get(TokenKey, string.Empty);
            if (!string.IsNullOrEmpty(value)) return value;
            value = McpHttpServer.NewToken();
            Preferences.Default.Set(TokenKey, value);
            return value;
        }
    }

    public AgentServerInfo Status()
    {
        var port = Port;
        string[] connected;
        lock (clients) connected = [.. clients];
        return new(Enabled, http is not null, port,
            $"http://127.0.0.1:{port}/mcp", Token, BridgePath(), ProductInfo.Name, error,
            connected);
    }

    public AgentServerInfo Configure(bool enabled, int port, bool newToken)
    {
        // The range is checked before anything is saved, so a bad port leaves the settings
        // untouched.
        if (port is < 1024 or > 65535) throw new ArgumentOutOfRangeException(nameof(port), "Use a port between 1024 and 65535.");
        Preferences.Default.Set(EnabledKey, enabled);
        Preferences.Default.Set(PortKey, port);
        if (newToken) Preferences.Default.Set(TokenKey, McpHttpServer.NewToken());
        // Restarting applies a new port or token. When disabled, the discovery entry is removed so
        // clients stop finding it.
        Stop();
        if (enabled) Start();
        else McpDiscovery.Delete(ProductInfo.Name);
        // A null client tells subscribers that the status changed without a new connection.
        events.Publish("agentStatus", new { client = (string?)null });
        return Status();
    }

    public AiClientInfo[] ListClients()
    {
        var connector = Connector();
        return connector is null ? [] : connector.List().Select(ToInfo).ToArray();
    }

    public AiClientInfo SetClient(string id, bool connect)
    {
        var result = ToInfo((Connector()
            ?? throw new InvalidOperationException("The bridge GalveRix.Mcp.exe was not found next to the app.")).Set(id, connect));
        if (connect && result.Error is null) EnsureEnabled();
        logger.LogInformation("AI assistant {Client}: {State}", id, result.State);
        return result;
    }

    public AiClientInfo[] ConnectAllClients()
    {
        var results = (Connector()
            ?? throw new InvalidOperationException("The bridge GalveRix.Mcp.exe was not found next to the app."))
            .ConnectAll().Select(ToInfo).ToArray();
        if (results.Any(x => x.State == "connected")) EnsureEnabled();
        return results;
    }

    void EnsureEnabled()
    {
        // This also retries when an earlier Start failed and left http null.
        if (Enabled && http is not null) return;
        Configure(true, Port, false);
    }

    static McpClients? Connector()
    {
        var bridge = BridgePath();
        return bridge is null ? null : new McpClients(bridge, ProductInfo.Name);
    }

    static AiClientInfo ToInfo(McpClientStatus s) => new(s.Id, s.Name,
        System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(s.State.ToString()),
        s.ConfigPath, s.Note, s.Error);

    void Start()
    {
        error = null;
        // The server id is the lower-cased name with hyphens, e.g. "My App" becomes "my-app".
        var server = new McpServer(this, ProductInfo.Name.ToLowerInvariant().Replace(' ', '-'),
            ProductInfo.Name, AppInfo.Current.VersionString);
        server.ClientConnected += client =>
        {
            // Remove then Add moves a reconnecting client to the end without duplicating it.
            lock (clients) { clients.Remove(client); clients.Add(client); }
            logger.LogInformation("MCP client connected: {Client}", client);
            events.Publish("agentStatus", new { client });
        };

        var network = new McpHttpServer(server, Port, Token, message => logger.LogWarning("{Message}", message));
        // When the port is taken, the error is kept for Status and http stays null.
        try { network.Start(); }
        catch (System.Net.HttpListenerException e)
        {
            network.Dispose();
            error = $"Port {Port} is in use ({e.Message.Trim()}). Choose another port.";
            logger.LogWarning("MCP server could not start: {Error}", error);
            return;
        }
        http = network;
        // Start can run many times, but the exit handler is attached only once.
        if (!exitHooked)
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
            exitHooked = true;
        }
        // The endpoint is written only after the listener is up, so clients never find a dead
        // address.
        McpDiscovery.WriteEndpoint(ProductInfo.Name, new(network.Url, Token,
            Environment.ProcessId, Environment.ProcessPath));
        // The bridge can read the app's tools from this catalogue as soon as a client connects.
        if (catalogJson is not null) McpDiscovery.WriteCatalog(ProductInfo.Name, catalogJson);
        logger.LogInformation("MCP server listening on {Url}", network.Url);
    }

    void Stop()
    {
        if (http is null) return;
        http.Dispose();
        http = null;
        logger.LogInformation("MCP server stopped");
    }

    // GalveRix.Mcp.exe sits next to the app when installed. In a dev checkout the repo
    // walk-up finds the most recently built bridge.
    static string? BridgePath()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "GalveRix.Mcp.exe");
        if (File.Exists(beside)) return beside;

        // Dev: walk up to the repo root, where the bridge builds into its own output folder.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            // The first ancestor holding the solution decides. If its output folder has no bridge,
            // the search ends with null.
            if (!File.Exists(Path.Combine(dir.FullName, "GalveRix.slnx"))) continue;
            var output = Path.Combine(dir.FullName, "apps", "mcp-bridge", "bin");
            return Directory.Exists(output)
                ? Directory.EnumerateFiles(output, "GalveRix.Mcp.exe", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null;
        }
        return null;
    }

    // Stops the server and cancels every call that is still pending.
    public void Dispose()
    {
        Stop();
        foreach (var id in pending.Keys)
            if (pending.TryRemove(id, out var call)) call.TrySetCanceled();
    }
}
public sealed record HostInfo(string Host, string Version, string Platform, string DataDirectory);
public sealed record OpenFileResult(string Path, string Content);
public sealed record FileFilter(string Label, string[] Extensions);
public sealed record SaveFileResult(string Path);
public sealed record ZipEntryInfo(string Name, long Size);
