using System.Diagnostics;
using GalveRix.Desktop.Bridge;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Windows.UI;
using Windows.UI.ViewManagement;
using Microsoft.Extensions.Logging;
using WinRT.Interop;
using Color = Windows.UI.Color;
using Window = Microsoft.UI.Xaml.Window;

namespace GalveRix.Desktop.Shell;

/// <summary>
/// The native presence that the desktop app has and the browser lacks: Mica, a real title bar in the
/// right colours, the taskbar's progress strip, a notification when a remote task finishes
/// behind another window, and one window to find again rather than a second copy.
///
/// A theme is a choice, not a platform default. The Windows palettes are kept here, next to
/// the shell that paints them.
/// </summary>
public sealed class WindowsShell
{
    /// <summary>The preference that names a palette, or a base.</summary>
    public const string ThemeSettingKey = "ui.theme";

    /// <summary>
    /// The native half of a palette: the window's chrome and its title bar colours.
    /// </summary>
    public sealed record ThemePalette(bool Dark, Color Chrome, Color TitleBar, Color TitleText);

    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque colour. For example, 0x1D4ED8 becomes R 0x1D, G 0x4E, B 0xD8
    /// with alpha 0xFF.
    /// </summary>
    private static Color Rgb(uint rgb) => Color.FromArgb(0xFF, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// The names the coloured variants write. Kept next to the shell so the project and tests
    /// do not have to spell them, and so adding a variant is one place.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ThemePalette> Palettes = new Dictionary<string, ThemePalette>
    {
        // Each palette's title bar is the dark side of its family.
        ["daylight"] = new(false, Rgb(0xF5F7FB), Rgb(0x1D4ED8), Rgb(0xFFFFFF)), // #f5f7fb, #1d4ed8
        ["harbor"]   = new(false, Rgb(0xE9F2F0), Rgb(0x0D4F49), Rgb(0xEAFAF7)), // #e9f2f0, #0d4f49
        ["blueprint"] = new(true,  Rgb(0x0B1F3A), Rgb(0x081A33), Rgb(0xE6F0FF)), // #0b1f3a, #081a33
        ["graphite"] = new(true,  Rgb(0x1B1B1E), Rgb(0x141416), Rgb(0xECECEC)), // #1b1b1e, #141416
        ["dusk"]     = new(true,  Rgb(0x17142A), Rgb(0x110E22), Rgb(0xECE9FF)), // #17142a, #110e22
    };

    /// <summary>The palette the setting names, or null when it names a base or is garbage.</summary>
    public static ThemePalette? PaletteOf(string setting) => Palettes.GetValueOrDefault(setting);

    /// <summary>
    /// Re-reads the preference on each access, so a changed setting needs no cached state.
    /// </summary>
    public ThemePalette? Palette => PaletteOf(ThemeSetting);

    /// <summary>light or dark — what the website's CSS colour scheme keys on.</summary>
    private static string BaseOf(string setting) => PaletteOf(setting) switch
    {
        { Dark: true } => "dark",
        { } => "light",
        _ => setting, // a base name already, or unknown: the reader rejects the unknown
    };

    /// <summary>The steel the window had before Mica, kept for machines without it.</summary>
    private static readonly Color LightChrome = Color.FromArgb(0xFF, 0xEE, 0xF1, 0xF5);
    private static readonly Color DarkChrome = Color.FromArgb(0xFF, 0x1B, 0x1E, 0x23);

    /// <summary>
    /// Colours and scale change live. Raised on the main thread.
    /// </summary>
    public event Action? VisualsChanged;

    private readonly HostEvents _events;
    private readonly ILogger<WindowsShell> _logger;
    private readonly UISettings _ui = new();
    private readonly AccessibilitySettings _accessibility = new();
    private readonly object _gate = new();
    private Window? _window;
    private nint _hwnd;
    private bool _micaApplied;
    /// <summary>
    /// Starts with the launch path and is replaced by any path forwarded before the page is ready.
    /// Only the latest one is kept.
    /// </summary>
    private string? _pendingPath = SingleInstance.StartupFile;
    private NativeMethods.ITaskbarList3? _taskbar;
    private bool _notifications;
    /// <summary>
    /// Every progress change bumps this. Delayed clears and older HostTasks compare against it and
    /// stand down once it has moved on.
    /// </summary>
    private int _taskGeneration;
    private bool _pageReady;
    private NativeMethods.TaskbarState _shownState = NativeMethods.TaskbarState.NoProgress;

    public WindowsShell(HostEvents events, ILogger<WindowsShell> logger)
    {
        _events = events;
        _logger = logger;
        // Each subscription is attempted separately, so one missing event does not lose the
        // others. Handlers are posted to the main thread, where VisualsChanged must be raised.
        Subscribe(() => _ui.ColorValuesChanged += (_, _) => MainThread.BeginInvokeOnMainThread(AppearanceChanged));
        Subscribe(() => _ui.TextScaleFactorChanged += (_, _) => MainThread.BeginInvokeOnMainThread(AppearanceChanged));
        Subscribe(() => _ui.AdvancedEffectsEnabledChanged += (_, _) => MainThread.BeginInvokeOnMainThread(AppearanceChanged));
    }

    private void Subscribe(Action subscribe)
    {
        try { subscribe(); }
        catch (Exception ex) { _logger.LogDebug(ex, "A system appearance event is not available"); }
    }

    /// <summary>Gives the process the app's AppUserModelID, by which the taskbar groups its windows;
    /// without it they are grouped by the process. Call before any window — it may not be changed later.</summary>
    public static void SetAppUserModelId()
    {
        try { NativeMethods.SetCurrentProcessExplicitAppUserModelID(ProductInfo.AppUserModelId); }
        catch (Exception) { /* best effort: the grouping is cosmetic */ }
    }

    /// <summary>
    /// "system" is the default, so an absent preference follows the system colour scheme.
    /// </summary>
    private static string ThemeSetting => Microsoft.Maui.Storage.Preferences.Default.Get(ThemeSettingKey, "system");

    /// <summary>Whether the system's background colour is dark.</summary>
    private bool SystemIsDark
    {
        get
        {
            try
            {
                var c = _ui.GetColorValue(UIColorType.Background);
                // A sum below 0x180 (384) means an average channel below 128, which counts as
                // dark. Black (0) is dark; white (765) is not.
                return c.R + c.G + c.B < 0x180;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Any base other than "dark" or "light", including "system" and unknown names, defers to the
    /// system colour.
    /// </summary>
    public bool IsDark => BaseOf(ThemeSetting) switch
    {
        "dark" => true,
        "light" => false,
        _ => SystemIsDark,
    };

    private bool HighContrast
    {
        get { try { return _accessibility.HighContrast; } catch (Exception) { return false; } }
    }

    /// <summary>
    /// Whether Mica is actually applied — only if it both applied and the machine allows it.
    /// Without it the window is the theme's plain colour.
    /// </summary>
    public bool MicaActive => _window is null || _micaApplied
        ? MicaSupported && _ui.AdvancedEffectsEnabled && !HighContrast
        : false;

    private static bool MicaSupported
    {
        get { try { return Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported(); } catch (Exception) { return false; } }
    }

    /// <summary>
    /// Fully transparent under Mica so the backdrop shows through. Otherwise the palette's chrome
    /// is used, or the steel fallback.
    /// </summary>
    public Color Background => MicaActive
        ? Color.FromArgb(0, 0, 0, 0)
        : (Palette?.Chrome ?? (IsDark ? DarkChrome : LightChrome));

    /// <summary>
    /// The colour WebView2 paints while the page starts, set before the control exists. An
    /// opaque pane would hide Mica entirely, so transparent is only correct when Mica applies.
    /// </summary>
    public static void PrepareWebViewBackground()
    {
        // Static and run before the shell exists, so it repeats the IsDark and MicaActive rules
        // with fresh settings objects.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR")))
            return; // the developer's tooling owns the pane

        try
        {
            var ui = new UISettings();
            var setting = Microsoft.Maui.Storage.Preferences.Default.Get(ThemeSettingKey, "system");
            var baseName = BaseOf(setting);
            var col = ui.GetColorValue(UIColorType.Background);
            var dark = baseName == "dark" || (baseName != "light" && col.R + col.G + col.B < 0x180);
            // Same advanced-effects switch as MicaActive: with it off the window is opaque, so
            // the pane must be too or the page would sit on black.
            var hidden = MicaSupported && ui.AdvancedEffectsEnabled && !new AccessibilitySettings().HighContrast;
            var palette = PaletteOf(setting);
            var chrome = palette?.Chrome ?? (dark ? DarkChrome : LightChrome);

            // WebView2 reads this variable as 0xAARRGGBB. For example, chrome #0B1F3A becomes
            // "0xFF0B1F3A".
            Environment.SetEnvironmentVariable(
                "WEBVIEW2_DEFAULT_BACKGROUND_COLOR",
                hidden ? "0x00000000" : $"0xFF{chrome.R:X2}{chrome.G:X2}{chrome.B:X2}");
        }
        catch (Exception) { /* the webview keeps its own default */ }
    }

    /// <summary>
    /// Runs on the main thread; every caller posts it there or is already there.
    /// </summary>
    private void ApplyTheme()
    {
        var setting = BaseOf(ThemeSetting);

        if (Microsoft.Maui.Controls.Application.Current is { } app)
        {
            // The explicit theme overrides the system only when one is chosen.
            app.UserAppTheme = setting switch
            {
                "dark" => Microsoft.Maui.ApplicationModel.AppTheme.Dark,
                "light" => Microsoft.Maui.ApplicationModel.AppTheme.Light,
                _ => Microsoft.Maui.ApplicationModel.AppTheme.Unspecified,
            };
        }

        // Skipped before AttachWindow, which calls ApplyTheme itself once the window is known.
        if (_window is { } window)
        {
            ThemeWindow(window);
        }

        // Tool windows re-theme from this event, so it fires even when there is no main window
        // yet.
        VisualsChanged?.Invoke();
    }

    /// <summary>The main window, once attached.</summary>
    public Window? MainWindow => _window;

    /// <summary>
    /// Applies the current theme to a window — the content's theme, the caption buttons, and the
    /// immersive dark mode. Public so a window created after the first one paints itself like
    /// the rest.
    /// </summary>
    public void ThemeWindow(Window window)
    {
        var palette = Palette;
        var setting = BaseOf(ThemeSetting);
        // A window without a FrameworkElement root still gets its title bar and DWM mode below.
        if (window.Content is FrameworkElement root)
            root.RequestedTheme = setting switch
            {
                "dark" => ElementTheme.Dark,
                "light" => ElementTheme.Light,
                _ => ElementTheme.Default,
            };
        try
        {
            var title = window.AppWindow.TitleBar;
            // Every palette's title bar is dark, so with a palette the caption buttons are the
            // dark theme's whatever the system is set to.
            title.PreferredTheme = palette is not null ? TitleBarTheme.Dark
                : setting switch { "dark" => TitleBarTheme.Dark, "light" => TitleBarTheme.Light, _ => TitleBarTheme.UseDefaultAppMode };
        }
        catch (Exception) { /* buttons are still black on black */ }
        // The DWM flag follows IsDark, not the palette, so the frame matches the light or dark
        // base.
        var dark = IsDark ? 1 : 0;
        // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE; builds before 20H1 (18985) numbered it 19 and ignore 20.
        NativeMethods.DwmSetWindowAttribute(WindowNative.GetWindowHandle(window), 20, ref dark, sizeof(int));
    }

    /// <summary>
    /// Reapplies the theme after the preference changed.
    /// </summary>
    public void ThemeSettingChanged() => MainThread.BeginInvokeOnMainThread(ApplyTheme);

    private void AppearanceChanged()
    {
        // Themes the windows before publishing, so the page hears of a change the native side
        // already shows.
        ApplyTheme();
        _events.Publish("appearance", GetAppearance());
    }

    public SystemAppearance GetAppearance()
    {
        static string Hex(UISettings ui, UIColorType type)
        {
            // The fallback keeps the page's accent a valid colour when a system colour cannot be
            // read.
            try { var c = ui.GetColorValue(type); return $"#{c.R:x2}{c.G:x2}{c.B:x2}"; }
            catch (Exception) { return "#0078d4"; }
        }

        double scale;
        try { scale = _ui.TextScaleFactor; }
        catch (Exception) { scale = 1.0; }

        return new SystemAppearance(
            Hex(_ui, UIColorType.Accent),
            Hex(_ui, UIColorType.AccentLight1),
            Hex(_ui, UIColorType.AccentLight2),
            Hex(_ui, UIColorType.AccentLight3),
            Hex(_ui, UIColorType.AccentDark1),
            Hex(_ui, UIColorType.AccentDark2),
            Hex(_ui, UIColorType.AccentDark3),
            scale,
            HighContrast,
            MicaActive ? "mica" : "none");
    }

    /// <summary>
    /// Composes Mica into the window and handles being started to open a file again. Called once,
    /// when the window exists.
    /// </summary>
    public void AttachWindow(Window window)
    {
        // The window and handle are stored before ApplyTheme, so that call paints this window and
        // progress has a target.
        _window = window;
        _hwnd = WindowNative.GetWindowHandle(window);

        if (MicaSupported)
        {
            try
            {
                window.SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
                // Set only after the backdrop is assigned, so MicaActive never claims a backdrop
                // that failed.
                _micaApplied = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Mica is not available");
            }
        }

        ApplyTheme();

        // The content may not exist yet when the window is attached, so theme again at the
        // first activation that has it.
        var themed = false;
        window.Activated += (_, e) =>
        {
            // The guard makes it once.
            if (!themed && window.Content is not null)
            {
                themed = true;
                ApplyTheme();
            }
            // Any activation means the user has looked, so a shown error strip is cleared shortly
            // after.
            if (e.WindowActivationState != WindowActivationState.Deactivated)
                ClearErrorProgress();
        };

        RegisterNotifications();
        window.Closed += (_, _) => UnregisterNotifications();

        // Forwarded paths arrive off the UI thread; BringToFront must run on the main thread.
        SingleInstance.Listen(path => MainThread.BeginInvokeOnMainThread(() => Forwarded(path)));
    }

    /// <summary>
    /// With no handle yet this counts as foreground, so nothing notifies. GetAncestor with 3
    /// (GA_ROOTOWNER) also counts windows owned by the main one.
    /// </summary>
    private bool IsForeground => _hwnd == IntPtr.Zero || NativeMethods.GetForegroundWindow() is var fg
        && (fg == _hwnd || NativeMethods.GetAncestor(fg, 3u) == _hwnd);

    /// <summary>Raise the window, restoring it if minimized. Must run on the main thread.</summary>
    public void BringToFront()
    {
        if (_hwnd == IntPtr.Zero) return;

        if (NativeMethods.IsIconic(_hwnd))
        {
            NativeMethods.ShowWindow(_hwnd, NativeMethods.SW_RESTORE);
        }

        _window?.Activate();
        if (!NativeMethods.SetForegroundWindow(_hwnd))
        {
            // Windows refuses focus-steal from a background process; flashing is its polite way
            // of asking the user to look.
            NativeMethods.Flash(_hwnd);
        }
    }

    /// <summary>
    /// The path the process was started with, handed to whoever asks it; null afterwards.
    /// Calling this also declares the page ready for forwarded paths.
    /// </summary>
    public string? TakeStartupFile()
    {
        // Marks readiness and takes the path under one lock. A path forwarded at the same moment
        // is then either returned here or published, never both and never neither.
        lock (_gate)
        {
            _pageReady = true;
            var path = _pendingPath;
            _pendingPath = null;
            return path;
        }
    }

    private void Forwarded(string? path)
    {
        BringToFront();
        if (path is null) return;

        lock (_gate)
        {
            // Before the page asks, a forwarded path waits to be taken instead of going unheard.
            if (!_pageReady) { _pendingPath = path; return; }
        }

        _events.Publish("openPath", new { path });
    }

    /// <summary>
    /// Sets the taskbar strip. A new state cancels whatever the previous work had scheduled,
    /// because a late "clear" after the next run has started is the error shown twice.
    /// </summary>
    public void SetTaskbarProgress(string state, double? value) => MainThread.BeginInvokeOnMainThread(() =>
    {
        // Bumping the generation cancels any pending error clear and makes a running HostTask's
        // later reports no-ops.
        _taskGeneration++;
        var native = state switch
        {
            "indeterminate" => NativeMethods.TaskbarState.Indeterminate,
            "normal" => NativeMethods.TaskbarState.Normal,
            "error" => NativeMethods.TaskbarState.Error,
            "paused" => NativeMethods.TaskbarState.Paused,
            _ => NativeMethods.TaskbarState.NoProgress,
        };
        SetProgressNow(native, value);
    });

    private void SetProgressNow(NativeMethods.TaskbarState state, double? value)
    {
        if (_hwnd == IntPtr.Zero) return;
        try
        {
            // Created lazily on first use, so machines without the taskbar interface only log.
            if (_taskbar is null)
            {
                _taskbar = (NativeMethods.ITaskbarList3)new NativeMethods.TaskbarList();
                _taskbar.HrInit();
            }
            // State first: the strip must exist before it has a value.
            if (state != _shownState) _taskbar.SetProgressState(_hwnd, state);
            _shownState = state;
            // Values are shown only in states that draw a bar. NaN and infinities are dropped. For
            // example, 0.42 becomes 420 of 1000; 1.7 clamps to 1000.
            if (value is { } fraction && double.IsFinite(fraction)
                && state is NativeMethods.TaskbarState.Normal or NativeMethods.TaskbarState.Error
                    or NativeMethods.TaskbarState.Paused)
                _taskbar.SetProgressValue(_hwnd, (ulong)(Math.Clamp(fraction, 0, 1) * MaxProgress), (ulong)MaxProgress);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Taskbar progress is not available"); }
    }

    private void ClearErrorProgress()
    {
        if (_shownState != NativeMethods.TaskbarState.Error) return;
        // The generation is captured now. After 1.5 s the strip is cleared only if nothing newer
        // was set and it still shows the error.
        var generation = _taskGeneration;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await Task.Delay(1500);
            if (generation == _taskGeneration && _shownState == NativeMethods.TaskbarState.Error)
                SetProgressNow(NativeMethods.TaskbarState.NoProgress, null);
        });
    }

    /// <summary>A long remote task's stopwatch and taskbar strip.</summary>
    public HostTask BeginTask() => new(this);

    private const double MaxProgress = 1000.0;

    /// <summary>
    /// One run's native lifecycle. A newer task wins the strip, the clock starts with the
    /// task, and two seconds is what separates a quick result from a long one.
    /// </summary>
    public sealed class HostTask
    {
        private readonly WindowsShell _shell;
        private readonly int _generation;
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        internal HostTask(WindowsShell shell)
        {
            _shell = shell;
            // A new task takes the strip from any earlier one, whose Report and End calls are then
            // ignored.
            _generation = ++shell._taskGeneration;
            MainThread.BeginInvokeOnMainThread(() => shell.SetProgressNow(NativeMethods.TaskbarState.Indeterminate, null));
        }

        public TimeSpan Elapsed => _clock.Elapsed;

        public void Report(double fraction)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_generation != _shell._taskGeneration) return;
                // Zero, negative or non-finite fractions fall back to the indeterminate strip
                // instead of an empty bar.
                if (double.IsFinite(fraction) && fraction > 0)
                    _shell.SetProgressNow(NativeMethods.TaskbarState.Normal, fraction);
                else
                    _shell.SetProgressNow(NativeMethods.TaskbarState.Indeterminate, null);
            });
        }

