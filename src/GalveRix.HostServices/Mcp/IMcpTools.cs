using System.Text.Json.Nodes;

namespace GalveRix.HostServices.Mcp;

/// <summary>What the server says about itself and asks of the app. A
/// <c>tools/call</c> can throw <see cref="McpException"/>, which becomes a JSON-RPC error.</summary>
public interface IMcpTools
{
    Task<string?> GetInstructionsAsync(CancellationToken ct);
    Task<JsonArray> ListAsync(CancellationToken ct);
    /// <summary>
    /// arguments may be null, so a tool must handle a call that carries none.
    /// </summary>
    Task<JsonObject> CallAsync(string name, JsonObject? arguments, CancellationToken ct);
}
