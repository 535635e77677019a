/*
 * Builds an OpenSees Tcl script for a steel jacket, runs it as a separate process and reads back
 * its text results. WriteModel emits the model and the Tcl helper procs that write element forces,
 * strains and node displacements. WriteGravity applies the permanent pattern and opens
 * results.txt. PushoverScript calls both in that order, then adds the displacement-controlled
 * lateral loop that writes to the `$fh` handle opened during gravity. RunScript writes the script
 * into a folder, runs the executable, reports progress and judges success by the FEA_DONE and
 * FEA_ERROR markers. ParseState and ParseNodes turn result records into arrays keyed by tag.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

/// <summary>
/// Jacket gravity and pushover in OpenSees. The model is written once: nodes, supports, rigid
/// links, steel members as fibre cross-sections, trusses or elastic beams, and the pile soil
/// springs. The permanent loads are applied first, then the lateral set is pushed by
/// displacement control to a target drift and the run stops where the load factor drops.
/// </summary>
public static partial class OpenSeesJacket
{
    /// <summary>
    /// Emits every model command and returns the ground nodes: the fixed nodes plus the pile spring
    /// anchors. It also advances m.NextMat and the node, element and material counters through the
    /// spring callbacks. Each element id doubles as its geomTransf tag.
    /// </summary>
    private static void WriteModel(StringBuilder sb, JModel m, out List<int> groundNodes)
    {
        // `wipe` clears any earlier model from the interpreter. The 3-D, six-DOF builder matches
        // the six-entry fix and load rows written below.
        sb.AppendLine("wipe");
        sb.AppendLine("model BasicBuilder -ndm 3 -ndf 6");

        int matTag = 0;
        // Steel materials are shared by (Fy, E). Fibre sections are shared by diameter, wall, Fy,
        // E and kind. Kind must be part of the key because piles get 3 integration points and
        // other fibre members get 4.
        var steelMats = new Dictionary<(double, double), int>();
        var sects = new Dictionary<(double, double, double, double, string), (int mat, int sect)>();

        foreach (var kv in m.Pos.OrderBy(kv => kv.Key))
            sb.AppendLine($"node {kv.Key} {F(kv.Value[0])} {F(kv.Value[1])} {F(kv.Value[2])}");

        foreach (var (nd, f) in m.Fixes)
            sb.AppendLine($"fix {nd} {string.Join(' ', f.Select(b => b ? 1 : 0))}");

        foreach (var (a, b) in m.Links)
            sb.AppendLine($"rigidLink beam {a} {b}");

        foreach (var e in m.Elems)
        {
            // Shear modulus from E and Poisson's ratio: E=210000 and Nu=0.3 give G≈80769.
            double G = e.Mat.E / (2.0 * (1.0 + e.Mat.Nu));
            int tag = e.Id;
            // Piles use a PDelta transformation and other beams use Corotational. Trusses get none
            // because corotTruss takes no transformation tag.
            string transfType = e.Kind == "pile" ? "PDelta" : "Corotational";
            if (e.Kind != "truss") sb.AppendLine($"geomTransf {transfType} {tag} {F(e.Vecxz[0])} {F(e.Vecxz[1])} {F(e.Vecxz[2])}");

            switch (e.Kind)
            {
                case "fiber":
                case "pile":
                    if (!steelMats.TryGetValue((e.Fy, e.Mat.E), out int fiberMat))
                    {
                        // matTag is one counter shared by the steel and truss materials, so their
                        // tags never clash and start at 1.
                        fiberMat = ++matTag;
                        steelMats[(e.Fy, e.Mat.E)] = fiberMat;
                        sb.AppendLine(OpenSeesRunner.SteelMaterial("steelModel", fiberMat, e.Fy, e.Mat.E, OpenSeesRunner.P("steelHardening", 0.01)));
                    }
                    var (outer, wall) = Pipe(e.Prof);
                    var sectionKey = (outer, wall, e.Fy, e.Mat.E, e.Kind);
                    if (!sects.TryGetValue(sectionKey, out var st))
                    {
                        // Section and beamIntegration tags come from their own count
                        // (sects.Count+1), independent of matTag, so both parts of the tuple hold
                        // the same number.
                        int s = sects.Count + 1;
                        st = (s, s);
                        sects[sectionKey] = st;
                        // Polar moment of a hollow circle. With outer 1.0 and wall 0.02: ro=0.5,
                        // ri=0.48, J=π/2·(0.0625−0.05308)≈0.0148. ri is clamped at 0, so a wall
                        // thicker than the radius gives a solid circle.
                        double ro = outer / 2, ri = Math.Max(0.0, ro - wall), J = Math.PI / 2.0 * (Math.Pow(ro, 4) - Math.Pow(ri, 4));
                        sb.AppendLine($"section Fiber {s} -GJ {F(G * J)} {{");
                        sb.AppendLine($"  patch circ {fiberMat} {OpenSeesRunner.PI("fiberCircSectors", 16)} {OpenSeesRunner.PI("jacketTubeRings", 2)} 0 0 {F(ri)} {F(ro)} 0 360");
                        sb.AppendLine("}");
                        // The integration point count written here (3 for piles, 4 otherwise) is
                        // repeated as jkN below, so jk_state visits every section of the element.
                        sb.AppendLine($"beamIntegration Lobatto {s} {s} {(e.Kind == "pile" ? 3 : 4)}");
                    }
                    sb.AppendLine($"element forceBeamColumn {e.Id} {e.I} {e.J} {tag} {st.sect}");
                    break;
                case "truss":
                    // Every truss gets its own elastic material; truss materials are not shared.
                    int trussMat = ++matTag;
                    sb.AppendLine($"uniaxialMaterial Elastic {trussMat} {F(e.Mat.E)}");
                    sb.AppendLine($"element corotTruss {e.Id} {e.I} {e.J} {F(e.Prof.A)} {trussMat}");
                    break;
                default:
                    // No torsion constant given: Iy+Iz stands in for it.
                    double J1 = e.Prof.J > 0 ? e.Prof.J : e.Prof.Iy + e.Prof.Iz;
                    // Argument order is A, E, G, J, Iy, Iz, then the transformation tag written
                    // above.
                    sb.AppendLine($"element elasticBeamColumn {e.Id} {e.I} {e.J} {F(e.Prof.A)} {F(e.Mat.E)} {F(G)} {F(J1)} {F(e.Prof.Iy)} {F(e.Prof.Iz)} {tag}");
                    break;
            }
        }
        // Every fixed node counts as ground, including nodes that are only partly restrained.
        groundNodes = [.. m.Fixes.Select(f => f.Node)];
        // NextMat is raised past the tags used here, so spring materials drawn through the
        // callbacks get fresh tags.
        m.NextMat = Math.Max(m.NextMat, matTag + 1);

        // A pile with soil springs: the API p-y, t-z and Q-z curves put in as zeroLength
        // elements, one per depth; their anchors count as ground nodes.
        foreach (var pl in m.Piles.Where(pl => pl.Springs.Count > 0))
        {
            sb.AppendLine($"# pile (curve {pl.Curve}): API p-y, t-z, Q-z springs");
            // Each callback pre-increments its counter and so returns one above the last tag used.
            // The written springs are stored on the pile, and their ground anchors join
            // groundNodes.
            pl.Written = ApiPileSprings.Write(sb, pl.Springs, pl.D, pl.Up, m.Pos,
                () => ++m.NextNode, () => ++m.NextElem, () => ++m.NextMat);
            groundNodes.AddRange(pl.Written.Select(w => w.Ground));
        }

        // jk_state reads localForce on these non-truss elements. It records the axial force at j
        // (index 6), the two moments at i (4, 5) and the two at j (10, 11). For fibre elements it
        // also records the peak over all sections of |axial strain| + radius × resultant
        // curvature. Other elements get −1.
        var beams = m.Elems.Where(e => e.Kind != "truss").ToList();
        sb.AppendLine($"set jkEls {{{string.Join(' ', beams.Select(e => e.Id))}}}");
        foreach (var e in m.Elems.Where(e => e.Kind is "fiber" or "pile"))
            sb.AppendLine($"set jkR({e.Id}) {F(e.Radius)}; set jkN({e.Id}) {(e.Kind == "pile" ? 3 : 4)}");
        // Only node ids that have a position are listed, so nodeDisp is never asked for an
        // undefined node.
        sb.AppendLine($"set jkNodes {{{string.Join(' ', m.NodeIds.Where(m.Pos.ContainsKey))}}}");
        // The watch list is the head and tip of each pile, with duplicates removed.
        sb.AppendLine($"set jkWatch {{{string.Join(' ', m.Piles.SelectMany(pl => new[] { pl.HeadNode, pl.TipNode }).Distinct())}}}");
        // jk_base runs `reactions`, then sums the X, Y and Z reactions over these nodes to give
        // the total base shear and vertical reaction.
        sb.AppendLine($"set jkBase {{{string.Join(' ', groundNodes.Distinct())}}}");

        // Written with string concatenation rather than interpolation: the '{' '}' of the Tcl
        // collide with the C# format braces.
        sb.AppendLine(
            "proc jk_state {fh step} {\n" +
            "  global jkEls jkR jkN\n" +
            "  set out \"N $step\"\n" +
            "  foreach e $jkEls {\n" +
            "    set f [eleResponse $e localForce]\n" +
            "    set eps -1\n" +
            "    if {[info exists jkR($e)]} {\n" +
            "      set eps 0.0\n" +
            "      for {set k 1} {$k <= $jkN($e)} {incr k} {\n" +
            "        set d [eleResponse $e section $k deformation]\n" +
            "        set x [expr {abs([lindex $d 0]) + $jkR($e) * sqrt([lindex $d 1] * [lindex $d 1] + [lindex $d 2] * [lindex $d 2])}]\n" +
            "        if {$x > $eps} { set eps $x }\n" +
            "      }\n" +
            "    }\n" +
            "    append out [format \" %d %.6g %.5g %.5g %.5g %.5g %.5g\" $e [lindex $f 6] [lindex $f 4] [lindex $f 5] [lindex $f 10] [lindex $f 11] $eps]\n" +
            "  }\n" +
            "  puts $fh $out\n" +
            "}\n" +
            "proc jk_nodes {fh tag step list} {\n" +
            "  set out \"$tag $step\"\n" +
            "  foreach n $list {\n" +
            "    set d [nodeDisp $n]\n" +
            "    append out [format \" %d %.6g %.6g %.6g %.5g %.5g %.5g\" $n [lindex $d 0] [lindex $d 1] [lindex $d 2] [lindex $d 3] [lindex $d 4] [lindex $d 5]]\n" +
            "  }\n" +
            "  puts $fh $out\n" +
            "}\n" +
            "proc jk_base {} {\n" +
            "  global jkBase\n" +
            "  reactions\n" +
            "  set vx 0.0; set vy 0.0; set vz 0.0\n" +
            "  foreach n $jkBase { set vx [expr {$vx + [nodeReaction $n 1]}]; set vy [expr {$vy + [nodeReaction $n 2]}]; set vz [expr {$vz + [nodeReaction $n 3]}] }\n" +
            "  return [list $vx $vy $vz]\n" +
            "}");
    }

    /// <summary>
    /// Both patterns use time series 1, defined in WriteGravity. Loads on nodes absent from m.Pos
    /// are skipped, and nodes are written in ascending order.
    /// </summary>
    private static void WriteLoads(StringBuilder sb, int pattern, NodalLoads loads, JModel m)
    {
        sb.AppendLine($"pattern Plain {pattern} 1 {{");
        foreach (var (nd, f) in loads.OrderBy(kv => kv.Key))
            if (m.Pos.ContainsKey(nd))
                sb.AppendLine($"  load {nd} {string.Join(' ', f.Select(F))}");
        sb.AppendLine("}");
    }

    private static void WriteGravity(StringBuilder sb, JModel m, NodalLoads permanent)
    {
        // With a Linear series the load factor equals pseudo-time. After loadConst the permanent
        // pattern stays at factor 1 during the pushover.
        sb.AppendLine("timeSeries Linear 1");
        WriteLoads(sb, 1, permanent, m);
        // The permanent loads go in over `steps` equal increments: 10 gives 0.1 each.
        int steps = OpenSeesRunner.PI("gravitySteps", 10);
        sb.AppendLine($"set jkGravSteps {steps}; set jkGravInc {F(1.0 / steps)}; set jkGravTol2 {F(OpenSeesRunner.P("jacketGravityFallbackTol", 1e-5))}; set jkGravIter2 {OpenSeesRunner.PI("jacketGravityFallbackIterations", 200)}");
        // If Newton fails, KrylovNewton with a looser test runs only the remaining increments. For
        // example, getTime 0.6 with increment 0.1 means 6 are done and 4 remain. A second failure
        // writes FEA_ERROR and exits. The strict test is restored afterwards, loadConst resets
        // time to 0 and results.txt is opened for the pushover.
        sb.AppendLine(string.Join("\n", [
            "constraints Transformation",
            "numberer RCM",
            "if {[catch {system UmfPack}]} {system BandGeneral}",
            "test NormDispIncr 1.0e-6 50 0",
            "algorithm Newton",
            "integrator LoadControl $jkGravInc",
            "analysis Static",
            "set ok [analyze $jkGravSteps]",
            "if {$ok != 0} { algorithm KrylovNewton; test NormDispIncr $jkGravTol2 $jkGravIter2 0; set ok [analyze [expr {$jkGravSteps - round([getTime] / $jkGravInc)}]] }",
            "if {$ok != 0} { puts \"FEA_ERROR the permanent loads could not be applied (no convergence: is the structure stable on its supports and piles?)\"; exit }",
            "test NormDispIncr 1.0e-6 50 0",
            "algorithm Newton",
            "loadConst -time 0.0",
            "set fh [open results.txt w]",
        ]));
    }

    /// <summary>
    /// The pushover script: the model and the finished gravity state, then pattern 2 as the
    /// lateral set at its own magnitude, pushed by displacement control of the reference node
    /// to the target drift; the run stops where the load factor drops below its share of the peak.
    /// </summary>
    internal static string PushoverScript(JModel m, NodalLoads permanent, NodalLoads env, double heading, JacketOptions o)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# FEA jacket pushover, heading {heading:0.##}°");
        // The ground nodes returned here are not needed, because jkBase is already in the script.
        WriteModel(sb, m, out _);
        WriteGravity(sb, m, permanent);

        // The controlled degree of freedom is the dominant component of the lateral set,
        // pushed in its sense.
        var tot = env.Total();
        // Picks the largest absolute total component, preferring Z, then Y. For example, totals
        // (3, −5, 1) give dof 2 with sense −1.
        int dof = Math.Abs(tot[2]) > Math.Max(Math.Abs(tot[0]), Math.Abs(tot[1])) ? 3 : Math.Abs(tot[1]) > Math.Abs(tot[0]) ? 2 : 1;
        int sense = Math.Sign(tot[dof - 1]); if (sense == 0) sense = 1;
        // A TargetDrift of 0.02 on a Height of 50 gives a drift of 1.0. Over 100 steps that is an
        // increment of 0.01 in the load's sense.
        double drift = o.TargetDrift * m.Height;
        double inc = sense * drift / o.Steps;
        // Full node snapshots are written every `every` steps: 100 steps give every 4th step,
        // about 25 snapshots; fewer than 25 steps give every step.
        int every = Math.Max(1, o.Steps / 25);

        // Step 0 records the gravity-only state before pattern 2 exists, so later records can be
        // compared against it.
        sb.AppendLine($"puts $fh \"G [nodeDisp {m.RefNode} 1] [nodeDisp {m.RefNode} 2] [nodeDisp {m.RefNode} 3]\"");
        sb.AppendLine("jk_state $fh 0");
        sb.AppendLine("jk_nodes $fh W 0 $jkWatch");
        sb.AppendLine("jk_nodes $fh U 0 $jkNodes");
        WriteLoads(sb, 2, env, m);
        // jkTiers is a flat list of (subdivisions, tolerance) pairs: 4, 16 and 64 parts, the last
        // with a looser tolerance. jk_step fixes its goal before trying. Before each tier it
        // measures what is actually left, since a failed tier may have advanced part way. It
        // restores the strict test and the full increment after every tier, so the next step
        // starts from the defaults. The loop writes S, W and U records and stops with STOP on
        // failure or DROP when λ falls below jkDrop·peak: with peak 1.5 and 0.8 it stops below
        // 1.2.
        sb.AppendLine($"set ref {m.RefNode}; set dof {dof}; set du {F(inc)}; set nsteps {o.Steps}; set every {every}; set jkDrop {F(OpenSeesRunner.P("jacketStrengthDrop", 0.8))}; set jkTiers {{{OpenSeesRunner.PI("jacketSub1", 4)} 1.0e-6 {OpenSeesRunner.PI("jacketSub2", 16)} 1.0e-6 {OpenSeesRunner.PI("jacketSub3", 64)} {F(OpenSeesRunner.P("jacketLastTol", 1e-5))}}}; set jkTierIter {OpenSeesRunner.PI("lastResortIterations", 100)}");
        // The step library: each step tries the algorithms from easiest to last resort, then
        // splits what is left of the step into finer tiers, the last with a looser tolerance.
        sb.AppendLine(string.Join("\n", [
            "proc jk_try {} {",
            "  foreach alg {{Newton} {NewtonLineSearch 0.8} {KrylovNewton} {ModifiedNewton -initial}} {",
            "    algorithm {*}$alg",
            "    if {[analyze 1] == 0} { algorithm Newton; return 0 }",
            "  }",
            "  algorithm Newton",
            "  return 1",
            "}",
            "proc jk_step {cn dof dU} {",
            "  global jkTiers jkTierIter",
            "  set goal [expr {[nodeDisp $cn $dof] + $dU}]",
            "  integrator DisplacementControl $cn $dof $dU",
            "  if {[jk_try] == 0} { return 0 }",
            "  foreach {n tol} $jkTiers {",
            "    set left [expr {$goal - [nodeDisp $cn $dof]}]",
            "    if {abs($left) <= 1.0e-6 * abs($dU)} { integrator DisplacementControl $cn $dof $dU; return 0 }",
            "    test NormDispIncr $tol $jkTierIter 0",
            "    integrator DisplacementControl $cn $dof [expr {$left / $n}]",
            "    set ok 0",
            "    for {set i 0} {$i < $n && $ok == 0} {incr i} { set ok [jk_try] }",
            "    test NormDispIncr 1.0e-6 50 0",
            "    integrator DisplacementControl $cn $dof $dU",
            "    if {$ok == 0} { return 0 }",
            "  }",
            "  return 1",
            "}",
            "integrator DisplacementControl $ref $dof $du",
            "analysis Static",
            "set lmax 0.0",
            "set last 0",
            "for {set s 1} {$s <= $nsteps} {incr s} {",
            "  if {[jk_step $ref $dof $du] != 0} { puts $fh \"STOP $s\"; break }",
            "  set last $s",
            "  set lam [getLoadFactor 2]",
            "  puts $fh \"S $s $lam [nodeDisp $ref 1] [nodeDisp $ref 2] [nodeDisp $ref 3]\"",
            "  jk_state $fh $s",
            "  jk_nodes $fh W $s $jkWatch",
            "  if {$s % $every == 0} { jk_nodes $fh U $s $jkNodes }",
            "  puts \"FEA_PROGRESS $s $nsteps\"",
            "  flush stdout",
            "  if {$lam > $lmax} { set lmax $lam }",
            // Stop once the load factor has fallen below the given share of its peak.
            "  if {$lmax > 0 && $lam < $jkDrop * $lmax} { puts $fh \"DROP $s\"; break }",
            "}",
            "if {$last > 0 && $last % $every != 0} { jk_nodes $fh U $last $jkNodes }",
            "close $fh",
            "puts \"FEA_DONE\"",
        ]));
        // The script writes its records to results.txt and prints FEA_PROGRESS and FEA_DONE on
        // stdout, which RunScript reads.
        return sb.ToString();
    }


    // With a folder given (OpenSeesRunner.Run) the script runs there and the caller keeps or deletes the folder.
    internal static RunOutput RunScript(string exe, string script, Dictionary<string, string> files, Action<int, int>? progress, CancellationToken ct, string? folder = null)
    {
        // Both stdout and stderr handlers fill this list from reader threads, hence the locks.
        var lines = new List<string>();
        // Output can arrive on stdout and stderr; split on any line end.
        Action<string?> onOut = text =>
        {
            if (text is null) return;
            lock (lines) lines.AddRange(text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));
            // Progress is taken from the raw text: "FEA_PROGRESS 12 100" calls progress(12, 100).
            // Malformed lines are ignored.
            var t = text.Split(' ');
            if (progress is not null && t.Length >= 3 && t[0] == "FEA_PROGRESS"
                && int.TryParse(t[1], out int s) && int.TryParse(t[2], out int ns)) progress(s, ns);
        };

        // Without a folder, each run gets a unique scratch folder under the temp path.
        string dir = folder ?? Path.Combine(Path.GetTempPath(), $"fea-opensees-jacket-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllText(Path.Combine(dir, "model.tcl"), script, new UTF8Encoding(false));
            // A null files map counts as empty. Names are written relative to the run folder,
            // without a byte-order mark like the script.
            foreach (var (name, text) in files ?? [])
                File.WriteAllText(Path.Combine(dir, name), text, new UTF8Encoding(false));

            // Standard input is closed at once; nothing is ever sent to the process.
            using var proc = Process.Start(OpenSeesRunner.StartInfo(exe, dir)) ?? throw new InvalidOperationException("OpenSees could not be started.");
            proc.StandardInput.Close();
            proc.OutputDataReceived += (_, e) => onOut(e.Data);
            proc.ErrorDataReceived += (_, e) => onOut(e.Data);
            proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
            // Polls every 200 ms. On cancellation it kills the whole process tree, waits up to 5
            // s, then throws; the finally block still cleans up.
            while (!proc.WaitForExit(200))
                if (ct.IsCancellationRequested)
                {
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    proc.WaitForExit(5000);
                    ct.ThrowIfCancellationRequested();
                }
            // The parameterless wait also waits for the asynchronous readers to reach end of
            // stream, so no output is lost.
            proc.WaitForExit(); // let the reader drain
            List<string> output;
            lock (lines) output = [.. lines.Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0)];
            // The version is the first "Version <digits and dots>" match, or null if none is
            // found.
            string? version = output.Select(l => Regex.Match(l, @"Version\s+([\d.]+)")).FirstOrDefault(x => x.Success)?.Groups[1].Value;
            string resultsFile = Path.Combine(dir, "results.txt");
            // A missing results file gives an empty string. Whatever data exists is returned even
            // on failure.
            string data = File.Exists(resultsFile) ? File.ReadAllText(resultsFile) : "";
            // A message the script wrote itself is presented as such, not as a stack trace.
            string? scriptError = output.FirstOrDefault(l => l.StartsWith("FEA_ERROR ", StringComparison.Ordinal));
            // A run fails if any FEA_ERROR line exists or FEA_DONE never appears. The message is
            // the text after the prefix, else the last non-marker line, else the exit code.
            if (scriptError != null || !output.Contains("FEA_DONE"))
                return new(false, scriptError != null ? scriptError["FEA_ERROR ".Length..]
                    : output.LastOrDefault(l => !l.StartsWith("FEA_", StringComparison.Ordinal)) ?? $"exit code {proc.ExitCode}", data, output, version);
            return new(true, null, data, output, version);
        }
        finally
        {
            // Only a scratch folder made here is cleaned up; a caller's folder is left alone.
            if (folder is null) KeepOrDelete(dir);
        }
    }

    // The scratch folder of a run is deleted unless FEA_OPENSEES_KEEP is set.
    internal static void KeepOrDelete(string dir)
    {
        string? keep = Environment.GetEnvironmentVariable("FEA_OPENSEES_KEEP");
        // Any non-empty value keeps the folder. Deletion errors are ignored.
        if (keep is not { Length: > 0 }) { try { Directory.Delete(dir, true); } catch { } }
        else Console.Error.WriteLine("OpenSees files kept in " + dir);
    }

    /// <summary>
    /// The invariant culture reads the dot decimals that Tcl's format writes.
    /// </summary>
    private static double ParseDouble(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// One element-state record, by element tag.
    /// </summary>
    private static Dictionary<int, double[]> ParseState(string[] t)
    {
        // The records carry the tag, the axial force at j, the two bending moments at i and
        // at j, and the peak section strain (-1 for an element without fibres).
        var res = new Dictionary<int, double[]>();
        // t[0] is the record letter and t[1] the step, then groups of seven: the tag and six
        // values. An incomplete trailing group is ignored, and a repeated tag keeps its last
        // group.
        for (int i = 2; i + 6 < t.Length; i += 7)
            res[int.Parse(t[i], CultureInfo.InvariantCulture)] = new[] { ParseDouble(t[i + 1]), ParseDouble(t[i + 2]), ParseDouble(t[i + 3]),
                ParseDouble(t[i + 4]), ParseDouble(t[i + 5]), ParseDouble(t[i + 6]) };
        return res;
    }

    /// <summary>One node record: displacements and rotations, by node tag.</summary>
    private static Dictionary<int, double[]> ParseNodes(string[] t)
    {
        var res = new Dictionary<int, double[]>();
        // Same layout for W and U records: the tag, then ux, uy, uz, rx, ry, rz.
        for (int i = 2; i + 6 < t.Length; i += 7)
            res[int.Parse(t[i], CultureInfo.InvariantCulture)] = new[] { ParseDouble(t[i + 1]), ParseDouble(t[i + 2]),
                ParseDouble(t[i + 3]), ParseDouble(t[i + 4]), ParseDouble(t[i + 5]), ParseDouble(t[i + 6]) };
        return res;
    }
}
