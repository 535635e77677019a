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
        double[] vecxz, int transfTag, double clear, double axial, double massPerLength, bool elementMass, bool consistentMass)
    {
        // Ibarra–Krawinkler: the springs are n + 1 times the member's 6EI/L, the elastic element (n + 1)/n times its EI,
        // so the two in series keep the member's stiffness and the plastic rotation goes to the springs.
        var (e, a, g, j, iy, iz, specY, specZ) = ImkMember(section, Math.Abs(ux[2]) > 0.7, clear, axial);
        double n = ImkN;
        if (!plan.ImkRigidDefined)
        {
            sb.AppendLine("uniaxialMaterial Elastic 999998 1.0e15");
            plan.ImkRigidDefined = true;
        }
        if (!plan.Warnings.Contains(ImkStatus)) plan.Warnings.Add(ImkStatus);
        var yAxis = Sub(vecxz, Scale(ux, Dot(vecxz, ux)));
        var zAxis = Cross(Scale(yAxis, 1 / Len(yAxis)), ux);
        var inner = new int[2];
        var hinges = new List<ImkEnd>();
        for (int end = 0; end < 2; end++)
        {
            var at = plan.Positions[ends[end]];
            inner[end] = plan.NewNode();
            sb.AppendLine($"node {inner[end]} {D(at[0])} {D(at[1])} {D(at[2])}");
            plan.Positions[inner[end]] = at;
            plan.CopyOf[inner[end]] = plan.Own(ends[end]);
            int matY = plan.NewMaterial(), matZ = plan.NewMaterial();
            sb.AppendLine(specY.Command(matY));
            sb.AppendLine(specZ.Command(matZ));
            int spring = plan.NewElement();
            sb.AppendLine($"element zeroLength {spring} {ends[end]} {inner[end]} -mat 999998 999998 999998 999998 {matY} {matZ} -dir 1 2 3 4 5 6 -orient {D(ux[0])} {D(ux[1])} {D(ux[2])} {D(zAxis[0])} {D(zAxis[1])} {D(zAxis[2])}");
            hinges.Add(new ImkEnd(id, end, spring, specY.ThetaY, specZ.ThetaY,
                Math.Max(Num(section["shear"]?["Vy"], 0), 0), Math.Max(Num(section["shear"]?["Vz"], 0), 0)));
        }
        string mass = elementMass && massPerLength > 0 ? " -mass " + D(massPerLength) + (consistentMass ? " -cMass" : "") : "";
        sb.AppendLine($"element elasticBeamColumn {id} {inner[0]} {inner[1]} {D(a)} {D(e)} {D(g)} {D(j)} {D((n + 1) / n * iy)} {D((n + 1) / n * iz)} {transfTag}{mass}");
        return hinges;
    }

    /// <summary>An IMK member's elastic properties (E, A, G, J and the effective Iy, Iz) and the backbones of its hinges
    /// about local y and z, for the axial load (compression positive) over the clear length: RC from Haselton et al.,
    /// steel I columns from Lignos et al. (2019), steel beams from Lignos &amp; Krawinkler (2011); see ImkStatus.</summary>
    private static (double E, double A, double G, double J, double Iy, double Iz, ImkSpec Y, ImkSpec Z) ImkMember(JsonNode s,
        bool column, double clear, double axial)
    {
        var pm = SectionCapacity.FromFiberSection(s) ?? throw new NotSupportedException(
            "An IMK hinge needs the member's bars or steel profile: design the beams and columns first.");
        double n = ImkN, nMin = -Math.Max(0, axial);
        double b = Num(s["b"], 0), h = Num(s["h"], b), fy = Num(s["fy"], 0);
        // The stiffness of the spring and the member's yield rotation for a moment My and a bending stiffness EI.
        double Ks(double ei) => (n + 1) * 6 * ei / clear;
        if (s["member"]?.GetValue<string>() == "steel")
        {
            var t = s["steel"]!;
            double es = Num(s["Es"], 2e11), area = Num(t["A"], 0), tf = Num(t["tf"], 0), tw = Num(t["tw"], Num(t["t"], 0));
            double iy = Num(t["Iy"], 0), iz = Num(t["Iz"], 0), ratio = Math.Clamp(Math.Max(0, axial) / Math.Max(1e-9, area * fy), 0, 0.95);
            double ht = Math.Max(1, (h - 2 * tf) / Math.Max(tw, 1e-9)), bt = Math.Max(1, b / Math.Max(2 * tf, 1e-9));
            double lry = clear / Math.Sqrt(Math.Max(Math.Min(iy, iz), 1e-12) / Math.Max(area, 1e-12)), fyMpa = fy / 1e6;
            string model = S("imkModel", "IMKBilin");
            bool shape = Text(s["kind"], "I") == "I";
            ImkSpec Steel(double mp, double ei)
            {
                if (column)
                {
                    // Lignos et al. (2019): My (Eqs. 2, 3), θp, θpc, Λ, Mmax/My and the residual (Eqs. 5-13) with the axial ratio.
                    double my = 1.15 * mp * (ratio <= 0.2 ? 1 - ratio / 2 : 9.0 / 8 * (1 - ratio));
                    double lambda = ratio <= 0.35
                        ? 25500 * Math.Pow(ht, -2.14) * Math.Pow(lry, -0.53) * Math.Pow(1 - ratio, 4.92)
                        : 268000 * Math.Pow(ht, -2.30) * Math.Pow(lry, -1.30) * Math.Pow(1 - ratio, 1.19);
                    return new ImkSpec(model, Ks(ei), my,
                        Math.Clamp(12.5 * Math.Pow(ht, -0.2) * Math.Pow(lry, -0.4) * Math.Pow(1 - ratio, 0.4), 1.0, 1.3),
                        shape ? Math.Min(0.2, 294 * Math.Pow(ht, -1.7) * Math.Pow(lry, -0.7) * Math.Pow(1 - ratio, 1.6)) : P("imkThetaP", 0.03),
                        shape ? Math.Min(0.3, 90 * Math.Pow(ht, -0.8) * Math.Pow(lry, -0.8) * Math.Pow(1 - ratio, 2.5)) : P("imkThetaPc", 0.1),
                        P("imkThetaU", 0.2), 0.5 - 0.4 * ratio, Math.Min(3.0, lambda));
                }
                // Lignos & Krawinkler (2011), other than RBS: θp, θpc and Λ (Eq. 13); My = 1.1 Mp, Mc/My = 1.1, residual 0.4.
                double ld = clear / 2 / Math.Max(h, 1e-9), dd = h / 0.533, ff = fyMpa / 355;
                return new ImkSpec(model, Ks(ei), 1.1 * mp, 1.1,
                    shape ? 0.0865 * Math.Pow(ht, -0.365) * Math.Pow(bt, -0.14) * Math.Pow(ld, 0.34) * Math.Pow(dd, -0.721) * Math.Pow(ff, -0.23) : P("imkThetaP", 0.03),
                    shape ? 5.63 * Math.Pow(ht, -0.565) * Math.Pow(bt, -0.8) * Math.Pow(dd, -0.28) * Math.Pow(ff, -0.43) : P("imkThetaPc", 0.1),
                    P("imkThetaU", 0.2), 0.4, 495 * Math.Pow(ht, -1.34) * Math.Pow(bt, -0.595) * Math.Pow(ff, -0.36));
            }
            var (myp0, myn0, mzp0, mzn0) = pm.AtZero();
            return (es, area, es / P("steelEOverG", 2.6), Num(t["J"], 0), iy, iz,
                Steel((myp0 + myn0) / 2, es * iy), Steel((mzp0 + mzn0) / 2, es * iz));
        }

        // RC (Haselton et al.): the axial ratio ν, the transverse and longitudinal steel, the bars' spacing over their size.
        bool circ = s["kind"]?.GetValue<string>() == "circle";
        double fc = Num(s["fc"], 0), ec = ConcreteE(fc), fcMpa = fc / 1e6, ag = circ ? Math.PI * b * b / 4 : b * h;
        double nu = Math.Max(0, axial) / Math.Max(1e-9, ag * fc), cover = Num(s["cover"], 0);
        var bars = (s["bars"] as JsonArray ?? []).Select(x => (Y: Num(x![0], 0), Z: Num(x[1], 0), A: Num(x[2], 0))).ToList();
        double db = Math.Sqrt(4 * bars.Max(x => x.A) / Math.PI), spacing = Num(s["ties"]?["s"], P("imkTieSpacing", 0.1));
        double rhoSh = P("imkRhoSh", 0.005), sn = spacing / db * Math.Sqrt(Num(s["fy"], 0) / 1e8);
        ImkSpec Concrete(double my, double width, double depth, double tension, double ig)
        {
            double d = depth - cover;
            double rho = tension / Math.Max(1e-12, width * d);
            double stiffness = Num(s["ieff"], Math.Clamp(-0.02 + 0.98 * nu + 0.09 * (clear / 2) / depth, 0.35, 0.8));
            double k = Ks(stiffness * ec * ig), thetaY = (n + 1) * my / k;
            return new ImkSpec(S("imkModel", "IMKPeakOriented"), k, my,
                1.25 * Math.Pow(0.89, nu) * Math.Pow(0.91, 0.01 * fcMpa),
                0.12 * (1 + 0.55 * P("imkAsl", 1)) * Math.Pow(0.16, nu) * Math.Pow(0.02 + 40 * rhoSh, 0.43) * Math.Pow(0.54, 0.01 * fcMpa)
                    * Math.Pow(0.66, 0.1 * sn) * Math.Pow(2.27, 10 * rho),
                Math.Min(0.1, 0.76 * Math.Pow(0.031, nu) * Math.Pow(0.02 + 40 * rhoSh, 1.02)), P("imkThetaU", 0.2), 0,
                170.7 * Math.Pow(0.27, nu) * Math.Pow(0.1, spacing / d) * thetaY);
        }
        double iyG = circ ? Math.PI * Math.Pow(b, 4) / 64 : b * h * h * h / 12, izG = circ ? iyG : h * b * b * b / 12;
        var specY = Concrete((pm.At(pm.Myp, nMin) + pm.At(pm.Myn, nMin)) / 2, b, h, bars.Where(x => x.Z < 0).Sum(x => x.A), iyG);
        var specZ = Concrete((pm.At(pm.Mzp, nMin) + pm.At(pm.Mzn, nMin)) / 2, h, b, bars.Where(x => x.Y < 0).Sum(x => x.A), izG);
        // The elastic element takes the springs' effective stiffness: the ratio of each spring's stiffness to 6EI/L.
        return (ec, ag, ec / P("concEOverG", 2.4), P("torsionFactor", 0.1) * RcTorsion(circ, b, h),
            specY.K * clear / (6 * (n + 1) * ec), specZ.K * clear / (6 * (n + 1) * ec), specY, specZ);
    }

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
