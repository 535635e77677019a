/*
 * Exercises UpdateService against feeds written as JSON files into a per-test temporary folder,
 * which Dispose removes. CheckAsync reads a feed and returns a check result together with a
 * manifest, and DownloadAsync then fetches the manifest's installer and checks its SHA-256. The
 * tests expect a failed check to come back as an Error rather than an exception. They also expect
 * a beta feed to win only when its version is higher, and a download to be refused when the hash
 * does not match or the URL is plain http.
 */
using System.Net;
using System.Security.Cryptography;
using GalveRix.HostServices;

namespace GalveRix.Tests.HostServices;

public class UpdateServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("galverix-feed-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Writes one manifest file. The url is left relative by default, and the tests expect
    /// CheckAsync to resolve it against the feed's own folder.
    /// </summary>
    private string Feed(string name, string version, string sha256, string file = "setup.msi")
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, $$"""{"version":"{{version}}","url":"{{file}}","sha256":"{{sha256}}","notes":"Release {{version}}"}""");
        return path;
    }

    [Fact]
    public async Task FileFeedTellsWhetherANewerVersionIsOut()
    {
        // Only CheckAsync reads this feed, so its hash is never verified and any value passes.
        var latest = Feed("latest.json", "2.1.0", "00");
        var updates = new UpdateService(new HttpClient(), "2.0.5");

        var (check, manifest) = await updates.CheckAsync(latest);
        Assert.Null(check.Error);
        Assert.True(check.Available);
        Assert.Equal("2.1.0", check.LatestVersion);
        Assert.Equal(Path.Combine(folder, "setup.msi"), manifest!.Url);

        // Compares "2.1" with "2.1.0". The test expects them to count as the same version, so the
        // missing patch number must not make 2.1.0 look newer.
        var (same, _) = await new UpdateService(new HttpClient(), "2.1").CheckAsync(latest);
        Assert.False(same.Available);

        // A feed that does not exist must give an Error and a null manifest, not a thrown
        // exception.
        var (broken, none) = await updates.CheckAsync(Path.Combine(folder, "missing.json"));
        Assert.NotNull(broken.Error);
        Assert.Null(none);
    }

    [Fact]
    public async Task BetaChannelKeepsTheHigherVersion()
    {
        var latest = Feed("latest.json", "2.1.0", "00");
        var updates = new UpdateService(new HttpClient(), "2.0.0");
        // beta.json is written beside latest.json, and the test expects the beta channel to read
        // it from that same folder.
        Feed("beta.json", "2.2.0-beta.1", "00");
        Assert.Equal("2.2.0-beta.1", (await updates.CheckAsync(latest, "beta")).Manifest!.Version);
        Assert.Equal("2.1.0", (await updates.CheckAsync(latest, "stable")).Manifest!.Version);

        // Overwriting beta.json with 2.0.9-beta.3, which is lower than 2.1.0, makes the beta
        // channel fall back to the stable manifest.
        Feed("beta.json", "2.0.9-beta.3", "00");
        Assert.Equal("2.1.0", (await updates.CheckAsync(latest, "beta")).Manifest!.Version);
    }

    [Fact]
    public async Task DownloadKeepsOnlyAnInstallerWhoseHashMatches()
    {
        var bytes = RandomNumberGenerator.GetBytes(100_000);
        var name = "GalveRix-test-" + Guid.NewGuid().ToString("N") + ".msi";
        File.WriteAllBytes(Path.Combine(folder, name), bytes);
        var updates = new UpdateService(new HttpClient(), "1.0");

        // Sixty-four zeros is a well-formed SHA-256 hex string that cannot match the random bytes.
        // The download must therefore throw and leave no file behind in the GalveRix-update temp
        // folder.
        var (_, wrong) = await updates.CheckAsync(Feed("latest.json", "1.1", new string('0', 64), name));
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(wrong!));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "GalveRix-update", name)));

        // Convert.ToHexString yields uppercase hex, so this case also expects the hash comparison
        // to accept uppercase.
        var (_, right) = await updates.CheckAsync(Feed("latest.json", "1.1", Convert.ToHexString(SHA256.HashData(bytes)), name));
        var target = await updates.DownloadAsync(right!);
        // The finally deletes the installer even when the assertion fails, since Dispose removes
        // only folder.
        try { Assert.Equal(bytes, File.ReadAllBytes(target)); }
        finally { File.Delete(target); }
    }

    [Fact]
    public async Task InstallerOverPlainHttpIsRefused()
    {
        var bytes = RandomNumberGenerator.GetBytes(1000);
        // Serve answers every request with these bytes, so no network is used and the http case
        // can fail only through the service's own refusal.
        var updates = new UpdateService(new HttpClient(new Serve(bytes)), "1.0");
        var hash = Convert.ToHexString(SHA256.HashData(bytes));

        var (_, plain) = await updates.CheckAsync(Feed("latest.json", "1.1", hash, "http://updates.example/GalveRix-plain.msi"));
        await Assert.ThrowsAsync<HttpRequestException>(() => updates.DownloadAsync(plain!));

        var (_, secure) = await updates.CheckAsync(Feed("latest.json", "1.1", hash, "https://updates.example/GalveRix-secure.msi"));
        var target = await updates.DownloadAsync(secure!);
        try { Assert.Equal(bytes, File.ReadAllBytes(target)); }
        finally { File.Delete(target); }
    }

    /// <summary>
    /// Test handler that ignores the request and always returns 200 OK with the given body.
    /// </summary>
    private sealed class Serve(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
