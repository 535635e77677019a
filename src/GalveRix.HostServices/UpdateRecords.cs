namespace GalveRix.HostServices;

/// <summary>The outcome of one update check. Error is set when the feed could not be read.</summary>
public sealed record UpdateCheck(string CurrentVersion, string? LatestVersion, bool Available,
    string? Notes, string? FeedUrl, string? Error);

/// <summary>The update feed (latest.json or beta.json): the installer to fetch and its SHA-256.
/// A feed may also name a setup program with its own hash, which is then preferred.</summary>
public sealed record UpdateManifest(string Version, string Url, string Sha256,
    string? Setup = null, string? SetupSha256 = null, string? Notes = null);
