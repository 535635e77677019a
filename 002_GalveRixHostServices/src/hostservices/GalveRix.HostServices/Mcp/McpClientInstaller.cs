using System.Text.Json;

namespace GalveRix.HostServices.Mcp;

/// <summary>
/// Registration status of the GalveRix server with one locally installed MCP client.
/// </summary>
public sealed record McpClientStatus(string Id, string Name, McpClientState State, string? ConfigPath, string Note, string? Error);
