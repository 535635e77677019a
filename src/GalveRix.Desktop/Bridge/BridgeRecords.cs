/*
 * Immutable positional records carrying status and text data: agent server and AI client state,
 * text files keyed by name or path, and a build outcome with files and warnings.
 */
namespace GalveRix.Desktop.Bridge;

/// <summary>
/// Record equality compares the Clients array by reference, so two instances with identical client
/// lists still compare unequal unless they share the array.
/// </summary>
public sealed record AgentServerInfo(bool Enabled, bool Running, int Port, string Url, string Token, string BridgePath, string Product, string Error, string[] Clients);
public sealed record AiClientInfo(string Id, string Name, string State, string ConfigPath, string Note, string Error);
public sealed record TextFile(string Name, string Content);
public sealed record PathTextFile(string Path, string Content);
public sealed record OpenSeesBuild(bool Ok, string Message, TextFile[] Files, string[] Warnings);
