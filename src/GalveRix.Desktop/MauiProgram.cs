/*
 * Builds the MAUI app. It first sets process environment variables for the WebView2 runtime and
 * prepares the shell's webview background. It then registers the host services and the main page
 * as singletons. When each Windows window is created, window state and the shell are attached to
 * it. ProductInfo reads the product name, id, auth settings and built-in update feed from assembly
 * metadata attributes, and falls back to defaults only for the name and id.
 */
using GalveRix.Analysis;
using GalveRix.Desktop.Bridge;
using GalveRix.Desktop.Licensing;
using GalveRix.Desktop.Shell;
using GalveRix.HostServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;

namespace GalveRix.Desktop;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        // These run before the builder exists, so the environment variables are already set when
        // any webview is created later in the process.
        PreferHighPerformanceGpu();
        KeepWebViewDataOutOfInstallFolder();
        WindowsShell.PrepareWebViewBackground();

        var builder = MauiApp.CreateBuilder();

        builder.UseMauiApp<App>();

        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddWindows(windows =>
            {
                // Runs for each native window as it is created.
                windows.OnWindowCreated(window =>
                {
                    WindowState.Attach(window);
                    // The shell lives in the service provider, which exists once MauiApp
                    // has been built.
                    IPlatformApplication.Current?.Services.GetService<WindowsShell>()?.AttachWindow(window);
                });
            });
        });

        // Host-side services
        builder.Services.AddSingleton<IFileDialogService, FileDialogService>();
        builder.Services.AddSingleton<IAnalysisService, ChronoAnalysisService>();
        builder.Services.AddSingleton<HostEvents>();
        builder.Services.AddSingleton<WindowsShell>();
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<TitleBarButtons>();
        builder.Services.AddSingleton<ToolWindows>();

        // The store is built here, at registration time, with its folder under the app data
        // directory.
        builder.Services.AddSingleton(new PluginStore(System.IO.Path.Combine(FileSystem.Current.AppDataDirectory, "plugins")));
        // The factory defers creation until first use. The ten-minute timeout applies to every
        // request made through this client.
        builder.Services.AddSingleton(_ => new UpdateService(new HttpClient { Timeout = TimeSpan.FromMinutes(10) },
            AppInfo.Current.VersionString));
        builder.Services.AddSingleton<PerformanceMonitor>();
        builder.Services.AddSingleton<PdfRenderer>();
        builder.Services.AddSingleton<RecentFiles>();
        builder.Services.AddSingleton<RecoveryStore>();
        builder.Services.AddSingleton<AgentHost>();
        builder.Services.AddSingleton<HostBridge>();
        builder.Services.AddSingleton<HostRpc>();

        // One page instance for the app, built with its constructor dependencies taken from these
        // registrations.
        builder.Services.AddSingleton<MainPage>();

        return builder.Build();
    }

    // Keeps the webview's data in a folder under local app data named after the product.
    // Only when nothing set the folder first.
    static void KeepWebViewDataOutOfInstallFolder()
    {
        // A folder already chosen through the environment is kept as is.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")))
            return;
        var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductInfo.Name, "WebView2");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", dir);
    }

    // Asks the webview for the high-performance GPU; FEA_GPU=integrated opts out.
    static void PreferHighPerformanceGpu()
    {
        // The match ignores case, so FEA_GPU=Integrated also opts out.
        if (string.Equals(Environment.GetEnvironmentVariable("FEA_GPU"), "integrated", StringComparison.OrdinalIgnoreCase))
            return;

        var args = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? string.Empty;
        // Existing arguments are kept. For example, "--foo" becomes "--foo
        // --force_high_performance_gpu", and an empty value becomes just the flag once Trim drops
        // the leading space. The flag is never added twice.
        if (!args.Contains("--force_high_performance_gpu", StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                (args + " --force_high_performance_gpu").Trim());
    }
}

public static class ProductInfo
{
    /// <summary>
    /// Name and Id fall back to fixed defaults, while the auth and feed values stay null when their
    /// metadata entry is absent.
    /// </summary>
    public static string Name { get; } = Metadata("ProductName") ?? "GalveRix";
    public static string Id { get; } = Metadata("Product") ?? "Studio";
    public static string? AuthServer { get; } = Metadata("AuthServer");
    public static string? AuthPublicKey { get; } = Metadata("AuthPublicKey");
    public static string? BuiltInUpdateFeed { get; } = Metadata("UpdateFeed");

    /// <summary>Windows AppUserModelID, derived from the product id.</summary>
    public static string AppUserModelId => "GalveRix." + Id;

    /// <summary>
    /// Where updates are checked. A feed URL stored in preferences wins over the built-in feed.
    /// </summary>
    public static (string FeedUrl, string Channel) UpdateFeed()
    {
        // A blank or whitespace-only stored URL trims to empty and falls back to the built-in
        // feed. The channel defaults to "stable".
        var feed = Microsoft.Maui.Storage.Preferences.Default.Get("update.feedUrl", string.Empty)?.Trim();
        var channel = Microsoft.Maui.Storage.Preferences.Default.Get("update.channel", "stable");
        return (string.IsNullOrEmpty(feed) ? BuiltInUpdateFeed! : feed, channel);
    }

    /// <summary>
    /// Returns the value of the first attribute whose key matches exactly, or null when there is
    /// none.
    /// </summary>
    static string? Metadata(string key) =>
        typeof(ProductInfo).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;
}
