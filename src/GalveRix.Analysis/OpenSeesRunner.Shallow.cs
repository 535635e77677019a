/*
 * Models each footing of the shallow-soil route on its own. For each footing, the frame reactions
 * at its nodes are summed in the footing's axes. The first frame gives the gravity state, and the
 * frame whose shears depart most from it gives the demand. Each direction with enough shear demand
 * gets a 2-D OpenSees script from RunShallow: it writes the ShallowFoundationGen properties,
 * applies gravity, pushes the top node by displacement control and echoes spring definitions and
 * per-step states to results.txt. That text is parsed back into capacities and push curves, which
 * are gathered under shallowFoundations, with a warning for each skipped or failed run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace GalveRix.Analysis;

/// <summary>The OpenSees shallow-foundation route: a ShallowFoundationGen 2-D model of each footing is
/// analysed statically for its capacity curves, against a demand derived from the frame.</summary>
public static partial class OpenSeesRunner
{
    private static void AddShallowResults(JsonObject result, JsonObject input, Plan plan,
        Action<double, string>? progress, CancellationToken ct)
    {
        // Model ShallowFoundationGen footing by footing: a footing's capacity is its own.
        var soil = input["framePushover"]?["soil"];
        // Returns with nothing written unless the soil mode is "shallow" and a shallow settings
        // object is present.
        if (soil?["mode"]?.GetValue<string>() != "shallow" || soil["shallow"] is not JsonObject sh) return;
        // Reuses the result's warnings array, or creates one and stores it, so that later
        // additions appear in the result.
        var warnings = result["warnings"] as JsonArray ?? new JsonArray();
        result["warnings"] = warnings;
        var exe = FindExecutable();
        // Without an OpenSees executable the route is skipped with no warning.
        if (exe == null) return;
        var frames = result["frames"] as JsonArray ?? new JsonArray();
        // Node positions are keyed by id; ToDictionary throws if two nodes share an id.
        var nodes = (input["nodes"] as JsonArray ?? new JsonArray()).ToDictionary(
            n => n!["id"]!.GetValue<int>(), n => Vec(n!["p"]));
        var results = new JsonArray();
        var footings = soil["footings"] as JsonArray ?? new JsonArray();
        int fi = 0;
        foreach (var fn in footings.ToList())
        {
            ct.ThrowIfCancellationRequested();
            var f = fn!;
            var name = f["name"]?.GetValue<string>() ?? $"Footing {fi + 1}";
            // Progress moves from 0.9 toward 0.99; for the second of four footings (fi = 1) it is
            // 0.9 + 0.09·1/4 = 0.9225.
            progress?.Invoke(0.9 + 0.09 * fi / Math.Max(1, footings.Count), $"OpenSees · ShallowFoundationGen 2D · {name}");
            // This footing's own nodes.
            var own = f["nodes"] as JsonArray ?? new JsonArray();
            var mine = own.Select(n => n!.GetValue<int>()).ToHashSet();
            var along = Vec(f["along"]);
            // The horizontal axis square to along: for along = (1,0,0), z × along = (0,1,0).
            var across = Cross(new[] { 0, 0, 1.0 }, along);
            var centre = Vec(f["centre"]);
            // A frame's reactions summed over this footing's nodes, in the footing's axes: the vertical load, the shears
            // along and across, and the moments about the centre around the along and the across axis.
            (double P, double Along, double Across, double MAlong, double MAcross) Reactions(JsonNode? frame)
            {
                var force = new double[3];
                var moment = new double[3];
                foreach (var r in frame?["reactions"] as JsonArray ?? new JsonArray())
                {
                    // Reactions without an integer node, or at nodes of other footings, are
                    // ignored.
                    if (r?["node"]?.GetValue<int>() is not int node || !mine.Contains(node)) continue;
                    var fr = Vec(r["f"]);
                    force = Add(force, fr);
                    // The moment about the centre is each node's own moment plus (position −
                    // centre) × force; a node with no known position adds only its own moment.
                    moment = Add(moment, Add(Vec(r["m"]), nodes.TryGetValue(node, out var at) ? Cross(Sub(at, centre), fr) : new double[3]));
                }
                // P is the global vertical force component, not a projection.
                return (force[2], Dot(force, along), Dot(force, across), Dot(moment, along), Dot(moment, across));
            }
            // The gravity load that arrived at this footing from the run.
            var grav = Reactions(frames.FirstOrDefault());
            double P0 = grav.P;
            // The negated test also rejects NaN along with zero and negative loads.
            if (!(P0 > 0))
            {
                warnings.Add($"ShallowFoundationGen: {name} carries no gravity load in the run, so it was not analysed.");
                // fi is advanced before skipping, so the default names and the progress fractions
                // stay in step.
                fi++;
                continue;
            }
            // Demand in footing-local axes: the peak state less the gravity state.
            var peak = frames.Select(Reactions).MaxBy(x => Math.Abs(x.Along - grav.Along) + Math.Abs(x.Across - grav.Across));
            double Vx = Math.Abs(peak.Along - grav.Along), Vy = Math.Abs(peak.Across - grav.Across);
            // Shear along the footing pairs with the moment about the across axis, and the
            // reverse.
            double My = Math.Abs(peak.MAcross - grav.MAcross), Mx = Math.Abs(peak.MAlong - grav.MAlong);
            double Ls = Num(f["L"], 0), Bs = Num(f["B"], 0);
            // The along run uses L as the footing length and B as its width; the across run swaps
            // them.
            foreach (var alongAxis in new[] { true, false })
            {
                double demV = alongAxis ? Vx : Vy;
                double demM = alongAxis ? My : Mx;
                // Skips a direction whose shear is under 5% of the larger one, or negligible
                // against the gravity load; with Vx = 100 and Vy = 3, across is skipped.
                if (demV < 0.05 * Math.Max(Vx, Vy) || demV <= 1e-6 * P0) continue;
                // M/V is the effective height of the lateral load, clamped to 0.3–30; M = 500 and
                // V = 100 give a top node at 5.
                double ratio = Math.Clamp(demM / demV, 0.3, 30);
                var r = RunShallow(exe, sh, Num(soil["G"], 0), alongAxis ? Ls : Bs, alongAxis ? Bs : Ls,
                    Num(f["h"], 0.5), Num(f["depth"], 0), P0, ratio, ct);
                if (r == null) { warnings.Add($"ShallowFoundationGen: the 2D run of {name} ({(alongAxis ? "along" : "across")}) failed."); continue; }
                r["name"] = name;
                r["direction"] = alongAxis ? "along" : "across";
                r["demandV"] = demV;
                r["demandM"] = demM;
                results.Add(r);
            }
            fi++;
        }
        // shallowFoundations is written only when at least one run succeeded.
        if (results.Count > 0)
            result["shallowFoundations"] = new JsonObject
            {
                ["footings"] = results,
                ["condition"] = Num(sh["condition"], 5)
            };
    }

    /// <summary>One 2D ShallowFoundationGen run to its capacity, with the bearing, settlement and rocking it
    /// reports, along with its push-over curves. Condition 5 is the default.</summary>
    internal static JsonObject? RunShallow(string exe, JsonObject sh, double G, double Lf, double Bf,
        double Hf, double Df, double W, double h, CancellationToken ct)
    {
        // Output numbers are parsed with the invariant culture, matching the dot decimals that D
        // writes.
        static double Dbl(string s) => double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        // An out-of-range condition is clamped; 7 becomes 5 and 0 becomes 1.
        int cond = Math.Clamp((int)Num(sh["condition"], 5), 1, 5);
        var sb = new StringBuilder();
        sb.AppendLine("wipe");
        sb.AppendLine("model BasicBuilder -ndm 2 -ndf 3");
        // ShallowFoundationGen reads its properties from a file.
        sb.AppendLine("set f [open sfg.txt w]");
        sb.AppendLine($"puts $f \"SoilProp {(int)Num(sh["soilType"], 2)} {D(Num(sh["c"], 0))} {D(Num(sh["phi"], 0))} " +
                      $"{D(Num(sh["gamma"], 18000))} {D(G)} {D(Num(sh["nu"], 0.3))} 0.0 {D(Math.Clamp(Num(sh["TP"], 0), 0, 0.1))}\"");
        sb.AppendLine($"puts $f \"FootProp {D(Lf)} {D(Bf)} {D(Hf)} {D(Df)} " +
                      $"{D(Num(sh["Ef"], 25e9))} {D(W / (Lf * Bf))} {D(Num(sh["beta"], 0))}\"");
        sb.AppendLine($"puts $f \"MeshProp {D(Num(sh["Rk"], 3))} {D(Num(sh["Re"], 0.1))} {D(Num(sh["Se"], 0.05))}\"");
        sb.AppendLine("close $f");
        sb.AppendLine("node 1 0.0 0.0");
        sb.AppendLine($"ShallowFoundationGen 1 1 sfg.txt {cond}");
        // Loads the Foundation_1.tcl model that the ShallowFoundationGen command has just written.
        sb.AppendLine("source Foundation_1.tcl");
        if (cond == 1) sb.AppendLine("fix 1 1 1 1"); // condition 1: fix the footing
        sb.AppendLine($"node 2 0.0 {D(h)}");
        sb.AppendLine("geomTransf Linear 9");
        // A very stiff column to node 2 at height h, so a lateral load there acts on the footing
        // as shear V and moment V·h.
        sb.AppendLine("element elasticBeamColumn 9 1 2 10.0 1e13 10.0 9");
        // Dump the underlying materials so the springs can be found: their names are parsed from the .tcl.
        sb.AppendLine("set fh [open results.txt w]");
        // Copies every uniaxialMaterial and zeroLength element line, prefixed "G", for the parser
        // below.
        sb.AppendLine("set g [open Foundation_1.tcl r]; foreach line [split [read $g] \\n] { if {[regexp {^\\s*(uniaxialMaterial|element\\s+zeroLength)} $line]} { puts $fh \"G [string trim $line]\" } }; close $g");
        // Gravity.
        sb.AppendLine("timeSeries Linear 1");
        sb.AppendLine($"pattern Plain 1 1 {{ load 2 0.0 {D(-W)} 0.0 }}");
        sb.AppendLine("constraints Penalty 1e16 1e16; numberer RCM; system UmfPack; test NormDispIncr 1e-8 50; algorithm Newton");
        sb.AppendLine("integrator LoadControl 0.1; analysis Static");
        // Gravity is applied in 10 steps of 0.1; a failure prints FEA_ERROR and exits before
        // FEA_DONE.
        sb.AppendLine("if {[analyze 10] != 0} { puts \"FEA_ERROR the footing failed under its gravity load\"; exit }");
        // The W line's second field, the vertical displacement of node 1, becomes the reported
        // settlement.
        sb.AppendLine("puts $fh \"W [nodeDisp 1 1] [nodeDisp 1 2] [nodeDisp 1 3]\"");
        // Sideways, held at the gravity, pushed over step by step.
        sb.AppendLine("loadConst -time 0.0");
        sb.AppendLine("pattern Plain 2 1 { load 2 1.0 0.0 0.0 }");
        // Each step moves the top by 0.1% of h, so 100 steps reach 0.1·h; with h = 5 that is 0.005
        // per step and 0.5 in total.
        sb.AppendLine($"integrator DisplacementControl 2 1 {D(0.1 * h / 100)}");
        sb.AppendLine("for {set k 1} {$k <= 100} {incr k} {");
        sb.AppendLine("  set ok [analyze 1]");
        // A failed step is retried once with KrylovNewton; the loop stops at the first step that
        // fails both times.
        sb.AppendLine("  if {$ok != 0} { algorithm KrylovNewton; set ok [analyze 1]; algorithm Newton }");
        sb.AppendLine("  if {$ok != 0} break");
        // The reference load is 1, so the load factor is the base shear at each step.
        sb.AppendLine("  puts $fh \"P $k [getLoadFactor 2] [nodeDisp 1 1] [nodeDisp 1 2] [nodeDisp 1 3] [nodeDisp 2 1]\"");
        sb.AppendLine("}");
        sb.AppendLine("close $fh");
        sb.AppendLine("puts FEA_DONE");
        var runOut = RunSmall(exe, sb.ToString(), ct).Results;
        if (runOut == null) return null;
        // The springs by their role, from their materials.
        var mats = new Dictionary<string, (string kind, double q)>();
        var axial = new List<string>();
        double settle = 0;
        var shear = new JsonArray(); var slide = new JsonArray(); var settlement = new JsonArray(); var rotation = new JsonArray(); var top = new JsonArray();
        foreach (var raw in runOut.Split('\n'))
        {
            var t = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            if (t[0] == "G" && t.Length > 5 && t[1] == "uniaxialMaterial")
                mats[t[3]] = (t[2], t[2] is "QzSimple2" or "PySimple2" or "TzSimple2" ? Dbl(t[5]) : 0);
            else if (t[0] == "G" && t[1] == "element")
            {
                int mi = Array.IndexOf(t, "-mat");
                // Axial springs are zeroLength elements whose last tokens are "-dir 2"; the tag
                // after -mat is recorded.
                if (mi > 0 && t[^2] == "-dir" && t[^1] == "2") axial.Add(t[mi + 1]);
            }
            else if (t[0] == "W" && t.Length >= 4) settle = Dbl(t[2]);
            else if (t[0] == "P" && t.Length >= 7)
            {
                shear.Add(Dbl(t[2])); slide.Add(Dbl(t[3])); settlement.Add(Dbl(t[4]));
                rotation.Add(Dbl(t[5])); top.Add(Dbl(t[6]));
            }
        }
        double Sum(string kind) => mats.Values.Where(m => m.kind == kind).Sum(m => m.q);
        // qult sums QzSimple2 capacity over the axial springs only, once for each element that
        // uses the material.
        double qult = axial.Sum(a => mats.TryGetValue(a, out var m) && m.kind == "QzSimple2" ? m.q : 0);
        // Tension and passive capacities sum every material of their type, whichever element uses
        // it.
        double tult = Sum("TzSimple2");
        double pp = Sum("PySimple2");
        double peakV = shear.Count > 0 ? shear.Max(v => Math.Abs(v!.GetValue<double>())) : 0;
        // rockingM = W·L/2·(1 − W/qult); W = 400, L = 2 and qult = 2000 give 320, and it is 0 when
        // qult is not positive.
        return new JsonObject
        {
            ["L"] = Lf, ["B"] = Bf, ["W"] = W, ["h"] = h, ["settlement"] = settle,
            ["qult"] = qult, ["tult"] = tult, ["pp"] = pp,
            ["peakV"] = peakV, ["peakM"] = peakV * h,
            ["rockingM"] = qult > 0 ? W * Lf / 2 * (1 - W / qult) : 0,
            ["push"] = new JsonObject
            {
                ["V"] = shear, ["slide"] = slide, ["settle"] = settlement, ["rot"] = rotation, ["top"] = top
            }
        };
    }
}
