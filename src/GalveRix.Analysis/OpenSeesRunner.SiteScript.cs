using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>The 1-D soil column of the site under the accelerations: writes `A t a`, `RU layer ru` and `STOP` lines
    /// to <paramref name="outPath"/> and FEA_DONE or FEA_ERROR on stdout.</summary>
    /// <remarks>A column one metre wide of quadUP elements (u-p: the pore pressure is each node's third DOF) whose two sides move
    /// together, over a Lysmer–Joyner–Chen compliant base: a dashpot ρ Vs of the base rock, driven by the force ρ Vs v(t) of the
    /// input (outcropping) motion. Elastic layers are ElasticIsotropic, clay PressureIndependMultiYield, sand
    /// PressureDependMultiYield02 and liquefiable sand PM4Sand; only the liquefiable layers are undrained. Gravity is applied
    /// elastically, then the soil turns plastic; the surface acceleration is written at every input step.</remarks>
    private static string SiteScript(JsonObject site, double[] accel, double dt, string outPath)
    {
        const double Gw = 9.81, RhoW = 1000, Pa = 101.3e3;
        var layers = SiteLayers(site);
        if (layers.Count == 0) throw new NotSupportedException("The site response has no soil layers.");
        var sb = new StringBuilder();
        sb.AppendLine("# GalveRix → OpenSees site response (generated): 1-D soil column, SI units.");
        // The whole model runs inside a catch, so any Tcl error prints FEA_ERROR and exits with 1.
        sb.AppendLine("if {[catch {");
        sb.AppendLine("wipe");
        sb.AppendLine("model BasicBuilder -ndm 2 -ndf 3");
        sb.AppendLine($"set fo [open {{{outPath}}} w]");

        // The elements from the base up: each layer split so that an element is at most an eighth of the shortest wave it carries.
        double fMax = P("siteFmax", 25);
        var elements = new List<(int Layer, double Y0, double Y1)>();
        double total = layers.Sum(l => l.Thickness), top = total;
        for (int li = 0; li < layers.Count; li++)
        {
            var l = layers[li];
            // An element is at most Vs/(8 fMax) tall, clamped to 1–50 per layer. E.g. Vs = 200,
            // fMax = 25 gives 1 m, so a 5 m layer gets 5 elements.
            int n = Math.Clamp((int)Math.Ceiling(l.Thickness / (l.Vs / (8 * fMax))), 1, 50);
            for (int k = 0; k < n; k++)
                elements.Add((li, top - l.Thickness * (k + 1) / n, top - l.Thickness * k / n));
            top -= l.Thickness;
        }
        // The elements are built from the top down; reversing them puts element j between level j
        // and level j + 1.
        elements.Reverse();
        int levels = elements.Count + 1;
        for (int j = 0; j < levels; j++)
        {
            double y = j == 0 ? 0 : elements[j - 1].Y1;
            // Level j has nodes 2j+1 (left) and 2j+2 (right), one metre apart.
            sb.AppendLine($"node {2 * j + 1} 0.0 {D(y)}\nnode {2 * j + 2} 1.0 {D(y)}");
        }
        // The base: vertical held, the sides tied; the pore pressure is free in the undrained (liquefiable) layers only, and
        // drains at the surface.
        bool Undrained(int j) => j < levels - 1 && (layers[elements[j - 1].Layer].Model == "liquefiable" || layers[elements[j].Layer].Model == "liquefiable");
        // The base is held vertically and in pore pressure; it stays free horizontally for the
        // dashpot.
        sb.AppendLine("fix 1 0 1 1\nfix 2 0 1 1");
        for (int j = 1; j < levels; j++)
        {
            if (!Undrained(j)) sb.AppendLine($"fix {2 * j + 1} 0 0 1\nfix {2 * j + 2} 0 0 1");
            // Tying the two sides in both directions makes the column move as a shear beam.
            sb.AppendLine($"equalDOF {2 * j + 1} {2 * j + 2} 1 2");
        }
        sb.AppendLine("equalDOF 1 2 1");

        // The materials, one per layer, and the effective vertical stress at each layer's middle (water table at the surface).
        var plastic = new List<int>();
        var pm4 = new List<int>();
        double sigma = 0;
        var mid = new double[layers.Count];
        for (int li = 0; li < layers.Count; li++)
        {
            var l = layers[li];
            // The water table is at the surface, so the stress uses the buoyant weight. E.g. ρ =
            // 1900, 5 m: 900 · 9.81 · 5 ≈ 44 kPa at the bottom and ≈ 22 kPa at the middle.
            mid[li] = sigma + (l.Rho - RhoW) * Gw * l.Thickness / 2;
            sigma += (l.Rho - RhoW) * Gw * l.Thickness;
            int tag = li + 1;
            // G = ρVs², e.g. 1900 · 200² = 76 MPa, and B follows from ν. ν is capped at 0.49, so 1
            // − 2ν stays positive.
            double G = l.Rho * l.Vs * l.Vs, B = 2 * G * (1 + l.Nu) / (3 * (1 - 2 * l.Nu));
            switch (l.Model)
            {
                case "clay":
                    sb.AppendLine($"nDMaterial PressureIndependMultiYield {tag} 2 {D(l.Rho)} {D(G)} {D(B)} {D(l.Cu)} 0.1 0.0 {D(Pa)} 0.0 20");
                    plastic.Add(tag);
                    break;
                case "sand":
                    // Medium dense sand (the manual's suggested values) with the layer's friction angle.
                    sb.AppendLine($"nDMaterial PressureDependMultiYield02 {tag} 2 {D(l.Rho)} {D(G)} {D(B)} {D(l.Phi)} 0.1 {D(Math.Max(mid[li], 1e3))} 0.5 {D(l.Phi - 6)} 0.067 0.23 0.06 0.27 20 5.0 3.0 1.0 0.0 0.7 0.9 0.02 0.7 {D(Pa)}");
                    plastic.Add(tag);
                    break;
                case "liquefiable":
                    // PM4Sand: G0 from the layer's shear wave velocity at its mean effective stress (K0 = 0.5).
                    double pm = Math.Max(mid[li] * (1 + 2 * 0.5) / 3, 1e3);
                    sb.AppendLine($"nDMaterial PM4Sand {tag} {D(l.Dr)} {D(G / (Pa * Math.Sqrt(pm / Pa)))} {D(l.Hpo)} {D(l.Rho)} {D(Pa)}");
                    plastic.Add(tag);
                    pm4.Add(tag);
                    break;
                default:
                    sb.AppendLine($"nDMaterial ElasticIsotropic {tag} {D(2 * G * (1 + l.Nu))} {D(l.Nu)} {D(l.Rho)}");
                    break;
            }
        }
        for (int e = 0; e < elements.Count; e++)
        {
            var l = layers[elements[e].Layer];
            double perm = l.K / (RhoW * Gw);
            // The nodes run anticlockwise: bottom left, bottom right, top right, top left.
            // Liquefiable layers get the stiffer fluid bulk modulus, and the permeability is k/(ρw
            // g).
            sb.AppendLine($"element quadUP {e + 1} {2 * e + 1} {2 * e + 2} {2 * e + 4} {2 * e + 3} 1.0 {elements[e].Layer + 1} {D(l.Model == "liquefiable" ? 2.2e9 : 2.2e6)} {D(RhoW)} {D(perm)} {D(perm)} 0.0 {D(-Gw)}");
        }

        // Gravity: elastic first, then the soil turns plastic.
        sb.AppendLine("constraints Transformation\nnumberer RCM\nsystem BandGeneral\ntest NormDispIncr 1.0e-5 30 0\nalgorithm Newton\nintegrator Newmark 0.5 0.25\nanalysis Transient");
        // Stage 0 keeps the plastic materials elastic through gravity; stage 1 then switches them
        // to plastic.
        foreach (int m in plastic) sb.AppendLine($"updateMaterialStage -material {m} -stage 0");
        sb.AppendLine("if {[analyze 10 500.0] != 0} { error \"the soil column's gravity state did not converge\" }");
        foreach (int m in plastic) sb.AppendLine($"updateMaterialStage -material {m} -stage 1");
        for (int e = 0; e < elements.Count; e++)
            if (pm4.Contains(elements[e].Layer + 1))
                sb.AppendLine($"setParameter -value 0 -ele {e + 1} FirstCall {elements[e].Layer + 1}\nsetParameter -value 0.3 -ele {e + 1} poissonRatio {elements[e].Layer + 1}");
        sb.AppendLine("if {[analyze 10 500.0] != 0} { error \"the soil column's plastic gravity state did not converge\" }");
        sb.AppendLine("loadConst -time 0.0\nwipeAnalysis");

        // The pore pressure at the middle of each liquefiable layer against its effective vertical stress.
        var watch = new List<string>();
        for (int li = 0; li < layers.Count; li++)
        {
            var own = Enumerable.Range(0, elements.Count).Where(e => elements[e].Layer == li).ToList();
            // The watched node is at the bottom of the layer's middle element; a single element at
            // the base is moved up to level 1.
            int level = own.Count > 1 ? own[own.Count / 2] : Math.Max(1, own[0]);
            // Each entry holds the layer, node, σv' (floored at 1 kPa) and a liquefiable flag;
            // layers that are not liquefiable keep ru at 0.
            watch.Add($"{{{li + 1} {2 * level + 1} {D(Math.Max(mid[li], 1e3))} {(layers[li].Model == "liquefiable" ? 1 : 0)}}}");
        }
        sb.AppendLine($"set ruWatch {{{string.Join(' ', watch)}}}");
        // The pore pressure after gravity is the baseline, so ru measures only the excess.
        sb.AppendLine("foreach w $ruWatch { lassign $w l n s u; set p0($l) [nodeVel $n 3]; set ru($l) 0.0 }");

        // The compliant base and the input: the base rock's dashpot and the force of the input velocity on it.
        var rock = layers[^1];
        // The dashpot is ρVs of the base rock, taken from the bottom layer unless the site gives
        // baseRho or baseVs.
        double c = Num(site["baseRho"], rock.Rho) * Num(site["baseVs"], rock.Vs);
        var v = new double[accel.Length];
        // Trapezoidal integration from v[0] = 0, e.g. a = 0, 1, 1 with dt = 0.01 gives v = 0,
        // 0.005, 0.015.
        for (int i = 1; i < accel.Length; i++) v[i] = v[i - 1] + 0.5 * (accel[i - 1] + accel[i]) * dt;
        int dash = 2 * levels + 1;
        // The dashpot nodes are numbered after the column: one fixed, the other tied horizontally
        // to base node 1.
        sb.AppendLine($"node {dash} 0.0 0.0\nnode {dash + 1} 0.0 0.0\nfix {dash} 1 1 1\nfix {dash + 1} 0 1 1\nequalDOF 1 {dash + 1} 1");
        sb.AppendLine($"uniaxialMaterial Viscous {layers.Count + 1} {D(c)} 1.0");
        sb.AppendLine($"element zeroLength {elements.Count + 1} {dash} {dash + 1} -mat {layers.Count + 1} -dir 1");
        // The load is c · v(t) on the base, the force ρVs v of the outcropping motion.
        sb.AppendLine($"timeSeries Path 10 -dt {D(dt)} -values {{{string.Join(' ', v.Select(D))}}} -factor {D(c)}");
        sb.AppendLine("pattern Plain 10 10 { load 1 1.0 0.0 0.0 }");
        // Rayleigh damping of 2 % at the column's first frequency and five times it.
        double vsAvg = total / layers.Sum(l => l.Thickness / l.Vs), w1 = 2 * Math.PI * vsAvg / (4 * total), xi = P("siteDamping", 0.02);
        // a0 = 2ξ w1 w2/(w1 + w2) and a1 = 2ξ/(w1 + w2) with w2 = 5 w1. E.g. ξ = 0.02, w1 = 10
        // gives a0 ≈ 0.0333 and a1 ≈ 0.00067.
        sb.AppendLine($"rayleigh {D(2 * xi * w1 * 5 * w1 / (6 * w1))} 0.0 {D(2 * xi / (6 * w1))} 0.0");
        sb.AppendLine("constraints Transformation\nnumberer RCM\nsystem BandGeneral\ntest NormDispIncr 1.0e-5 30 0\nalgorithm Newton\nintegrator Newmark 0.5 0.25\nanalysis Transient");
        // The top is the surface's left node, and there are at least one sub-step per input step.
        sb.AppendLine($"set top {2 * levels - 1}; set n {accel.Length}; set sub {PI("siteSubSteps", 2, 1)}");
        sb.AppendLine($"puts $fo \"A 0.0 0.0\"");
        // One A line per input step, starting at A 0.0 0.0, so the samples align with the input. A
        // failed step retries with ModifiedNewton -initial and then KrylovNewton before writing
        // STOP.
        sb.AppendLine(@"for {set k 1} {$k < $n} {incr k} {
  set ok [analyze $sub [expr {" + D(dt) + @" / $sub}]]
  if {$ok != 0} { foreach alg {{ModifiedNewton -initial} {KrylovNewton}} { algorithm {*}$alg; set ok [analyze $sub [expr {" + D(dt) + @" / $sub}]]; algorithm Newton; if {$ok == 0} break } }
  if {$ok != 0} { puts $fo ""STOP $k""; break }
  puts $fo ""A [getTime] [nodeAccel $top 1]""
  foreach w $ruWatch { lassign $w l nd s u; if {$u} { set r [expr {([nodeVel $nd 3] - $p0($l)) / $s}]; if {$r > $ru($l)} { set ru($l) $r } } }
}
foreach w $ruWatch { lassign $w l; puts $fo ""RU $l $ru($l)"" }
close $fo
} err]} { puts ""FEA_ERROR $err""; exit 1 }
puts ""FEA_DONE""
exit");
        return sb.ToString();
    }
}
