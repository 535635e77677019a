using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// Reads and writes hydrodynamic HDF5 files through the native solver library.
public static class Bemio
{
    public static string Read(string path) =>
        Safe(() => ChronoNative.BemioRead(OffshoreTranslator.ResolveHydroFile(path) ?? path));

    public static string Write(string json)
    {
        // An absent output path gets a generated file under %LocalAppData%\GalveRix\hydro.
        var request = JsonNode.Parse(json)!.AsObject();
        if (request["output"] == null || string.IsNullOrWhiteSpace(request["output"]!.GetValue<string>()))
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveRix", "hydro");
            Directory.CreateDirectory(directory);
            var safeName = string.Concat((request["name"]?.GetValue<string>() ?? "hydro")
                .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            request["output"] = Path.Combine(directory, $"{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.h5");
            json = request.ToJsonString();
        }
        return Safe(() => ChronoNative.BemioWrite(json));
    }

    /// Turns a missing or unusable native library into an error reply.
    private static string Safe(Func<string> run)
    {
        try { return run(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                       or BadImageFormatException or InvalidOperationException)
        {
            return JsonSerializer.Serialize(new { ok = false, message = "The solver library could not read or write the hydrodynamic data: " + ex.Message });
        }
    }
}
