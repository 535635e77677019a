namespace GalveRix.HostServices.Mcp;

/// <summary>Where an AI assistant stands in its relationship with the app.</summary>
public enum McpClientState
{
    NotInstalled,
    /// <summary>The client is there to configure.</summary>
    Available,
    /// <summary>The client is wired up to this app.</summary>
    Connected,
    /// <summary>Pointed at this app, but at an address it no longer has. Usually the app
    /// restarted on another port, which Restart fixes.</summary>
    Outdated,
}
