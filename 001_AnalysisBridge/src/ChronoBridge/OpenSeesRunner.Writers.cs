using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

// The parts of the script BuildScriptFor hands to a writer of their own: the study's analysis, the IMK members,
// the condensed floors and the free mass of the spectrum study.
public static partial class OpenSeesRunner
{
    /// <summary>The dynamic, spectrum and nonlinear studies: $fea_nodes and proc fea_state {fh full x} (the U, R, B and T
    /// lines of a state), then AppendDynamic, AppendSpectrum or AppendNonlinear with the study's options.</summary>
    private static void AppendLinearFamily(StringBuilder sb, Plan plan, JsonObject input, string analysis)
    {
        // A state: the displacements of every node; a full one adds the reactions (with the inertia and damping forces
        // in a time history, x = 1), the beam end forces and the bar forces.
        var beams = plan.Members.Where(m => m.Kind == "Beam").Select(m => m.Id).ToList();
        var bars = plan.Members.Where(m => m.Kind == "Bar").Select(m => m.Id).ToList();
        sb.AppendLine("set fea_nodes " + TclList(plan.NodeIds));
        sb.AppendLine("proc fea_state {fh full x} {");
        sb.AppendLine("  global fea_nodes");
        sb.AppendLine("  foreach id $fea_nodes { puts $fh \"U $id [nodeDisp $id]\" }");
        sb.AppendLine("  if {!$full} return");
        sb.AppendLine("  if {$x} { reactions -dynamic } else { reactions }");
        if (plan.SupportNodes.Count > 0)
            sb.AppendLine("  foreach id " + TclList(plan.SupportNodes) + " { puts $fh \"R $id [nodeReaction $id]\" }");
        if (beams.Count > 0)
            sb.AppendLine("  foreach id " + TclList(beams) + " { puts $fh \"B $id [eleResponse $id localForce]\" }");
        if (bars.Count > 0)
            sb.AppendLine("  foreach id " + TclList(bars) + " { puts $fh \"T $id [eleResponse $id axialForce]\" }");
        sb.AppendLine("}");
        sb.AppendLine("if {[catch {system UmfPack}]} {system BandGeneral}");
        var options = input["options"] as JsonObject ?? new JsonObject();
        if (analysis == "dynamic") AppendDynamic(sb, plan, options);
        else if (analysis == "spectrum") AppendSpectrum(sb, plan);
        else AppendNonlinear(sb, options);
    }

    /// <summary>The free translational mass in X, Y and Z (the reference of the spectrum's mass ratios).</summary>
    private static double[] FreeMass(JsonObject input, List<(double E, double Nu, double D)> mats, IEnumerable<JsonObject> elements,
        Dictionary<int, double[]> pos, Dictionary<int, bool[]> fixes)
    {
        // Each element's mass shared equally among its nodes, as the script lumps it, and the nodal masses.
        var nodeMass = new Dictionary<int, double>();
        void Lump(int[] ids, double mass)
        {
            foreach (var n in ids) nodeMass[n] = nodeMass.GetValueOrDefault(n) + mass / ids.Length;
        }
        foreach (var e in elements)
        {
            var en = ElementNodes(e);
            var p = en.Select(n => pos[n]).ToArray();
            double Tet(int i, int j, int k, int l) => Math.Abs(Dot(Sub(p[j], p[i]), Cross(Sub(p[k], p[i]), Sub(p[l], p[i])))) / 6;
            // A beam or bar: area × length; a shell: thickness × area; a tetra or hexa: its volume.
            double size = en.Length == 2 ? Num(e["A"]) * Len(Sub(p[1], p[0]))
                : e["t"] != null ? Num(e["t"]) * Len(en.Length == 3 ? Cross(Sub(p[1], p[0]), Sub(p[2], p[0])) : Cross(Sub(p[2], p[0]), Sub(p[3], p[1]))) / 2
                : en.Length == 4 ? Tet(0, 1, 2, 3)
                : Tet(0, 1, 2, 6) + Tet(0, 2, 3, 6) + Tet(0, 3, 7, 6) + Tet(0, 7, 4, 6) + Tet(0, 4, 5, 6) + Tet(0, 5, 1, 6);
            Lump(en, mats[e["mat"]!.GetValue<int>()].D * size);
        }
        foreach (var m in (input["masses"] as JsonArray) ?? [])
            Lump([m!["node"]!.GetValue<int>()], Num(m["m"]));
        // The mass of the DOFs a support does not hold.
        var free = new double[3];
        foreach (var (node, mass) in nodeMass)
            for (int d = 0; d < 3; d++)
                if (!(fixes.TryGetValue(node, out var f) && f[d])) free[d] += mass;
        return free;
    }

    /// <summary>The frame time history: sets plan.TimeHistory and writes the gravity hold, the modes and damping, the ground
    /// motion, the recorders and the time-stepping loop.</summary>
    private static void AppendTimeHistory(StringBuilder sb, Plan plan, PushoverPlan po, JsonNode timeHistory, List<FiberWatch> fibers,
        Dictionary<int, double[]> loads, Dictionary<int, double[]> pos, List<JsonObject> beams, JsonObject input) =>
        throw new NotImplementedException("frame time history: AppendTimeHistory is filled by the issue on frame time history");

    /// <summary>The frame collapse: sets plan.Collapse and writes the column removal with its pushdown or its dynamic run.</summary>
    private static void AppendCollapse(StringBuilder sb, Plan plan, JsonObject input, List<FiberWatch> fibers, Dictionary<int, double[]> loads,
        List<(int Node, bool[] Fix)> supports, Dictionary<int, double[]> pos, List<JsonObject> beams) =>
        throw new NotImplementedException("frame collapse: AppendCollapse is filled by the issue on frame collapse");

    /// <summary>A member with concentrated (IMK) hinges at its ends; returns the hinge springs it wrote.</summary>
    private static IEnumerable<ImkEnd> WriteImkMember(StringBuilder sb, Plan plan, JsonNode section, int id, int[] ends, double[] ux,
        double[] vecxz, int transfTag, double clear, double axial, double massPerLength, bool elementMass, bool consistentMass) =>
        throw new NotImplementedException("frame pushover: WriteImkMember is filled by the issue on frame pushover");

    /// <summary>The IMK hinges fea_check watches: `set imkEl {{element end spring θy,y θy,z Vy Vz} …}`.</summary>
    private static void AppendImkWatch(StringBuilder sb, Plan plan)
    {
        if (plan.ImkEnds.Count == 0) return;
        sb.AppendLine($"set imkEl {{{string.Join(' ', plan.ImkEnds.Select(e => $"{{{e.Element} {e.End} {e.Spring} {D(e.ThetaYy)} {D(e.ThetaYz)} {D(e.Vy)} {D(e.Vz)}}}"))}}}");
    }

    /// <summary>The rigid floors of the condensed model (rigidDiaphragm lines), leaving out the nodes to keep free.</summary>
    private static void WriteDiaphragms(StringBuilder sb, Plan plan, Condensed condensed, Dictionary<int, double[]> pos, HashSet<int> keep) =>
        throw new NotImplementedException("frame pushover: WriteDiaphragms is filled by the issue on frame pushover");
}
