using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.HostServices.Mcp;

/// <summary>
/// The Model Context Protocol speaking JSON-RPC 2.0 (the Streamable HTTP transport: one POST
/// per message, the answer in the response body). The app is the server: AIs connect to it.
/// </summary>
public sealed class McpServer
{
    /// <summary>Newest first. A client asking for a version not listed gets the newest.</summary>
    public static readonly string[] ProtocolVersions = ["2025-11-25", "2025-06-18", "2025-03-26", "2024-11-05"];

    private static readonly JsonSerializerOptions Compact = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private IMcpTools tools;
    private string name, title, serverVersion;

    public McpServer(IMcpTools tools, string name, string title, string serverVersion)
    {
        this.tools = tools;
        this.name = name;
        this.title = title;
        this.serverVersion = serverVersion;
    }

    /// <summary>Raised when a client starts an MCP session, with its announced name. Lets
    /// the UI say an AI arrived, which is the difference between a dead port and a silent one.</summary>
    public event Action<string>? ClientConnected;

    /// <summary>One POST's JSON-RPC body in, the response body out or null for a message that
    /// has no answer (a notification, or a response).</summary>
    public async Task<string?> HandleAsync(string body, CancellationToken ct = default)
    {
        JsonNode? parsed;
        try { parsed = JsonNode.Parse(body); }
        catch (JsonException) { return Serialize(Error(null, -32700, "Parse error: the body is not JSON.")); }

        // Batch members run concurrently. Task.WhenAll keeps their order, so replies follow
        // request order, with notifications and responses left out.
        if (parsed is JsonArray batch)
        {
            // JSON-RPC answers an empty batch with a single error object, not an array.
            if (batch.Count == 0) return Serialize(Error(null, -32600, "Invalid request: empty batch."));
            var replies = new JsonArray();
            foreach (var reply in await Task.WhenAll(batch.Select(node => HandleOneAsync(node, ct))))
                if (reply is not null) replies.Add(reply);
            // A batch holding only notifications gets no body at all.
            return replies.Count == 0 ? null : Serialize(replies);
        }

        var one = await HandleOneAsync(parsed, ct);
        return one is null ? null : Serialize(one);
    }

    private async Task<JsonObject?> HandleOneAsync(JsonNode? node, CancellationToken ct)
    {
        // The id of a malformed message cannot be relied on, so the error carries a null id.
        if (node is not JsonObject msg || msg["jsonrpc"]?.GetValue<string>() != "2.0")
            return Error(null, -32600, "Invalid request: expected a JSON-RPC 2.0 object.");

        // Cloned because a JsonNode can have only one parent, and the id is attached to the reply
        // object.
        var id = msg["id"]?.DeepClone();
        string? method = msg["method"] is JsonValue v && v.TryGetValue<string>(out var m) ? m : null;
        // With no method, a message carrying result or error, or having no id, is treated as a
        // response and gets no reply. Anything else is an invalid request.
        if (method is null) return id is null || msg.ContainsKey("result") || msg.ContainsKey("error") ? null : Error(id, -32600, "Invalid request: missing method.");
        // Only a missing id key makes a notification. "id": null is still a request and is
        // answered with a null id.
        var isNotification = !msg.ContainsKey("id");
        var parameters = msg["params"] as JsonObject;

        try
        {
            JsonObject? result;
            switch (method)
            {
                case "initialize": result = await InitializeAsync(parameters, ct); break;
                case "ping": result = new JsonObject(); break;
                case "tools/list": result = new JsonObject { ["tools"] = await tools.ListAsync(ct) }; break;
                case "tools/call": result = await CallToolAsync(parameters, ct); break;
                // Tools only: answer the list as an empty one rather than Method not found, so
                // a client that asks regardless doesn't report errors to the user.
                case "resources/list": result = new JsonObject { ["resources"] = new JsonArray() }; break;
                case "resources/templates/list": result = new JsonObject { ["resourceTemplates"] = new JsonArray() }; break;
                case "prompts/list": result = new JsonObject { ["prompts"] = new JsonArray() }; break;
                case "logging/setLevel": result = new JsonObject(); break;
                default:
                    // Unknown notifications are ignored. Unknown requests get -32601.
                    if (!method.StartsWith("notifications/", StringComparison.Ordinal))
                        throw new McpException(-32601, "Method not found: " + method);
                    result = null;
                    break;
            }
            return isNotification ? null : new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["result"] = result ?? new JsonObject(),
            };
        }
        catch (McpException ex)
        {
            return isNotification ? null : Error(id, ex.Code, ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return isNotification ? null : Error(id, -32603, ex.Message);
        }
    }

    private async Task<JsonObject> InitializeAsync(JsonObject? parameters, CancellationToken ct)
    {
        var requested = parameters?["protocolVersion"]?.GetValue<string>();
        // An offered version that is listed is echoed back, e.g. "2025-06-18". An unlisted one
        // such as "2023-01-01" gets "2025-11-25".
        var version = requested is not null && ProtocolVersions.Contains(requested) ? requested : ProtocolVersions[0];
        var client = parameters?["clientInfo"] as JsonObject;
        // Trim drops the trailing space when no version is given, leaving just "MCP client" or the
        // bare name.
        ClientConnected?.Invoke(((client?["name"]?.GetValue<string>() ?? "MCP client") + " "
                                + client?["version"]?.GetValue<string>()).Trim());
        var result = new JsonObject
        {
            ["protocolVersion"] = version,
            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
            ["serverInfo"] = new JsonObject
            {
                ["name"] = name,
                ["title"] = title,
                ["version"] = serverVersion,
            },
        };
        var instructions = await tools.GetInstructionsAsync(ct);
        // Blank instructions are left out of the reply entirely.
        if (!string.IsNullOrWhiteSpace(instructions)) result["instructions"] = instructions;
        return result;
    }

    private async Task<JsonObject> CallToolAsync(JsonObject? parameters, CancellationToken ct)
    {
        if (parameters?["name"] is not JsonValue nameValue || !nameValue.TryGetValue<string>(out var tool))
            throw new McpException(-32602, "Invalid params: tools/call needs a tool name.");
        var arguments = parameters["arguments"] switch
        {
            null => null,
            JsonObject obj => (JsonObject)obj.DeepClone(),
            _ => throw new McpException(-32602, "Invalid params: arguments must be an object."),
        };
        return await tools.CallAsync(tool, arguments, ct);
    }

    private static JsonObject Error(JsonNode? id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["id"] = id,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    };

    private static string Serialize(JsonNode node) => node.ToJsonString(Compact);

    /// <summary>A tool that ran and failed answers with <c>isError</c> in its result, so the
    /// model can read the message and correct itself. Failing the JSON-RPC call instead reads
    /// as the transport itself being broken and never triggers a retry.</summary>
    public static JsonObject ToolError(string message) => new()
    {
        ["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = message } },
        ["isError"] = true,
    };
}

/// <summary>
/// Thrown inside a handler to reply with a specific JSON-RPC error. Code becomes error.code and the
/// message becomes error.message.
/// </summary>
public sealed class McpException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
