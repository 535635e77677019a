using System.Runtime.InteropServices;

namespace GalveRix.Analysis;

// P/Invoke into NetgenAdapter.dll (fea_netgen_* exports), in the manner of ChronoNative.

internal static partial class NetgenNative
{
    private const string Dll = "NetgenAdapter";

    [LibraryImport(Dll, EntryPoint = "fea_netgen_version")]
    private static partial nint VersionPtr();

    [LibraryImport(Dll, EntryPoint = "fea_netgen_free")]
    private static partial void Free(nint p);

    /// <summary>
    /// The native run returns a status code and hands its result back through output; the code,
    /// that pointer and Free all go to ChronoNative.Output.
    /// </summary>
    [LibraryImport(Dll, EntryPoint = "fea_netgen_run", StringMarshalling = StringMarshalling.Utf8)]
    private static unsafe partial int RunNative(string inputJson,
        delegate* unmanaged<double, byte*, nint, void> progress, nint user, out nint output);

    /// <summary>
    /// PtrToStringUTF8 gives null for a zero pointer, so the library name is reported in that case.
    /// </summary>
    public static string Version => Marshal.PtrToStringUTF8(VersionPtr()) ?? Dll;

    /// <summary>True if the native library loaded; otherwise the reason.</summary>
    public static bool TryLoad(out string? error) => ChronoNative.TryLoad(() => Version, out error);

    /// <summary>Mesh the bodies of the input; the output is Netgen's JSON, passed on whole.</summary>
    public static unsafe string Run(string inputJson, Action<double, string>? progress) =>
        ChronoNative.WithProgress(progress, user =>
            ChronoNative.Output(RunNative(inputJson, &ChronoNative.OnProgress, user, out var p), p, Dll, Free));
}
