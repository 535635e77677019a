/*
 * Adds collapse simulation by element removal to a generated OpenSees Tcl script, applies a
 * study's solver options to that script, and sets how OpenSees processes are launched.
 * AppendRemoval reads the fix, link and diaphragm lines already in the builder's model text. It
 * then appends Tcl globals and procs that find failed members, remove their elements and fix parts
 * left without a support or mass. RemovalLoop rewrites the time-history loop by exact text swaps
 * so that the loop calls those procs, and each swap throws if its text is missing. ApplySettings
 * turns the builder's fixed test, algorithm, system, numberer, constraints and integrator commands
 * into wrapper procs, and places the settings header from SettingsHeader above their first use.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    // The element-removal procedures of the generated Tcl, appended to the model:
    // the failure detection declares the members to remove, and the time-stepping loop removes their elements;
    // a part left without a support or a mass loses its elements and has its nodes fixed.
    private static void AppendRemoval(StringBuilder sb, Plan plan, PushoverPlan po, RemovalPlan rm,
        SortedDictionary<int, double> mass, Dictionary<int, double[]> pos, int steps, double dt)
    {
        // The model text is read before anything is appended, so the regexes below see only the
        // builder's lines and not the removal block.
        var model = sb.ToString();
        // Anchors are the base nodes plus every node whose fix flags contain a 1; for example,
        // flags "1 1 1 0 0 0" make the node an anchor, while all zeros do not.
        var anchors = new SortedSet<int>(po.BaseNodes);
        foreach (Match m in FixLine.Matches(model))
            if (m.Groups[2].Value.Contains('1')) anchors.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        // The rigid multi-point constraints: the links of the bearings and the floor slaves (retained node pairs).
        var mps = new List<(int R, int C)>();
        // Each link line yields one retained–constrained pair; fea_rm_init later links both nodes
        // as neighbours in each direction.
        foreach (Match m in LinkLine.Matches(model))
            mps.Add((int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));
        // A diaphragm line yields one pair per slave: retained 100 with slaves "101 102" gives
        // (100,101) and (100,102).
        foreach (Match m in DiaphragmLine.Matches(model))
        {
            var retained = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            foreach (var slave in m.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                mps.Add((retained, int.Parse(slave, CultureInfo.InvariantCulture)));
        }
        // The base level is the lowest z of the base nodes that have positions, or 0 when none do.
        var baseZ = po.BaseNodes.Where(pos.ContainsKey).Select(n => pos[n][2]).DefaultIfEmpty(0).Min();
        // The tolerance grows with the height: 30 gives 0.03, while any height up to 1 gives 1e-3.
        var tol = 1e-3 * Math.Max(1, po.Height);
        // Only nodes with positive mass count as mass nodes, so a component holding one is kept by
        // fea_rm_settle.
        var massNodes = mass.Where(x => x.Value > 0).Select(x => x.Key).ToList();
        // Story elevations at or below the base plus tolerance are dropped, so the base level is
        // never watched as a floor.
        var floorZ = (plan.TimeHistory?.Stories ?? new()).Select(s => s.Item1).Where(z => z > baseZ + tol).ToList();
        // Watched nodes are massed nodes above the base; when stories are given, only those within
        // tolerance of a story level are watched. Each is emitted as "node z" so that
        // fea_rm_ground can add the vertical displacement to z.
        var watch = massNodes.Where(nd => pos.TryGetValue(nd, out var p) && p[2] > baseZ + tol && (floorZ.Count == 0 || floorZ.Any(z => Math.Abs(z - p[2]) < tol))).Select(nd => $"{nd} {D(pos[nd][2])}");
        // The control node's height above the base; 0 when it has no position, which turns off the
        // 90 % drop test in fea_rm_ground.
        var cnH = pos.TryGetValue(po.ControlNode, out var cp) ? cp[2] - baseZ : 0;
        // Steps of free motion after the record, rounded up; for example, an extra time of 5 with
        // dt 0.01 gives 500.
        var extraN = (int)Math.Ceiling(rm.ExtraTime / dt);

        // Everything below is appended after the model, so it can read the element and node tags
        // the model has already defined.
        sb.AppendLine("# ---- element removal (collapse simulation; OpenSeesRunner.Removal.cs)");
        // A fracture strain of 0 turns off the fracture test in fea_rm_check; crush and shear
        // become 0/1 switches.
        sb.AppendLine($"set rmFrac {D(rm.Fracture)}; set rmCrush {(rm.Crush ? 1 : 0)}; set rmShear {(rm.Shear ? 1 : 0)}; set rmExtraN {extraN}");
        sb.AppendLine($"set rmBaseZ {D(baseZ)}; set rmCnH {D(cnH)}; set rmFrameCap {RemovalFrameCap}; set rmCalmSub {PI("removalSubSteps", 4, 1)}; set rmCalmSteps {PI("removalCalmSteps", 10, 0)}");
        // Tcl arrays serve as sets here: fea_rm_settle only tests whether rmAnchor($n) or
        // rmMassN($n) exists.
        sb.AppendLine($"foreach n {{{string.Join(' ', anchors)}}} {{ set rmAnchor($n) 1 }}");
        sb.AppendLine($"foreach n {{{string.Join(' ', massNodes)}}} {{ set rmMassN($n) 1 }}");
        // Pairs are emitted as braced two-element lists so that lassign and lindex can split them
        // in the Tcl.
        sb.AppendLine($"set rmMP {{{string.Join(' ', mps.Select(p => $"{{{p.R} {p.C}}}"))}}}");
        // The second node of each pair is marked as a slave, and fea_rm_settle never fixes a slave
        // node.
        sb.AppendLine("foreach pr $rmMP { set rmSlave([lindex $pr 1]) 1 }");
        // A flat list of node–elevation pairs, which fea_rm_ground reads two at a time.
        sb.AppendLine($"set rmWatch {{{string.Join(' ', watch)}}}");
        // rmFib0 keeps the fiber list from before any pruning; it is restored before the energy
        // totals. fea_rm_settle does a breadth-first search from the touched nodes through
        // elements and constraint pairs. It stops at the first anchor or mass node; otherwise it
        // drops the whole component and fixes it. For each fiber member, fracture is tested first,
        // then crush, then shear. On the first removal, thN 2000, rmExtraN 500, k 1000 and
        // thStride 5 give left 301; with room 60, a frame is written every 6 samples.
        sb.AppendLine("""
set rmCount 0; set rmFrames 0; set rmGround 0; set rmCalm 0; set rmIdx0 0; set rmEvery 1; set rmTouched {}
set rmFib0 $fibEl
# Every frame written counts toward the cap of the collapse frames.
rename fea_frame fea_frame0
proc fea_frame {step} { global rmFrames; incr rmFrames; fea_frame0 $step }
# The element → nodes and node → elements maps of the domain at the start of the shaking, and the constraint neighbours.
proc fea_rm_init {} {
  global rmEN rmNE rmNN rmMP
  foreach e [getEleTags] { set ns [eleNodes $e]; set rmEN($e) $ns; foreach nd $ns { lappend rmNE($nd) $e } }
  foreach pr $rmMP { lassign $pr a b; lappend rmNN($a) $b; lappend rmNN($b) $a }
}
# One element out of the domain and the maps; its nodes are checked afterwards (fea_rm_settle).
proc fea_rm_drop {e} {
  global rmEN rmNE rmTouched
  if {![info exists rmEN($e)]} return
  catch {remove element $e}
  foreach nd $rmEN($e) {
    set i [lsearch -exact $rmNE($nd) $e]
    if {$i >= 0} { set rmNE($nd) [lreplace $rmNE($nd) $i $i] }
    lappend rmTouched $nd
  }
  unset rmEN($e)
}
# A failed member: its element with its bar-slip springs and concentrated (IMK) hinge springs.
proc fea_rm_member {id} {
  global slipEl imkEl
  fea_rm_drop $id
  foreach end {0 1} { if {[info exists slipEl($id,$end)]} { fea_rm_drop $slipEl($id,$end) } }
  if {[info exists imkEl]} { foreach ie $imkEl { if {[lindex $ie 0] == $id} { fea_rm_drop [lindex $ie 2] } } }
}
# The nodes the removals touched: a part of the frame (through elements and constraints) that keeps a support or a mass stays;
# one with neither would make the matrix singular: its elements are removed and its nodes fixed (not the constrained ones).
# Those elements are written as RM … detached: the view hides them (their fixed nodes no longer follow the motion).
proc fea_rm_settle {idx} {
  global rmTouched rmNE rmNN rmEN rmAnchor rmMassN rmSlave rmFixed fh
  while {[llength $rmTouched]} {
    set todo [lsort -unique -integer $rmTouched]; set rmTouched {}
    foreach start $todo {
      if {[info exists seen($start)]} continue
      set comp [list $start]; set seen($start) 1; set ok 0; set i 0
      while {$i < [llength $comp]} {
        set nd [lindex $comp $i]; incr i
        if {[info exists rmAnchor($nd)] || [info exists rmMassN($nd)]} { set ok 1; break }
        set nb {}
        if {[info exists rmNE($nd)]} { foreach e $rmNE($nd) { foreach o $rmEN($e) { lappend nb $o } } }
        if {[info exists rmNN($nd)]} { foreach o $rmNN($nd) { lappend nb $o } }
        foreach o $nb { if {![info exists seen($o)]} { set seen($o) 1; lappend comp $o } }
      }
      if {$ok} continue
      foreach nd $comp {
        if {[info exists rmNE($nd)]} { foreach e $rmNE($nd) { if {[info exists rmEN($e)]} { puts $fh "RM $idx $e [getTime] detached" }; fea_rm_drop $e } }
      }
      foreach nd $comp {
        if {![info exists rmSlave($nd)] && ![info exists rmFixed($nd)]} { catch {fix $nd 1 1 1 1 1 1}; set rmFixed($nd) 1; set rmAnchor($nd) 1 }
      }
    }
    # Dropping a part's elements touched only its own nodes (now fixed): the loop ends.
    set left {}; foreach nd $rmTouched { if {![info exists seen($nd)]} { lappend left $nd } }; set rmTouched $left
  }
}
# The lists the checks, the frames and the base shear walk: only elements still in the domain.
proc fea_rm_lists {} {
  global fibEl beamIds baseEls imkEl jointSp wallEl rmEN
  set l {}; foreach id $fibEl { if {[info exists rmEN($id)]} { lappend l $id } }; set fibEl $l
  set l {}; foreach id $beamIds { if {[info exists rmEN($id)]} { lappend l $id } }; set beamIds $l
  set l {}; foreach be $baseEls { if {[info exists rmEN([lindex $be 0])]} { lappend l $be } }; set baseEls $l
  set l {}; foreach w $wallEl { if {[info exists rmEN([lindex $w 0])]} { lappend l $w } }; set wallEl $l
  if {[info exists imkEl]} { set l {}; foreach ie $imkEl { if {[info exists rmEN([lindex $ie 0])] && [info exists rmEN([lindex $ie 2])]} { lappend l $ie } }; set imkEl $l }
  if {[info exists jointSp]} { set l {}; foreach js $jointSp { if {[info exists rmEN([lindex $js 1])]} { lappend l $js } }; set jointSp $l }
}
# After the checks of a sample: the members that failed are removed (RM sample element time reason). Returns how many.
proc fea_rm_check {idx k} {
  global fh fibEl imkEl crushed sheared maxStrain rmFrac rmCrush rmShear rmEN rmCount rmCalm rmCalmSteps rmIdx0 rmEvery thEnd thN rmExtraN thStride rmFrames rmFrameCap
  set hits {}
  foreach id $fibEl {
    set why {}
    if {$rmFrac > 0 && [info exists maxStrain($id)] && $maxStrain($id) >= $rmFrac} { set why fracture }
    foreach end {0 1} {
      if {$why ne {}} break
      if {$rmCrush && [info exists crushed($id,$end)]} { set why crush } elseif {$rmShear && [info exists sheared($id,$end)]} { set why shear }
    }
    if {$why ne {}} { lappend hits $id $why }
  }
  if {$rmShear && [info exists imkEl]} {
    foreach ie $imkEl { set id [lindex $ie 0]; if {[info exists sheared($id,[lindex $ie 1])] && [lsearch -exact $hits $id] < 0} { lappend hits $id shear } }
  }
  if {[llength $hits] == 0} { return 0 }
  set n 0
  foreach {id why} $hits {
    if {![info exists rmEN($id)]} continue
    puts $fh "RM $idx $id [getTime] $why"
    fea_rm_member $id
    incr n
  }
  if {$n == 0} { return 0 }
  fea_rm_settle $idx
  fea_rm_lists
  # A fresh solver: OpenSees 3.8's UmfPack keeps the old size after a removal.
  if {[catch {system UmfPack}]} {system BandGeneral}
  if {$rmCount == 0} {
    # The collapse starts: the extra free time after the record, and frames from here on (at most rmFrameCap in all).
    set thEnd [expr {$thN + $rmExtraN}]
    set rmIdx0 $idx
    set left [expr {($thEnd - $k) / $thStride + 1}]
    set room [expr {max(1, $rmFrameCap - $rmFrames)}]
    set rmEvery [expr {max(1, int(ceil(double($left) / $room)))}]
  }
  incr rmCount $n
  # A sudden removal is a shock: the next steps in smaller sub-steps.
  set rmCalm $rmCalmSteps
  return $n
}
# A frame of the collapse at this sample?
proc fea_rm_frame {idx} {
  global rmCount rmFrames rmFrameCap rmIdx0 rmEvery
  expr {$rmCount > 0 && $rmFrames < $rmFrameCap && ($idx - $rmIdx0) % $rmEvery == 0}
}
# Down: the control node has dropped by 90 % of its height above the base, or a floor node has reached the base level.
proc fea_rm_ground {} {
  global rmWatch rmBaseZ rmFixed cn rmCnH
  if {$rmCnH > 0 && ![info exists rmFixed($cn)] && -[nodeDisp $cn 3] >= 0.9 * $rmCnH} { return 1 }
  foreach {nd z0} $rmWatch { if {![info exists rmFixed($nd)] && $z0 + [nodeDisp $nd 3] <= $rmBaseZ} { return 1 } }
  return 0
}
""");
    }

    /// <summary>
    /// Rewrites the time-history loop text so that it runs the removal procs. Every swap replaces
    /// all ordinal matches of its text, and it fails loudly when the text is absent.
    /// </summary>
    private static string RemovalLoop(string loop)
    {
        static string Swap(string text, string from, string to)
        {
            // A missing pattern throws here instead of leaving the script silently without that
            // removal behaviour.
            if (!text.Contains(from, StringComparison.Ordinal))
                throw new InvalidOperationException($"The time history loop changed: '{from}' not found (OpenSeesRunner.Removal.cs).");
            return text.Replace(from, to, StringComparison.Ordinal);
        }
        // fea_rm_init builds its maps once, before the first step, from the domain as it stands
        // then. The loop bound becomes thEnd, which fea_rm_check extends by rmExtraN when the
        // collapse starts.
        loop = Swap(loop, "for {set k 1} {$k <= $thN && !$done} {incr k} {",
            "fea_rm_init; set thEnd $thN\nfor {set k 1} {$k <= $thEnd && !$done} {incr k} {");
        // A calm sub-stepping right after each removal.
        loop = Swap(loop, "for {set j 0} {$j < $thSub} {incr j} { if {[fea_adv $h 0] != 0} { set bad 1; break } }",
            "set nS $thSub; if {$rmCalm > 0} { set nS [expr {$thSub * $rmCalmSub}]; incr rmCalm -1 }; set hS [expr {$thDt / $nS}]\n" +
            "  for {set j 0} {$j < $nS} {incr j} { if {[fea_adv $hS 0] != 0} { set bad 1; break } }");
        // The ground ends the collapse.
        loop = Swap(loop, "set worst [fea_drift]",
            "set worst [fea_drift]\n  if {$rmCount > 0 && [fea_rm_ground]} { set rmGround 1 }");
        // In the sub-stepping swapped in above, thSub 2 and rmCalmSub 4 give 8 sub-steps of thDt/8
        // during each of the rmCalm steps after a removal. Here a stride sample is also forced at
        // the new last step and as soon as the ground is reached.
        loop = Swap(loop, "if {$k % $thStride == 0 || $k == $thN || $worst > $thLimit} {",
            "if {$k % $thStride == 0 || $k == $thEnd || $worst > $thLimit || $rmGround} {");
        // The removal checks at every stride step.
        loop = Swap(loop, "fea_check $idx [expr {$idx % 4 == 0}]", "fea_check $idx 1\n    if {!$rmGround} { fea_rm_check $idx $k }");
        // A collapsed structure ends the analysis.
        loop = Swap(loop, "if {$worst > $thLimit} {", "if {$worst > $thLimit || $rmGround} {");
        // The COLLAPSE line gains a reason: ground when fea_rm_ground fired, otherwise drift over
        // the limit.
        loop = Swap(loop, "puts $fh \"COLLAPSE $idx [getTime]\"",
            "if {$rmGround} { set rmWhy ground } else { set rmWhy drift }; puts $fh \"COLLAPSE $idx [getTime] $rmWhy\"");
        // The collapse is written in full.
        loop = Swap(loop, "($idx % $thFrameEvery == 0 || abs($u) > 1.3 * $snap)", "($idx % $thFrameEvery == 0 || abs($u) > 1.3 * $snap || [fea_rm_frame $idx])");
        // The progress of the collapse.
        loop = Swap(loop, "puts \"FEA_PROGRESS $k $thN\"", "puts \"FEA_PROGRESS $k $thEnd\"");
        // The energy totals walk the fiber list of the start of the shaking again.
        loop = Swap(loop, "if {$feaEnergy} { fe::totals [getTime] }", "set fibEl $rmFib0\nif {$feaEnergy} { fe::totals [getTime] }");
        return loop;
    }

    // ===== The analysis settings =====
    // The Tcl commands the builder emits are fixed, so the options edit the generated script
    // once it exists (ApplySettings).
    internal static SolverSettings? ReadSolverSettings(JsonNode? openSees)
    {
        // Returns null when the solver object is missing or empty; ApplySettings then keeps the
        // builder's commands and changes only the Newmark parameters.
        var s = openSees?["solver"] as JsonObject;
        if (s is null || s.Count == 0) return null;
        // Accepts only a string value found in the allowed list; any other value, type or absent
        // key gives the fallback.
        string Pick(string key, string[] allowed, string fallback) =>
            s[key] is JsonValue v && v.TryGetValue<string>(out var x) && allowed.Contains(x) ? x : fallback;
        // Unknown algorithm names are dropped, and an empty result becomes null below so that the
        // builder's own lists stay in force.
        var algs = (s["algorithms"] as JsonArray)?.Select(a => a?.GetValue<string>() ?? "").Where(a => Algorithms.Contains(a)).ToArray();
        // When rhoInf is given, alpha is 2ρ/(1+ρ): 0.8 gives 0.889 and 0.5 gives 0.667. A ρ of 0
        // gives 0, which the clamp below raises to 2/3.
        var hhtAlpha = s["rhoInf"] is not null ? 2 * Num(s["rhoInf"], 0) / (1 + Num(s["rhoInf"], 0)) : Num(s["hhtAlpha"], 0.9);
        // Zero or negative tolerances fall back to 1e-8 static and 1e-6 dynamic.
        var tolS = Num(s["tolStatic"], 1e-8); var tolD = Num(s["tolDynamic"], 1e-6);
        return new SolverSettings(
            Test: Pick("test", TestTypes, "NormDispIncr"),
            TolStatic: tolS > 0 ? tolS : 1e-8,
            TolDynamic: tolD > 0 ? tolD : 1e-6,
            IterFactor: Math.Clamp(Num(s["iterations"], 1), 0.1, 20),
            Algorithms: algs is { Length: > 0 } ? algs : null,
            System: Pick("system", Systems, "UmfPack"),
            Numberer: Pick("numberer", Numberers, "RCM"),
            Constraints: Pick("constraints", Handlers, "Transformation"),
            Integrator: Pick("integrator", Integrators, "Newmark"),
            HhtAlpha: Math.Clamp(hhtAlpha, 2.0 / 3.0, 1.0),
            RhoInf: Math.Clamp(Num(s["rhoInf"], 0.8), 0, 1),
            ArcLength: s["arcLength"]?.GetValue<bool>() ?? false);
    }

    // The settings block: the variables of the study's options and the wrapper procs the edited script
    // calls in place of the builder's fixed test/algorithm/system/integrator commands.
    internal static string SettingsHeader(SolverSettings s)
    {
        // Newmark, the default, takes its gamma and beta from the parameters. HHT carries the
        // clamped alpha, and the other integrators take no arguments.
        var integrator = s.Integrator switch
        {
            "HHT" => "HHT " + D(s.HhtAlpha),
            "TRBDF2" => "TRBDF2",
            "CentralDifference" => "CentralDifference",
            "ExplicitDifference" => "ExplicitDifference",
            _ => "Newmark " + D(P("newmarkGamma", 0.5)) + " " + D(P("newmarkBeta", 0.25)),
        };
        // An explicit setup forces Linear. With no study list, feaAlgs stays empty, so fea_algs
        // returns each call's own default list.
        var algs = s.Explicit ? "{Linear}" : s.Algorithms is null ? "" : string.Join(' ', s.Algorithms.Select(a => "{" + a + "}"));
        // fea_test scales the builder's tolerance by the study's ratio for the current phase;
        // feaTolD 1e-5 turns 1e-6 into 1e-5. Iterations 10 with a factor of 2 become 20.
        // fea_system falls back to UmfPack, then to BandGeneral.
        return new StringBuilder()
            .AppendLine("# --- analysis settings of the study")
            .AppendLine($"set feaTest {s.Test}; set feaTolS {D(s.TolStatic)}; set feaTolD {D(s.TolDynamic)}; set feaIterF {D(s.IterFactor)}; set feaPhase S")
            .AppendLine("set feaAlgs {" + algs + "}")
            .AppendLine($"set feaSystem {s.System}; set feaNumberer {s.Numberer}; set feaArc {(s.ArcLength ? 1 : 0)}")
            .AppendLine(s.Constraints switch { "Penalty" => "set feaConstraints {Penalty 1.0e14 1.0e14}", "Lagrange" => "set feaConstraints {Lagrange}", _ => "set feaConstraints {Transformation}" })
            .AppendLine("set feaIntegrator {" + integrator + "}")
            .AppendLine("""
proc fea_test {tol iter {flag 0}} {
  global feaTest feaTolS feaTolD feaIterF feaPhase
  # The built-in tolerances (1e-8 static, 1e-6 transient, and the looser fall-backs) scale with the study's two tolerances.
  set ref [expr {$feaPhase eq "D" ? $feaTolD / 1.0e-6 : $feaTolS / 1.0e-8}]
  test $feaTest [expr {$tol * $ref}] [expr {max(1, int(round($iter * $feaIterF)))}] $flag
}
proc fea_algs {def} { global feaAlgs; if {[llength $feaAlgs]} { return $feaAlgs }; return $def }
proc fea_alg0 {} { algorithm {*}[lindex [fea_algs {Newton}] 0] }
proc fea_system {} { global feaSystem; if {[catch {system {*}$feaSystem}]} { if {[catch {system UmfPack}]} { system BandGeneral } } }
proc fea_integrator {} { global feaIntegrator; integrator {*}$feaIntegrator }
# --- end of the analysis settings
""").ToString();
    }

    /// <summary>The generated script with the study's analysis options: the builder's fixed commands become
    /// the wrapper procs, and the settings block goes before their first use.</summary>
    internal static string ApplySettings(string script, JsonNode? openSees)
    {
        var settings = ReadSolverSettings(openSees);
        // With no settings, only the Newmark line changes, getting its gamma and beta from the
        // parameters.
        if (settings is null)
            return script.Replace("integrator Newmark 0.5 0.25",
                "integrator Newmark " + D(P("newmarkGamma", 0.5)) + " " + D(P("newmarkBeta", 0.25)));

        var src = script;
        // "test NormDispIncr 1e-8 25 0" becomes "fea_test 1e-8 25", whose flag defaults to 0.
        src = Regex.Replace(src, @"test NormDispIncr (\S+) (\S+) 0", "fea_test $1 $2");
        src = src.Replace("if {[catch {system UmfPack}]} {system BandGeneral}", "fea_system");
        // A literal list such as {{Newton} {ModifiedNewton}} becomes the default argument of
        // fea_algs, so a study list replaces it.
        src = Regex.Replace(src, @"foreach alg (\{(?:\{[^{}]*\}\s*)+\})", "foreach alg [fea_algs $1]");
        // Only a bare "algorithm Newton" ending its command is swapped; one followed by options
        // such as -initial is left as it is.
        src = Regex.Replace(src, @"algorithm Newton(?=\s*($|;|\}|\n|\r))", "fea_alg0", RegexOptions.Multiline);
        src = src.Replace("integrator Newmark 0.5 0.25", "fea_integrator");
        src = Regex.Replace(src, @"\bnumberer RCM\b", "numberer $feaNumberer");
        src = Regex.Replace(src, @"\bconstraints Transformation\b", "constraints {*}$feaConstraints");
        // Every phase a test call runs under states its own tolerance family.
        src = Regex.Replace(src, @"\banalysis Transient\b", "analysis Transient; set feaPhase D");
        // fea_test reads feaPhase at each call, so its tolerance follows whichever analysis
        // command ran last.
        src = Regex.Replace(src, @"\banalysis Static\b", "analysis Static; set feaPhase S");

        var defs = SettingsHeader(settings);
        // Finds the earliest reference to anything the header defines; the header must precede it
        // or the Tcl fails on an undefined proc or variable.
        var firstUse = Regex.Match(src, @"\bfea_test\b|\bfea_system\b|\bfea_alg0\b|\bfea_integrator\b|\bfea_algs\b|\$feaNumberer|\$feaConstraints|\bfeaPhase\b|\bfeaArc\b");
        var wipeStart = Regex.Match(src, @"^wipe\s*$", RegexOptions.Multiline);
        // Without a wrapper reference or a bare wipe line, the header is simply prepended.
        if (!firstUse.Success || !wipeStart.Success) return defs + src;

        var lines = src.Split('\n');
        // depth[i] is the brace depth at the start of line i, counted from all braces on the
        // earlier lines.
        var depth = new int[lines.Length + 1];
        var wipeDepth = -1; var firstUseLine = -1; var off = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            // Because the wipe match starts a line, off reaches its index exactly at that line,
            // and the depth recorded is the wipe's.
            if (wipeDepth < 0 && off >= wipeStart.Index) wipeDepth = depth[i];
            // The first-use line is the first line whose end reaches the match index.
            if (firstUseLine < 0 && off + lines[i].Length >= firstUse.Index) firstUseLine = i;
            depth[i + 1] = depth[i] + lines[i].Count(c => c == '{') - lines[i].Count(c => c == '}');
            off += lines[i].Length + 1;
        }
        if (wipeDepth < 0 || firstUseLine < 0) return defs + src;
        // The header goes before the first use, at a line no deeper than the wipe: never inside a
        // multi-line statement (an `if {...} {` spanning lines).
        var at = firstUseLine;
        while (at > 0 && depth[at] > wipeDepth) at--;
        // For example, a first use inside a two-line if block at depth 1, with wipe at depth 0,
        // moves the header up to the if line.
        return string.Join('\n', lines.Take(at)) + (at > 0 ? "\n" : "") + defs + string.Join('\n', lines.Skip(at));
    }

    /// <summary>How many OpenSees processes run at once: FEA_OPENSEES_PARALLEL, or as many as the cores and the
    /// memory a model of this size allow, spread evenly over the waves of <paramref name="count"/> runs.</summary>
    internal static int ParallelRuns(int count = int.MaxValue, JsonObject? input = null)
    {
        // A positive, numeric FEA_OPENSEES_PARALLEL wins, capped at 64; any other value is
        // ignored.
        if (int.TryParse(Environment.GetEnvironmentVariable("FEA_OPENSEES_PARALLEL"), out var p) && p > 0) return Math.Min(p, 64);
        // With no input, a model of 5000 nodes is assumed.
        var nodes = (input?["nodes"] as JsonArray)?.Count ?? 5000;
        double budget = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_000_000_000.0;
        // Memory per run is taken as 0.4 plus 0.0001 per node, and 70 % of the memory is used: 16
        // with 5000 nodes gives 0.7·16/0.9 = 12. A budget of 0 gives 4.
        var ceiling = budget > 0 ? (int)(0.7 * budget / (0.4 + 0.0001 * nodes)) : 4;
        // Half the cores, bounded by the memory ceiling and kept between 1 and 64; with 16 cores
        // and ceiling 12 the limit is 8.
        var limit = Math.Clamp(Math.Min(Environment.ProcessorCount / 2, ceiling), 1, 64);
        if (count <= 0 || count == int.MaxValue) return limit;
        // Runs are spread evenly over the waves: 10 runs at limit 8 make 2 waves of 5 instead of 8
        // then 2.
        var waves = (count + limit - 1) / limit;
        return Math.Max(1, (count + waves - 1) / waves);
    }

    /// <summary>The OpenSees process start configuration.</summary>
    internal static ProcessStartInfo StartInfo(string exe, string dir)
    {
        // The script name is relative, so it resolves inside the working directory set here.
        var info = new ProcessStartInfo(exe, "model.tcl")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        // A job's OpenSees process gets one MKL/OpenMP thread by default so concurrent runs scale
        // linearly across cores; FEA_OPENSEES_THREADS overrides this for interactive diagnosis.
        var threads = int.TryParse(Environment.GetEnvironmentVariable("FEA_OPENSEES_THREADS"), out var t) && t > 0 ? t.ToString(CultureInfo.InvariantCulture) : "1";
        // Both variables get the same count, a positive FEA_OPENSEES_THREADS or else 1.
        info.Environment["MKL_NUM_THREADS"] = threads;
        info.Environment["OMP_NUM_THREADS"] = threads;
        return info;
    }

    /// <summary>
    /// A one-line summary of the study's solver options, or null when ReadSolverSettings finds
    /// none.
    /// </summary>
    internal static string? DescribeSettings(JsonNode? openSees)
    {
        var s = ReadSolverSettings(openSees);
        if (s is null) return null;
        var parts = new List<string>
        {
            $"test {s.Test} {s.TolStatic.ToString("0.#e0", CultureInfo.InvariantCulture)} / {s.TolDynamic.ToString("0.#e0", CultureInfo.InvariantCulture)}",
            "system " + s.System, "numberer " + s.Numberer, "constraints " + s.Constraints, "integrator " + s.Integrator,
        };
        // Algorithms appear only when the study names at least one known algorithm.
        if (s.Algorithms is not null) parts.Add("algorithms " + string.Join(" → ", s.Algorithms));
        if (s.ArcLength) parts.Add("arc-length fall-back");
        return "Analysis settings: " + string.Join(", ", parts);
    }
}
