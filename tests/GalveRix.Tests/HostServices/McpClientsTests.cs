using System.Text.Json.Nodes;
using GalveRix.HostServices.Mcp;

namespace GalveRix.Tests.HostServices;

/// <summary>Runs McpClients against a temporary home folder (HOME and XDG_CONFIG_HOME are
/// process-wide, so this class runs alone).</summary>
[CollectionDefinition(nameof(HomeFolder), DisableParallelization = true)]
public class HomeFolder;

[Collection(nameof(HomeFolder))]
public sealed class McpClientsTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the old values are captured before
    /// HOME is replaced.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("galverix-home-").FullName;
    private readonly string? oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public McpClientsTests()
    {
        Environment.SetEnvironmentVariable("HOME", home);
        // With XDG_CONFIG_HOME cleared, config folders resolve under HOME, which is where the
        // desktop test puts .config/Claude.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", oldHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
        Directory.Delete(home, true);
    }

    private static McpClientState State(McpClients clients, string id) => clients.List().Single(c => c.Id == id).State;

    [Fact]
    public void ConnectsUpdatesAndRemovesTheBridgeEntry()
    {
        var clients = new McpClients("/opt/galverix/GalveRix.Mcp", "GalveRix");
        Assert.All(clients.List(), c => Assert.Equal(McpClientState.NotInstalled, c.State));
        // With no config file, the client is not installed and Set reports an error.
        Assert.NotNull(clients.Set("claude-code", true).Error);

        var config = Path.Combine(home, ".claude.json");
        // Unrelated keys and servers must survive both connecting and disconnecting.
        File.WriteAllText(config, """{"theme":"dark","mcpServers":{"other":{"command":"x"}}}""");
        Assert.Equal(McpClientState.Available, State(clients, "claude-code"));

        var set = clients.Set("claude-code", true);
        Assert.Null(set.Error);
        Assert.Equal(McpClientState.Connected, set.State);
        var root = JsonNode.Parse(File.ReadAllText(config))!;
        Assert.Equal("dark", root["theme"]!.GetValue<string>());
        Assert.NotNull(root["mcpServers"]!["other"]);
        var entry = root["mcpServers"]!["galverix"]!;
        Assert.Equal("/opt/galverix/GalveRix.Mcp", entry["command"]!.GetValue<string>());
        Assert.Equal(new[] { "--product", "GalveRix" }, entry["args"]!.AsArray().Select(a => a!.GetValue<string>()));

        // An entry whose command points at another path reads as Outdated.
        Assert.Equal(McpClientState.Outdated, State(new McpClients("/elsewhere/GalveRix.Mcp", "GalveRix"), "claude-code"));

        Assert.Equal(McpClientState.Available, clients.Set("claude-code", false).State);
        Assert.NotNull(JsonNode.Parse(File.ReadAllText(config))!["mcpServers"]!["other"]);
        Assert.Equal(McpClientState.NotInstalled, State(clients, "claude-desktop"));
    }

    [Fact]
    public void ConnectAllWritesEachInstalledClient()
    {
        var desktop = Directory.CreateDirectory(Path.Combine(home, ".config", "Claude")).FullName;
        // The server key comes from the product name: "GalveRix Offshore" becomes
        // "galverix-offshore".
        var all = new McpClients("/opt/galverix/GalveRix.Mcp", "GalveRix Offshore").ConnectAll().ToList();

        Assert.Equal(McpClientState.Connected, all.Single(c => c.Id == "claude-desktop").State);
        Assert.Equal(McpClientState.NotInstalled, all.Single(c => c.Id == "claude-code").State);
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(desktop, "claude_desktop_config.json")))!;
        Assert.NotNull(config["mcpServers"]!["galverix-offshore"]);
    }
}
