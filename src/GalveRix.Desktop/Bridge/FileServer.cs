using System.IO;
using System.Security.Cryptography;
using System.Web;
using Microsoft.Web.WebView2.Core;

namespace GalveRix.Desktop.Bridge;

/// <summary>
/// The way large meshes cross between C# and the page. Handing the page a whole
/// file as base64 doubles it and freezes the tab, so local files are served in
/// pieces from a host that never resolves, and exports come back the same way.
///
/// The token is fresh for every launch, so only requests that carry it are
/// answered.
/// </summary>
public static class FileServer
{
    /// <summary>
    /// A .localhost name never goes to the network. The filter below catches every request to it
    /// inside the WebView.
    /// </summary>
    private const string Origin = "https://fea-files.localhost/";

    /// <summary>Fresh for every launch; part of every path that is answered.</summary>
    private static readonly string Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// The token is 16 random bytes as lowercase hex, so the path is 32 characters followed by
    /// "/read".
    /// </summary>
    public static string BaseUrl => Origin + Token + "/read";

    public static void Attach(CoreWebView2 core)
    {
        // Starts the temp-file housekeeping as soon as the bridge is attached.
        TempFiles.Start();

        // Every request to the origin, whatever its resource context.
        core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
        // The handler is async void, so an exception not caught here would escape the WebView
        // event.
        core.WebResourceRequested += async (_, e) =>
        {
            var url = e.Request.Uri;
            if (!url.StartsWith(Origin, StringComparison.OrdinalIgnoreCase)) return;

            // The request is torn down as soon as this handler returns unless it
            // is deferred, and reading straight off the stream then gets nothing.
            var deferral = e.GetDeferral();
            try { e.Response = await Respond(core, new Uri(url), e.Request); }
            catch (Exception ex)
            {
                // Name it, so the model reports why rather than "could not read".
                e.Response = core.Environment.CreateWebResourceResponse(
                    null, 500, "Error", Headers("text/plain") + "\nX-Error: " + ex.Message.ReplaceLineEndings(" "));
            }
            finally { deferral.Complete(); }
        };
    }

    private static string Headers(string type) =>
        "Content-Type: " + type + "\nAccess-Control-Allow-Origin: *\nCache-Control: no-store";

    private static async Task<CoreWebView2WebResourceResponse> Respond(
        CoreWebView2 core, Uri uri, CoreWebView2WebResourceRequest request)
    {
        // Preflight is answered before the token is checked, so an OPTIONS request to any path
        // gets 204.
        if (request.Method == "OPTIONS")
            return core.Environment.CreateWebResourceResponse(null, 204, "No Content",
                Headers("text/plain") + "\nAccess-Control-Allow-Methods: GET, POST\nAccess-Control-Allow-Headers: *");

        // A write takes only POST; a GET to this path falls through to the 403 below.
        if (uri.AbsolutePath == "/" + Token + "/write" && request.Method == "POST")
            return await Write(core, uri, request);

        if (uri.AbsolutePath != "/" + Token + "/read")
            return core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", Headers("text/plain"));

        var query = HttpUtility.ParseQueryString(uri.Query);
        var path = query["path"];
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return core.Environment.CreateWebResourceResponse(null, 404, "Not Found", Headers("text/plain"));

        // A value that is not a number throws here and comes back as a 500 with X-Error.
        var offset = long.Parse(query["offset"] ?? "0");
        // When length is missing the reply is empty, not the whole file.
        var length = int.Parse(query["length"] ?? "0");

        // Nothing asks for more than this in one piece, so a bigger request is
        // cut down to it.
        length = Math.Clamp(length, 0, MaxResponse);
        var content = await Task.Run(() => ReadRange(path, offset, length));
        return core.Environment.CreateWebResourceResponse(
            new MemoryStream(content).AsRandomAccessStream(), 200, "OK",
            Headers("application/octet-stream"));
    }

    /// <summary>The largest piece anything asks for in one go.</summary>
    private const int MaxResponse = 64 * 1024 * 1024;

    /// <summary>
    /// Takes a file the page exports, a piece at a time. The pieces are appended
    /// to a .part file beside the target, which is moved into place once the
    /// last piece has arrived.
    /// </summary>
    private static async Task<CoreWebView2WebResourceResponse> Write(
        CoreWebView2 core, Uri uri, CoreWebView2WebResourceRequest request)
    {
        var query = HttpUtility.ParseQueryString(uri.Query);
        var path = query["path"];

        // Only a full path is accepted.
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
            return core.Environment.CreateWebResourceResponse(null, 400, "Bad Request", Headers("text/plain"));

        var offset = long.Parse(query["offset"] ?? "0");
        var final = query["final"] == "1";

        // Written beside the target, so a cancelled export leaves only a .part
        // file. Nothing reads it until the last piece has arrived and it has been
        // renamed into place.
        var part = path + ".part";
        // The request is read here, on the thread its handler runs on; only the
        // stream it hands over is read on the pool.
        var content = request.Content;
        await Task.Run(async () =>
        {
            // The target folder may not exist yet, since the path comes from the page.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Offset 0 truncates any .part left by an earlier export. A later piece needs that
            // file to exist already.
            await using var file = new FileStream(part,
                offset == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous);

            // Pieces are sent in order, so a gap means one never arrived and the
            // file would have a hole in it nothing else checks for.
            if (file.Length != offset)
                throw new IOException($"A piece of {Path.GetFileName(path)} arrived out of order.");
            file.Position = offset;

            // Content is null for a piece that carries nothing, and CopyTo throws
            // on a null source stream rather than doing nothing.
            if (content is not null)
                await using (var body = content.AsStreamForRead())
                    await body.CopyToAsync(file, 1 << 20);

            // Flushed to disk before the rename, so the moved file is complete.
            if (final) file.Flush(true);
        });

        // Replaces any file already at the target.
        if (final) File.Move(part, path, overwrite: true);

        return core.Environment.CreateWebResourceResponse(null, 200, "OK", Headers("text/plain"));
    }

    /// <summary>
    /// Opened with wide sharing, so a file another process still holds open for
    /// writing or deleting can be read all the same.
    /// </summary>
    internal static byte[] ReadRange(string path, long offset, int length)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16, FileOptions.RandomAccess);
        // An offset at or past the end gives an empty body, not an error.
        if (offset >= file.Length) return [];
        file.Position = offset;
        // A 100-byte file read at offset 90 with length 64 gives 10 bytes.
        var buffer = new byte[(int)Math.Min(length, file.Length - offset)];
        // A file shortened meanwhile makes this throw, which becomes a 500.
        file.ReadExactly(buffer);
        return buffer;
    }
}
