using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace GalveRix.Desktop.Bridge;

/// <summary>
/// Open and save dialogues without MAUI. Opening goes through the Win32 common
/// dialogue (GetOpenFileNameW), owned by the application window; saving uses
/// the WinRT FileSavePicker initialised with the same window.
/// </summary>
internal sealed partial class FileDialogService : IFileDialogService
{
    /// <summary>
    /// Win32 values for OPENFILENAME.Flags, combined with OR below.
    /// </summary>
    private const int OFN_ALLOWMULTISELECT = 0x00000200;
    private const int OFN_NOCHANGEDIR = 0x00000008;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_EXPLORER = 0x00080000;

    /// <summary>
    /// Fields follow the Win32 layout in order and type. lStructSize is taken from this struct, so
    /// a missing or moved field makes the call fail or misread.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OPENFILENAME
    {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string? lpstrFilter;
        public IntPtr lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public IntPtr lpstrFile;
        public int nMaxFile;
        public IntPtr lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir;
        public string? lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string? lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public string? lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    [DllImport("comdlg32.dll", EntryPoint = "GetOpenFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileName(ref OPENFILENAME ofn);

    /// <summary>
    /// Null when the dialogue is cancelled or fails.
    /// </summary>
    public Task<string?> PickOpenAsync(IReadOnlyList<string> extensions, string description,
        IReadOnlyList<FileFilter>? filters = null)
        => Task.FromResult(Pick(extensions, description, filters, false)?.FirstOrDefault());

    /// <summary>
    /// Cancelling gives an empty array, never null.
    /// </summary>
    public Task<string[]> PickOpenManyAsync(IReadOnlyList<string> extensions, string description,
        IReadOnlyList<FileFilter>? filters = null)
        => Task.FromResult(Pick(extensions, description, filters, true) ?? []);

    private string[]? Pick(IReadOnlyList<string> extensions, string description,
        IReadOnlyList<FileFilter>? filters, bool many)
    {
        // The description may end in its extensions in brackets; the subject is
        // what is left without them.
        var subject = ExtensionsSuffix().Replace(description, "");

        var all = new List<FileFilter>();
        if (filters is { Count: > 0 })
        {
            // A combined filter comes first, but only when there is more than one
            // filter to combine.
            if (filters.Count > 1)
            {
                // Extensions from every filter, with case-insensitive duplicates dropped, so
                // ".STL" and ".stl" appear once.
                all.Add(new FileFilter("All supported files",
                    filters.SelectMany(f => f.Extensions).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()));
            }
            all.AddRange(filters);
        }
        else
        {
            all.Add(new FileFilter(subject, extensions.ToArray()));
        }
        // Always offered last; its "*" becomes "*.*" below.
        all.Add(new FileFilter("All files", new[] { "*" }));

        // Each filter is a shown text and a pattern, each NUL ended, and the list
        // ends with one more NUL.
        var lpstrFilter = string.Concat(all
            .Select(t =>
            {
                // Each extension carries its leading dot: [".tb1", ".csv"] gives "*.tb1;*.csv",
                // shown as "Models (*.tb1;*.csv)".
                var pattern = string.Join(";", t.Extensions.Select(x => x == "*" ? "*.*" : "*" + x));
                return $"{t.Label} ({pattern})\0{pattern}\0";
            })) + "\0";

        // nMaxFile counts UTF-16 characters, so 32768 characters need 65536 bytes.
        var output = Marshal.AllocHGlobal(32768 * 2);
        try
        {
            // AllocHGlobal leaves the memory as it was. Zeroing it means every string read below
            // ends inside the buffer.
            Marshal.Copy(new char[32768], 0, output, 32768);

            var ofn = new OPENFILENAME
            {
                lStructSize = Marshal.SizeOf<OPENFILENAME>(),
                hwndOwner = OwnerWindow(),
                lpstrFilter = lpstrFilter,
                nFilterIndex = 1,
                lpstrFile = output,
                nMaxFile = 32768,
                lpstrTitle = "Open " + subject,
                Flags = OFN_EXPLORER | OFN_NOCHANGEDIR | OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST
                    | (many ? OFN_ALLOWMULTISELECT : 0),
            };
            // False covers both cancel and failure; the caller gets null either way.
            if (!GetOpenFileName(ref ofn)) return null;

            if (!many)
            {
                var single = Marshal.PtrToStringUni(output);
                return string.IsNullOrEmpty(single) ? null : new[] { single };
            }

            // A multi-select is the folder and then every name, each NUL ended,
            // and then a closing NUL; a single pick is just the full path.
            var parts = new List<string>();
            // Steps past the last part and its NUL, two bytes per character. "C:\a" (4 characters)
            // moves the pointer 10 bytes.
            for (var p = output; ; p += (parts[^1].Length + 1) * 2)
            {
                var part = Marshal.PtrToStringUni(p);
                if (string.IsNullOrEmpty(part)) break;
                parts.Add(part);
            }
            // A single entry is a lone file chosen with multi-select on, and it is already a full
            // path.
            return parts.Count <= 1 ? parts.ToArray()
                : parts.Skip(1).Select(n => Path.Combine(parts[0], n)).ToArray();
        }
        finally { Marshal.FreeHGlobal(output); }
    }

    public async Task<string?> PickSaveAsync(string suggestedName, string extension, string description)
    {
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = suggestedName,
        };
        picker.FileTypeChoices.Add(description, new List<string> { extension });
        // In a desktop app the picker needs an owner handle before it is shown.
        InitializeWithWindow.Initialize(picker, OwnerWindow());
        // Null when the dialogue is cancelled.
        return (await picker.PickSaveFileAsync())?.Path;
    }

    /// <summary>
    /// Handle of the application window, so a dialogue opens over it instead of
    /// behind or as a separate top-level window.
    /// </summary>
    private static IntPtr OwnerWindow()
    {
        // Only the first window is used; with none, both pickers throw.
        var window = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        var native = window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window
            ?? throw new InvalidOperationException("No native window available for the file dialog.");
        return WindowNative.GetWindowHandle(native);
    }

    // A trailing bracket of extensions such as " (.tb1)" is stripped, which gives
    // back just the subject, or the whole label when it has none.
    [GeneratedRegex(@"\s*\(\s*\.[^()]*\)\s*$")]
    private static partial Regex ExtensionsSuffix();

}
