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
        // reactions must run before nodeReaction reads them; -dynamic adds the inertia and damping
        // forces.
        sb.AppendLine("  if {$x} { reactions -dynamic } else { reactions }");
        if (plan.SupportNodes.Count > 0)
            sb.AppendLine("  foreach id " + TclList(plan.SupportNodes) + " { puts $fh \"R $id [nodeReaction $id]\" }");
        if (beams.Count > 0)
            sb.AppendLine("  foreach id " + TclList(beams) + " { puts $fh \"B $id [eleResponse $id localForce]\" }");
        if (bars.Count > 0)
            sb.AppendLine("  foreach id " + TclList(bars) + " { puts $fh \"T $id [eleResponse $id axialForce]\" }");
        sb.AppendLine("}");
        // UmfPack may be absent from the OpenSees build; the catch falls back to BandGeneral.
        sb.AppendLine("if {[catch {system UmfPack}]} {system BandGeneral}");
        // Missing options read as empty, so each study takes its defaults.
        var options = input["options"] as JsonObject ?? new JsonObject();
        // Any other analysis name runs the nonlinear study.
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
            // Nodes shared by elements add up their shares.
            foreach (var n in ids) nodeMass[n] = nodeMass.GetValueOrDefault(n) + mass / ids.Length;
        }
        foreach (var e in elements)
        {
            var en = ElementNodes(e);
            var p = en.Select(n => pos[n]).ToArray();
            // The volume |a · (b × c)| / 6, e.g. 1/6 for unit edges on the axes. A hexa is six
            // such tetras around the diagonal 0–6. A shell quad uses half the cross product of its
            // diagonals, 1 for a unit square.
            double Tet(int i, int j, int k, int l) => Math.Abs(Dot(Sub(p[j], p[i]), Cross(Sub(p[k], p[i]), Sub(p[l], p[i])))) / 6;
            // A beam or bar: area × length; a shell: thickness × area; a tetra or hexa: its volume.
            double size = en.Length == 2 ? Num(e["A"]) * Len(Sub(p[1], p[0]))
                : e["t"] != null ? Num(e["t"]) * Len(en.Length == 3 ? Cross(Sub(p[1], p[0]), Sub(p[2], p[0])) : Cross(Sub(p[2], p[0]), Sub(p[3], p[1]))) / 2
                : en.Length == 4 ? Tet(0, 1, 2, 3)
                : Tet(0, 1, 2, 6) + Tet(0, 2, 3, 6) + Tet(0, 3, 7, 6) + Tet(0, 7, 4, 6) + Tet(0, 4, 5, 6) + Tet(0, 5, 1, 6);
            // The element's mass is density × size. A beam of density 2500, area 0.1 and length 4
            // gives 1000, so 500 at each node.
            Lump(en, mats[e["mat"]!.GetValue<int>()].D * size);
        }
        foreach (var m in (input["masses"] as JsonArray) ?? [])
            Lump([m!["node"]!.GetValue<int>()], Num(m["m"]));
        // The mass of the DOFs a support does not hold.
        var free = new double[3];
        // A node absent from fixes is free in all three directions; a node restrained in Z adds
        // its mass to X and Y only.
        foreach (var (node, mass) in nodeMass)
            for (int d = 0; d < 3; d++)
                if (!(fixes.TryGetValue(node, out var f) && f[d])) free[d] += mass;
        return free;
    }

    /// <summary>The frame collapse: sets plan.Collapse and writes the column removal with its pushdown or its dynamic run.</summary>
    private static void AppendCollapse(StringBuilder sb, Plan plan, JsonObject input, List<FiberWatch> fibers, Dictionary<int, double[]> loads,
        List<(int Node, bool[] Fix)> supports, Dictionary<int, double[]> pos, List<JsonObject> beams)
    {
        var collapse = input["collapse"]!;
        var scenario = collapse["scenario"] ?? throw new NotSupportedException("The progressive collapse has no removal scenario.");
        // The removed column: the scenario's elements, or the columns under its node; the node is the column's top.
        bool Column(JsonObject b) { var n = ElementNodes(b); var d = Sub(pos[n[1]], pos[n[0]]); return Math.Abs(d[2]) > 0.7 * Len(d); }
        // The end with the larger z; on a tie, the second node.
        int Top(JsonObject b) { var n = ElementNodes(b); return pos[n[1]][2] >= pos[n[0]][2] ? n[1] : n[0]; }
        var elements = ((scenario["elements"] as JsonArray) ?? []).Select(e => e!.GetValue<int>()).ToList();
        int node = scenario["node"] is JsonValue nv ? nv.GetValue<int>() : 0;
        // The columns under the node are searched only when the scenario lists no elements.
        if (elements.Count == 0 && node != 0)
            elements = beams.Where(b => Column(b) && Top(b) == node).Select(b => b["id"]!.GetValue<int>()).ToList();
        // Listed ids that are not frame beams are ignored.
        var removed = beams.Where(b => elements.Contains(b["id"]!.GetValue<int>())).ToList();
        if (removed.Count == 0) throw new NotSupportedException("The removal scenario names no column of the frame to remove.");
        // With only elements given, the node is the highest top among them.
        if (node == 0) node = removed.Select(Top).MaxBy(n => pos[n][2]);

        // Anything but "static" runs the dynamic removal.
        var procedure = Text(collapse["procedure"]) == "static" ? "static" : "dynamic";
        plan.Collapse = new CollapsePlan
        {
            Procedure = procedure, Scenario = scenario, Name = Text(scenario["name"]), Node = node,
            Limit = Num(collapse["limit"], 0.10), Damping = Num(collapse["damping"], 0.05),
            // Ω_N: the study's, else the load increase factor 2 of the linear static procedures (GSA 2003, UFC 4-023-03).
            Omega = Num(collapse["omega"], 2.0),
        };

        // The nodes only the removed column holds: they take no part in the pushdown's loads.
        var others = new[] { "beams", "bars", "shells", "tetras", "hexas", "cables" }
            .SelectMany(k => (input[k] as JsonArray) ?? []).Select(e => e!.AsObject())
            .Where(e => !removed.Any(r => r["id"]!.GetValue<int>() == e["id"]!.GetValue<int>()))
            .SelectMany(ElementNodes).ToHashSet();
        // These take no part in the pushdown's loads.
        var orphans = removed.SelectMany(ElementNodes).Where(n => !others.Contains(n)).Distinct().ToList();

        var po = PushoverSetup(input["framePushover"]!, loads, supports, pos, plan.Tied);
        AppendFrameSetup(sb, plan, po, fibers, beams.Select(b => b["id"]!.GetValue<int>()).ToList());
        // The gravity is held before the removal, so rf carries the column's forces under gravity.
        AppendGravityHold(sb);
        // u0 is taken before the removal so every drop is relative to it; cSteps is at least 4.
        sb.AppendLine($"set cnode {node}; set u0 [nodeDisp {node} 3]; set climit {D(plan.Collapse.Limit)}; set cSteps {Math.Max(4, (int)Num(collapse["steps"], 40))}; set cOmega {D(plan.Collapse.Omega)}");
        // State 0 is the frame before the removal.
        sb.AppendLine("fea_check 0");
        sb.AppendLine("fea_frame 0");
        // The column out: its elements with their bar-slip and concentrated-hinge springs. The forces they put on the nodes
        // that stay (rf, the negated element forces) are the column's forces; nodes left with no element are fixed.
        sb.AppendLine($"set cEls {{{string.Join(' ', elements)}}}");
        // The forces are read before any element goes: eleForce cannot be asked of a removed
        // element. Each end's share is per = forces / nodes, so 12 beam forces over 2 nodes give 6
        // per node. Nodes with no remaining element are restrained so the stiffness stays
        // nonsingular; catch covers a node already restrained. fibEl, beamIds and imkEl are
        // filtered so later loops never query a removed element.
        sb.AppendLine(@"set cGone $cEls
foreach id $cEls {
  foreach end {0 1} { if {[info exists slipEl($id,$end)]} { lappend cGone $slipEl($id,$end) } }
  if {[info exists imkEl]} { foreach ie $imkEl { if {[lindex $ie 0] == $id} { lappend cGone [lindex $ie 2] } } }
}
foreach e $cGone { set cOut($e) 1 }
foreach e [getEleTags] { if {![info exists cOut($e)]} { foreach nd [eleNodes $e] { set cKeep($nd) 1 } } }
set bnodes {}; set cLoose {}
foreach e $cGone {
  set ns [eleNodes $e]; set f [eleForce $e]; set per [expr {[llength $f] / [llength $ns]}]; set i 0
  foreach nd $ns {
    if {[info exists cKeep($nd)]} {
      if {![info exists rf($nd)]} { set rf($nd) [lrepeat $per 0.0]; lappend bnodes $nd }
      set v {}; foreach a $rf($nd) b [lrange $f [expr {$i * $per}] [expr {($i + 1) * $per - 1}]] { lappend v [expr {$a - $b}] }; set rf($nd) $v
    } else { lappend cLoose $nd }
    incr i
  }
}
foreach n $bnodes { puts $fh ""RF $n $rf($n)"" }
foreach e $cGone { remove element $e }
foreach nd [lsort -unique -integer $cLoose] { catch {fix $nd 1 1 1 1 1 1} }
set l {}; foreach id $fibEl { if {![info exists cOut($id)]} { lappend l $id } }; set fibEl $l
set l {}; foreach id $beamIds { if {![info exists cOut($id)]} { lappend l $id } }; set beamIds $l
if {[info exists imkEl]} { set l {}; foreach ie $imkEl { if {![info exists cOut([lindex $ie 0])]} { lappend l $ie } }; set imkEl $l }");
        if (procedure == "static") AppendCollapsePushdown(sb, loads, pos, scenario, node, orphans);
        else AppendCollapseDynamic(sb, plan, input, collapse, loads, supports, pos);
    }

    /// <summary>The dynamic removal (GSA 2016, UFC 4-023-03): the column's forces held, then taken off over a ramp of a
    /// tenth of the damaged frame's vertical period with Rayleigh damping at that mode, the run lasting a number of such
    /// periods. Writes the modes (M mode ω vertical-mass area-mass), the vertical mode (VERT mode period ramp α β) and
    /// a P line a step (P step time drop 1).</summary>
    private static void AppendCollapseDynamic(StringBuilder sb, Plan plan, JsonObject input, JsonNode collapse,
        Dictionary<int, double[]> loads, List<(int Node, bool[] Fix)> supports, Dictionary<int, double[]> pos)
    {
        var mass = LumpedMass(loads, input, supports.Select(s => s.Node).ToHashSet(), plan.Warnings);
        if (mass.Count == 0) throw new NotSupportedException(NoMassMessage("progressive collapse", null));
        var area = collapse["scenario"]!["area"];
        // By default the area takes the nodes at or above the removed node's height; missing x and
        // y bounds are unlimited.
        double zMin = Num(area?["z"], pos[plan.Collapse!.Node][2] - 0.001);
        bool InArea(double[] p) => p[0] >= Num(area?["x0"], double.NegativeInfinity) - 0.001 && p[0] <= Num(area?["x1"], double.PositiveInfinity) + 0.001
            && p[1] >= Num(area?["y0"], double.NegativeInfinity) - 0.001 && p[1] <= Num(area?["y1"], double.PositiveInfinity) + 0.001 && p[2] >= zMin - 0.001;
        // Rotational masses are rot × m at every mass node.
        double rot = P("rotInertia", 1e-4);
        foreach (var (n, m) in mass) sb.AppendLine($"mass {n} {D(m)} {D(m)} {D(m)} {D(rot * m)} {D(rot * m)} {D(rot * m)}");
        sb.AppendLine($"set massNodes {{{string.Join(' ', mass.Keys)}}}");
        // A mass node with no position is never in the area.
        foreach (var (n, m) in mass) sb.AppendLine($"set nmass({n}) {D(m)}; set inArea({n}) {(pos.TryGetValue(n, out var p) && InArea(p) ? 1 : 0)}");
        sb.AppendLine($"set cXi {D(plan.Collapse.Damping)}; set cRamp {D(Num(collapse["rampFraction"], 0.1))}; set cPeriods {D(Num(collapse["periods"], 6))}; set cMaxSteps {Math.Max(1, (int)Num(collapse["maxSteps"], 3000))}; set feaModeCap {PI("thModes", 12, 1)}");
        // The constant rf loads stand in for the column. A mode's vertical mass is (Σ m φz)² / Σ m
        // |φ|², and ties on the area mass go to the larger total. The second Rayleigh mode is the
        // first after the vertical one where the cumulative mass, counting earlier modes too,
        // reaches 90 %, else the last mode. With ξ 0.05, ωa 10 and ωb 30, α = 0.75 and β = 0.0025,
        // giving 0.05 at both.
        sb.AppendLine(@"timeSeries Constant 5
pattern Plain 5 5 { foreach n $bnodes { load $n {*}$rf($n) } }
# The vertical modes of the damaged frame: the one with the most vertical mass over the removal area sets the period.
wipeAnalysis
constraints Transformation
numberer RCM
system FullGeneral
set nmodes [expr {min($feaModeCap, 3 * [llength $massNodes])}]
if {[catch {set lam [eigen $nmodes]} emsg]} { error ""the vibration modes of the damaged frame could not be found: $emsg"" }
set totalMass 0.0; foreach n $massNodes { set totalMass [expr {$totalMass + $nmass($n)}] }
set meffs {}; set best 1; set bestA -1.0; set bestV -1.0; set k 0
foreach l $lam {
  incr k
  set num 0.0; set numA 0.0; set den 0.0
  foreach n $massNodes {
    set ev [nodeEigenvector $n $k]
    set num [expr {$num + $nmass($n) * [lindex $ev 2]}]
    if {$inArea($n)} { set numA [expr {$numA + $nmass($n) * [lindex $ev 2]}] }
    set den [expr {$den + $nmass($n) * ([lindex $ev 0] ** 2 + [lindex $ev 1] ** 2 + [lindex $ev 2] ** 2)}]
  }
  set meff 0.0; set meffA 0.0
  if {$den > 0} { set meff [expr {$num * $num / $den}]; set meffA [expr {$numA * $numA / $den}] }
  lappend meffs $meff
  if {$meffA > $bestA || ($meffA == $bestA && $meff > $bestV)} { set bestA $meffA; set bestV $meff; set best $k }
  puts $fh ""M $k [expr {sqrt($l)}] $meff $meffA""
}
# Rayleigh damping: the ratio at the vertical mode and at the mode where the vertical mass reaches 90 %.
set b 0; set cum 0.0; set k 0
foreach me $meffs { incr k; set cum [expr {$cum + $me}]; if {$b == 0 && $k > $best && $cum >= 0.9 * $totalMass} { set b $k } }
if {$b == 0} { set b [llength $lam] }
set wa [expr {sqrt([lindex $lam [expr {$best - 1}]])}]; set wb [expr {sqrt([lindex $lam [expr {$b - 1}]])}]
if {$b == $best} { set alpha [expr {$cXi * $wa}]; set beta [expr {$cXi / $wa}] } else {
  set alpha [expr {2.0 * $cXi * $wa * $wb / ($wa + $wb)}]; set beta [expr {2.0 * $cXi / ($wa + $wb)}] }
set Tv [expr {2.0 * acos(-1) / $wa}]; set tr [expr {$cRamp * $Tv}]
puts $fh ""VERT $best $Tv $tr $alpha $beta""
rayleigh $alpha 0.0 0.0 $beta");
        // The springs' very stiff directions would carry a large stiffness-proportional damping,
        // so this region gives them none.
        if (plan.Springs.Count > 0) sb.AppendLine($"region 8 -ele {string.Join(' ', plan.Springs)} -rayleigh 0.0 0.0 0.0 0.0");
        AppendTransientAnalysis(sb);
        // Pattern 6 ramps −rf from 0 to 1 over tr and holds, so with pattern 5 the column force is
        // zero from tr on. Tv 0.5, cSteps 40 and ramp 0.1 give tr 0.05 and cDt 0.0125, so the ramp
        // always gets at least 4 steps. That makes cN = min(cMaxSteps, 240) and a frame every 8
        // steps.
        sb.AppendLine(@"# The removal: the column's forces taken off over the ramp.
timeSeries Path 6 -time [list 0.0 $tr 1.0e10] -values {0.0 1.0 1.0}
pattern Plain 6 6 { foreach n $bnodes { set v {}; foreach x $rf($n) { lappend v [expr {-$x}] }; load $n {*}$v } }
# One step: all algorithms, then the fall-back tiers over what is left of it.
proc fea_cadv {h} {
  global feaTiers
  set goal [expr {[getTime] + $h}]
  foreach alg {{Newton} {ModifiedNewton -initial} {KrylovNewton} {NewtonLineSearch 0.8}} { algorithm {*}$alg; if {[analyze 1 $h] == 0} { algorithm Newton; return 0 } }
  algorithm Newton
  foreach {n tol} $feaTiers {
    set left [expr {$goal - [getTime]}]
    if {$left <= 1.0e-9 * $h} { return 0 }
    test NormDispIncr $tol 100 0
    set ok 0
    for {set i 0} {$i < $n && $ok == 0} {incr i} { set ok [analyze 1 [expr {$left / $n}]] }
    test NormDispIncr 1.0e-6 30 0
    if {$ok == 0} { return 0 }
  }
  return 1
}
set cDt [expr {min($Tv / $cSteps, $tr / 4.0)}]
set cN [expr {min($cMaxSteps, int(ceil($cPeriods * $Tv / $cDt)))}]
set cEvery [expr {max(1, $cN / 30)}]
set idx 0; set done 0; set removed 0
for {set k 1} {$k <= $cN} {incr k} {
  if {[fea_cadv $cDt] != 0} { puts $fh ""STOP $idx [getTime]""; fea_frame $idx; set done 1; break }
  incr idx
  set d [expr {[nodeDisp $cnode 3] - $u0}]
  puts $fh ""P $idx [getTime] $d 1.0""
  fea_check $idx
  puts ""FEA_PROGRESS $idx $cN""; flush stdout
  if {!$removed && [getTime] >= $tr * (1.0 - 1.0e-9)} { set removed 1; puts $fh ""REMOVED $idx"" }
  if {abs($d) > $climit} { puts $fh ""COLLAPSE $idx [getTime]""; fea_frame $idx; set done 1; break }
  if {$idx % $cEvery == 0} { fea_frame $idx }
}
if {!$done && $idx % $cEvery != 0} { fea_frame $idx }
foreach id $fibEl { foreach pe $hingeEnds($id) { lassign $pe sec end; if {[info exists phiMax($id,$end)]} { puts $fh ""HM $id $end $phiMax($id,$end) $vMax($id,$end)"" } } }");
    }

    /// <summary>A member with concentrated (IMK) hinges at its ends; returns the hinge springs it wrote.</summary>
    private static IEnumerable<ImkEnd> WriteImkMember(StringBuilder sb, Plan plan, JsonNode section, int id, int[] ends, double[] ux,
        double[] vecxz, int transfTag, double clear, double axial, double massPerLength, bool elementMass, bool consistentMass)
    {
        // Ibarra–Krawinkler: the springs are n + 1 times the member's 6EI/L, the elastic element (n + 1)/n times its EI,
        // so the two in series keep the member's stiffness and the plastic rotation goes to the springs.
        var (e, a, g, j, iy, iz, specY, specZ) = ImkMember(section, Math.Abs(ux[2]) > 0.7, clear, axial);
        double n = ImkN;
        // The rigid material is written once per plan.
        if (!plan.ImkRigidDefined)
        {
            sb.AppendLine("uniaxialMaterial Elastic 999998 1.0e15");
            plan.ImkRigidDefined = true;
        }
        if (!plan.Warnings.Contains(ImkStatus)) plan.Warnings.Add(ImkStatus);
        // vecxz with its part along ux removed; it must not be parallel to ux, or Len(yAxis) is
        // zero and the axes are not finite.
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
            // Directions 1–4 take the rigid material and 5 and 6 the hinges, so only bending about
            // local y and z yields.
            sb.AppendLine($"element zeroLength {spring} {ends[end]} {inner[end]} -mat 999998 999998 999998 999998 {matY} {matZ} -dir 1 2 3 4 5 6 -orient {D(ux[0])} {D(ux[1])} {D(ux[2])} {D(zAxis[0])} {D(zAxis[1])} {D(zAxis[2])}");
            plan.Springs.Add(spring);
            hinges.Add(new ImkEnd(id, end, spring, specY.ThetaY, specZ.ThetaY,
                Math.Max(Num(section["shear"]?["Vy"], 0), 0), Math.Max(Num(section["shear"]?["Vz"], 0), 0)));
        }
        string mass = elementMass && massPerLength > 0 ? " -mass " + D(massPerLength) + (consistentMass ? " -cMass" : "") : "";
        // With n = 10 the springs are 66EI/L and the element 1.1EI, so its end stiffness is
        // 6.6EI/L. In series, 1 / (1/66 + 1/6.6) = 6, the member's 6EI/L.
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
        // nMin is the negated compression; tension is taken as zero.
        double n = ImkN, nMin = -Math.Max(0, axial);
        double b = Num(s["b"], 0), h = Num(s["h"], b), fy = Num(s["fy"], 0);
        // The stiffness of the spring and the member's yield rotation for a moment My and a bending stiffness EI.
        double Ks(double ei) => (n + 1) * 6 * ei / clear;
        if (s["member"]?.GetValue<string>() == "steel")
        {
            var profile = s["steel"]!;
            double es = Num(s["Es"], 2e11), area = Num(profile["A"], 0), tf = Num(profile["tf"], 0), tw = Num(profile["tw"], Num(profile["t"], 0));
            // Clamped to 0–0.95: an axial load of 1 MN on 0.01 m² at 355 MPa gives 0.28.
            double iy = Num(profile["Iy"], 0), iz = Num(profile["Iz"], 0), ratio = Math.Clamp(Math.Max(0, axial) / Math.Max(1e-9, area * fy), 0, 0.95);
            // Floored at 1 so a missing thickness cannot blow up the powers.
            double ht = Math.Max(1, (h - 2 * tf) / Math.Max(tw, 1e-9)), bt = Math.Max(1, b / Math.Max(2 * tf, 1e-9));
            double lry = clear / Math.Sqrt(Math.Max(Math.Min(iy, iz), 1e-12) / Math.Max(area, 1e-12)), fyMpa = fy / 1e6;
            string model = S("imkModel", "IMKBilin");
            bool iShape = Text(s["kind"], "I") == "I";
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
                        iShape ? Math.Min(0.2, 294 * Math.Pow(ht, -1.7) * Math.Pow(lry, -0.7) * Math.Pow(1 - ratio, 1.6)) : P("imkThetaP", 0.03),
                        iShape ? Math.Min(0.3, 90 * Math.Pow(ht, -0.8) * Math.Pow(lry, -0.8) * Math.Pow(1 - ratio, 2.5)) : P("imkThetaPc", 0.1),
                        P("imkThetaU", 0.2), 0.5 - 0.4 * ratio, Math.Min(3.0, lambda));
                }
                // Lignos & Krawinkler (2011), other than RBS: θp, θpc and Λ (Eq. 13); My = 1.1 Mp, Mc/My = 1.1, residual 0.4.
                double ld = clear / 2 / Math.Max(h, 1e-9), dd = h / 0.533, ff = fyMpa / 355;
                return new ImkSpec(model, Ks(ei), 1.1 * mp, 1.1,
                    iShape ? 0.0865 * Math.Pow(ht, -0.365) * Math.Pow(bt, -0.14) * Math.Pow(ld, 0.34) * Math.Pow(dd, -0.721) * Math.Pow(ff, -0.23) : P("imkThetaP", 0.03),
                    iShape ? 5.63 * Math.Pow(ht, -0.565) * Math.Pow(bt, -0.8) * Math.Pow(dd, -0.28) * Math.Pow(ff, -0.43) : P("imkThetaPc", 0.1),
                    P("imkThetaU", 0.2), 0.4, 495 * Math.Pow(ht, -1.34) * Math.Pow(bt, -0.595) * Math.Pow(ff, -0.36));
            }
            // Mp about each axis is the mean of the positive and negative capacities at zero axial
            // load.
            var (myp0, myn0, mzp0, mzn0) = pm.AtZero();
            return (es, area, es / P("steelEOverG", 2.6), Num(profile["J"], 0), iy, iz,
                Steel((myp0 + myn0) / 2, es * iy), Steel((mzp0 + mzn0) / 2, es * iz));
        }

        // RC (Haselton et al.): the axial ratio ν, the transverse and longitudinal steel, the bars' spacing over their size.
        bool circ = s["kind"]?.GetValue<string>() == "circle";
        // A circle's diameter is b.
        double fc = Num(s["fc"], 0), ec = ConcreteE(fc), fcMpa = fc / 1e6, ag = circ ? Math.PI * b * b / 4 : b * h;
        double nu = Math.Max(0, axial) / Math.Max(1e-9, ag * fc), cover = Num(s["cover"], 0);
        var bars = (s["bars"] as JsonArray ?? []).Select(x => (Y: Num(x![0], 0), Z: Num(x[1], 0), A: Num(x[2], 0))).ToList();
        // An empty bar list throws here, since Max has no element to take.
        double db = Math.Sqrt(4 * bars.Max(x => x.A) / Math.PI), spacing = Num(s["ties"]?["s"], P("imkTieSpacing", 0.1));
        // sn = (s / db) √(fy / 100 MPa); fy of 500 MPa gives a factor of 2.24.
        double rhoSh = P("imkRhoSh", 0.005), sn = spacing / db * Math.Sqrt(Num(s["fy"], 0) / 1e8);
        ImkSpec Concrete(double my, double width, double depth, double tension, double ig)
        {
            double d = depth - cover;
            double rho = tension / Math.Max(1e-12, width * d);
            // ieff overrides the ratio, else clamped to 0.35–0.8.
            double stiffness = Num(s["ieff"], Math.Clamp(-0.02 + 0.98 * nu + 0.09 * (clear / 2) / depth, 0.35, 0.8));
            // Since k = (n + 1) 6EI/L, thetaY = My L / (6 EIeff), the member's own yield rotation.
            double k = Ks(stiffness * ec * ig), thetaY = (n + 1) * my / k;
            return new ImkSpec(S("imkModel", "IMKPeakOriented"), k, my,
                1.25 * Math.Pow(0.89, nu) * Math.Pow(0.91, 0.01 * fcMpa),
                0.12 * (1 + 0.55 * P("imkAsl", 1)) * Math.Pow(0.16, nu) * Math.Pow(0.02 + 40 * rhoSh, 0.43) * Math.Pow(0.54, 0.01 * fcMpa)
                    * Math.Pow(0.66, 0.1 * sn) * Math.Pow(2.27, 10 * rho),
                Math.Min(0.1, 0.76 * Math.Pow(0.031, nu) * Math.Pow(0.02 + 40 * rhoSh, 1.02)), P("imkThetaU", 0.2), 0,
                170.7 * Math.Pow(0.27, nu) * Math.Pow(0.1, spacing / d) * thetaY);
        }
        double iyG = circ ? Math.PI * Math.Pow(b, 4) / 64 : b * h * h * h / 12, izG = circ ? iyG : h * b * b * b / 12;
        // The tension steel for bending about y is the bars with z < 0, and for bending about z
        // the bars with y < 0.
        var specY = Concrete((pm.At(pm.Myp, nMin) + pm.At(pm.Myn, nMin)) / 2, b, h, bars.Where(x => x.Z < 0).Sum(x => x.A), iyG);
        var specZ = Concrete((pm.At(pm.Mzp, nMin) + pm.At(pm.Mzn, nMin)) / 2, h, b, bars.Where(x => x.Y < 0).Sum(x => x.A), izG);
        // The elastic element takes the springs' effective stiffness: the ratio of each spring's stiffness to 6EI/L.
        return (ec, ag, ec / P("concEOverG", 2.4), P("torsionFactor", 0.1) * RcTorsion(circ, b, h),
            specY.K * clear / (6 * (n + 1) * ec), specZ.K * clear / (6 * (n + 1) * ec), specY, specZ);
    }

    /// <summary>The IMK hinges fea_check watches: `set imkEl {{element end spring θy,y θy,z Vy Vz} …}`.</summary>
    private static void AppendImkWatch(StringBuilder sb, Plan plan)
    {
        // With no hinges imkEl stays unset, which the script tests with info exists.
        if (plan.ImkEnds.Count == 0) return;
        sb.AppendLine($"set imkEl {{{string.Join(' ', plan.ImkEnds.Select(e => $"{{{e.Element} {e.End} {e.Spring} {D(e.ThetaYy)} {D(e.ThetaYz)} {D(e.Vy)} {D(e.Vz)}}}"))}}}");
    }

    /// <summary>The rigid floors of the condensed model (rigidDiaphragm lines), leaving out the nodes to keep free.</summary>
    /// <remarks>The node nearest the floor's centre is retained; the others are tied to it and so not picked as the control node.</remarks>
    private static void WriteDiaphragms(StringBuilder sb, Plan plan, Condensed condensed, Dictionary<int, double[]> pos, HashSet<int> keep)
    {
        foreach (var (_, nodes) in condensed.Diaphragms)
        {
            var free = nodes.Where(n => pos.ContainsKey(n) && !keep.Contains(n)).ToList();
            // One free node leaves nothing to tie.
            if (free.Count < 2) continue;
            double cx = free.Average(n => pos[n][0]), cy = free.Average(n => pos[n][1]);
            // Ties are broken by the smaller id, so the retained node does not depend on list
            // order.
            int retained = free.OrderBy(n => Math.Pow(pos[n][0] - cx, 2) + Math.Pow(pos[n][1] - cy, 2)).ThenBy(n => n).First();
            var tied = free.Where(n => n != retained).ToList();
            // Perpendicular direction 3 (Z): the floor is rigid in its XY plane.
            sb.AppendLine($"rigidDiaphragm 3 {retained} {string.Join(' ', tied)}");
            plan.Tied.UnionWith(tied);
        }
    }
}
