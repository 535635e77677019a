using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

// The joint macros of WriteJoints: the joint and panel-zone springs and the macro that puts them between a joint
// node and its beams.
public static partial class OpenSeesRunner
{
    /// <summary>One joint: a copy of the node for the beams of <paramref name="legs"/>, tied to it by the two springs;
    /// the beam ends go into <paramref name="remap"/> and the joint into plan.Joints.</summary>
    private static void WriteJointMacro(StringBuilder sb, Plan plan, int node, HashSet<int> legs, int matX, int matY,
        Dictionary<int, int[]> beamNodes, Dictionary<(int, int), int> remap, Dictionary<int, double[]> pos) =>
        throw new NotImplementedException("frame pushover: WriteJointMacro is filled by the issue on frame pushover");

    /// <summary>A joint spring's material from its backbone (M, K); returns its tag.</summary>
    private static int MonotonicSpring(StringBuilder sb, Plan plan, double[] backbone) =>
        throw new NotImplementedException("frame pushover: MonotonicSpring is filled by the issue on frame pushover");

    /// <summary>A panel zone's degrading spring material from its backbone; returns its tag.</summary>
    private static int DegradingSpring(StringBuilder sb, Plan plan, double[] backbone) =>
        throw new NotImplementedException("frame pushover: DegradingSpring is filled by the issue on frame pushover");

    /// <summary>The Krawinkler panel zone of a column from the girders on one axis: its backbone.</summary>
    private static double[] ColumnPanelZone(List<(int joint, JsonNode col, double[] d, bool vertical)> girders, ref PanelZone pz) =>
        throw new NotImplementedException("frame pushover: ColumnPanelZone is filled by the issue on frame pushover");
}
