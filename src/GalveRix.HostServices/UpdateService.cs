/*
 * Checks an update feed, a JSON manifest at an https or local location, and fetches the installer
 * it names. CheckAsync reads the feed through ReadTextAsync and OpenAsync, requires version, url
 * and sha256, and resolves the installer location against the feed. It then compares the
 * advertised version with CurrentVersion. The channel overload also tries the beta.json feed that
 * BetaFeed derives. DownloadAsync takes a manifest returned by a check, saves the installer to a
 * temp folder and verifies its hash. Check failures come back in the UpdateCheck, while download
 * failures are thrown.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace GalveRix.HostServices;

public sealed class UpdateService
{
    private readonly HttpClient http;
    public UpdateService(HttpClient http, string currentVersion) { this.http = http; CurrentVersion = currentVersion; }
    public string CurrentVersion { get; }

    public async Task<(UpdateCheck Check, UpdateManifest? Manifest)> CheckAsync(string feedUrl, CancellationToken cancellation = default)
    {
        // A blank feed returns a not-newer result and no manifest without touching the network or
        // disk.
        if (string.IsNullOrWhiteSpace(feedUrl)) return (new UpdateCheck(CurrentVersion, null, false, null, null, "No update feed is configured."), null);
        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(await ReadTextAsync(feedUrl.Trim(), cancellation), Json)
                ?? throw new FormatException("The feed is empty.");
            if (string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.Url) || string.IsNullOrWhiteSpace(manifest.Sha256))
                throw new FormatException("The feed must give version, url and sha256.");
            // The setup fields replace Url and Sha256 only when both are present, so the hash
            // always belongs to the file that will be downloaded.
            if (!string.IsNullOrWhiteSpace(manifest.Setup) && !string.IsNullOrWhiteSpace(manifest.SetupSha256))
                manifest = manifest with { Url = manifest.Setup, Sha256 = manifest.SetupSha256 };
            manifest = manifest with { Url = Resolve(feedUrl.Trim(), manifest.Url) };
            // Only a strictly higher version counts as newer: "v2.1.0" against "2.1" parses to
            // [2,1,0] and [2,1], which compare equal.
            var newer = CompareVersions(manifest.Version, CurrentVersion) > 0;
            return (new UpdateCheck(CurrentVersion, manifest.Version, newer, manifest.Notes, feedUrl, null), manifest);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or JsonException or FormatException or TaskCanceledException)
        {
            return (new UpdateCheck(CurrentVersion, null, false, null, feedUrl, ex.Message), null);
        }
    }

    /// <summary>Checks the requested feed; for the beta channel also consults beta.json and keeps
    /// whichever advertises the higher version, so pre-releases are never hidden.</summary>
    public async Task<(UpdateCheck Check, UpdateManifest? Manifest)> CheckAsync(
        string feedUrl, string? channel, CancellationToken cancellation = default)
    {
        var stable = await CheckAsync(feedUrl, cancellation);
        if (!string.Equals(channel, "beta", StringComparison.OrdinalIgnoreCase)
            || BetaFeed(feedUrl) is not { } beta) return stable;

        // The beta result wins only if it succeeded and either the stable check had no manifest or
        // beta is strictly higher. A tie or a beta failure keeps the stable result.
        var other = await CheckAsync(beta, cancellation);
        if (other.Check.Error != null || other.Manifest == null) return stable;
        return stable.Manifest == null || CompareVersions(other.Manifest.Version, stable.Manifest.Version) > 0
            ? other : stable;
    }

    /// <summary>The beta feed beside the given stable URL, or null when it does not follow the
    /// latest.json convention (a hand-written endpoint, say).</summary>
    public static string? BetaFeed(string? feedUrl) =>
        !string.IsNullOrWhiteSpace(feedUrl) && feedUrl.Trim().EndsWith("latest.json", StringComparison.OrdinalIgnoreCase)
            ? feedUrl.Trim()[..^"latest.json".Length] + "beta.json" : null;

    public async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<double>? progress = null, CancellationToken cancellation = default)
    {
        // For an absolute URI the name comes from its LocalPath; otherwise the string is a local
        // path, typically made absolute by Resolve.
        var name = Path.GetFileName(new Uri(manifest.Url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(manifest.Url).LocalPath : manifest.Url);
        if (string.IsNullOrWhiteSpace(name)) name = $"GalveRix-{manifest.Version}.msi";
        // File.Create overwrites an earlier download of the same name in this shared temp
        // subfolder.
        var target = Path.Combine(Path.GetTempPath(), "GalveRix-update", name);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await using (var output = File.Create(target))
        {
            var (input, length) = await OpenAsync(manifest.Url, cancellation);
            await using (input)
            {
                var buffer = new byte[65536];
                long done = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
                    done += read;
                    // Progress is reported only when the length is known. For example, 32768 of
                    // 65536 bytes reports 0.5, while a length of -1 reports nothing until the
                    // final 1.
                    if (length > 0) progress?.Report(done / (double)length);
                }
            }
        }

        string digest;
        // Hashing starts only after the output block has closed the file, so every written byte is
        // included.
        await using (var file = File.OpenRead(target))
        {
            digest = Convert.ToHexString(await SHA256.HashDataAsync(file, cancellation));
        }
        // ToHexString yields uppercase, so the comparison ignores case and trims the published
        // value.
        if (!digest.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(target);
            throw new InvalidDataException("The downloaded installer does not match the published SHA-256 hash; it was deleted.");
        }
        progress?.Report(1);
        return target;
    }

    public static int CompareVersions(string a, string b)
    {
        // A leading v and any suffix after '-' or '+' are dropped, and non-numeric parts count as
        // 0, so "1.2.3-beta" equals "1.2.3".
        static int[] Parts(string v) => v.Trim().TrimStart('v', 'V').Split(['-', '+'])[0].Split('.')
            .Select(s => int.TryParse(s, out var n) ? n : 0).ToArray();
        var x = Parts(a); var y = Parts(b);
        // The shorter version is padded with zeros, making "1.0" and "1" equal.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var cmp = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (cmp != 0) return cmp;
        }
        return 0;
    }

    private static string Resolve(string feed, string url)
    {
        // Absolute http and https URLs pass through here; OpenAsync is what later refuses plain
        // http.
        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && !absolute.IsFile
            && absolute.Scheme is "http" or "https") return url;
        if (Path.IsPathRooted(url)) return url;
        if (Uri.TryCreate(feed, UriKind.Absolute, out var baseUri) && baseUri.Scheme is "http" or "https")
            return new Uri(baseUri, url).ToString();
        // A file: feed is turned into its local path, so the installer is looked up beside the
        // feed file.
        var localFeed = feed.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(feed).LocalPath : feed;
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(localFeed) ?? "", url));
    }

    private async Task<string> ReadTextAsync(string location, CancellationToken cancellation)
    {
        var (stream, _) = await OpenAsync(location, cancellation);
        using (stream)
        using (var reader = new StreamReader(stream))
            return await reader.ReadToEndAsync(cancellation);
    }

    /// <summary>Opens an https or file:// location, together with the announced length where there is one.
    /// Plain http is refused: the feed and its installer must not be open to change on the way.</summary>
    private async Task<(Stream Stream, long Length)> OpenAsync(string location, CancellationToken cancellation)
    {
        // Anything that is not an http or https URI is opened as a file, including relative paths.
        if (Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
        {
            if (uri.Scheme == "http") throw new HttpRequestException("Updates are fetched over https only, not " + location);
            var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            // The length is -1 when the server sends no Content-Length.
            return (await response.Content.ReadAsStreamAsync(cancellation), response.Content.Headers.ContentLength ?? -1);
        }
        var path = uri?.IsFile == true ? uri.LocalPath : location;
        return (File.OpenRead(path), new FileInfo(path).Length);
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
