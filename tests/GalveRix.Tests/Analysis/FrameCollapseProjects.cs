/*
 * Builds a complete project, as a JSON string, for a two-bay steel frame whose one study runs
 * column-removal scenarios on OpenSees. TwoBayFrame fills the collapse block first. It then uses
 * local helpers to make nodes, beam elements and fibre sections, and nests everything into one
 * object that is serialized at the end. The caller chooses the procedure string and whether a
 * catenary flag is written at all.
 */
using System.Text.Json.Nodes;

namespace GalveRix.Tests.Analysis;

/// A two-bay steel portal frame (columns 1-3, beams 4-5) with a Frame Collapse study on OpenSees that removes the middle
/// column and then the corner one.
internal static class FrameCollapseProjects
{
    public static string TwoBayFrame(string procedure, bool? catenary = null)
    {
        // Each scenario names the node above a column and the element removed there: element 2
        // (nodes 3-4) under node 4 at x = 6, and element 3 (nodes 5-6) under node 6 at x = 12.
        var collapse = new JsonObject
        {
            ["procedure"] = procedure, ["steps"] = 8, ["periods"] = 2,
            ["scenarios"] = new JsonArray(
                new JsonObject { ["name"] = "Middle column", ["node"] = 4, ["elements"] = new JsonArray(2) },
                new JsonObject { ["name"] = "Corner column", ["node"] = 6, ["elements"] = new JsonArray(3) }),
        };
        // The key is written only when a value is given, so passing null leaves the study's
        // default in force.
        if (catenary is bool c) collapse["catenary"] = c;
        // Elements 1-3 are the columns and 4-5 the beams; each id is cast to JsonNode to fill the
        // array.
        JsonObject Section(params int[] elements) => new()
        {
            ["member"] = "steel", ["kind"] = "I", ["b"] = 0.3, ["h"] = 0.3, ["fy"] = 355e6, ["Es"] = 2.1e11,
            ["steel"] = new JsonObject { ["tf"] = 0.019, ["tw"] = 0.011, ["A"] = 0.0149, ["Iy"] = 2.517e-4, ["Iz"] = 8.563e-5, ["J"] = 1.85e-6 },
            ["elements"] = new JsonArray([.. elements.Select(e => (JsonNode)e)]),
        };
        JsonObject Node(int id, double x, double z) => new() { ["id"] = id, ["x"] = x, ["y"] = 0, ["z"] = z };
        JsonObject Beam(int id, int a, int b) => new()
            { ["id"] = id, ["type"] = "Beam", ["nodes"] = new JsonArray(a, b), ["material"] = "S355", ["profile"] = "HEB300" };
        // Nodes 1, 3 and 5 sit on the ground and are fixed; nodes 2, 4 and 6 lie 3.5 m up, and
        // each carries 80 kN acting along -z.
        var project = new JsonObject
        {
            ["version"] = "1",
            ["project"] = new JsonObject { ["name"] = "Two-bay frame", ["units"] = "N, m" },
            ["geometry"] = new JsonObject { ["nodes"] = new JsonArray(
                Node(1, 0, 0), Node(2, 0, 3.5), Node(3, 6, 0), Node(4, 6, 3.5), Node(5, 12, 0), Node(6, 12, 3.5)) },
            ["materials"] = new JsonArray(new JsonObject { ["name"] = "S355", ["E"] = 210e9, ["nu"] = 0.3, ["density"] = 7850 }),
            ["profiles"] = new JsonArray(new JsonObject
            {
                ["name"] = "HEB300", ["shape"] = "I", ["dims"] = new JsonArray(0.3, 0.3, 0.011, 0.019),
                ["A"] = 0.0149, ["Iy"] = 2.517e-4, ["Iz"] = 8.563e-5, ["J"] = 1.85e-6,
            }),
            ["mesh"] = new JsonObject { ["elements"] = new JsonArray(
                Beam(1, 1, 2), Beam(2, 3, 4), Beam(3, 5, 6), Beam(4, 2, 4), Beam(5, 4, 6)) },
            ["constraints"] = new JsonArray(new JsonObject { ["id"] = 1, ["type"] = "Fixed", ["targets"] = new JsonArray(1, 3, 5) }),
            ["loadCases"] = new JsonArray(new JsonObject { ["name"] = "Dead", ["category"] = "Dead" }),
            ["loads"] = new JsonArray(new JsonObject
            {
                ["id"] = 1, ["type"] = "Force", ["direction"] = new JsonArray(0, 0, -1), ["magnitude"] = 80000,
                ["targets"] = new JsonArray(2, 4, 6), ["case"] = "Dead",
            }),
            ["studies"] = new JsonArray(new JsonObject
            {
                ["id"] = 1, ["name"] = "Column removal", ["type"] = "FrameCollapse",
                ["options"] = new JsonObject
                {
                    ["solver"] = "opensees", ["openSeesLicence"] = true,
                    ["fiber"] = new JsonObject { ["sections"] = new JsonArray(Section(1, 2, 3), Section(4, 5)) },
                    ["collapse"] = collapse,
                },
            }),
        };
        return project.ToJsonString();
    }
}
