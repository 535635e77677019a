using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

// The parts of the script BuildScriptFor hands to a writer of their own: the study's analysis, the IMK members,
// the condensed floors and the free mass of the spectrum study.
public static partial class OpenSeesRunner
{
    /// <summary>The dynamic, spectrum and nonlinear studies: $fea_nodes and proc fea_state {fh full x} (the U, R, B and T
    /// lines of a state), then AppendDynamic, AppendSpectrum or AppendNonlinear with the study's options.</summary>
    private static void AppendLinearFamily(StringBuilder sb, Plan plan, JsonObject input, string analysis) =>
        throw new NotImplementedException("OpenSees dynamic/spectrum/nonlinear: AppendLinearFamily is filled by the issue on OpenSees dynamic/spectrum/nonlinear");

    /// <summary>The free translational mass in X, Y and Z (the reference of the spectrum's mass ratios).</summary>
    private static double[] FreeMass(JsonObject input, List<(double E, double Nu, double D)> mats, IEnumerable<JsonObject> elements,
        Dictionary<int, double[]> pos, Dictionary<int, bool[]> fixes) =>
        throw new NotImplementedException("OpenSees dynamic/spectrum/nonlinear: FreeMass is filled by the issue on OpenSees dynamic/spectrum/nonlinear");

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
