using System.Text.Json.Nodes;
using GalveRix.Analysis;

namespace GalveRix.Tests.Analysis;

/// <summary>Runs on the native library share its one cancel flag: they go one at a time.</summary>
[CollectionDefinition("Chrono native", DisableParallelization = true)]
public sealed class ChronoNativeCollection;

/// <summary>An IProgress that reports on the solver's thread, as it happens (Progress&lt;T&gt; posts later).</summary>
internal sealed class Reports(Action<AnalysisProgress> report) : IProgress<AnalysisProgress>
{
    public void Report(AnalysisProgress value) => report(value);
}

/// <summary>
/// The small project the Chrono tests run: a portal frame of HEB300 (columns 1-2 and 4-3, 3.5 m high,
/// beam 2-3, 6 m long) on two fixed feet, 20 kN sideways at node 2 in "Wind" and 50 kN down at nodes
/// 2 and 3 in "Dead", in 50 m of water with one regular wave; the studies are the test's own.
/// </summary>
internal static class ChronoProject
{
    /// <summary>
    /// Nodes 1 and 4 are fixed, leaving nodes 2 and 3 free: 2 × 6 = 12 DOFs. Dead puts 50 kN on
    /// each of them, 100 kN in all. The two design cases share one sea state and differ only in
    /// heading.
    /// </summary>
    private const string Frame = """
        {
          "version": "1", "project": { "name": "Portal frame", "units": "N, m" },
          "geometry": { "nodes": [
            { "id": 1, "x": 0, "y": 0, "z": 0 }, { "id": 2, "x": 0, "y": 0, "z": 3.5 },
            { "id": 3, "x": 6, "y": 0, "z": 3.5 }, { "id": 4, "x": 6, "y": 0, "z": 0 } ] },
          "materials": [ { "name": "S355", "E": 210e9, "nu": 0.3, "density": 7850, "grade": "S355" } ],
          "profiles": [ { "name": "HEB300", "shape": "I", "dims": [0.3, 0.3, 0.011, 0.019],
                          "A": 0.0149, "Iy": 2.517e-4, "Iz": 8.563e-5, "J": 1.85e-6 } ],
          "mesh": { "elements": [
            { "id": 1, "type": "Beam", "nodes": [1, 2], "material": "S355", "profile": "HEB300" },
            { "id": 2, "type": "Beam", "nodes": [2, 3], "material": "S355", "profile": "HEB300" },
            { "id": 3, "type": "Beam", "nodes": [3, 4], "material": "S355", "profile": "HEB300" } ] },
          "constraints": [ { "id": 1, "type": "Fixed", "targets": [1, 4] } ],
          "loadCases": [ { "name": "Wind", "category": "Wind" }, { "name": "Dead", "category": "Dead" } ],
          "loads": [
            { "id": 1, "type": "Force", "direction": [1, 0, 0], "magnitude": 20000, "targets": [2], "case": "Wind" },
            { "id": 2, "type": "Force", "direction": [0, 0, -1], "magnitude": 50000, "targets": [2, 3], "case": "Dead" } ],
          "offshore": { "waterDepth": 50, "seaStates": [ { "id": 1, "name": "Design wave", "kind": "regular", "H": 4, "T": 8 } ],
                        "designCases": [ { "id": 1, "name": "Storm 0°", "seaState": 1, "heading": 0 },
                                         { "id": 2, "name": "Storm 90°", "seaState": 1, "heading": 90 } ] },
          "studies": []
        }
        """;

    /// <summary>The project with these studies, each <c>(id, type, options)</c>, named "&lt;type&gt; <id>".</summary>
    public static string Json(params (int Id, string Type, string Options)[] studies)
    {
        JsonObject p = JsonNode.Parse(Frame)!.AsObject();
        // Replaces any studies in the frame. A study (2, "Modal", …) is named "Modal 2", the name
        // the result messages begin with.
        p["studies"] = new JsonArray([.. studies.Select(s => (JsonNode)new JsonObject
        {
            // The options must be valid JSON, or Parse throws.
            ["id"] = s.Id, ["name"] = $"{s.Type} {s.Id}", ["type"] = s.Type, ["options"] = JsonNode.Parse(s.Options),
        })]);
        return p.ToJsonString();
    }

    /// <summary>Runs one study of <paramref name="project"/> as the desktop does, on a new service.</summary>
    public static Task<AnalysisResult> Run(string project, string type, int id, IProgress<AnalysisProgress>? progress = null,
        CancellationToken ct = default) =>
        new ChronoAnalysisService().RunAsync(type, project, id, progress, ct);

    /// <summary>The result's JSON (the run must have succeeded).</summary>
    public static JsonObject Root(AnalysisResult r)
    {
        // The run's message becomes the assert text, so a failed run shows its reason instead of a
        // null-JSON error.
        Assert.True(r.Success, r.Message);
        return JsonNode.Parse(r.Json!)!.AsObject();
    }
}
