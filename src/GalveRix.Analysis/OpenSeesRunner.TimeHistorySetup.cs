using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>The storeys and their column lines, from the model geometry alone: a storey is a height above the base where the model has horizontal beams or slabs,
    /// and its columns join the nodes of vertical members and walls at one plan position from that storey to the next one up.
    /// Returns (storey heights from the base up, for each storey the lower node, upper node and storey height of its columns).</summary>
    private static (List<double> Z, List<List<(int Lower, int Upper, double H)>> Cols) FindStoreys(
        List<JsonObject> beams, List<JsonObject> shells, Dictionary<int, double[]> pos, PushoverPlan po)
    {
        // The height tolerance scales with the model height but never drops below 1e-3, so a 30 m
        // frame merges heights within 0.03 of each other. The base is the lowest support node, so
        // an empty BaseNodes throws here.
        double tol = 1e-3 * Math.Max(1, po.Height), baseZ = po.BaseNodes.Min(bp => pos[bp][2]);
        double topZ = pos.Values.Max(p => p[2]);
        // The top of the model is always a candidate storey, so a roof without beams or slabs
        // still closes the last column line. The base height itself is dropped again below.
        var nz = new List<double> { baseZ, topZ };
        // The nodes of vertical members and walls; the heights of horizontal beams and slabs.
        var vert = new HashSet<int>();
        foreach (var b in beams)
        {
            var e = b["n"]!.AsArray().Select(n => n!.GetValue<int>()).ToArray();
            var d = Sub(pos[e[1]], pos[e[0]]); double l = Len(d);
            if (l <= 0) continue;
            // Members are sorted by the direction cosine to the vertical. Steeper than 0.7 counts
            // as a column, flatter than 0.3 as a beam marking a level, and members in between,
            // such as braces, mark neither.
            if (Math.Abs(d[2]) / l > 0.7) { vert.Add(e[0]); vert.Add(e[1]); }
            else if (Math.Abs(d[2]) / l < 0.3) { nz.Add(pos[e[0]][2]); nz.Add(pos[e[1]][2]); }
        }
        foreach (var s in shells)
        {
            var n = s["n"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
            if (n.Length < 3) continue;
            var c = n.Select(i => pos[i]).ToArray();
            // The normal comes from the two edges at the first corner only. Shells with fewer than
            // three nodes, or with collinear edges at that corner, are skipped.
            var nrm = Cross(Sub(c[1], c[0]), Sub(c[^1], c[0]));
            double al = Len(nrm);
            if (al <= 0) continue;
            if (Math.Abs(nrm[2]) / al < 0.3) vert.UnionWith(n);              // a wall: its nodes are held at their plane
            else if (Math.Abs(nrm[2]) / al > 0.7) nz.AddRange(c.Select(p => p[2]));  // a slab or deck: its corners are a storey
        }
        var sorted = new List<double>();
        // Heights are sorted ascending, and each kept height is more than tol above the previous
        // one. Anything within tol of the base is dropped, so sorted starts at the first storey
        // above the base.
        foreach (double z in nz.Where(z => z > baseZ + tol).OrderBy(z => z))
            if (sorted.Count == 0 || z - sorted[^1] > tol) sorted.Add(z);
        // the nodes held at vertical planes, by (plan position, level), each taking the nearest storey
        var held = vert.Select(n => (n, k: (pos[n][0], pos[n][1]),
                                     lvl: Array.FindIndex(sorted.ToArray(), z => Math.Abs(z - pos[n][2]) <= tol)))
                       .Where(x => x.lvl >= 0).ToArray();
        // cols[lv] holds the columns from sorted[lv] up to sorted[lv + 1]. Nodes at no storey
        // height (lvl -1) were dropped, and fewer than two storeys gives no lists at all.
        var cols = new List<List<(int, int, double)>>();
        for (int lv = 0; lv < Math.Max(0, sorted.Count - 1); lv++) cols.Add(new());
        // Column lines group nodes by exact plan coordinates with no tolerance, so a node off by
        // rounding starts its own line.
        foreach (var at in held.GroupBy(x => x.k))
        {
            var byLevel = at.OrderBy(x => x.lvl).ToList();
            // Only nodes on consecutive storeys form a column, and a skipped level breaks the
            // line. Where two nodes share a position and level, only one of them is paired with
            // the level above.
            for (int i = 0; i + 1 < byLevel.Count; i++)
                if (byLevel[i + 1].lvl == byLevel[i].lvl + 1)
                    cols[byLevel[i].lvl].Add((byLevel[i].n, byLevel[i + 1].n, sorted[byLevel[i + 1].lvl] - sorted[byLevel[i].lvl]));
        }
        return (sorted, cols);
    }

    /// <summary>The self-weight gravity to mass by: the magnitude of the study's gravity vector, whatever its direction. A magnitude
    /// between half and twice the standard gravity is used as given; a missing or zero one gives the standard gravity, and any other
    /// one is reported and replaced by the standard gravity.</summary>
    internal static double WeightGravity(JsonObject input, List<string>? warnings)
    {
        // A NaN or non-positive magnitude falls back to the standard gravity without a warning.
        // Only an out-of-range finite one is reported.
        double g = Len(Vec(input["gravity"]));
        // [0.5g, 2g]: a physical gravity, times any load factor the study's combinations put on the self-weight.
        if (!double.IsFinite(g) || g <= 0) return StandardGravity;
        // For instance, a self-weight factor of 1.35 on the standard gravity stays as given, while
        // 3 g or 0.1 g is replaced.
        if (g is >= 0.5 * StandardGravity and <= 2 * StandardGravity) return g;
        warnings?.Add($"The study's self-weight gravity is {g:G3} m/s² ({g / StandardGravity:G3} g), not a physical one: its loads were turned into mass with the standard g = {StandardGravity} m/s² instead. Check the self-weight (Gravity) load and its factor in the study's load combination.");
        return StandardGravity;
    }

    /// <summary>The lumped mass of a model from the studies' combined downward loads: mass = load ÷ g on nodes without support, in the model's elements' units, plus the nodes' point masses. Returns the sorted map (one mass per node, summed).</summary>
    internal static SortedDictionary<int, double> LumpedMass(Dictionary<int, double[]> loads, JsonObject input,
        HashSet<int> baseSet, List<string>? warnings = null)
        => LumpedMass(loads, input, baseSet, warnings, out _, out _, out _);

    /// <summary>The lumped mass of a model, its three sources split: the studies' downward nodal loads (the mass is their weight over g, taken at the node's own height), the nodes' point masses, and — from the caller — the members' own mass (density).</summary>
    internal static SortedDictionary<int, double> LumpedMass(Dictionary<int, double[]> loads, JsonObject input,
        HashSet<int> baseSet, List<string>? warnings, out double fromLoads, out double fromPoints, out double g)
    {
        g = WeightGravity(input, warnings);
        var mass = new SortedDictionary<int, double>();
        fromLoads = fromPoints = 0;
        // Only the downward part of a node's load becomes mass: upward and horizontal components
        // add none, and supported nodes get none.
        foreach (var (nid, v) in loads)
            if (v[2] < 0 && !baseSet.Contains(nid))
            {
                // A load of -9810 with g = 9.81 gives 1000. Each node appears once in loads, so
                // this is the node's first entry.
                mass[nid] = -v[2] / g;          // the weight of the node's downward load over g
                fromLoads += mass[nid];
            }
        foreach (var pm in (input["masses"] as JsonArray) ?? new JsonArray())   // point masses, added to the nodes' load mass, in the elements' units
        {
            int nid = pm!["node"]!.GetValue<int>();
            double m = Num(pm["m"], 0);
            // Point masses on supports are skipped, as are zero, negative, NaN or infinite ones.
            // Several entries on one node add up.
            if (!baseSet.Contains(nid) && m > 0 && double.IsFinite(m)) { mass[nid] = mass.GetValueOrDefault(nid) + m; fromPoints += m; }
        }
        return mass;
    }

    /// <summary>The message when a study's model has no mass to move: its members' own mass is off and its nodes carry neither downward loads nor point masses.</summary>
    internal static string NoMassMessage(string what, bool? elementMass) => "The " + what + " has no mass to move: (1) the study's load combination has no downward loads on the free nodes (the mass is their weight over g: add the dead loads, the self-weight and the share of live load to the study's combination), "
        + (elementMass switch
        {
            null => "and (2) the model has no point masses.",
            true => "(2) the model has no point masses, and (3) the members have no density (analysis settings › mass from the elements: give the materials a density).",
            false => "(2) the model has no point masses, and (3) the members' own mass is not asked for (analysis settings › mass from the elements, with a material density).",
        });

    /// <summary>The mass breakdown of an analysis, for the run log: how much came from the model's downward loads (at the study's self-weight gravity), from the lumped point masses, and from the members' own mass.</summary>
    internal static string MassNote(double fromLoads, double g, double fromPoints, double fromElements, bool selfWeight)
    {
        // 1500 prints as "1.5 t" and 850 as "850 kg".
        string T(double kg) => kg >= 1000 ? $"{kg / 1000:#,0.###} t" : $"{kg:#,0.#} kg";
        var parts = new List<string>();
        if (fromLoads > 0) parts.Add($"{T(fromLoads)} from the study's downward loads ÷ {g:0.####} m/s²");
        if (fromPoints > 0) parts.Add($"{T(fromPoints)} of point masses");
        if (fromElements > 0) parts.Add($"{T(fromElements)} the members' own mass (density)");
        // With no mass at all, parts is empty and the note reads "Mass: 0 kg in all ()."
        string note = $"Mass: {T(fromLoads + fromPoints + fromElements)} in all ({string.Join(", ", parts)}).";
        if (!selfWeight && fromElements <= 0) note += " The study has no self-weight: the members' own mass is not included.";
        return note;
    }

    internal static void AppendGravityHold(StringBuilder sb)
    {
        // Falls back to BandGeneral where the UmfPack system command raises an error.
        sb.AppendLine("if {[catch {system UmfPack}]} {system BandGeneral}");
        sb.AppendLine("test NormDispIncr 1.0e-8 40 0");
        sb.AppendLine("algorithm Newton");
        int steps = PI("gravitySteps", 10, 1);
        // The loads rise in equal load-factor steps that sum to 1, so 10 steps give 0.1 each.
        sb.AppendLine($"integrator LoadControl {D(1.0 / steps)}");
        sb.AppendLine("analysis Static");
        sb.AppendLine($"if {{[analyze {steps}] != 0}} {{error \"the gravity loads did not converge (is the frame stable under them?)\"}}");
        // loadConst also resets the time to 0, so the later load steps and time series start from
        // zero with the gravity loads kept on.
        sb.AppendLine("loadConst -time 0.0");     // the gravity loads are held while the thermal (or time-history) loads are applied
        sb.AppendLine("reactions");
    }

    internal static void AppendModesAndDamping(StringBuilder sb, SortedDictionary<int, double> mass, Dictionary<int, double>? elementMass = null)
    {
        // The map is copied so the caller's lumped-mass map is left unchanged; the members' own
        // mass is added only to the copy.
        var allMass = new SortedDictionary<int, double>(mass);
        if (elementMass is not null) foreach (var (n, m) in elementMass) allMass[n] = allMass.GetValueOrDefault(n) + m;
        // The nodes' translational mass is the lumped mass; their rotational inertia is a share of it together with the members' own mass.
        double rot = P("rotInertia", 1e-4);
        foreach (var (n, m) in allMass)
        {
            // Translational mass is the lumped mass alone. A node carrying only members' own mass
            // gets zero translation here and a rotational inertia of rot × m, e.g. 1e-4 × 2000 =
            // 0.2.
            double mt = mass.GetValueOrDefault(n);
            sb.AppendLine($"mass {n} {D(mt)} {D(mt)} {D(mt)} {D(rot * m)} {D(rot * m)} {D(rot * m)}");
        }
        // From here on, mass includes the members' own mass, so nmass, totalMass and the mode
        // selection all count it.
        mass = allMass;
        sb.AppendLine($"set massNodes {{{string.Join(' ', mass.Keys)}}}");
        foreach (var (n, m) in mass) sb.AppendLine($"set nmass({n}) {D(m)}");
        sb.AppendLine($"set feaModeCap {PI("thModes", 12, 1)}; set feaMassTarget {D(P("thMassTarget", 0.9))}");
        // The script expects fh, dof, dof2, thXi, thModeA, thModeB and bearingEls to be set
        // already. Mode a has the largest effective mass along the shaking direction unless
        // thModeA overrides it. Mode b is the first mode above a at which the cumulative effective
        // mass of modes 1 to b reaches feaMassTarget of the total, else the last mode. alpha and
        // beta give thXi at both wa and wb: xi 0.05, wa 10 and wb 30 give alpha 0.75 and beta
        // 0.0025.
        sb.AppendLine(@"# The vibration modes of the loaded frame, for the Rayleigh damping: modes a and b get the damping ratio.
wipeAnalysis
constraints Transformation
numberer RCM
system FullGeneral
set nmodes [expr {min($feaModeCap, 3 * [llength $massNodes])}]
if {[catch {set lam [eigen $nmodes]} emsg]} { error ""the vibration modes (for the damping) could not be found: $emsg"" }
set totalMass 0.0
foreach n $massNodes { set totalMass [expr {$totalMass + $nmass($n)}] }
# The shaking direction: $dof, unless a bridge off the global axes set its components along $dof and $dof2 (OpenSeesRunner.Bridge.cs).
if {![info exists shakeC]} { set shakeC 1.0; set shakeS 0.0 }
set meffs {}; set best 1; set bestMeff -1.0; set k 0
foreach l $lam {
  incr k
  set num 0.0; set num2 0.0; set den 0.0
  foreach n $massNodes {
    set ev [nodeEigenvector $n $k]
    set e1 [lindex $ev [expr {$dof - 1}]]; set e2 [lindex $ev [expr {$dof2 - 1}]]
    set num [expr {$num + $nmass($n) * ($shakeC * $e1 + $shakeS * $e2)}]
    set num2 [expr {$num2 + $nmass($n) * ($shakeC * $e2 - $shakeS * $e1)}]
    set den [expr {$den + $nmass($n) * ([lindex $ev 0] * [lindex $ev 0] + [lindex $ev 1] * [lindex $ev 1] + [lindex $ev 2] * [lindex $ev 2])}]
  }
  set meff 0.0; set meff2 0.0
  if {$den > 0} { set meff [expr {$num * $num / $den}]; set meff2 [expr {$num2 * $num2 / $den}] }
  lappend meffs $meff
  if {$meff > $bestMeff} { set bestMeff $meff; set best $k }
  puts $fh ""M $k [expr {sqrt($l)}] $meff $meff2""
}
set a $best
if {$thModeA > 0 && $thModeA <= [llength $lam]} { set a $thModeA }
set b 0; set cum 0.0; set k 0
foreach me $meffs { incr k; set cum [expr {$cum + $me}]; if {$b == 0 && $k > $a && $cum >= $feaMassTarget * $totalMass} { set b $k } }
if {$b == 0} { set b [llength $lam] }
if {$thModeB > 0 && $thModeB <= [llength $lam]} { set b $thModeB }
if {$b < $a} { set t $a; set a $b; set b $t }
set wa [expr {sqrt([lindex $lam [expr {$a - 1}]])}]
set wb [expr {sqrt([lindex $lam [expr {$b - 1}]])}]
set alpha [expr {2.0 * $thXi * $wa * $wb / ($wa + $wb)}]
set beta [expr {2.0 * $thXi / ($wa + $wb)}]
# On isolators: no mass-proportional term (it would damp the sliding of the isolated mode, whose modes here are those of
# the sticking bearings) and none on the bearings themselves; the superstructure is damped in proportion to its stiffness.
if {[llength $bearingEls] > 0} { set alpha 0.0; set beta [expr {2.0 * $thXi / $wa}] }
# Multiple-support excitation (the bridge's fea_excite) solves for absolute displacements: a mass-proportional term would damp
# the rigid-body motion of the ground itself (a drag alpha m v_ground on every mass that the piers must
# carry; the Multi-span overpass stopped on non-convergence at 0.9 s with it). Stiffness-proportional damping only, the ratio at mode a.
if {[llength [info procs fea_excite]]} { set alpha 0.0; set beta [expr {2.0 * $thXi / $wa}] }
# The study's damping model (analysis settings): Rayleigh on the committed (default), initial or current tangent stiffness,
# stiffness-proportional only (the ratio at mode a), or modal damping of the modes just found.
if {![info exists thDampModel]} { set thDampModel rayleigh }
if {![info exists thDampK]} { set thDampK committed }
if {$thDampModel eq ""stiffness""} { set alpha 0.0; set beta [expr {2.0 * $thXi / $wa}] }
puts $fh ""RAY $alpha $beta $a $b $totalMass""
if {$thDampModel eq ""modal""} {
  modalDamping $thXi
} elseif {$thDampK eq ""initial""} {
  rayleigh $alpha 0.0 $beta 0.0
} elseif {$thDampK eq ""current""} {
  rayleigh $alpha $beta 0.0 0.0
} else {
  rayleigh $alpha 0.0 0.0 $beta
}
if {[llength $bearingEls] > 0} { region 9 -ele {*}$bearingEls -rayleigh 0.0 0.0 0.0 0.0 }
# No stiffness-proportional damping on the zero-length springs (concentrated hinges, joints, soil): their initial stiffness is
# very high and would carry spurious damping forces (Charney 2008).
if {[info exists springEls] && [llength $springEls] > 0 && $thDampModel ne ""modal""} { region 8 -ele {*}$springEls -rayleigh 0.0 0.0 0.0 0.0 }");
    }

    /// <summary>
    /// Newmark with gamma 0.5 and beta 0.25 is the average-acceleration scheme. The 1e15 penalty
    /// factors enforce the constraints wherever Transformation is not used.
    /// </summary>
    internal static void AppendTransientAnalysis(StringBuilder sb) => sb.AppendLine(@"
# The transient analysis. Under multiple-support excitation (the bridge's fea_excite) the Penalty handler: the Transformation one
# lost rigid links next to imposed motions (OpenSeesRunner.Bridge.cs WriteMultiSupport).
wipeAnalysis
if {[llength [info procs fea_excite]]} { constraints Penalty 1.0e15 1.0e15 } else { constraints Transformation }
numberer RCM
if {[catch {system UmfPack}]} {system BandGeneral}
test NormDispIncr 1.0e-6 30 0
algorithm Newton
integrator Newmark 0.5 0.25
analysis Transient");

    /// <summary>
    /// The else brace opened here stays open until the line after AppendUniformGroundMotion, so
    /// that method must write only whole Tcl commands.
    /// </summary>
    internal static void AppendGroundMotion(StringBuilder sb, TimeHistoryPlan th)
    {
        // The ground motion: the bridge's multiple-support excitation where it defined fea_excite, a uniform excitation otherwise.
        sb.AppendLine("if {[llength [info procs fea_excite]]} { fea_excite; puts $fh \"ABS 1\" } else {");
        AppendUniformGroundMotion(sb, th);
        sb.AppendLine("}");
    }

    private static void AppendUniformGroundMotion(StringBuilder sb, TimeHistoryPlan th)
    {
        // The ground motion: the record along the excitation direction, a second horizontal component if given, the vertical one too.
        sb.AppendLine("timeSeries Path 3 -dt $thDt -values $thValues -factor $shakeC");
        // Series and pattern tags 3, 13, 4, 14 and 5 are fixed and must not clash with other
        // series or patterns in the script.
        sb.AppendLine("pattern UniformExcitation 3 $dof -accel 3");
        sb.AppendLine("if {$shakeS != 0} { timeSeries Path 13 -dt $thDt -values $thValues -factor $shakeS; pattern UniformExcitation 13 $dof2 -accel 13 }");
        // The two horizontal records are rotated by the angle with cosine shakeC and sine shakeS.
        // The first record goes along (dof, dof2) as (c, s), the second as (-s, c), so with shakeS
        // = 0 each stays on its own axis.
        if (th.Accel2 != null)
        {
            sb.AppendLine("timeSeries Path 4 -dt $thDt -values $thValues2 -factor $shakeC");
            sb.AppendLine("pattern UniformExcitation 4 $dof2 -accel 4");
            sb.AppendLine("if {$shakeS != 0} { timeSeries Path 14 -dt $thDt -values $thValues2 -factor [expr {-$shakeS}]; pattern UniformExcitation 14 $dof -accel 14 }");
        }
        // The vertical record is applied unrotated along global dof 3.
        if (th.AccelV != null) { sb.AppendLine("timeSeries Path 5 -dt $thDt -values $thValuesV"); sb.AppendLine("pattern UniformExcitation 5 3 -accel 5"); }
    }

    private static void AppendTimeHistoryRecorders(StringBuilder sb, Plan plan, TimeHistoryPlan th)
    {
        // The floor accelerations at the floors' nodes, then (unless only a summary is asked for) the envelopes of the node
        // displacements and of the beams' forces.
        var floorNodes = th.Floors.SelectMany(f => f.Nodes).Distinct().ToList();
        // Only the horizontal accelerations (dof 1 and 2) of the floor nodes are recorded, with
        // the time column first.
        if (floorNodes.Count > 0) sb.AppendLine($"recorder Node -file floors.out -time -node {string.Join(' ', floorNodes)} -dof 1 2 accel");
        if (th.SummaryOnly) return;
        sb.AppendLine($"recorder EnvelopeNode -file envU.out -node {string.Join(' ', plan.NodeIds)} -dof 1 2 3 4 5 6 disp");
        var beams = plan.Members.Where(m => m.Kind == "Beam").Select(m => m.Id).ToList();
        // Beam force envelopes are left out whenever a removal is set.
        if (beams.Count > 0 && th.Removal == null) sb.AppendLine($"recorder EnvelopeElement -file envB.out -ele {string.Join(' ', beams)} localForce");
    }

    private static void FindFloors(TimeHistoryPlan th, SortedDictionary<int, double> mass, Dictionary<int, double[]> pos, double height)
    {
        // The floors at the storey heights: every lumped mass at that height belongs to the floor, whose accelerations are
        // recorded at the mass nearest its centre and at the outermost masses towards its four corners.
        double tol = 0.001 * Math.Max(1, height);
        // tol is 0.1 % of the height and at least 0.001. The comparison is strict, so a mass
        // exactly tol away is not on the floor.
        foreach (double z in th.Stories.Select(s => s.Z).Distinct())
        {
            var level = mass.Keys.Where(n => pos.TryGetValue(n, out var p) && Math.Abs(p[2] - z) < tol).ToList();
            if (level.Count == 0) continue;
            double cx = level.Average(n => pos[n][0]), cy = level.Average(n => pos[n][1]);
            // The first pick is the mass nearest the average plan position of the floor's masses.
            var sides = new List<int> { level.MinBy(n => Math.Pow(pos[n][0] - cx, 2) + Math.Pow(pos[n][1] - cy, 2))! };
            foreach (var (sx, sy) in new (int, int)[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
                sides.Add(level.MaxBy(n => sx * pos[n][0] + sy * pos[n][1])!);
            var floorNodes = sides.Distinct().ToArray();      // the same node can be picked for several corners
            // The masses are listed in the same order as floorNodes.
            th.Floors.Add((z, floorNodes, floorNodes.Select(n => mass[n]).ToArray()));
        }
    }
}
