using System.Runtime.InteropServices;

namespace GalveRix.Analysis;

// P/Invoke into ChronoAdapter.dll (fea_* exports).

internal static partial class ChronoNative
{
    private const string Dll = "ChronoAdapter";

    // Source-generated (LibraryImport). String inputs are marshalled as
    // NUL-terminated UTF-8.
    [LibraryImport(Dll, EntryPoint = "fea_chrono_version")]
    private static partial nint VersionPtr();

    [LibraryImport(Dll, EntryPoint = "fea_cancel")]
    public static partial void Cancel();

    [LibraryImport(Dll, EntryPoint = "fea_free")]
    private static partial void Free(nint p);

    [LibraryImport(Dll, EntryPoint = "fea_bemio_read", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int BemioReadNative(string path, out nint output);

    [LibraryImport(Dll, EntryPoint = "fea_bemio_write", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int BemioWriteNative(string inputJson, out nint output);

    public static string Version => Marshal.PtrToStringUTF8(VersionPtr()) ?? Dll;

    /// <summary>True if the native library loaded; otherwise the reason.</summary>
    public static bool TryLoad(out string? error)
    {
        try { _ = Version; error = null; return true; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or
                                       BadImageFormatException) { error = e.Message; return false; }
    }

    public static string BemioRead(string path) =>
        Output(BemioReadNative(path, out var p), p);

    public static string BemioWrite(string inputJson) =>
        Output(BemioWriteNative(inputJson, out var p), p);

    // Adapter-owned strings are UTF-8; we copy to a .NET string and release the block.
    private static string Output(int code, nint output)
    {
        try
        {
            var text = output == 0 ? null : Marshal.PtrToStringUTF8(output);
            return text ?? throw new InvalidOperationException(
                $"ChronoAdapter returned no output (code {code}).");
        }
        finally
        {
            if (output != 0) Free(output);
        }
    }

    // Runs on a Chrono worker thread. `user` is a GCHandle to an
    // Action<double,string>; a 0 handle or an empty target makes the callback a no-op.
    [UnmanagedCallersOnly]
    internal static unsafe void OnProgress(double fraction, byte* stage, nint user)
    {
        if (user == 0) return;
        var onProgress = (Action<double, string>?)GCHandle.FromIntPtr(user).Target;
        onProgress?.Invoke(fraction, Marshal.PtrToStringUTF8((nint)stage) ?? "");
    }
}
