using System.Text.Json.Serialization;

namespace GalveRix.HostServices;

/// <summary>A licence with its holder, session, device and validity dates.</summary>
public sealed record Licence(
    string UserId, string Email, string Name, string Product,
    string SessionId, string DeviceId,
    DateTimeOffset IssuedAt, DateTimeOffset Expires,
    DateTimeOffset? LicenceEnds);
