namespace GalveRix.Tests.Analysis;

/// <summary>The small projects the analysis tests run.</summary>
internal static class TestProjects
{
    /// A portal frame (two 3.5 m HEB300 columns, a 6 m girder, fixed feet, 20 kN across at the top) with the given
    /// studies (the text of a JSON array).
    internal static string Portal(string studies) => """
    {
      "project": { "name": "Portal" },
      "geometry": { "nodes": [
        { "id": 1, "x": 0, "y": 0, "z": 0 }, { "id": 2, "x": 0, "y": 0, "z": 3.5 },
        { "id": 3, "x": 6, "y": 0, "z": 3.5 }, { "id": 4, "x": 6, "y": 0, "z": 0 } ] },
      "materials": [ { "name": "S355", "E": 210e9, "nu": 0.3, "density": 7850 } ],
      "profiles": [ { "name": "HEB300", "shape": "I", "dims": [0.3, 0.3, 0.011, 0.019], "A": 0.0149, "Iy": 2.517e-4, "Iz": 8.563e-5, "J": 1.85e-6 } ],
      "mesh": { "elements": [
        { "id": 1, "type": "Beam", "nodes": [1, 2], "material": "S355", "profile": "HEB300" },
        { "id": 2, "type": "Beam", "nodes": [2, 3], "material": "S355", "profile": "HEB300" },
        { "id": 3, "type": "Beam", "nodes": [3, 4], "material": "S355", "profile": "HEB300" } ] },
      "constraints": [ { "id": 1, "type": "Fixed", "targets": [1, 4] } ],
      "loads": [ { "id": 1, "type": "Force", "direction": [1, 0, 0], "magnitude": 20000, "targets": [2] } ],
      "studies":
    """ + studies + "\n}";
}
