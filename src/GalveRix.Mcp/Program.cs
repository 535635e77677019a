/*
 * Relays newline-delimited JSON-RPC messages from standard input to a desktop product's MCP HTTP
 * endpoint and writes each reply as one line on standard output. Each input line runs on its own
 * task, and two pieces of state are shared across tasks: the resolved `endpoint` and the
 * `launching` flag. `ResolveAsync` finds the endpoint from `--url` or from discovery, and may
 * start the product and poll until its endpoint appears. While no product is connected,
 * `TryHandle` answers ping, initialize and tools/list from the cached catalog. Failures become
 * JSON-RPC errors, or tool errors for tools/call.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using GalveRix.HostServices.Mcp;

/// <summary>
/// MCP stdio bridge for GalveRix, FEA Offshore, and FEA OpenSees.
///
/// The MCP client launches this program with --product and, optionally,
/// --url and --token. The bridge relays each newline-delimited JSON-RPC 2.0
/// message to the product over MCP Streamable-HTTP, starting the product
/// first when it is closed and --no-launch is absent.
/// </summary>
internal static class Program {
    private static async Task<int> Main(string[] args) {
        string product = Argument(args, "--product") ?? "GalveRix";
        string? fixedUrl = Argument(args, "--url");
        string? fixedToken = Argument(args, "--token");
        // The `--no-launch` flag disables launching wherever it appears in the arguments, and it
        // takes no value.
        bool mayLaunch = Array.IndexOf(args, "--no-launch") < 0;

        // With no client timeout, a slow product call is never cut off by the HTTP client, so the
        // task for that message stays open until the product answers.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        var stdout = Console.OpenStandardOutput();
        // Handlers finish in any order, so writes are serialized to keep each reply on its own
        // complete line.
        var writeLock = new SemaphoreSlim(1, 1);
        McpEndpoint? endpoint = null;
        var connectLock = new SemaphoreSlim(1, 1);
        bool launching = false; // while a launch waits for the product, lifecycle requests do not wait behind it

        Log(product + " MCP bridge started.");
        using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        var running = new List<Task>();
        // ReadLineAsync returns null at end of input, which ends the loop.
        while (await stdin.ReadLineAsync() is { } line) {
            if (string.IsNullOrWhiteSpace(line)) {
                continue;
            }
            // Each line gets its own task so a slow tool call does not hold up later messages;
            // replies may therefore go out of order, and the client matches them by id.
            running.Add(Task.Run(() => HandleAsync(line)));
            // Completed tasks are pruned on each line so the list holds only messages still in
            // flight.
            running.RemoveAll(t => t.IsCompleted);
        }
        // Messages still in flight are awaited so their replies are written before the process
        // exits.
        await Task.WhenAll(running);
        return 0;

        async Task HandleAsync(string line) {
            JsonObject? message;
            try {
                // Unparsable or non-object input leaves message null, which makes id null, method
                // empty and isRequest false.
                message = JsonNode.Parse(line) as JsonObject;
            } catch {
                message = null;
            }
            // The id is cloned because a JsonNode can belong to only one parent, and it is
            // attached to a new reply object.
            JsonNode? id = message?["id"]?.DeepClone();
            string method = message?["method"]?.GetValue<string>() ?? "";
            // A notification has a method but no id, so it gets no reply.
            bool isRequest = message != null && message.ContainsKey("id") && message.ContainsKey("method");

            try {
                // While a launch is in progress, requests skip this probe so they do not queue on
                // connectLock behind the launch.
                McpEndpoint? target = launching && isRequest ? null : await ResolveAsync(launch: false);
                // Lifecycle requests the bridge can answer while the product
                // is not connected: answer now.
                if (target == null && isRequest && TryHandle(method, message!["params"] as JsonObject) is { } early) {
                    await WriteAsync(Answer(id, early));
                    return;
                }
                // A notification, or input that is not a request, reaches here.
                if (target == null && !isRequest) {
                    return; // a notification for a product that is not running has nothing to act on
                }

                // This second resolve is the only one that may start the product.
                target ??= await ResolveAsync(mayLaunch) ?? throw new BridgeException(UnreachableMessage());
                // A null response means the product accepted the message with nothing to return.
                string? response = await ForwardAsync(target, line);
                if (response != null) {
                    await WriteAsync(response);
                }
            } catch (BridgeException failure) {
                Log(failure.Message);
                if (isRequest) {
                    // A failed tools/call is answered as a result built by McpServer.ToolError;
                    // other failed requests get the JSON-RPC internal error code -32603.
                    await WriteAsync(method == "tools/call"
                        ? Answer(id, McpServer.ToolError(failure.Message))
                        : Fail(id, -32603, failure.Message));
                }
            } catch (Exception failure) {
                // Unexpected exceptions get a reachability prefix, whereas BridgeException
                // messages are relayed unchanged.
                string reason = product + " could not be reached: " + failure.Message;
                Log(reason);
                if (isRequest) {
                    await WriteAsync(method == "tools/call"
                        ? Answer(id, McpServer.ToolError(reason))
                        : Fail(id, -32603, reason));
                }
            }
        }

        /// <summary>
        /// Lifecycle requests the bridge settles without the product when
        /// the product has nothing to contribute. Everything else waits for
        /// a connection.
        /// </summary>
        JsonNode? TryHandle(string method, JsonObject? parameters) {
            // The catalog is reread on every call and may be null, in which case initialize has no
            // instructions and tools/list waits for the product.
            JsonObject? catalog = McpDiscovery.ReadCatalog(product);
            switch (method) {
                case "ping":
                    return new JsonObject();
                // The requested protocol version is echoed when listed in
                // McpServer.ProtocolVersions, otherwise the first entry is offered; the name for
                // "FEA Offshore" becomes "fea-offshore".
                case "initialize":
                    var result = new JsonObject {
                        ["protocolVersion"] = parameters?["protocolVersion"]?.GetValue<string>() is { } requested
                            && Array.IndexOf(McpServer.ProtocolVersions, requested) >= 0
                                ? requested : McpServer.ProtocolVersions[0],
                        ["capabilities"] = new JsonObject { ["tools"] = new JsonObject { ["listChanged"] = false } },
                        ["serverInfo"] = new JsonObject {
                            ["name"] = product.ToLowerInvariant().Replace(' ', '-'), ["title"] = product, ["version"] = "bridge"
                        },
                    };
                    if (catalog?["instructions"] is { } instructions) {
                        result["instructions"] = instructions.DeepClone();
                    }
                    return result;
                case "tools/list":
                    // Returning null when no cached tools exist makes the request wait for, or
                    // launch, the product.
                    return catalog?["tools"] is JsonArray cached
                        ? new JsonObject { ["tools"] = cached.DeepClone() }
                        : null;
                default:
                    return null;
            }
        }

        async Task<McpEndpoint?> ResolveAsync(bool launch) {
            // The lock makes concurrent handlers share one lookup and at most one launch.
            await connectLock.WaitAsync();
            try {
                // An endpoint from `--url` is reused without a process check; a discovered one
                // only while its process is alive.
                if (endpoint is { } known && (fixedUrl != null || ProcessAlive(known.ProcessId))) {
                    return known;
                }
                endpoint = null;
                if (fixedUrl != null) {
                    return endpoint = new McpEndpoint(fixedUrl, fixedToken ?? "", 0, null);
                }
                McpEndpoint? found = McpDiscovery.ReadEndpoint(product);
                if (found != null && ProcessAlive(found.ProcessId)) {
                    return endpoint = found;
                }
                if (!launch) {
                    return null;
                }
                // The executable recorded by discovery is preferred if it still exists on disk;
                // otherwise the product's executable next to the bridge is used.
                string? executable = found?.Executable is { } remembered && File.Exists(remembered)
                    ? remembered : CodeBaseExecutable();
                if (executable == null) {
                    return null;
                }
                // A process with the executable's name but no live endpoint means the product is
                // open with MCP access off, so the bridge reports that instead of starting a
                // second copy.
                Process[] same = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
                Array.ForEach(same, p => p.Dispose());
                if (same.Length > 0) {
                    throw new BridgeException(product + " is running, but access for AI assistants is off. "
                        + "Turn it on in " + product + ": Help › AI Assistants (MCP).");
                }
                Log("Starting " + executable);
                // This flag lets other requests take the early-answer path until the finally block
                // clears it.
                launching = true;
                Process.Start(new ProcessStartInfo(executable) {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(executable),
                })?.Dispose();
                // Discovery is polled every 500 ms for up to 90 s, about 180 reads.
                DateTime deadline = DateTime.UtcNow.AddSeconds(90);
                while (DateTime.UtcNow < deadline) {
                    await Task.Delay(500);
                    McpEndpoint? started = McpDiscovery.ReadEndpoint(product);
                    // The new endpoint must carry a different process id than the stale record
                    // read before the launch.
                    if (started != null && started.ProcessId != found?.ProcessId && ProcessAlive(started.ProcessId)) {
                        return endpoint = started;
                    }
                }
                throw new BridgeException(product + " was started but did not open its MCP endpoint within 90 s. "
                    + "Check that Help › AI Assistants (MCP) is on.");
            } finally {
                // The flag is cleared on every exit, including lookups that never launched.
                launching = false;
                connectLock.Release();
            }
        }

        async Task<string?> ForwardAsync(McpEndpoint target, string body) {
            using var request = new HttpRequestMessage(HttpMethod.Post, target.Url) {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Both media types are accepted, as the Streamable-HTTP transport requires of clients.
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            if (target.Token.Length > 0) {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", target.Token);
            }
            HttpResponseMessage response;
            try {
                response = await http.SendAsync(request);
            } catch (HttpRequestException) {
                // Clearing the endpoint makes the next message resolve again, and possibly launch.
                endpoint = null; // the next call looks for a restarted product
                throw new BridgeException(product + " closed or stopped its MCP server. Start it again "
                    + "(or call the tool again to start it).");
            }
            using (response) {
                // 202 Accepted carries no body, which is the product's reply to notifications.
                if (response.StatusCode == HttpStatusCode.Accepted) {
                    return null;
                }
                string text = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.Unauthorized) {
                    throw new BridgeException(product + " refused the access token. It changes when a new token "
                        + "is issued; restart the MCP client.");
                }
                if (!response.IsSuccessStatusCode) {
                    throw new BridgeException($"{product} answered {(int)response.StatusCode}: {text}");
                }
                // Raw line breaks in JSON text can only be whitespace between tokens, so removing
                // them keeps the reply on one line for the newline framing.
                return text.Replace("\r", "").Replace("\n", "");
            }
        }

        string UnreachableMessage() => product + " is not running and could not be started. Open " + product
            + " and turn on Help › AI Assistants (MCP).";

        /// <summary>
        /// FEA OpenSees Bridge is a separate executable from the OpenSees
        /// building program; both share the "OpenSees" product prefix.
        /// </summary>
        string? CodeBaseExecutable() => (product.Contains("Offshore", StringComparison.OrdinalIgnoreCase)
                ? new[] { "FeaOffshore.Desktop.exe" }
                : product.Contains("OpenSees Bridge", StringComparison.OrdinalIgnoreCase)
                    || product.Contains("OpenSeesBridge", StringComparison.OrdinalIgnoreCase)
                    ? new[] { "FeaOpenSeesBridge.Desktop.exe" }
                    : product.Contains("OpenSees", StringComparison.OrdinalIgnoreCase)
                        ? new[] { "FeaOpenSeesBuilding.Desktop.exe" }
                        : new[] { "GalveRix.Desktop.exe" })
            .Select(n => Path.Combine(AppContext.BaseDirectory, n))
            .FirstOrDefault(File.Exists);

        async Task WriteAsync(string json) {
            // The trailing newline is the message delimiter the client reads by.
            byte[] bytes = Encoding.UTF8.GetBytes(json + "\n");
            await writeLock.WaitAsync();
            try {
                await stdout.WriteAsync(bytes);
                await stdout.FlushAsync();
            } finally {
                writeLock.Release();
            }
        }

        string? Argument(string[] all, string name) {
            int index = Array.IndexOf(all, name);
            // A flag given as the last argument has no value and yields null, for example
            // `--product` alone falls back to "GalveRix".
            return index < 0 || index + 1 >= all.Length ? null : all[index + 1];
        }
    }

    /// <summary>
    /// Process ids of zero or below count as not alive without a lookup.
    /// </summary>
    internal static bool ProcessAlive(int pid) {
        if (pid <= 0) {
            return false;
        }
        try {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        } catch (ArgumentException) {
            return false;
        } catch (InvalidOperationException) {
            return false;
        }
    }

    /// <summary>
    /// The result node is attached as is, so callers pass freshly built or cloned nodes.
    /// </summary>
    internal static string Answer(JsonNode? id, JsonNode result) {
        return new JsonObject {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["result"] = result,
        }.ToJsonString();
    }

    /// <summary>
    /// Builds a JSON-RPC error reply with the given code and message, echoing a copy of the id.
    /// </summary>
    internal static string Fail(JsonNode? id, int code, string message) {
        return new JsonObject {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        }.ToJsonString();
    }

    /// <summary>
    /// Logging goes to standard error because standard output carries only protocol messages.
    /// </summary>
    internal static void Log(string message) => Console.Error.WriteLine("[fea-mcp] " + message);
}

/// <summary>
/// Marks failures whose message is written for the user and relayed without the reachability
/// prefix.
/// </summary>
internal sealed class BridgeException : Exception {
    public BridgeException(string message) : base(message) { }
}
