using System.Globalization;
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
        Dictionary<int, int[]> beamNodes, Dictionary<(int, int), int> remap, Dictionary<int, double[]> pos)
    {
        // The copy gets a fresh node tag. The material tags are kept as invariant strings for the
        // element line.
        var joint = new JointPlan(node, plan.NewNode(), legs, matX.ToString(CultureInfo.InvariantCulture), matY.ToString(CultureInfo.InvariantCulture));
        var at = pos[joint.Node];
        sb.AppendLine($"node {joint.Copy} {D(at[0])} {D(at[1])} {D(at[2])}");
        // The copy sits on the joint's coordinates, so the zeroLength spring has zero length.
        // Later geometry that looks up the copy in pos finds the same point.
        pos[joint.Copy] = at;
        plan.CopyOf[joint.Copy] = joint.Node;
        // Rigid in the translations and the twist; the springs take the rotations about X and Y.
        int spring = plan.NewElement();
        // The -mat list pairs with -dir 1..6. Material 999997, the 1e15 elastic that WriteJoints
        // writes first, covers directions 1, 2, 3 and 6, MatX covers 4 and MatY covers 5.
        sb.AppendLine($"element zeroLength {spring} {joint.Node} {joint.Copy} -mat 999997 999997 999997 {joint.MatX} {joint.MatY} 999997 -dir 1 2 3 4 5 6");
        // Only the ends that land on the joint node move to the copy. A listed beam that does not
        // touch the node, or that has no entry in beamNodes, is left alone.
        foreach (int beam in joint.Beams)
            if (beamNodes.TryGetValue(beam, out var ends))
                for (int end = 0; end < 2; end++)
                    if (ends[end] == joint.Node) remap[(beam, end)] = joint.Copy;
        plan.Joints.Add((joint.Node, spring));
        plan.Springs.Add(spring);
    }

    /// <summary>A joint spring's material from its backbone (M, K); returns its tag.</summary>
    private static int MonotonicSpring(StringBuilder sb, Plan plan, double[] backbone)
    {
        // No strength given: the joint stays rigid about that axis.
        if (backbone.Length < 2 || !(backbone[0] > 0) || !(backbone[1] > 0)) return 999997;
        // M at M/K, held to the plateau rotation, then down to the residual share of M (MembersStatus).
        double m = backbone[0], yield = m / backbone[1];
        // Plateau and drop are kept at least 1% past the point before, so the rotations always
        // increase. With M = 100 and K = 1000, yield is 0.1, plateau 0.101 and drop 0.10201. With
        // K = 10000 the defaults 0.015 and 0.03 hold.
        double plateau = Math.Max(P("jointPlateau", 0.015), 1.01 * yield), drop = Math.Max(P("jointDrop", 0.03), 1.01 * plateau);
        int tag = plan.NewMaterial();
        sb.AppendLine(Backbone(tag, m, yield, m, plateau, P("jointResidual", 0.2) * m, drop, 1.0));
        return tag;
    }

    /// <summary>A panel zone's degrading spring material from its backbone; returns its tag.</summary>
    private static int DegradingSpring(StringBuilder sb, Plan plan, double[] backbone)
    {
        // No girder on that axis: no panel to shear.
        if (backbone.Length < 6 || !(backbone[0] > 0)) return 999997;
        int tag = plan.NewMaterial();
        sb.AppendLine(Backbone(tag, backbone[0], backbone[1], backbone[2], backbone[3], backbone[4], backbone[5], P("panelZonePinch", 0.5)));
        return tag;
    }

    /// <summary>The Krawinkler panel zone of a column from the girders on one axis: its backbone.</summary>
    private static double[] ColumnPanelZone(List<(int member, JsonNode section, double[] d, bool vertical)> girders, ref PanelZone pz)
    {
        // The deepest girder sets the panel's height; the moment is the panel shear over it (NIST GCR 17-917-46v2).
        double db = girders.Select(g => Num(g.section["h"])).DefaultIfEmpty(0).Max();
        // An empty backbone makes DegradingSpring return 999997, so that axis stays rigid.
        if (db <= 0 || pz.Dc <= 0 || pz.Tp <= 0) return [];
        // gy reduces to 0.6·Fy/G. With Fy = 350e6 and G = 2e11/2.6 ≈ 7.69e10, gy ≈ 2.73e-3. The
        // backbone points are at gy, 4·gy and gu (100·gy by default).
        double vy = 0.6 * pz.Fy * pz.Dc * pz.Tp, ke = pz.G * pz.Dc * pz.Tp, gy = vy / ke;
        double vp = vy * (1 + 3 * pz.Bcf * pz.Tcf * pz.Tcf / (db * pz.Dc * pz.Tp));
        double gu = P("panelZoneUltimate", 100) * gy;
        // By default the last strength is vp + 0.03·ke·96·gy, which equals vp + 2.88·vy, times db.
        return [vy * db, gy, vp * db, 4 * gy, (vp + P("panelZoneHardening", 0.03) * ke * (gu - 4 * gy)) * db, gu];
    }
}
