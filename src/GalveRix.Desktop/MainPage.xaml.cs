/*
 * Hosts the app's web page and wires it to the host. Messages from the page go to the RPC handler,
 * and any reply goes back on the main thread. Host events are pushed to the page over the same raw
 * channel. Once the platform WebView2 exists, the page applies the shell's background colour,
 * turns off several browser features, binds file drops, and attaches the file server and tool
 * windows to the core. Dropped files and folders are flattened into file paths and published as
 * events.
 */
using GalveRix.Desktop.Bridge;
using GalveRix.Desktop.Shell;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
// MAUI's global usings name these too; here they are WinUI's.
using DataPackageOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation;
using DragEventHandler = Microsoft.UI.Xaml.DragEventHandler;

namespace GalveRix.Desktop;

public partial class MainPage : ContentPage
{
    readonly HostRpc _rpc;
    readonly WindowsShell _shell;
    readonly HostEvents _events;
    readonly ILogger<MainPage> _logger;
    /// <summary>
    /// Set on the first binding so that later handler changes never add a second set of drag
    /// handlers to the view.
    /// </summary>
    bool _dropBound;
    readonly ToolWindows _toolWindows;

    public MainPage(HostRpc rpc, HostEvents events, WindowsShell shell, PerformanceMonitor performance, PdfRenderer pdf, ToolWindows toolWindows, ILogger<MainPage> logger)
    {
        InitializeComponent();
        _toolWindows = toolWindows;
        _rpc = rpc;
        _shell = shell;
        _events = events;
        _logger = logger;

        performance.Attach(WebView);
        pdf.Attach(WebView);

        // Host-initiated pushes ride the same raw channel back.
        events.Send += message => MainThread.BeginInvokeOnMainThread(() => WebView.SendRawMessage(message));
        shell.VisualsChanged += ApplyVisuals;
        // The native WebView2 only exists after the handler is set, so all platform setup waits
        // for this event and repeats on each handler change.
        WebView.HandlerChanged += (_, _) => ConfigureWebView();

        // At this point only the page colour can take effect, because the view has no handler yet;
        // ConfigureWebView applies the colour again once the WebView2 exists.
        ApplyVisuals();
    }

    /// <summary>
    /// Reloads the web page.
    /// </summary>
    public void Reload()
    {
        // Does nothing until the handler exists and the core has been initialized.
        if (WebView.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.WebView2 view) view.CoreWebView2?.Reload();
    }

    void ApplyVisuals()
    {
        var background = _shell.Background;
        // Copies the shell colour's channels into a MAUI colour so that the page behind the
        // webview matches it.
        BackgroundColor = Microsoft.Maui.Graphics.Color.FromRgba(background.R, background.G, background.B, background.A);
        if (WebView.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.WebView2 view)
            view.DefaultBackgroundColor = background;
    }

    void ConfigureWebView()
    {
        // A handler change can leave no WebView2 behind, and in that case there is nothing to
        // configure.
        if (WebView.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.WebView2 view)
            return;

        ApplyVisuals();
        BindFileDrop(view);

        void Attach(Microsoft.Web.WebView2.Core.CoreWebView2 core)
        {
            FileServer.Attach(core);
            _toolWindows.Attach(core);
            var settings = core.Settings;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreDevToolsEnabled = false;
        }

        // If the core is already up, it is attached at once. Otherwise the attach waits for
        // initialization and is skipped when initialization reports an exception.
        if (view.CoreWebView2 is { } existing)
            Attach(existing);
        else
            view.CoreWebView2Initialized += (_, e) => { if (e.Exception is null && view.CoreWebView2 is { } core) Attach(core); };
    }

    void BindFileDrop(Microsoft.UI.Xaml.Controls.WebView2 view)
    {
        if (_dropBound)
            return;
        _dropBound = true;

        view.AllowDrop = true;
        // Passing true means these handlers still run when the WebView2 has already marked the
        // event handled.
        view.AddHandler(UIElement.DragEnterEvent, new DragEventHandler((_, e) =>
        {
            if (IsFileDrag(e))
                _events.Publish("fileDrag", new { active = true });
        }), true);
        view.AddHandler(UIElement.DragOverEvent, new DragEventHandler((_, e) =>
        {
            if (!IsFileDrag(e)) return;
            // Without an accepted operation the view refuses the drop. Copy tells the source that
            // its files are left in place.
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.IsCaptionVisible = false;
        }), true);
        view.AddHandler(UIElement.DragLeaveEvent, new DragEventHandler((_, e) =>
        {
            if (IsFileDrag(e))
                _events.Publish("fileDrag", new { active = false });
        }), true);
        view.AddHandler(UIElement.DropEvent, new DragEventHandler(async (_, e) =>
        {
            if (!IsFileDrag(e)) return;
            _events.Publish("fileDrag", new { active = false });

            // The deferral keeps the drop open across the awaits below. It is completed in
            // finally, so it is also completed when reading the items fails.
            var deferral = e.GetDeferral();
            try
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Folders are walked through every subfolder. For example, one file plus a folder
                // holding two nested files gives three paths.
                var paths = items
                    .OfType<IStorageFile>().Select(f => f.Path)
                    .Concat(items.OfType<IStorageFolder>().SelectMany(f => Directory.EnumerateFiles(f.Path, "*", SearchOption.AllDirectories)))
                    .Where(p => !string.IsNullOrEmpty(p)).ToArray();
                // One path goes out as dropPath, and several go out as dropPaths. When nothing
                // readable was dropped, no event is published.
                if (paths.Length == 1)
                    _events.Publish("dropPath", new { path = paths[0] });
                else if (paths.Length > 1)
                    _events.Publish("dropPaths", new { paths });
            }
            catch (Exception ex) { _logger.LogError(ex, "Failed to read a dropped file"); }
            finally { deferral.Complete(); }
        }), true);
    }

    static bool IsFileDrag(Microsoft.UI.Xaml.DragEventArgs e) => e.DataView.Contains(StandardDataFormats.StorageItems);

    /// <summary>
    /// This is an async void event handler, so every failure is caught and logged here. A null
    /// reply from the RPC means no answer is sent.
    /// </summary>
    async void OnRawMessageReceived(object? sender, HybridWebViewRawMessageReceivedEventArgs e)
    {
        if (e.Message is null)
            return;

        try
        {
            var reply = await _rpc.HandleAsync(e.Message);
            if (reply is not null)
                await MainThread.InvokeOnMainThreadAsync(() => WebView.SendRawMessage(reply));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to handle a frontend message");
        }
    }
}
