using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.HostServices.Mcp;

/// <summary>
/// Registration status of the GalveRix server with one locally installed MCP client.
/// </summary>
public sealed record McpClientStatus(string Id, string Name, McpClientState State, string? ConfigPath, string Note, string? Error);

/// <summary>
/// Registers the stdio bridge with the MCP clients installed for this user: Claude Desktop
/// and Claude Code. Each keeps its servers under <c>mcpServers</c> in a JSON file of its own;
/// the entry runs the bridge with <c>--product</c> so it finds this product's endpoint.
/// </summary>
public sealed class McpClients
{
    private readonly string bridgePath;
    private readonly string productName;

    public McpClients(string bridgePath, string productName)
    {
        this.bridgePath = bridgePath;
        this.productName = productName;
    }

    /// <summary>
    /// The entry's name under mcpServers. It is lowercased with spaces turned to hyphens, so "My
    /// App" is stored as "my-app".
    /// </summary>
    private string Key => productName.ToLowerInvariant().Replace(' ', '-');

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Id, name, the client's own folder (present when it is installed) and its config file.</summary>
    private static IEnumerable<(string Id, string Name, string Folder, string Config)> Clients()
    {
        // Claude Desktop keeps its config under Application Support on macOS and under the roaming
        // application data folder elsewhere.
        var desktop = OperatingSystem.IsMacOS()
            ? Path.Combine(Home, "Library", "Application Support", "Claude")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude");
        yield return ("claude-desktop", "Claude Desktop", desktop, Path.Combine(desktop, "claude_desktop_config.json"));
        // The ~/.claude folder shows that Claude Code is installed, but its servers live in
        // ~/.claude.json beside that folder.
        yield return ("claude-code", "Claude Code", Path.Combine(Home, ".claude"), Path.Combine(Home, ".claude.json"));
    }

    public IEnumerable<McpClientStatus> List() => Clients().Select(c => Status(c, null)).ToList();

    /// <summary>Adds (connect) or removes this product's entry in one client's configuration.
    /// A failure is reported in the status's Error.</summary>
    public McpClientStatus Set(string id, bool connect)
    {
        var client = Clients().FirstOrDefault(c => c.Id == id);
        // For an unknown id, FirstOrDefault on a value tuple gives the default tuple, whose Id is
        // null.
        if (client.Id is null)
            return new McpClientStatus(id, id, McpClientState.NotInstalled, null, "", "Unknown MCP client: " + id);
        if (!Installed(client))
            return Status(client, client.Name + " is not installed.");
        try
        {
            // A missing or empty file starts from an empty object. Any other keys in an existing
            // file are written back as read.
            var root = Read(client.Config) ?? new JsonObject();
            if (root["mcpServers"] is not JsonObject servers)
                root["mcpServers"] = servers = new JsonObject();
            // Removing first means connect replaces an Outdated entry outright. Disconnecting a
            // client with no entry still rewrites the file unchanged.
            servers.Remove(Key);
            if (connect)
                servers[Key] = new JsonObject
                {
                    ["type"] = "stdio",
                    ["command"] = bridgePath,
                    ["args"] = new JsonArray("--product", productName),
                };
            // The whole file is rewritten, and the returned status is read back from disk.
            File.WriteAllText(client.Config, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return Status(client, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Status(client, ex.Message);
        }
    }

    /// <summary>Connects every installed client.</summary>
    public IEnumerable<McpClientStatus> ConnectAll() =>
        Clients().Select(c => Installed(c) ? Set(c.Id, true) : Status(c, null)).ToList();

    /// <summary>
    /// Either marker counts, so a config file with no app folder still reads as installed.
    /// </summary>
    private static bool Installed((string Id, string Name, string Folder, string Config) c) =>
        Directory.Exists(c.Folder) || File.Exists(c.Config);

    private McpClientStatus Status((string Id, string Name, string Folder, string Config) c, string? error)
    {
        if (!Installed(c))
            return new McpClientStatus(c.Id, c.Name, McpClientState.NotInstalled, null, c.Name + " was not found.", error);
        JsonObject? entry;
        try { entry = Read(c.Config)?["mcpServers"]?[Key] as JsonObject; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new McpClientStatus(c.Id, c.Name, McpClientState.Available, c.Config, "", error ?? ex.Message);
        }
        if (entry is null)
            return new McpClientStatus(c.Id, c.Name, McpClientState.Available, c.Config, "Not connected.", error);
        // Connected requires this exact bridge path and exactly the two args "--product" and this
        // product name. Any other entry under the key is Outdated.
        var current = entry["command"]?.GetValue<string>() == bridgePath &&
            entry["args"] is JsonArray args && args.Count == 2 &&
            args[0]?.GetValue<string>() == "--product" && args[1]?.GetValue<string>() == productName;
        return current
            ? new McpClientStatus(c.Id, c.Name, McpClientState.Connected, c.Config,
                "Restart " + c.Name + " to pick up the change.", error)
            : new McpClientStatus(c.Id, c.Name, McpClientState.Outdated, c.Config,
                "The entry points at another copy of the bridge; connect again to update it.", error);
    }

    /// <summary>
    /// An absent or zero-length file reads as null, meaning no configuration yet. A top level that
    /// is not an object also gives null.
    /// </summary>
    private static JsonObject? Read(string path) =>
        File.Exists(path) && new FileInfo(path).Length > 0
            ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
            : null;
}
