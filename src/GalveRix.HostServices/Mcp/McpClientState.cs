namespace GalveRix.HostServices.Mcp;

/// <summary>Where an AI assistant stands in its relationship with the app.</summary>
public enum McpClientState
{
    /// <summary>
    /// Neither the client's folder nor its config file exists, so there is nothing to configure.
    /// </summary>
    NotInstalled,
    /// <summary>The client is there to configure.</summary>
    Available,
    /// <summary>The client is wired up to this app.</summary>
    Connected,
    /// <summary>Has an entry for this app, but one that runs another copy of the bridge
    /// or another product. Connecting again updates it.</summary>
    Outdated,
}
