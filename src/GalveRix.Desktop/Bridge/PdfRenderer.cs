/*
 * Produces PDF bytes from an HTML string using the WebView2 environment of the web view passed to
 * Attach, which must be called first. RenderAsync writes the HTML to a temporary file and opens a
 * controller parented to the app's first window. It loads the file, waits for fonts, asks the
 * engine for a PDF and decodes the reply. The controller and the file are released in every case
 * once creation succeeds.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using WinRT;

namespace GalveRix.Desktop.Bridge;

/// <summary>
/// Turns a report into a PDF through the engine that already draws it: a hidden second controller of
/// the app's own WebView2 environment loads the page from a temporary file, and the engine's
/// Page.printToPDF command produces the document.
/// </summary>
public sealed class PdfRenderer
{
    private readonly ILogger<PdfRenderer> _logger;
    /// <summary>
    /// Null until Attach runs, and RenderAsync throws at its first step while it is.
    /// </summary>
    private HybridWebView? _webView;

    public PdfRenderer(ILogger<PdfRenderer> logger) => _logger = logger;

    public void Attach(HybridWebView webView) => _webView = webView;

    public async Task<byte[]> RenderAsync(string html)
    {
        var native = _webView?.Handler?.PlatformView as WebView2
            ?? throw new InvalidOperationException("The web view is not ready.");
        var first = native.CoreWebView2
            ?? throw new InvalidOperationException("The web view is not initialized.");

        var host = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window
            ?? throw new InvalidOperationException("No native window to host the PDF renderer.");
        // A new controller needs a parent window handle, so rendering fails when the app has no
        // window open.
        var hwnd = (ulong)WinRT.Interop.WindowNative.GetWindowHandle(host);

        // The GUID in the name keeps concurrent renders from overwriting each other's page.
        var file = Path.Combine(Path.GetTempPath(), "fea-print-" + Guid.NewGuid().ToString("N") + ".html");

        var controller = await first.Environment.CreateCoreWebView2ControllerAsync(CoreWebView2ControllerWindowReference.CreateFromWindowHandle(hwnd));
        try
        {
            await File.WriteAllTextAsync(file, html);
            controller.IsVisible = false;
            var engine = controller.CoreWebView2;
            // Continuations run asynchronously, so the awaiting code never runs inline inside the
            // NavigationCompleted handler.
            var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before Navigate so a fast completion is not missed; a failed
            // navigation gives false and throws below.
            engine.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
            engine.Navigate(new Uri(file).AbsoluteUri);
            // WaitAsync throws a TimeoutException after 60 seconds; it does not return false.
            if (!await loaded.Task.WaitAsync(TimeSpan.FromSeconds(60)))
                throw new InvalidOperationException("The page to print could not be loaded.");
            // Web fonts arrive after the page does, and printed text takes the fallback until they land.
            await engine.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                JsonSerializer.Serialize(new { expression = "document.fonts ? document.fonts.ready.then(() => 1) : 1", awaitPromise = true }));

            var pdf = await engine.CallDevToolsProtocolMethodAsync("Page.printToPDF",
                JsonSerializer.Serialize(new { printBackground = true, preferCSSPageSize = true, generateTaggedPDF = false }));
            using var reply = JsonDocument.Parse(pdf);
            // The DevTools reply carries the PDF as base64 in its data property.
            return Convert.FromBase64String(reply.RootElement.GetProperty("data").GetString()
                ?? throw new InvalidOperationException("The PDF renderer returned no data."));
        }
        finally
        {
            controller.Close();
            // An IOException here is logged and swallowed, so a PDF already produced is still
            // returned.
            try { File.Delete(file); }
            catch (IOException ex) { _logger.LogDebug(ex, "Could not delete {Temp}", file); }
        }
    }
}
