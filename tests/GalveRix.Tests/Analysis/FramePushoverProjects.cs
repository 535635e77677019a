/*
 * Produces the JSON of a two-storey RC frame project with one Frame Pushover study, and lets the
 * caller change the parsed object before it is serialized. Options and Fiber reach into the first
 * study's options and its fibre block, so an edit can change them without walking the tree itself.
 */
using System.Text.Json.Nodes;

namespace GalveRix.Tests.Analysis;

/// <summary>A two-storey, one-bay RC frame (columns 1-4, beams 5-6, fixed at nodes 1 and 4, 200 kN on each floor
/// node) with a Frame Pushover study (id 1) on OpenSees with its fibre sections; <c>edit</c> changes the project.</summary>
internal static class FramePushoverProjects
{
    /// <summary>
    /// edit may be null, in which case the project is returned as written.
    /// </summary>
    internal static string TwoStorey(Action<JsonObject>? edit = null)
    {
        // The project holds no version or load cases, and its load names no case. Columns 1-4 and
        // beams 5-6 each belong to exactly one fibre section, and each section carries four bars
        // of 3.14e-4 m².
        var project = JsonNode.Parse("""
        {
          "project": { "name": "Two-storey frame" },
          "geometry": { "nodes": [
            { "id": 1, "x": 0, "y": 0, "z": 0 }, { "id": 2, "x": 0, "y": 0, "z": 3 }, { "id": 3, "x": 0, "y": 0, "z": 6 },
            { "id": 4, "x": 6, "y": 0, "z": 0 }, { "id": 5, "x": 6, "y": 0, "z": 3 }, { "id": 6, "x": 6, "y": 0, "z": 6 } ] },
          "materials": [ { "name": "C30", "E": 3.3e10, "nu": 0.2, "density": 2500 } ],
          "profiles": [ { "name": "R400", "shape": "Rectangle", "dims": [0.4, 0.4], "A": 0.16, "Iy": 2.133e-3, "Iz": 2.133e-3, "J": 3.6e-3 } ],
          "mesh": { "elements": [
            { "id": 1, "type": "Beam", "nodes": [1, 2], "material": "C30", "profile": "R400" },
            { "id": 2, "type": "Beam", "nodes": [2, 3], "material": "C30", "profile": "R400" },
            { "id": 3, "type": "Beam", "nodes": [4, 5], "material": "C30", "profile": "R400" },
            { "id": 4, "type": "Beam", "nodes": [5, 6], "material": "C30", "profile": "R400" },
            { "id": 5, "type": "Beam", "nodes": [2, 5], "material": "C30", "profile": "R400" },
            { "id": 6, "type": "Beam", "nodes": [3, 6], "material": "C30", "profile": "R400" } ] },
          "constraints": [ { "id": 1, "type": "Fixed", "targets": [1, 4] } ],
          "loads": [ { "id": 1, "type": "Force", "direction": [0, 0, -1], "magnitude": 200000, "targets": [2, 3, 5, 6] } ],
          "studies": [ { "id": 1, "name": "Pushover", "type": "FramePushover",
            "options": { "openSeesLicence": true, "loadSteps": 10, "targetDrift": 0.02, "openSees": { "members": {} },
              "fiber": { "sections": [
                { "member": "column", "kind": "rect", "b": 0.4, "h": 0.4, "cover": 0.04, "fc": 3e7, "fy": 5e8, "Es": 2e11,
                  "bars": [[-0.15, -0.15, 3.14e-4], [0.15, -0.15, 3.14e-4], [-0.15, 0.15, 3.14e-4], [0.15, 0.15, 3.14e-4]],
                  "shear": { "Vy": 4e5, "Vz": 4e5 }, "elements": [1, 2, 3, 4] },
                { "member": "beam", "kind": "rect", "b": 0.3, "h": 0.5, "cover": 0.04, "fc": 3e7, "fy": 5e8, "Es": 2e11,
                  "bars": [[-0.1, -0.2, 3.14e-4], [0.1, -0.2, 3.14e-4], [-0.1, 0.2, 3.14e-4], [0.1, 0.2, 3.14e-4]],
                  "shear": { "Vy": 3e5, "Vz": 3e5 }, "elements": [5, 6] } ] } } } ]
        }
        """)!.AsObject();
        // The edit runs on the parsed object before serialization, so whatever it changes shows in
        // the returned string.
        edit?.Invoke(project);
        return project.ToJsonString();
    }

    /// <summary>The study's options of a project <see cref="TwoStorey"/> hands to its edit.</summary>
    internal static JsonObject Options(JsonObject project) => project["studies"]![0]!["options"]!.AsObject();

    /// <summary>The study's fibre block.</summary>
    internal static JsonObject Fiber(JsonObject project) => Options(project)["fiber"]!.AsObject();
}
