/*
 * Generates the OpenSees Tcl script sections for the dynamic, response-spectrum and
 * large-displacement static analyses, then parses the solver's line-based output back into result
 * frames. The three Append methods each add an analysis block to a shared StringBuilder and write
 * tagged lines through the solver's file handle and the fea_state procedure. ParseLinearFamily
 * reads those tags into LinearState records, eigenvalues and modal factors. StateFrame then turns
 * each record into a JSON frame. Flatten serialises a frame into one flat list of numbers in a
 * fixed order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>
/// Writes the OpenSees script sections for the dynamic, response-spectrum and nonlinear
/// scenarios and reads the solver's answers back into the result shape the page draws.
///
/// Solver output lines: F and S start a state, U/R/B/T add its displacements, reactions,
/// beam forces and bar forces, M and G carry eigenvalues and per-direction modal factors,
/// CUT and STOP report the nonlinear step control.
/// </summary>
public static partial class OpenSeesRunner
{
    /// <summary>Newmark dynamic scenarios: uniform ground-motion excitation and load time
    /// histories with stiffness-proportional Rayleigh damping, one frame per saved step.</summary>
    private static void AppendDynamic(StringBuilder sb, Plan plan, JsonObject opts)
    {
        // The step defaults to a two-hundredth of the duration: a duration of 2 with no timeStep
        // gives dt = 0.01.
        double T = Num(opts["duration"], 1.0), dt = Num(opts["timeStep"], T / 200);
        // Negated comparisons also reject NaN, which a plain `dt <= 0` test would let through.
        if (!(dt > 0) || !(T > 0)) throw new NotSupportedException("Duration and time step must be positive.");
        // At least 2 frames, so the divisor maxFrames - 1 below is never zero.
        int maxFrames = Math.Max(2, (int)Num(opts["maxFrames"], 200));
        // The small tolerance stops a ratio like 1/0.01, which evaluates slightly above 100, from
        // rounding up to 101 steps.
        int N = (int)Math.Ceiling((T / dt) - 1e-9);
        // Every save-th step is written: N = 1000 with 200 frames gives ceil(1000/199) = 6, so
        // steps 6, 12, … are saved, plus the last step.
        int save = Math.Max(1, (int)Math.Ceiling((double)N / (maxFrames - 1)));
        // With forceHistory, every saved frame carries full element forces and reactions;
        // otherwise only the final step does.
        bool forceHistory = opts["forceHistory"]?.GetValue<bool>() ?? false;
        double damping = Num(opts["damping"], 0);
        // Only the current-stiffness coefficient of the Rayleigh command is set, giving
        // stiffness-proportional damping.
        if (damping > 0) sb.AppendLine($"rayleigh 0.0 {D(damping)} 0.0 0.0");
        // Every time series and pattern takes the next tag above 900000, so each history uses two
        // consecutive tags.
        int seriesTag = 900000;
        // A ground motion without a positive dt is ignored entirely.
        if (opts["groundMotion"] is JsonObject motion && Num(motion["dt"], 0) > 0)
        {
            double s = Num(motion["scale"], 1);
            var comp = new[] { "x", "y", "z" };
            // Component x, y, z excites direction 1, 2, 3; components beyond the model's Ndf or
            // with empty records are skipped.
            for (int i = 0; i < 3; i++)
                if (motion[comp[i]] is JsonArray g && g.Count > 0 && i < plan.Ndf)
                {
                    int id = ++seriesTag;
                    // The acceleration record is scaled by the motion's scale factor through
                    // -factor.
                    sb.AppendLine($"timeSeries Path {id} -dt {D(Num(motion["dt"], 0))} -values {{{string.Join(' ', g.Select(a => D(Num(a, 0))))}}} -factor {D(s)}");
                    sb.AppendLine($"pattern UniformExcitation {++seriesTag} {i + 1} -accel {id}");
                }
        }
        // Each load history becomes a Path series with explicit times, plus a Plain pattern
        // applying the same force and moment vector to its listed nodes.
        foreach (var item in (opts["loadHistories"] as JsonArray) ?? new JsonArray())
        {
            var times = (item?["t"] as JsonArray)?.Select(x => Num(x, 0)).ToList() ?? new List<double>();
            var values = (item?["v"] as JsonArray)?.Select(x => Num(x, 0)).ToList() ?? new List<double>();
            // An empty history or one with mismatched lengths stops script generation.
            if (times.Count == 0 || times.Count != values.Count) throw new NotSupportedException("A load history needs as many values as times.");
            // A point at time 1e30 repeating the last value keeps the series at that value past
            // the last given time.
            if (times[^1] < 1e30) { times.Add(1e30); values.Add(values[^1]); }
            // A missing force or moment vector counts as zero.
            var f = (item?["f"] is JsonArray) ? Vec(item!["f"]) : new[] { 0.0, 0.0, 0.0 };
            var m = (item?["m"] is JsonArray) ? Vec(item!["m"]) : new[] { 0.0, 0.0, 0.0 };
            int id = ++seriesTag;
            sb.AppendLine($"timeSeries Path {id} -time {{{string.Join(' ', times.Select(D))}}} -values {{{string.Join(' ', values.Select(D))}}}");
            sb.AppendLine($"pattern Plain {++seriesTag} {id} {{");
            foreach (var nn in (item?["nodes"] as JsonArray) ?? new JsonArray())
            {
                int node = nn!.GetValue<int>();
                // Node ids that are not in the model are skipped silently.
                if (!plan.Positions.ContainsKey(node)) continue;
                // Forces come first, then moments, trimmed to the node's dof count; a 3-dof node
                // receives only the three force components.
                sb.AppendLine($"  load {node} {string.Join(' ', f.Concat(m).Take(plan.NdfOf(node)).Select(D))}");
            }
            sb.AppendLine("}");
        }
        // Algorithm Linear is retried without -factorOnce if that option fails. Newmark 0.5/0.25
        // is the average-acceleration scheme. The initial state is announced with flag 0 before
        // stepping. Each saved step prints an F line with its full flag, and progress is printed
        // about every hundredth step.
        sb.AppendLine(
            "test NormDispIncr 1.0e-10 10 0\n" +
            "if {[catch {algorithm Linear -factorOnce}]} {algorithm Linear}\n" +
            "integrator Newmark 0.5 0.25\n" +
            "analysis Transient\n" +
            "puts $fh \"F 0 0.0 0\"\n" +
            $"for {{set k 1}} {{$k <= {N}}} {{incr k}} {{\n" +
            $"  if {{[analyze 1 {D(dt)}] != 0}} {{ error \"the linear time history failed at step $k (singular stiffness: check supports and connectivity)\" }}\n" +
            $"  if {{$k % {save} == 0 || $k == {N}}} {{\n" +
            $"    set full [expr {{ {(forceHistory ? "1" : "$k == " + N)} }}]\n" +
            "    puts $fh \"F $k [getTime] $full\"\n" +
            "    fea_state $fh $full 1\n" +
            "  }\n" +
            $"  if {{$k % {Math.Max(1, N / 100)} == 0}} {{ puts \"FEA_PROGRESS $k {N}\" }}\n" +
            "}");
    }

    /// <summary>The response-spectrum method on the assembled model: the permanent loads are
    /// solved statically, then the leading modes are found and one modal response is run per
    /// direction, the governing direction of each mode being saved as a state.</summary>
    private static void AppendSpectrum(StringBuilder sb, Plan plan)
    {
        // The mode count is capped at half the total dofs: 10 nodes with 6 dofs allow at most 30
        // modes.
        int modes = Math.Max(1, Math.Min(plan.Modes, Math.Max(1, plan.NodeIds.Count * plan.Ndf / 2)));
        // The permanent loads are solved and saved as state 0 before pattern 1 is removed and the
        // model re-analysed. Eigen falls back to the full LAPACK solver if the default fails. For
        // each mode, the node and dof with the largest eigenvector entry are found. The ratio of
        // that dof's spectrum displacement to its eigenvector entry is the direction's factor,
        // written as G. The direction with the largest factor is rerun and saved as an S state.
        // When every entry is zero, each factor stays 0 and direction 1 is used.
        sb.AppendLine(
            "test NormDispIncr 1.0e-8 10 0\n" +
            "algorithm Linear\n" +
            "integrator LoadControl 1.0\n" +
            "analysis Static\n" +
            "if {[analyze 1] != 0} {error \"the linear static solution of the permanent loads failed (singular stiffness: check supports and connectivity)\"}\n" +
            "puts $fh \"F 0 0.0 1\"\n" +
            "fea_state $fh 1 0\n" +
            "remove loadPattern 1\n" +
            "if {[analyze 1] != 0} {error \"the linear static solution failed (singular stiffness)\"}\n" +
            "wipeAnalysis\n" +
            "constraints Transformation; numberer RCM; system FullGeneral\n" +
            $"if {{[catch {{set lam [eigen {modes}]}}]}} {{\n" +
            "  wipeAnalysis; constraints Transformation; numberer RCM; system FullGeneral\n" +
            $"  set lam [eigen -fullGenLapack {modes}]\n" +
            "}\n" +
            "modalProperties\n" +
            "timeSeries Constant 990001 -factor 1.0\n" +
            "set nm [llength $lam]\n" +
            "for {set k 1} {$k <= $nm} {incr k} {\n" +
            "  puts $fh \"M $k [lindex $lam [expr {$k-1}]]\"\n" +
            "  set best 0.0; set rn [lindex $fea_nodes 0]; set rd 1\n" +
            "  foreach id $fea_nodes { set j 0; foreach c [nodeEigenvector $id $k] { incr j; if {abs($c) > $best} { set best [expr {abs($c)}]; set rn $id; set rd $j } } }\n" +
            "  set top 0.0; set dtop 1\n" +
            "  foreach d {1 2 3} {\n" +
            "    set r 0.0\n" +
            "    if {$best > 0} {\n" +
            "      responseSpectrumAnalysis 990001 $d -mode $k\n" +
            "      set r [expr {[nodeDisp $rn $rd] / [nodeEigenvector $rn $k $rd]}]\n" +
            "    }\n" +
            "    puts $fh \"G $k $d $r\"\n" +
            "    if {abs($r) > $top} { set top [expr {abs($r)}]; set dtop $d }\n" +
            "  }\n" +
            "  responseSpectrumAnalysis 990001 $dtop -mode $k\n" +
            "  puts $fh \"S $k $dtop 1\"\n" +
            "  fea_state $fh 1 0\n" +
            "  puts \"FEA_PROGRESS $k $nm\"\n" +
            "}");
    }

    /// <summary>Large-displacement static: the load is applied in increments, recording every
    /// converged equilibrium state with its load factor. A diverging step is retried with other
    /// solution algorithms and then with a halved increment; once the increment falls below
    /// 1/64 of the base one the solution stops at the last converged load factor, which is
    /// reported.</summary>
    private static void AppendNonlinear(StringBuilder sb, JsonObject opts)
    {
        // The increment count is at least 1, so the base increment 1/steps never exceeds 1.
        int steps = Math.Max(1, (int)Num(opts["loadSteps"], 10));
        // Each outer step targets a load factor of k/n. Four algorithms are tried in turn on each
        // sub-step. Success doubles the increment up to 1/n; failure halves it and writes a CUT
        // line. With n = 10, the run stops after seven consecutive halvings (0.1/128 < 0.1/64). A
        // final F line with flag 2 is written only if the last converged factor falls between
        // increments.
        sb.AppendLine(
            "test NormDispIncr 1.0e-8 50 0\n" +
            "algorithm Newton\n" +
            $"integrator LoadControl {D(1.0 / steps)}\n" +
            "analysis Static\n" +
            $"set n {steps}; set ds [expr {{1.0/$n}}]; set lf 0.0; set stop 0\n" +
            "for {set k 1} {$k <= $n} {incr k} {\n" +
            "  set target [expr {double($k)/$n}]\n" +
            "  while {$lf < $target - 1.0e-12} {\n" +
            "    set dl [expr {min($ds, $target - $lf)}]\n" +
            "    if {$target - ($lf + $dl) < 1.0e-9} { set dl [expr {$target - $lf}] }\n" +
            "    integrator LoadControl $dl\n" +
            "    set ok 1\n" +
            "    foreach alg {{Newton} {ModifiedNewton -initial} {KrylovNewton} {NewtonLineSearch 0.8}} { algorithm {*}$alg; set ok [analyze 1]; if {$ok == 0} break }\n" +
            "    algorithm Newton\n" +
            "    if {$ok == 0} {\n" +
            "      set lf [getLoadFactor 1]\n" +
            "      set ds [expr {min(1.0/$n, $ds*2.0)}]\n" +
            "    } else {\n" +
            "      set ds [expr {$ds/2.0}]\n" +
            "      puts $fh \"CUT $k $lf $ds\"\n" +
            "      if {$ds < 1.0/$n/64.0} { set stop 1; break }\n" +
            "    }\n" +
            "  }\n" +
            "  if {$stop} break\n" +
            "  puts $fh \"F $k $target 1\"\n" +
            "  fea_state $fh 1 0\n" +
            "  puts \"FEA_PROGRESS $k $n\"\n" +
            "}\n" +
            "if {$stop} {\n" +
            "  puts $fh \"STOP $lf\"\n" +
            "  if {$lf > 0 && abs($lf*$n - round($lf*$n)) > 1.0e-9} {\n" +
            "    puts $fh \"F $n $lf 2\"\n" +
            "    fea_state $fh 1 0\n" +
            "  }\n" +
            "}");
    }

    private static JsonObject StateFrame(Plan plan, LinearState s, string label, double time, bool full, bool tensors)
    {
        int ndf = plan.Ndf;
        var u = new JsonArray(); var r = new JsonArray();
        foreach (var id in plan.NodeIds)
        {
            // A node with no displacement line is treated as all zeros.
            var d = s.Disp.GetValueOrDefault(id) ?? new double[ndf];
            // Only the three translations are checked; magnitudes above 1e9 count as a failed
            // solution, like NaN or infinity.
            if (d.Take(3).Any(x => !double.IsFinite(x) || Math.Abs(x) > 1e9))
                throw new InvalidOperationException("The OpenSees solution is not finite: the model is a mechanism or its stiffness is singular.");
            // u always holds three values per node; r exists only for 6-dof models.
            for (int i = 0; i < 3; i++) u.Add(d[i]);
            if (ndf == 6) for (int i = 3; i < 6; i++) r.Add(d[i]);
        }
        var frame = new JsonObject { ["label"] = label, ["time"] = time, ["u"] = u };
        if (ndf == 6) frame["r"] = r;
        var elements = ElementResults(plan, s.Disp, s.BeamF, s.BarN);
        // Stress tensors are removed unless requested, and beam and bar forces are kept only for
        // full frames.
        if (!tensors) elements.Remove("t");
        if (!full) { elements.Remove("beams"); elements.Remove("bars"); }
        frame["elements"] = elements;
        if (full)
        {
            var reactions = new JsonArray();
            foreach (var n in plan.SupportNodes)
            {
                var f = s.React.GetValueOrDefault(n) ?? new double[ndf];
                // In a 3-dof model the moment entries are written as zeros.
                reactions.Add(new JsonObject { ["node"] = n, ["f"] = new JsonArray(f[0], f[1], f[2]), ["m"] = ndf == 6 ? new JsonArray(f[3], f[4], f[5]) : new JsonArray(0.0, 0.0, 0.0) });
            }
            frame["reactions"] = reactions;
        }
        return frame;
    }

    // ---------- wire protocol ----------

    private static JsonObject ParseLinearFamily(string text, JsonObject input, Plan plan)
    {
        // Invariant culture keeps the decimal point independent of the machine's locale.
        double Parse(string q) => double.Parse(q, NumberStyles.Float, CultureInfo.InvariantCulture);
        int ndf = plan.Ndf;
        var states = new List<LinearState>();
        LinearState? cur = null;
        var modes = new SortedDictionary<int, double>();
        var grid = new Dictionary<(int, int), double>();
        // stop holds the last converged load factor from a STOP line; cuts counts the step
        // halvings.
        double? stop = null; int cuts = 0;
        foreach (var raw in text.Split('\n'))
        {
            // Lines with fewer than two tokens are ignored; STOP, with exactly two, still passes.
            var t = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries); if (t.Length < 2) continue;
            switch (t[0])
            {
                // An F line without a flag counts as full (flag 1).
                case "F": states.Add(cur = new LinearState { Kind = "F", Index = int.Parse(t[1], CultureInfo.InvariantCulture), Value = Parse(t[2]) }); cur.Flag = t.Length > 3 ? int.Parse(t[3], CultureInfo.InvariantCulture) : 1; break;
                case "S": states.Add(cur = new LinearState { Kind = "S", Index = int.Parse(t[1], CultureInfo.InvariantCulture), Value = Parse(t[2]), Flag = 1 }); break;
                // U, R, B and T lines attach to the most recent F or S state; any that arrive
                // before the first state are dropped.
                case "U": if (cur != null) cur.Disp[int.Parse(t[1], CultureInfo.InvariantCulture)] = Pad(Numbers(t, 2), ndf); break;
                case "R": if (cur != null) cur.React[int.Parse(t[1], CultureInfo.InvariantCulture)] = Pad(Numbers(t, 2), ndf); break;
                case "B": if (cur != null) cur.BeamF[int.Parse(t[1], CultureInfo.InvariantCulture)] = Numbers(t, 2); break;
                // A bar force is the first number parsed from its single token.
                case "T": if (cur != null) cur.BarN[int.Parse(t[1], CultureInfo.InvariantCulture)] = Number(t[2]).First(); break;
                case "M": modes[int.Parse(t[1], CultureInfo.InvariantCulture)] = Parse(t[2]); break;
                // Modal factors are keyed by (mode, direction) from G lines.
                case "G": grid[(int.Parse(t[1], CultureInfo.InvariantCulture), int.Parse(t[2], CultureInfo.InvariantCulture))] = Number(t[3]).First(); break;
                case "STOP": stop = Parse(t[1]); break;
                case "CUT": cuts++; break;
            }
        }
        var frames = new JsonArray(); var log = new JsonArray(); JsonObject? offshore = null;
        switch (plan.Analysis)
        {
            case "dynamic":
                foreach (var s in states.Where(s => s.Kind == "F"))
                {
                    // In the dynamic case, only flag 1 frames carry forces and reactions; step 0
                    // is labelled and timed at exactly zero.
                    var full = s.Flag == 1;
                    frames.Add(StateFrame(plan, s, s.Index == 0 ? "t = 0 s" : $"t = {Fmt(s.Value)} s", s.Index == 0 ? 0 : s.Value, full, false));
                }
                // The initial state alone is not a history, so at least one saved step is
                // required.
                if (frames.Count < 2) throw new InvalidOperationException("OpenSees returned no time steps.");
                var dyn = input["options"];
                // The log recomputes the step and duration with the same defaults that
                // AppendDynamic used.
                log.Add($"Linear time history on OpenSees: Newmark average acceleration, {Fmt(Num(dyn?["timeStep"], Num(dyn?["duration"], 1.0) / 200))} s steps to {Fmt(Num(dyn?["duration"], 1.0))} s" +
                    (Num(dyn?["damping"], 0) > 0 ? $", stiffness-proportional damping β = {Fmt(Num(dyn?["damping"], 0))} s." : ", no damping."));
                break;
            case "nonlinear":
                // The increment count is derived exactly as in AppendNonlinear, for the log
                // message.
                int steps = Math.Max(1, (int)Num(input["options"]?["loadSteps"], 10));
                foreach (var s in states.Where(s => s.Kind == "F"))
                {
                    // Flag 2 marks the extra state written at a last converged factor between
                    // increments.
                    frames.Add(StateFrame(plan, s, s.Flag == 2 ? $"Load factor {Fmt(s.Value)} (last converged)" : $"Load factor {Fmt(s.Value)}", s.Value, true, false));
                }
                if (frames.Count == 0) throw new InvalidOperationException("The nonlinear solution did not converge at the first load increment. Check supports, loads and the number of increments.");
                if (stop is double se) plan.Warnings.Add($"The nonlinear solution did not converge beyond load factor {Fmt(se)} (the structure may buckle, snap through or form a mechanism there). Results stop at that load.");
                log.Add($"Large-displacement static solution on OpenSees (corotational): {steps} load increment{(steps == 1 ? "" : "s")}{(cuts > 0 ? $", {cuts} step cut{(cuts == 1 ? "" : "s")}" : "")}.");
                break;
            default:
                // Every other analysis value passes the collected states, eigenvalues and factor
                // grid, together with frames and log, to ParseSpectrum; its returned object is
                // kept as offshore.
                offshore = ParseSpectrum(input, plan, states, modes, grid, frames, log);
                break;
        }
        var warnings = new JsonArray();
        foreach (var w in plan.Warnings) warnings.Add(w);
        var result = new JsonObject
        {
            ["ok"] = true,
            ["analysis"] = plan.Analysis,
            ["nodeIds"] = new JsonArray(plan.NodeIds.Select(n => (JsonNode)n).ToArray()),
            ["frames"] = frames,
            ["warnings"] = warnings,
            ["log"] = log
        };
        // The offshore key appears only when ParseSpectrum returned an object.
        if (offshore != null) result["offshore"] = offshore;
        return result;
    }

    // ---------- a frame as one list of values (Unflatten puts it back) ----------

    private static List<double> Flatten(JsonObject fr)
    {
        // The order is u, r, beam force vectors, bar axial forces, tensors, then each reaction's f
        // and m; Unflatten depends on this exact order.
        var v = new List<double>();
        // An array contributes each element in turn; any other node contributes one number.
        static void Append(JsonNode? n, List<double> o) { if (n is JsonArray a) foreach (var x in a) o.Add(Num(x, 0)); else o.Add(Num(n, 0)); }
        Append(fr["u"], v); Append(fr["r"], v);
        var el = fr["elements"];
        foreach (var x in (el?["beams"] as JsonArray) ?? new JsonArray()) Append(x!["f"], v);
        foreach (var x in (el?["bars"] as JsonArray) ?? new JsonArray()) v.Add(Num(x!["N"], 0));
        foreach (var x in (el?["t"] as JsonArray) ?? new JsonArray()) Append(x, v);
        foreach (var x in (fr["reactions"] as JsonArray) ?? new JsonArray()) { Append(x!["f"], v); Append(x["m"], v); }
        return v;
    }
}
