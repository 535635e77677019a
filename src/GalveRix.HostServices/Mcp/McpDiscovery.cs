using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.HostServices.Mcp;

/// <summary>The running app's MCP endpoint, written for the stdio bridge (GalveRix.Mcp) to find.
/// Held in the user's local application data (not shared across Windows accounts) and deleted
/// when the app exits. The bridge rereads it on every launch, so a standby never keeps
/// the port or the token of an app that has restarted since.</summary>
public sealed record McpEndpoint(string Url, string Token, int ProcessId, string? Executable);

public static class McpDiscovery
{
    /// <summary>
    /// One folder per product, shared by the endpoint and catalog files. Products with different
    /// names never collide.
    /// </summary>
    private static string Folder(string productName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), productName);

    /// <summary>Where the endpoint is written. Shown to the user so a client that needs the
    /// details pasted (or stored in an environment variable) can find the file itself.</summary>
    public static string EndpointPath(string productName) => Path.Combine(Folder(productName), "mcp.json");

    /// <summary>The app's tool catalog (its instructions and tools), for the bridge to answer
    /// from while the app is not connected. Written with the endpoint so it never describes a build that isn't
    /// running: a client left open across an upgrade reads the catalog of the app it is
    /// connected to, not of the one on disk.</summary>
    public static string CatalogPath(string productName) => Path.Combine(Folder(productName), "mcp-tools.json");

    public static void WriteEndpoint(string productName, McpEndpoint endpoint)
    {
        Directory.CreateDirectory(Folder(productName));
        var node = new JsonObject
        {
            ["url"] = endpoint.Url,
            ["token"] = endpoint.Token,
            ["pid"] = endpoint.ProcessId,
            ["exe"] = endpoint.Executable,
        };
        // Written compact. A null Executable is stored as JSON null and read back as null.
        File.WriteAllText(EndpointPath(productName), node.ToJsonString());
    }

    public static McpEndpoint? ReadEndpoint(string productName)
    {
        try
        {
            // A missing file throws FileNotFoundException, an IOException, so "app not running"
            // comes back as null.
            var node = JsonNode.Parse(File.ReadAllText(EndpointPath(productName)));
            var url = node?["url"]?.GetValue<string>();
            var token = node?["token"]?.GetValue<string>();
            // Both url and token are needed; without either the file is treated as absent.
            if (url is null || token is null) return null;
            // A missing pid reads as 0. A field of the wrong type throws, and the catch below
            // turns the whole file into null.
            return new McpEndpoint(url, token, node?["pid"]?.GetValue<int>() ?? 0, node?["exe"]?.GetValue<string>());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    public static void WriteCatalog(string productName, string catalogJson)
    {
        Directory.CreateDirectory(Folder(productName));
        // The catalog text is stored as given. ReadCatalog returns null unless it parses to a JSON
        // object.
        File.WriteAllText(CatalogPath(productName), catalogJson);
    }

    public static JsonObject? ReadCatalog(string productName)
    {
        try { return JsonNode.Parse(File.ReadAllText(CatalogPath(productName))) as JsonObject; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static void Delete(string productName)
    {
        foreach (var path in new[] { EndpointPath(productName), CatalogPath(productName) })
            try { File.Delete(path); }
            catch (IOException) { }
    }
}
