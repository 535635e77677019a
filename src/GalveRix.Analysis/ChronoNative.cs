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

    [LibraryImport(Dll, EntryPoint = "fea_chrono_run", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int RunNative(string inputJson,
        delegate* unmanaged<double, byte*, nint, void> progress, nint user, out nint output);

    [LibraryImport(Dll, EntryPoint = "fea_mfem_run", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int MfemRunNative(string inputJson,
        delegate* unmanaged<double, byte*, nint, void> progress, nint user, out nint output);

    [LibraryImport(Dll, EntryPoint = "fea_cbfem_run", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int CbfemRunNative(string inputJson,
        delegate* unmanaged<double, byte*, nint, void> progress, nint user, int threads, out nint output);

    /// <summary>
    /// A null version pointer yields the library name instead.
    /// </summary>
    public static string Version => Marshal.PtrToStringUTF8(VersionPtr()) ?? Dll;

    /// <summary>True if the native library loaded; otherwise the reason.</summary>
    public static bool TryLoad(out string? error) => TryLoad(() => Version, out error);

    // A library loads when its version can be read (NetgenNative uses the same probe).
    internal static bool TryLoad(Func<string> version, out string? error)
    {
        // Only load failures count as "not loaded"; any other exception from the probe propagates.
        try { _ = version(); error = null; return true; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or
                                       BadImageFormatException) { error = e.Message; return false; }
    }

    public static string BemioRead(string path) =>
        Output(BemioReadNative(path, out var p), p);

    public static string BemioWrite(string inputJson) =>
        Output(BemioWriteNative(inputJson, out var p), p);

    /// <summary>Solve a model (Chrono). The caller registers <see cref="Cancel"/> on its token.</summary>
    public static unsafe string Run(string inputJson, Action<double, string>? progress) =>
        WithProgress(progress, user => Output(RunNative(inputJson, &OnProgress, user, out var p), p));

    /// <summary>Solve a solid model (MFEM). The caller registers <see cref="Cancel"/> on its token.</summary>
    public static unsafe string MfemRun(string inputJson, Action<double, string>? progress) =>
        WithProgress(progress, user => Output(MfemRunNative(inputJson, &OnProgress, user, out var p), p));

    /// <summary>Solve a connection model (CBFEM) on <paramref name="threads"/> threads (0 = the library's choice).</summary>
    public static unsafe string CbfemRun(string inputJson, Action<double, string>? progress,
        CancellationToken ct, int threads)
    {
        // Cancel stays registered only for this call. Run and MfemRun leave the registration to
        // the caller.
        using var registration = ct.Register(Cancel);
        return WithProgress(progress, user => Output(CbfemRunNative(inputJson, &OnProgress, user, threads, out var p), p));
    }

    // The progress callback goes in as a GCHandle (0 when there is none), freed after the call.
    internal static string WithProgress(Action<double, string>? progress, Func<nint, string> call)
    {
        // The handle keeps the delegate reachable while native code holds its pointer. It is freed
        // when the call returns, so the library must not call back after that.
        var handle = progress is null ? default : GCHandle.Alloc(progress);
        try { return call(handle.IsAllocated ? GCHandle.ToIntPtr(handle) : 0); }
        finally { if (handle.IsAllocated) handle.Free(); }
    }

    // Adapter-owned strings are UTF-8; we copy to a .NET string and release the block.
    internal static string Output(int code, nint output, string library = Dll, Action<nint>? free = null)
    {
        try
        {
            // The text is copied before the block is freed. A null block becomes an exception
            // carrying the return code.
            var text = output == 0 ? null : Marshal.PtrToStringUTF8(output);
            return text ?? throw new InvalidOperationException(
                $"{library} returned no output (code {code}).");
        }
        finally
        {
            // Runs even when the copy throws. The free parameter lets another library release its
            // own block.
            if (output != 0) (free ?? Free)(output);
        }
    }

    // Runs on a Chrono worker thread. `user` is a GCHandle to an
    // Action<double,string>; a 0 handle or an empty target makes the callback a no-op.
    [UnmanagedCallersOnly]
    internal static unsafe void OnProgress(double fraction, byte* stage, nint user)
    {
        // A 0 handle means the caller passed no progress callback.
        if (user == 0) return;
        var onProgress = (Action<double, string>?)GCHandle.FromIntPtr(user).Target;
        // A null stage pointer arrives as an empty string.
        onProgress?.Invoke(fraction, Marshal.PtrToStringUTF8((nint)stage) ?? "");
    }
}
