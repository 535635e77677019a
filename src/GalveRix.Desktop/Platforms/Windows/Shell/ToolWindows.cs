using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Window = Microsoft.UI.Xaml.Window;

namespace GalveRix.Desktop.Shell;

/// <summary>
/// A window the page opens (window.open) becomes a window of the app, not a browser
/// window: a WebView2 of the same environment, themed like the main window, closed with
/// the page's window.close().
/// </summary>
public sealed class ToolWindows
{
    /// <summary>
    /// Tool windows are themed through the shell, so they follow the same palette as the main
    /// window.
    /// </summary>
    private readonly WindowsShell _shell;
    /// <summary>
    /// Holds every tool window from creation until its Closed event, so a theme change reaches each
    /// one.
    /// </summary>
    private readonly List<Window> _open = new();

    public ToolWindows(WindowsShell shell)
    {
        _shell = shell;
        shell.VisualsChanged += () =>
        {
            // The list is copied first, so it may change while the windows are being themed.
            foreach (var window in _open.ToArray()) shell.ThemeWindow(window);
        };
    }

    public void Attach(CoreWebView2 core)
    {
        core.NewWindowRequested += async (_, e) =>
        {
            // The deferral holds the page's request open across the await below. The finally
            // completes it even when setup throws, so the request never hangs.
            var deferral = e.GetDeferral();
            try
            {
                var view = new Microsoft.UI.Xaml.Controls.WebView2();
                var window = new Window { Content = view, Title = ProductInfo.Name };
                if (e.WindowFeatures is { HasSize: true } features)
                    window.AppWindow.Resize(new SizeInt32((int)features.Width, (int)features.Height));
                // Added before the await, so a theme change during WebView2 start-up still reaches
                // this window.
                _open.Add(window);
                window.Closed += (_, _) => _open.Remove(window);
                _shell.ThemeWindow(window);
                window.Activate();

                // The new window must share the opener's environment to take the page's request.
                await view.EnsureCoreWebView2Async(core.Environment);
                var child = view.CoreWebView2;
                child.WindowCloseRequested += (_, _) => window.Close();
                child.DocumentTitleChanged += (_, _) =>
                {
                    // An empty title is skipped, so the window keeps the product name until the
                    // page names itself.
                    if (!string.IsNullOrEmpty(child.DocumentTitle)) window.Title = child.DocumentTitle;
                };
                // Handing over the child core makes the page's window.open reference, and its
                // window.close, drive this window.
                e.NewWindow = child;
                e.Handled = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
    }
}
