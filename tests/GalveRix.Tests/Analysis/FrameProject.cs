/*
 * Builds a small steel frame project as a JsonObject and runs any of its studies through a fresh
 * ChronoAnalysisService. Build nests nodes, elements, loads and two studies, all made by the
 * private helpers below. The licence flag reaches the options of both studies.
 */
using System.Text.Json.Nodes;
using GalveRix.Analysis;

namespace GalveRix.Tests.Analysis;

/// <summary>A small steel frame project: a column 1-2 fixed at its foot and a beam 2-3, a load case pushing node 2
/// sideways and node 3 down, and a Static (1) and a Modal (2) study on OpenSees.</summary>
internal static class FrameProject
{
    /// <summary>
    /// The licence defaults to true; passing false writes openSeesLicence false into both the
    /// Static and the Modal study.
    /// </summary>
    internal static JsonObject Build(bool licence = true) => new()
    {
        ["version"] = "1",
        ["project"] = new JsonObject { ["name"] = "Test frame", ["units"] = "N, m" },
        ["geometry"] = new JsonObject
        {
            ["nodes"] = new JsonArray(Node(1, 0, 0), Node(2, 0, 3), Node(3, 4, 3)),
        },
        ["materials"] = new JsonArray(new JsonObject { ["name"] = "S355", ["E"] = 210e9, ["nu"] = 0.3, ["density"] = 7850 }),
        ["profiles"] = new JsonArray(new JsonObject
        {
            ["name"] = "HEB200", ["shape"] = "I", ["dims"] = new JsonArray(0.2, 0.2, 0.009, 0.015),
            ["A"] = 0.00781, ["Iy"] = 5.696e-5, ["Iz"] = 2.003e-5, ["J"] = 5.93e-7,
        }),
        ["mesh"] = new JsonObject { ["elements"] = new JsonArray(Beam(1, 1, 2), Beam(2, 2, 3)) },
        ["constraints"] = new JsonArray(new JsonObject { ["id"] = 1, ["type"] = "Fixed", ["targets"] = new JsonArray(1) }),
        ["loadCases"] = new JsonArray(new JsonObject { ["name"] = "Live", ["category"] = "Live" }),
        ["loads"] = new JsonArray(Force(1, 2, [1, 0, 0], 5000), Force(2, 3, [0, 0, -1], 10000)),
        ["studies"] = new JsonArray(Study(1, "Static", licence, null), Study(2, "Modal", licence, 2)),
    };

    /// <summary>The study run through the service the desktop registers, on a new service (its own run gate).</summary>
    internal static Task<AnalysisResult> RunAsync(string studyType, string json, int? studyId) =>
        new ChronoAnalysisService().RunAsync(studyType, json, studyId, null, CancellationToken.None);

    /// <summary>
    /// Nodes lie in the x-z plane with y = 0: node 1 at the origin, node 2 3 m above it, and node 3
    /// 4 m across from node 2.
    /// </summary>
    private static JsonObject Node(int id, double x, double z) => new() { ["id"] = id, ["x"] = x, ["y"] = 0, ["z"] = z };

    private static JsonObject Beam(int id, int a, int b) => new()
    {
        ["id"] = id, ["type"] = "Beam", ["nodes"] = new JsonArray(a, b), ["material"] = "S355", ["profile"] = "HEB200",
    };

    /// <summary>
    /// Each direction component is cast to JsonNode to fill the array; every force goes to a single
    /// node in the Live case.
    /// </summary>
    private static JsonObject Force(int id, int node, double[] direction, double magnitude) => new()
    {
        ["id"] = id, ["type"] = "Force", ["direction"] = new JsonArray(direction.Select(d => (JsonNode)d).ToArray()),
        ["magnitude"] = magnitude, ["targets"] = new JsonArray(node), ["case"] = "Live",
    };

    /// <summary>
    /// The study's name is its type plus " on OpenSees"; a modes count is written only when one is
    /// given, as for the Modal study with 2.
    /// </summary>
    private static JsonObject Study(int id, string type, bool licence, int? modes)
    {
        var options = new JsonObject { ["solver"] = "opensees", ["openSeesLicence"] = licence };
        if (modes is int n) options["modes"] = n;
        return new JsonObject { ["id"] = id, ["name"] = type + " on OpenSees", ["type"] = type, ["options"] = options };
    }
}