        public void End(bool ok, string? title, string? body)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_generation != _shell._taskGeneration) return;
                // Read once, so the strip and the notification decide on the same foreground
                // state.
                var foreground = _shell.IsForeground;
                // Success clears the strip. Failure with a title shows a full red bar; failure
                // without a title just clears it.
                _shell.SetProgressNow(
                    ok ? NativeMethods.TaskbarState.NoProgress
                       : title is null ? NativeMethods.TaskbarState.NoProgress
                       : NativeMethods.TaskbarState.Error,
                    ok ? null : 1.0);

                if (!ok && title is not null && foreground) _shell.ClearErrorProgress();

                // Only runs longer than two seconds notify, and only when the user is elsewhere.
                if (title is not null && !foreground && _clock.Elapsed > TimeSpan.FromSeconds(2))
                    _shell.Notify(title, body);
            });
        }
    }

    private void RegisterNotifications()
    {
        try
        {
            if (!AppNotificationManager.IsSupported()) return;
            var manager = AppNotificationManager.Default;
            // The handler is attached before Register, so no invocation arrives unhandled.
            manager.NotificationInvoked += (_, _) => MainThread.BeginInvokeOnMainThread(BringToFront);
            var icon = Path.Combine(AppContext.BaseDirectory, "appiconLogo.targetsize-48.png");
            if (File.Exists(icon)) manager.Register(ProductInfo.Name, new Uri(icon)); else manager.Register();
            _notifications = true;
        }
        catch (Exception ex)
        {
            // Unpackaged registration needs the app id and display name present; without them
            // notifications simply do not happen, which is the same result as disabling them.
            _logger.LogInformation(ex, "Windows notifications are not available");
        }
    }

    private void UnregisterNotifications()
    {
        if (!_notifications) return;
        try { AppNotificationManager.Default.Unregister(); }
        catch (Exception) { /* best effort on the way out */ }
        _notifications = false;
    }

    /// <summary>
    /// A completed remote task, but only when this window is not what the user is looking at.
    /// The taskbar flash is the always-available part; the notification is added on top when
    /// the machine allows it.
    /// </summary>
    public bool Notify(string title, string? body)
    {
        if (IsForeground) return false;
        // The flash comes before the notification check, so it happens even where notifications
        // are unavailable; the result is then false.
        if (_hwnd != IntPtr.Zero) NativeMethods.Flash(_hwnd);

        if (!_notifications) return false;
        try
        {
            var builder = new AppNotificationBuilder().AddText(title);
            if (!string.IsNullOrWhiteSpace(body)) builder.AddText(body);
            AppNotificationManager.Default.Show(builder.BuildNotification());
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The notification could not be shown");
            return false;
        }
    }
}
