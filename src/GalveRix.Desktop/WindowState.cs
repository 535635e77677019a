using System.Runtime.InteropServices;
using WinRT.Interop;

namespace GalveRix.Desktop;

/// <summary>
/// Enforces the minimum window size and remembers the window's size and placement between
/// launches, so the app reopens the way the user left it.
/// </summary>
internal static class WindowState
{
    /// <summary>Preferences key holding the placement.</summary>
    const string Key = "window.placement";

    /// <summary>
    /// Default and minimum sizes are at 96 DPI and are scaled by the window's DPI where used.
    /// </summary>
    const double DefaultWidth = 1600;
    const double DefaultHeight = 960;
    const double MinimumWidth = 1024;
    const double MinimumHeight = 640;

    const int SW_SHOWNORMAL = 1;
    const int SW_SHOWMINIMIZED = 2;
    const int SW_SHOWMAXIMIZED = 3;
    const int WPF_RESTORETOMAXIMIZED = 2;

    const uint MONITOR_DEFAULTTOPRIMARY = 1;
    const uint MONITOR_DEFAULTTONEAREST = 2;

    const uint WM_GETMINMAXINFO = 0x0024;

    /// <summary>
    /// Held in a field so the delegate cannot be collected while comctl32 still calls through
    /// it — a delegate that goes away under an active subclass turns the next message into a
    /// call into freed memory.
    /// </summary>
    static readonly SubclassProc MinimumSizeProc = EnforceMinimumSize;

