using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>The end forces of the beams merged away (plan.MergedBeams), from the element each went into.</summary>
    private static void MergedBeamForces(Plan plan, Dictionary<int, double[]> forces, JsonArray beams) =>
        throw new NotImplementedException("frame pushover: MergedBeamForces is filled by the issue on frame pushover");
}
