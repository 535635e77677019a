/*
 * Builds the JSON of a two-storey steel frame project with one Frame Time History study, plus a
 * helper that makes a synthetic ground motion record. The study's options are defaults overlaid by
 * the caller's. TwoStorey fills in the default options, copies each caller key over them, and
 * parses the fixed model. Only then does it append the study.
 */
using System.Text.Json.Nodes;

namespace GalveRix.Tests.Analysis;

/// <summary>A two-storey steel portal frame (6 m bay, 3 m storeys, HEB300 fibre sections) with dead loads on its floors and a
/// Frame Time History study on OpenSees; the study's options are the caller's, merged over the licence and the fibre sections.</summary>
internal static class FrameTimeHistoryProjects
{
    /// <summary>A ground motion record in g: a decaying sine of <paramref name="amplitude"/>, 60 samples at 0.02 s.</summary>
    internal static JsonObject Record(string name, double amplitude) => new()
    {
        ["name"] = name,
        ["dt"] = 0.02,
        ["accel"] = new JsonArray(Enumerable.Range(0, 60).Select(i => (JsonNode)(amplitude * Math.Exp(-0.03 * i) * Math.Sin(0.5 * i))).ToArray()),
    };

    internal static string TwoStorey(JsonObject options)
    {
        // Defaults: the licence on, 0.05 damping, a thTail of 0.2, and one steel fibre section
        // covering all six elements.
        var study = new JsonObject
        {
            ["openSeesLicence"] = true,
            ["thDamping"] = 0.05,
            ["thTail"] = 0.2,
            ["fiber"] = new JsonObject
            {
                ["sections"] = new JsonArray(new JsonObject
                {
                    ["member"] = "steel", ["kind"] = "I", ["b"] = 0.3, ["h"] = 0.3, ["fy"] = 355e6,
                    ["steel"] = new JsonObject { ["tf"] = 0.019, ["tw"] = 0.011, ["A"] = 0.0149, ["Iy"] = 2.517e-4, ["Iz"] = 8.563e-5, ["J"] = 1.85e-6 },
                    ["elements"] = new JsonArray(1, 2, 3, 4, 5, 6),
                }),
            },
        };
        // Keys are replaced whole, not merged, so a caller's fiber object drops the default
        // sections entirely. Each value is deep-cloned because a node attached to the caller's
        // object cannot take a second parent, and a null value stays null.
        foreach (var (key, value) in options) study[key] = value?.DeepClone();
        // Columns 1-4 rise from the fixed nodes 1 and 2 through 3 m storeys, beams 5 and 6 span
        // the 6 m bay, and each floor node carries 100 kN downward.
        var project = JsonNode.Parse("""
        {
          "project": { "name": "Two storeys" },
          "geometry": { "nodes": [
            { "id": 1, "x": 0, "y": 0, "z": 0 }, { "id": 2, "x": 6, "y": 0, "z": 0 },
            { "id": 3, "x": 0, "y": 0, "z": 3 }, { "id": 4, "x": 6, "y": 0, "z": 3 },
            { "id": 5, "x": 0, "y": 0, "z": 6 }, { "id": 6, "x": 6, "y": 0, "z": 6 } ] },
          "materials": [ { "name": "S355", "E": 210e9, "nu": 0.3, "density": 7850, "grade": "S355" } ],
          "profiles": [ { "name": "HEB300", "shape": "I", "dims": [0.3, 0.3, 0.011, 0.019], "A": 0.0149, "Iy": 2.517e-4, "Iz": 8.563e-5, "J": 1.85e-6 } ],
          "mesh": { "elements": [
            { "id": 1, "type": "Beam", "nodes": [1, 3], "material": "S355", "profile": "HEB300" },
            { "id": 2, "type": "Beam", "nodes": [2, 4], "material": "S355", "profile": "HEB300" },
            { "id": 3, "type": "Beam", "nodes": [3, 5], "material": "S355", "profile": "HEB300" },
            { "id": 4, "type": "Beam", "nodes": [4, 6], "material": "S355", "profile": "HEB300" },
            { "id": 5, "type": "Beam", "nodes": [3, 4], "material": "S355", "profile": "HEB300" },
            { "id": 6, "type": "Beam", "nodes": [5, 6], "material": "S355", "profile": "HEB300" } ] },
          "constraints": [ { "id": 1, "type": "Fixed", "targets": [1, 2] } ],
          "loadCases": [ { "name": "Dead", "category": "Dead" } ],
          "loads": [ { "id": 1, "type": "Force", "direction": [0, 0, -1], "magnitude": 100000, "targets": [3, 4, 5, 6], "case": "Dead" } ],
          "studies": []
        }
        """)!;
        // The studies array is left empty in the literal, and the one study, id 1, is appended
        // here.
        project["studies"]!.AsArray().Add(new JsonObject { ["id"] = 1, ["name"] = "Earthquake", ["type"] = "FrameTimeHistory", ["options"] = study });
        return project.ToJsonString();
    }
}