    /// <summary>
    /// Signature of the comctl32 subclass procedure (SUBCLASSPROC).
    /// </summary>
    delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint data);

    [DllImport("comctl32.dll")]
    static extern bool SetWindowSubclass(nint hwnd, [MarshalAs(UnmanagedType.FunctionPtr)] SubclassProc proc,
        nuint id, nuint data);

    [DllImport("comctl32.dll")]
    static extern nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Copied out of the lParam with Marshal.PtrToStructure and written back with
    /// Marshal.StructureToPtr.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }

    [DllImport("user32.dll")]
    static extern bool GetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll")]
    static extern bool SetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    static extern nint MonitorFromRect(ref RECT rect, uint flags);

    [DllImport("user32.dll")]
    static extern nint MonitorFromPoint(POINT point, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);

    delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);

    [DllImport("user32.dll")]
    static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    /// <summary>
    /// Call once, immediately after the window is wrapped, before it is first shown.
    /// </summary>
    public static void Attach(Microsoft.UI.Xaml.Window window)
    {
        var hwnd = WindowNative.GetWindowHandle(window);
        const nuint MinimumSizeId = 1;
        // The id 1 names this subclass on the window. The static delegate keeps the callback alive
        // for the window's life.
        SetWindowSubclass(hwnd, MinimumSizeProc, MinimumSizeId, 0);

        // Runs before the first show, so the window appears at its stored place and not where it
        // was created.
        Restore(hwnd);
        // Saved on Closing, while the handle still answers GetWindowPlacement.
        window.AppWindow.Closing += (_, _) => Save(hwnd);
    }

    /// <summary>
    /// Lets the default processing run first, then raises the minimum tracking size on
    /// WM_GETMINMAXINFO. Every other message is passed on unchanged.
    /// </summary>
    static nint EnforceMinimumSize(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint data)
    {
        // The default handler runs first to fill MINMAXINFO; only the minimum is overwritten
        // afterwards.
        var handled = DefSubclassProc(hwnd, msg, wParam, lParam);

        if (msg == WM_GETMINMAXINFO)
        {
            // The minimum is in device pixels, so it is scaled by the window's DPI
            // (96 is the unscaled baseline).
            var info = Marshal.PtrToStructure<MINMAXINFO>(lParam);
            // For example, at 144 DPI the scale is 1.5, so the minimum becomes 1536 × 960.
            var scale = GetDpiForWindow(hwnd) / 96.0;
            info.ptMinTrackSize = new POINT
            {
                x = (int)(MinimumWidth * scale),
                y = (int)(MinimumHeight * scale),
            };
            Marshal.StructureToPtr(info, lParam, false);
        }

        return handled;
    }

    /// <summary>
    /// Stores the window's normal (restored) rectangle as GetWindowPlacement reports it, and
    /// whether the window was maximized or minimized from a maximized state.
    /// </summary>
    static void Save(nint hwnd)
    {
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (!GetWindowPlacement(hwnd, ref placement))
        {
            return;
        }

        // A window minimized from maximized is stored as maximized, so it reopens maximized.
        var maximized = placement.showCmd == SW_SHOWMAXIMIZED
            || (placement.showCmd == SW_SHOWMINIMIZED && (placement.flags & WPF_RESTORETOMAXIMIZED) != 0);

        var normal = placement.rcNormalPosition;
        // An empty rectangle is not saved, so the last good record survives.
        if (normal.Width <= 0 || normal.Height <= 0)
        {
            return;
        }

        // Stored as "left,top,right,bottom,max", for example "100,50,1700,1010,0", with invariant
        // digits.
        Preferences.Default.Set(Key,
            string.Join(',', normal.left, normal.top, normal.right, normal.bottom, maximized ? 1 : 0));
    }

    static bool TryLoad(out RECT rect, out bool maximized)
    {
        rect = default;
        maximized = false;
        // A missing key yields one empty part, which fails the count check like any malformed
        // record.
        var parts = Preferences.Default.Get(Key, string.Empty).Split(',');
        if (parts.Length != 5)
        {
            return false;
        }

        var values = new int[5];
        for (var i = 0; i < 5; i++)
        {
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out values[i]))
            {
                return false;
            }
        }

        rect = new RECT { left = values[0], top = values[1], right = values[2], bottom = values[3] };
        maximized = values[4] != 0;
        // A parsed but empty or inverted rectangle counts as no record.
        return rect.Width > 0 && rect.Height > 0;
    }

    /// <summary>
    /// Applies the saved placement, or on first launch centres the default size on the
    /// monitor nearest the window's current position.
    ///
    /// The saved rectangle is in the workspace coordinates window placement uses; it is moved
    /// into screen coordinates for the monitor checks and back before it is applied.
    ///
    /// It must also be verified before it is applied: a window that comes back entirely off
    /// the visible desktop — which happens whenever the monitor it was last shown on is
    /// unplugged — would leave the application running but unreachable.
    /// </summary>
    static void Restore(nint hwnd)
    {
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (!GetWindowPlacement(hwnd, ref placement))
        {
            return;
        }

        var offset = WorkspaceOffset();
        if (TryLoad(out var rect, out var storedMaximized))
        {
            // Stored values are in workspace coordinates; moved into screen coordinates
            // for the checks below.
            rect = rect.Offset(offset.dx, offset.dy);
            if (!IsReachable(rect))
            {
                // Fitted into the work area of the monitor nearest the rectangle.
                rect = FitInto(NearestWorkArea(rect), rect);
            }
        }
        else
        {
            // No record at all (first launch): open centred at the default size on the
            // monitor nearest the window's current position.
            var scale = GetDpiForWindow(hwnd) / 96.0;
            var work = NearestWorkArea(placement.rcNormalPosition.Offset(offset.dx, offset.dy));
            // For example, at 120 DPI the default becomes 2000 × 1200, which FitInto then shrinks
            // to a smaller work area.
            var width = (int)(DefaultWidth * scale);
            var height = (int)(DefaultHeight * scale);
            var left = work.left + (work.Width - width) / 2;
            var top = work.top + (work.Height - height) / 2;
            rect = FitInto(work, new RECT { left = left, top = top, right = left + width, bottom = top + height });
        }

        placement.rcNormalPosition = rect.Offset(-offset.dx, -offset.dy);
        // On first launch storedMaximized stays false, so the window opens normal.
        placement.showCmd = storedMaximized ? SW_SHOWMAXIMIZED : SW_SHOWNORMAL;
        // Cleared flags drop any restore-to-maximized left over from the window's creation.
        placement.flags = 0;

        // Twice: the first call may move the window onto a monitor of another DPI, which rescales
        // it; the second sets the size asked for.
        SetWindowPlacement(hwnd, ref placement);
        SetWindowPlacement(hwnd, ref placement);
    }

    /// <summary>
    /// True when enough of the titlebar band — where the user grabs the window — lies within
    /// the monitors' work areas: on each monitor counted, at least the grip height of the band
    /// must be inside, and the widths counted must add up to a workable width (or the whole
    /// band, if it is narrower). Monitors are checked individually rather than against their
    /// combined extent, which would count space covered by neither monitor.
    /// </summary>
    static bool IsReachable(RECT bounds)
    {
        var band = new RECT
        {
            left = bounds.left,
            top = bounds.top,
            right = bounds.right,
            bottom = bounds.top + TitleBarHeight,
        };
        // A band narrower than 160 px only needs its own width visible.
        var required = Math.Min(ReachableWidth, band.Width);

        var reached = 0;
        foreach (var work in WorkAreas())
        {
            var width = Math.Min(band.right, work.right) - Math.Max(band.left, work.left);
            var height = Math.Min(band.bottom, work.bottom) - Math.Max(band.top, work.top);
            // Slivers thinner than the grip add nothing, since the user could not grab them.
            if (width > 0 && height >= TitleBarGrip)
            {
                reached += width;
            }
        }

        // For example, a 1600 px window at left -1500 with one monitor starting at 0 shows 100 px,
        // below 160, so it is refitted.
        return reached >= required;
    }

    const int TitleBarHeight = 32;
    const int TitleBarGrip = 16;
    const int ReachableWidth = 160;

    static RECT FitInto(RECT work, RECT r)
    {
        // The size is first capped to the work area, then the position is clamped. For example,
        // 2000 px wide on 0..1920 becomes 1920 px at left 0.
        var width = Math.Min(r.Width, work.Width);
        var height = Math.Min(r.Height, work.Height);
        var left = Math.Clamp(r.left, work.left, work.right - width);
        var top = Math.Clamp(r.top, work.top, work.bottom - height);
        return new RECT { left = left, top = top, right = left + width, bottom = top + height };
    }

    static RECT NearestWorkArea(RECT r)
    {
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(MonitorFromRect(ref r, MONITOR_DEFAULTTONEAREST), ref info);
        return info.rcWork;
    }

    static List<RECT> WorkAreas()
    {
        var areas = new List<RECT>();
        EnumDisplayMonitors(nint.Zero, nint.Zero, (nint monitor, nint _, ref RECT _, nint _) =>
        {
            var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                areas.Add(info.rcWork);
            }
            // Returning true continues the enumeration through every monitor.
            return true;
        }, nint.Zero);
        return areas;
    }

    /// <summary>
    /// The difference between screen coordinates and the workspace coordinates used by window
    /// placement: the primary monitor's work-area origin relative to its monitor origin.
    /// </summary>
    static (int dx, int dy) WorkspaceOffset()
    {
        // Always the primary monitor, whatever monitor the window is on.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // The point (0, 0) always lies on the primary monitor, so this finds the primary even when
        // nothing is on the origin.
        if (!GetMonitorInfo(MonitorFromPoint(new POINT(), MONITOR_DEFAULTTOPRIMARY), ref info))
        {
            return (0, 0);
        }
        return (info.rcWork.left - info.rcMonitor.left, info.rcWork.top - info.rcMonitor.top);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT
    {
        public int left, top, right, bottom;

        public readonly int Width => right - left;
        public readonly int Height => bottom - top;

        public readonly RECT Offset(int dx, int dy)
            => new() { left = left + dx, top = top + dy, right = right + dx, bottom = bottom + dy };
    }

    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int x, y; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINDOWPLACEMENT
    {
        public int length, flags, showCmd;
        public POINT ptMinPosition, ptMaxPosition;
        public RECT rcNormalPosition;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
    }
}
