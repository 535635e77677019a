using System.Text.Json;

namespace GalveRix.Desktop.Bridge;

/// <summary>Pushes native-shell events to the frontend as JSON messages.</summary>
public sealed class HostEvents
{
    public event Action<string>? Send;

    public void Publish(string name, object? data)
    {
        // Serialized with the RPC options so event and reply fields share casing; with no
        // subscriber the event is dropped.
        Send?.Invoke(JsonSerializer.Serialize(new { type = "event", name, data }, HostRpc.Json));
    }
}
