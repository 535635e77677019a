/*
 * Writes the OpenSees Tcl script for a static pushover. Gravity goes on first under load control
 * and is then held, and the control node is pushed by displacement control through a list of
 * target displacements under a lateral pattern weighted by floor gravity load and height.
 * AppendFrameSetup emits the globals and the procs that the stepping loop calls (fea_check,
 * fea_frame, fea_try, fea_step), so it is written before that loop. Each step writes tagged lines
 * to the handle in fh: P for drift and shear, event lines, frames, and one closing STOP, SHEAR or
 * ULT line where the push ends early. Numbers flattens text tokens into doubles.
 */
using System.Text;
using System.Text.Json;

namespace GalveRix.Analysis;

/// <summary>
/// Generates the OpenSees script from the model and reads back its output.
/// </summary>
public static partial class OpenSeesRunner
{
    /// <summary>
    /// loads maps a node to its load vector, whose index 2 is the vertical component; pos maps a
    /// node to its coordinates, with z at index 2.
    /// </summary>
    private static void AppendPushover(StringBuilder sb, Plan plan, PushoverPlan po, bool stopAtShear,
        List<FiberWatch> fibers, Dictionary<int, double[]> loads,
        List<(int n, bool[] f)> supports, Dictionary<int, double[]> pos, List<int> beamIds)
    {
        // The frame's own push: gravity first, then the lateral loads held while the control node is displaced by displacement control.
        // It stops at the last target, when a step fails, on the first shear failure (when asked to), or past the ultimate strength.
        // Every step is recorded; frames are saved at intervals, at first yielding and at the turning points of the cyclic pattern.
        // Lateral load at a floor: its downward gravity load times its height above the base to the power k,
        // 0 for the uniform pattern and 1 otherwise (triangular).
        double k = po.Pattern == "uniform" ? 0.0 : 1.0;
        // Heights are measured from the lowest base node, and any node below it is clamped to zero
        // height by the Math.Max below.
        double baseZ = po.BaseNodes.Min(n => pos[n][2]);
        var baseSet = po.BaseNodes.ToHashSet();
        // Only downward loads off the base count. Example: a load of -100 at 3 above the base
        // gives 300 for the triangular pattern and 100 for the uniform one. With k = 1 a node at
        // base level gets 0; with k = 0, Math.Pow(0, 0) = 1 keeps its weight.
        var force = loads.Where(kv => kv.Value[2] < 0 && !baseSet.Contains(kv.Key))
            .ToDictionary(kv => kv.Key, kv => -kv.Value[2] * Math.Pow(Math.Max(0, pos[plan.Own(kv.Key)][2] - baseZ), k));
        double sum = force.Values.Sum();
        // Written as !(sum > 0) so that a NaN sum is also rejected, as well as zero or negative.
        if (!(sum > 0)) throw new NotSupportedException(
            "The frame pushover needs gravity loads on the floors (its lateral pattern follows their weights): "
            + "add the dead and live loads to the study's load combination.");
        AppendWeights(sb, loads, baseSet, plan);

        // The catch falls back to the BandGeneral solver when UmfPack cannot be created.
        sb.AppendLine("if {[catch {system UmfPack}]} {system BandGeneral}");
        sb.AppendLine("test NormDispIncr 1.0e-8 40 0");
        sb.AppendLine("algorithm Newton");
        // The increment is 1/n and the analyze call below runs the same n steps, so the gravity
        // load factor ends at exactly 1.
        sb.AppendLine($"integrator LoadControl {D(1.0 / PI("gravitySteps", 10, 1))}");
        sb.AppendLine("analysis Static");
        sb.AppendLine($"if {{[analyze {PI("gravitySteps", 10, 1)}] != 0}} {{error \"the gravity loads did not converge (is the frame stable under them?)\"}}");
        // loadConst freezes gravity and resets time, so the lateral pattern's load factor starts
        // from 0; fea_balanced compares the reactions with that factor.
        sb.AppendLine("loadConst -time 0.0");
        sb.AppendLine("timeSeries Linear 2");
        sb.AppendLine("pattern Plain 2 2 {");
        // Nodes are written in key order so the same model always yields the same script.
        foreach (var (node, q) in force.OrderBy(x => x.Key))
        {
            // Each force is divided by the pattern total, so the lateral loads sum to one and the
            // load factor of pattern 2 reads as base shear. Example: forces 300 and 600 give
            // shares 1/3 and 2/3. With Dof 2 the two components swap places.
            double a = po.ShakeC * q / sum;
            double b = po.ShakeS * q / sum;
            sb.AppendLine($"  load {node} {string.Join(' ', (po.Dof == 1
                ? new double[] { a, b, 0, 0, 0, 0 } : new double[] { b, a, 0, 0, 0, 0 }).Select(D))}");
        }
        sb.AppendLine("}");
        AppendFrameSetup(sb, plan, po, fibers, beamIds);
        // The targets are visited in order; a leg runs from the previous target, starting at 0.
        sb.AppendLine($"set targets {{{string.Join(' ', po.Targets.Select(D))}}}");
        // The drift step: at most the largest target over the chosen number of steps. Each leg to a target is split evenly,
        // so every turning point is landed on exactly.
        sb.AppendLine($"set dUmax [expr {{{D(Math.Max(1e-9, po.Targets.Max(Math.Abs)))} / double({po.Steps})}}]");
        // Cyclic: a frame at every turning point and no stop at the ultimate strength.
        sb.AppendLine($"set cyclic {(po.Cyclic ? 1 : 0)}");
        // total is the count of steps over all legs, each leg taking ceil(length / dUmax) steps
        // and at least 1. The -1e-9 stops rounding noise from adding a step. Example: targets {0.1
        // -0.1} with dUmax 0.01 give 10 + 20 = 30.
        sb.AppendLine("set total 0; set cur 0.0");
        sb.AppendLine("foreach T $targets { set total [expr {$total + max(1, int(ceil(abs($T - $cur) / $dUmax - 1e-9)))}]; set cur $T }");
        // Aims at about fifteen periodic frames: 30 steps give a frame every 2 steps; fewer than
        // 30 give a frame every step.
        sb.AppendLine("set every [expr {max(1, int($total / 15))}]");
        // peak is the largest base shear magnitude so far. fea_check sets anyShear on the first
        // shear capacity exceedance.
        sb.AppendLine("set peak 0.0; set anyShear 0");
        sb.AppendLine($"set stopShear {(stopAtShear ? 1 : 0)}");
        // fea_pframe writes at most one frame per step through feaLastFrame. fea_precord measures
        // base shear as the projected base reactions with their sign reversed, and records drift
        // relative to feaD0. It also saves a frame at the first yielding anywhere and at each wall
        // base's first yielding.
        sb.AppendLine(
@"proc fea_pframe {k} {
  global feaLastFrame
  if {[info exists feaLastFrame] && $feaLastFrame == $k} return
  set feaLastFrame $k
  fea_frame $k
}
proc fea_precord {k} {
  global fh baseNodes shakeC shakeS cn dof dof2 total peak yielded wallEl feaWallYF feaLastD feaD0
  reactions
  set shear 0.0
  foreach bn $baseNodes { set rr [nodeReaction $bn]; set shear [expr {$shear - $shakeC * [lindex $rr [expr {$dof - 1}]] - $shakeS * [lindex $rr [expr {$dof2 - 1}]]}] }
  puts ""FEA_PROGRESS $k $total""; flush stdout
  set feaLastD [expr {$shakeC * [nodeDisp $cn $dof] + $shakeS * [nodeDisp $cn $dof2]}]
  puts $fh ""P $k [expr {$feaLastD - $feaD0}] $shear""
  set before [array size yielded]
  fea_check $k
  if {abs($shear) > $peak} { set peak [expr {abs($shear)}] }
  if {$before == 0 && [array size yielded] > 0} { fea_pframe $k }
  foreach w $wallEl { set id [lindex $w 0]; if {[info exists yielded($id,0)] && ![info exists feaWallYF($id)]} { set feaWallYF($id) 1; fea_pframe $k } }
  return $shear
}
# Equilibrium of the committed state: the horizontal reactions at every fixed node (the supports, the ground nodes of springs and
# bearings) along the push against the lateral load factor, less their gravity value. A fall-back can accept a state far from it:
# NewtonLineSearch, when a force-based element fails its own iterations, takes a zero step that passes the displacement test
# (seen: 610 kN of reactions against 967 kN applied); recorded, that point would read as a sudden loss of strength. Within 1 % of the
# larger of the load factor and the peak: the looser last-resort tolerance leaves residuals of a fraction of that (0.8 % seen).
proc fea_hreact {} {
  global shakeC shakeS dof dof2 feaFixed
  reactions
  set h 0.0
  foreach n $feaFixed { set rr [nodeReaction $n]; if {[llength $rr] >= 2} { set h [expr {$h - $shakeC * [lindex $rr [expr {$dof - 1}]] - $shakeS * [lindex $rr [expr {$dof2 - 1}]]}] } }
  return $h
}
proc fea_balanced {} {
  global feaH0 peak feaAlgs
  # The Linear algorithm (one solve, no iterations) never balances a nonlinear step exactly: the user chose to accept that.
  if {[info exists feaAlgs] && [lindex [lindex $feaAlgs 0] 0] eq ""Linear""} { return 1 }
  set lam [getLoadFactor 2]
  return [expr {abs([fea_hreact] - $feaH0 - $lam) <= 0.01 * max(abs($lam), $peak)}]
}
# Out of equilibrium: iterate once more at the same control displacement; 0 when that restores it.
proc fea_rebalance {cn dof} {
  integrator DisplacementControl $cn $dof 0.0
  set ok 1
  foreach alg {{Newton} {KrylovNewton}} { algorithm {*}$alg; if {[analyze 1] == 0 && [fea_balanced]} { set ok 0; break } }
  algorithm Newton
  return $ok
}
# The last recorded step's frame, kept in memory (the lines of fea_frame) while it has none in the file: a push that stops on a
# state it cannot use (out of equilibrium) ends its frames there, not on that state.
proc fea_pkeep {k} {
  global feaKeep feaKeepStep nodeIds baseNodes fibEl maxStrain maxStress beamIds
  set t ""F $k""
  foreach id $nodeIds { append t ""\nU $k $id [nodeDisp $id]"" }
  foreach n $baseNodes { append t ""\nR $k $n [nodeReaction $n]"" }
  foreach id $fibEl { append t ""\nS $k $id $maxStrain($id) $maxStress($id)"" }
  foreach id $beamIds { append t ""\nB $k $id [eleResponse $id localForce]"" }
  set feaKeep $t; set feaKeepStep $k
}
proc fea_pkept {k} {
  global fh feaKeep feaKeepStep feaLastFrame
  if {[info exists feaLastFrame] && $feaLastFrame == $k} return
  if {[info exists feaKeepStep] && $feaKeepStep == $k} { puts $fh $feaKeep; set feaLastFrame $k } else { reactions; fea_pframe $k }
}");
        // nodeReaction reads stale values unless reactions has just been run, so every reading
        // below follows it.
        sb.AppendLine("reactions");
        // feaH0 is the horizontal reaction sum under gravity alone; fea_balanced subtracts it
        // before comparing with the load factor.
        sb.AppendLine("set feaFixed [getFixedNodes]; set feaH0 [fea_hreact]");
        // Drift in the P lines is counted from this post-gravity position, so any sway under
        // gravity does not show as push drift.
        sb.AppendLine("set feaD0 [expr {$shakeC * [nodeDisp $cn $dof] + $shakeS * [nodeDisp $cn $dof2]}]");
        sb.AppendLine("puts $fh \"P 0 0.0 0.0\"");
        sb.AppendLine("fea_check 0");
        sb.AppendLine("fea_pframe 0");
        // Walls that have already yielded under gravity are flagged here, so fea_precord does not
        // save a first-yield frame for them on step 1.
        sb.AppendLine("foreach w $wallEl { set id [lindex $w 0]; if {[info exists yielded($id,0)]} { set feaWallYF($id) 1 } }");
        // feaLastD is the projected control displacement at the last recorded step; a failed step
        // compares against it to tell whether it moved.
        sb.AppendLine("set feaLastD [expr {$shakeC * [nodeDisp $cn $dof] + $shakeS * [nodeDisp $cn $dof2]}]");
        sb.AppendLine("set k 0; set cur 0.0; set done 0");
        sb.AppendLine("foreach T $targets {");
        // This matches the count used for total, so k reaches total on the last step and the final
        // periodic frame falls on it.
        sb.AppendLine("  set n [expr {max(1, int(ceil(abs($T - $cur) / $dUmax - 1e-9)))}]");
        // Splitting each leg evenly lands it exactly on T. Example: cur 0, T 0.1, dUmax 0.03 give
        // n = ceil(3.33) = 4 and d = 0.025.
        sb.AppendLine("  set d [expr {($T - $cur) / double($n)}]");
        sb.AppendLine("  for {set i 0} {$i < $n} {incr i} {");
        sb.AppendLine("    incr k");
        sb.AppendLine("    set rc [fea_step $cn $dof [expr {$d * $shakeC}]]; set neq 0");
        // The step converged but is out of equilibrium. The load factor and the net reaction are
        // kept in feaNeq for the NEQ line, and neq stays 1 only if the rebalance fails.
        sb.AppendLine("    if {$rc == 0 && ![fea_balanced]} { set feaNeq \"[getLoadFactor 2] [expr {[fea_hreact] - $feaH0}]\"; set rc [fea_rebalance $cn $dof]; set neq $rc }");
        sb.AppendLine("    if {$rc != 0} {");
        // A failed step may still have advanced through the converged sub-steps of fea_step; it
        // counts as moved past 1 % of the step size.
        sb.AppendLine("      set moved [expr {abs($shakeC * [nodeDisp $cn $dof] + $shakeS * [nodeDisp $cn $dof2] - $feaLastD) > 0.01 * abs($d)}]");
        // A moved and balanced state is recorded as a last step. Otherwise the frames end on the
        // previous step, from the copy kept by fea_pkeep when no frame was written for it.
        sb.AppendLine("      if {$moved && !$neq && [fea_balanced]} { fea_precord $k; fea_pframe $k } else { fea_pkept [expr {$k - 1}]; if {$moved && !$neq} { set neq 1; set feaNeq \"[getLoadFactor 2] [expr {[fea_hreact] - $feaH0}]\" } }");
        sb.AppendLine("      if {$neq} { puts $fh \"NEQ $k $feaNeq\" }");
        sb.AppendLine("      puts $fh \"STOP $k\"; set done 1; break");
        sb.AppendLine("    }");
        sb.AppendLine("    set shear [fea_precord $k]");
        // stopShear comes from the caller; without it, shear failures are only logged as V lines
        // and the push goes on.
        sb.AppendLine("    if {$anyShear && $stopShear} { puts $fh \"SHEAR $k\"; fea_pframe $k; set done 1; break }");
        // Only a monotonic push stops here, once the shear falls below the given fraction of the
        // peak (0.8 unless set).
        sb.AppendLine($"    if {{!$cyclic && $peak > 0 && abs($shear) < {D(P("pushUltimate", 0.8))} * $peak}} {{ puts $fh \"ULT $k\"; fea_pframe $k; set done 1; break }}");
        // Periodic frames: the first step, every 'every' steps and the last planned step.
        sb.AppendLine("    if {$k == 1 || $k % $every == 0 || $k == $total} { fea_pframe $k }");
        // feaLastFrame always exists here because frame 0 was written before the loop.
        sb.AppendLine("    if {$feaLastFrame != $k} { fea_pkeep $k }");
        sb.AppendLine("  }");
        // done breaks the target loop as well, because the inner break leaves only the step loop.
        sb.AppendLine("  if {$done} break");
        sb.AppendLine("  set cur $T");
        sb.AppendLine("  if {$cyclic} { fea_pframe $k }  ;# the turning points");
        sb.AppendLine("}");
    }

    /// <summary>The shared part of the frame push: the steel fibre sections with their hinge ends, the wall base gauges, the step helpers.</summary>
    private static void AppendFrameSetup(StringBuilder sb, Plan plan, PushoverPlan po, List<FiberWatch> fibers, List<int> beamIds)
    {
        // The sections whose fibres the push watches: those with watched element ends and those assigned to a condensed beam's end.
        var endTags = plan.EndSection.Values.ToHashSet();
        // A fibre set is watched if it has element ends to check or if its section is assigned to
        // a condensed beam's end.
        var watched = fibers.Where(f => f.Ends.Count > 0 || endTags.Contains(f.IntegrationTag)).ToList();
        // Each watched element is paired with its section tag; only the element ids go into fibEl.
        var pairs = watched.SelectMany(f => f.Ends.Keys.Select(e => (e, f.IntegrationTag))).ToList();
        sb.AppendLine($"set fibEl {{{string.Join(' ', pairs.Select(e => e.e))}}}");
        // Each wall entry is {id ey ecu}; every wall base gets the same yield and crushing strains
        // from the plan.
        sb.AppendLine($"set wallEl {{{string.Join(' ', plan.WallBase.Select(id => $"{{{id} {D(plan.WallEy)} {D(plan.WallEcu)}}}"))}}}");
        AppendWallGauges(sb, plan);
        foreach (var f in watched)
        {
            // These Tcl arrays are keyed by section tag. vcap holds the local y and z shear
            // capacities, and fea_check skips the shear test when the y capacity is not positive.
            sb.AppendLine($"set steelTag({f.IntegrationTag}) {f.SteelTag}; set coreTag({f.IntegrationTag}) {f.CoreTag}; set eyv({f.IntegrationTag}) {D(f.Ey)}; set ecuv({f.IntegrationTag}) {D(f.Ecu)}; set vcap({f.IntegrationTag}) {{{D(f.Vy)} {D(f.Vz)}}}");
            sb.AppendLine($"set steelFib({f.IntegrationTag}) {{{string.Join(' ', f.Steel.Select(p => $"{{{D(p.y)} {D(p.z)}}}"))}}}");
            sb.AppendLine($"set coreFib({f.IntegrationTag}) {{{string.Join(' ', f.Core.Select(p => $"{{{D(p.y)} {D(p.z)}}}"))}}}");
            foreach (var (i, hinges) in f.Ends)
            {
                // Each element gets its default section, its list of {section end} hinge points
                // and strain and stress maxima starting at zero.
                sb.AppendLine($"set secOf({i}) {f.IntegrationTag}; set hingeEnds({i}) {{{string.Join(' ', hinges.Select(x => $"{{{x.sec} {x.end}}}"))}}}; set maxStrain({i}) 0.0; set maxStress({i}) 0.0");
            }
            // slipEl maps an element end to the element whose section deformation gives that end's
            // slip rotation.
            foreach (var ((e, no), sp) in f.SlipElements) sb.AppendLine($"set slipEl({e},{no}) {sp}");
        }
        // A condensed beam span across a change of bars is one element with two hinges, each watching its own end's section.
        foreach (var ((i, end), s) in plan.EndSection) sb.AppendLine($"set secEnd({i},{end}) {s}");
        sb.AppendLine($"set beamIds {{{string.Join(' ', beamIds)}}}");
        sb.AppendLine($"set nodeIds {{{string.Join(' ', plan.NodeIds)}}}");
        sb.AppendLine($"set baseNodes {{{string.Join(' ', po.BaseNodes)}}}");
        // dof2 is the other horizontal direction, used with shakeS in every projected displacement
        // and shear.
        sb.AppendLine($"set cn {po.ControlNode}; set dof {po.Dof}; set dof2 {(po.Dof == 1 ? 2 : 1)}");
        sb.AppendLine($"set shakeC {D(po.ShakeC)}; set shakeS {D(po.ShakeS)}");
        // With hEvery at 1, fea_check writes an H line for every hinge at every step.
        sb.AppendLine("set hEvery 1");
        // The step's fall-back tiers (sub-steps and tolerance, from the analysis settings) and the arc-length fall-back.
        sb.AppendLine($"set feaTiers {{{PI("subSteps1", 10, 1)} 1.0e-8 {PI("subSteps2", 100, 1)} 1.0e-8 {PI("subSteps2", 100, 1)} {D(P("lastResortTolStatic", 1e-6))}}}; set feaArcDiv {D(P("arcDivisions", 10.0))}; set feaArcSteps {PI("arcSteps", 60, 1)}");
        AppendImkWatch(sb, plan);
        // Each joint entry pairs the joint node with its spring element, read by fea_check.
        sb.AppendLine($"set jointSp {{{string.Join(' ', plan.Joints.Select(j => $"{{{j.Node} {j.Spring}}}"))}}}");
        // fea_check writes each first yield, crushing and shear event once per element end through
        // flag arrays; passing 0 for fib skips the fibre scan. Joint rotations are written only
        // when they grow more than 5 % plus 1e-6. fea_try tries four algorithms in turn and always
        // restores Newton. fea_step then retries with sub-steps and looser tolerances, and tries
        // arc length last, restoring the displacement integrator and test each time.
        sb.AppendLine(
@"proc fea_check {step {fib 1}} {
  global fh wallEl fibEl secOf secEnd hingeEnds steelFib coreFib steelTag coreTag eyv ecuv vcap yielded crushed sheared anyShear maxStrain maxStress slipEl phiMax vMax hEvery
  foreach id $fibEl {
    set s $secOf($id)
    set lf [eleResponse $id localForce]
    foreach pe $hingeEnds($id) {
      lassign $pe sec end
      # A condensed beam span across a change of bars: this end's own section.
      set s $secOf($id); if {[info exists secEnd($id,$end)]} { set s $secEnd($id,$end) }
      set dsec [eleResponse $id section $sec deformation]
      set phi 0.0
      if {[llength $dsec] >= 3} { set phi [expr {hypot([lindex $dsec 1], [lindex $dsec 2])}] }
      # The shear at this end of the member: the element end forces (local y, z shears at node i: 1, 2; at node j: 7, 8).
      set vy 0.0; set vz 0.0
      if {[llength $lf] >= 12} { if {$end == 0} { set vy [lindex $lf 1]; set vz [lindex $lf 2] } else { set vy [lindex $lf 7]; set vz [lindex $lf 8] } }
      set slip 0.0
      if {[info exists slipEl($id,$end)]} { set sd [eleResponse $slipEl($id,$end) section deformation]; if {[llength $sd] >= 3} { set slip [expr {hypot([lindex $sd 1], [lindex $sd 2])}] } }
      set vr [expr {hypot($vy, $vz)}]
      if {$step % $hEvery == 0} { puts $fh ""H $step $id $end $phi $vr $slip"" }
      if {![info exists phiMax($id,$end)] || $phi > $phiMax($id,$end)} { set phiMax($id,$end) $phi }
      if {![info exists vMax($id,$end)] || $vr > $vMax($id,$end)} { set vMax($id,$end) $vr }
      set caps $vcap($s)
      if {[lindex $caps 0] > 0 && ![info exists sheared($id,$end)] && (abs($vy) >= [lindex $caps 0] || abs($vz) >= [lindex $caps 1])} { set sheared($id,$end) 1; set anyShear 1; puts $fh ""V $step $id $end"" }
      if {$fib} {
      foreach yz $steelFib($s) {
        set r [eleResponse $id section $sec fiber [lindex $yz 0] [lindex $yz 1] $steelTag($s) stressStrain]
        if {[llength $r] < 2} continue
        set sig [lindex $r 0]; set eps [lindex $r 1]
        if {abs($eps) > $maxStrain($id)} { set maxStrain($id) [expr {abs($eps)}] }
        if {abs($sig) > $maxStress($id)} { set maxStress($id) [expr {abs($sig)}] }
        if {![info exists yielded($id,$end)] && abs($eps) >= $eyv($s)} { set yielded($id,$end) 1; puts $fh ""Y $step $id $end $phi $slip"" }
      }
      foreach yz $coreFib($s) {
        set r [eleResponse $id section $sec fiber [lindex $yz 0] [lindex $yz 1] $coreTag($s) stressStrain]
        if {[llength $r] >= 2 && [lindex $r 1] <= -$ecuv($s) && ![info exists crushed($id,$end)]} { set crushed($id,$end) 1; puts $fh ""C $step $id $end"" }
      }
      }
    }
  }
  # Scissors joints: the largest spring rotation (joint shear distortion) so far, written when it grows.
  global jointSp jMax
  if {[info exists jointSp]} {
    foreach js $jointSp {
      lassign $js nd sp
      set dv [eleResponse $sp deformation]
      if {[llength $dv] >= 6} {
        set r [expr {max(abs([lindex $dv 3]), abs([lindex $dv 4]))}]
        if {![info exists jMax($nd)] || $r > 1.05 * $jMax($nd) + 1.0e-6} { set jMax($nd) $r; puts $fh ""JR $step $nd $r"" }
      }
    }
  }
  # Concentrated (IMK) hinges: the spring rotations about local y and z are the hinge rotations (written as H lines over a unit length).
  global imkEl
  if {[info exists imkEl]} {
    foreach ie $imkEl {
      lassign $ie id end sp thy thz cvy cvz
      set dv [eleResponse $sp deformation]
      set ry 0.0; set rz 0.0
      if {[llength $dv] >= 6} { set ry [lindex $dv 4]; set rz [lindex $dv 5] }
      set phi [expr {hypot($ry, $rz)}]
      set lf [eleResponse $id localForce]
      set vy 0.0; set vz 0.0
      if {[llength $lf] >= 12} { if {$end == 0} { set vy [lindex $lf 1]; set vz [lindex $lf 2] } else { set vy [lindex $lf 7]; set vz [lindex $lf 8] } }
      set vr [expr {hypot($vy, $vz)}]
      if {$step % $hEvery == 0} { puts $fh ""H $step $id $end $phi $vr 0.0"" }
      if {![info exists phiMax($id,$end)] || $phi > $phiMax($id,$end)} { set phiMax($id,$end) $phi }
      if {![info exists vMax($id,$end)] || $vr > $vMax($id,$end)} { set vMax($id,$end) $vr }
      if {$cvy > 0 && ![info exists sheared($id,$end)] && (abs($vy) >= $cvy || abs($vz) >= $cvz)} { set sheared($id,$end) 1; set anyShear 1; puts $fh ""V $step $id $end"" }
      if {![info exists yielded($id,$end)] && (abs($ry) >= $thy || abs($rz) >= $thz)} { set yielded($id,$end) 1; puts $fh ""Y $step $id $end $phi 0.0"" }
    }
  }
  foreach w $wallEl {
    lassign $w id ey ecu
    set fs [eleResponse $id Fiber_Strain]
    if {[llength $fs] == 0} continue
    set mx -1.0e9; set mn 1.0e9
    foreach e $fs { if {$e > $mx} { set mx $e }; if {$e < $mn} { set mn $e } }
    puts $fh ""WS $step $id $mx $mn""
    if {![info exists yielded($id,0)] && $mx >= $ey} { set yielded($id,0) 1; puts $fh ""Y $step $id 0 0.0 0.0"" }
    if {![info exists crushed($id,0)] && $mn <= -$ecu} { set crushed($id,0) 1; puts $fh ""C $step $id 0"" }
  }
  if {[llength [info procs fea_wg]]} { fea_wg $step }
}
proc fea_frame {step} {
  global fh fibEl nodeIds beamIds baseNodes maxStrain maxStress
  puts $fh ""F $step""
  foreach id $nodeIds { puts $fh ""U $step $id [nodeDisp $id]"" }
  foreach n $baseNodes { puts $fh ""R $step $n [nodeReaction $n]"" }
  foreach id $fibEl { puts $fh ""S $step $id $maxStrain($id) $maxStress($id)"" }
  foreach id $beamIds { puts $fh ""B $step $id [eleResponse $id localForce]"" }
  if {[llength [info procs fea_out_frame]]} { fea_out_frame $step }
}
proc fea_try {} {
  foreach alg {{Newton} {ModifiedNewton -initial} {KrylovNewton} {NewtonLineSearch 0.8}} {
    algorithm {*}$alg
    if {[analyze 1] == 0} { algorithm Newton; return 0 }
  }
  algorithm Newton
  return 1
}
proc fea_step {cn dof dU} {
  global feaTiers feaArcDiv feaArcSteps
  set goal [expr {[nodeDisp $cn $dof] + $dU}]
  integrator DisplacementControl $cn $dof $dU
  if {[fea_try] == 0} { return 0 }
  # Smaller steps, then a looser tolerance as the last resort. The sub-steps that converged stay: each tier pushes only what is left.
  foreach {n tol} $feaTiers {
    set left [expr {$goal - [nodeDisp $cn $dof]}]
    if {abs($left) <= 1.0e-6 * abs($dU)} { integrator DisplacementControl $cn $dof $dU; return 0 }
    test NormDispIncr $tol 100 0
    integrator DisplacementControl $cn $dof [expr {$left / $n}]
    set ok 0
    for {set i 0} {$i < $n && $ok == 0} {incr i} { set ok [fea_try] }
    test NormDispIncr 1.0e-8 40 0
    integrator DisplacementControl $cn $dof $dU
    if {$ok == 0} { return 0 }
  }
  # The study's arc-length fall-back (analysis settings): through a snap-back or a limit point that displacement control cannot pass.
  global feaArc
  if {[info exists feaArc] && $feaArc} {
    set left [expr {$goal - [nodeDisp $cn $dof]}]
    integrator ArcLength [expr {max(abs($left) / $feaArcDiv, 1.0e-9)}] 1.0
    for {set i 0} {$i < $feaArcSteps} {incr i} {
      if {[fea_try] != 0} break
      set now [nodeDisp $cn $dof]
      if {($dU > 0 && $now >= $goal) || ($dU < 0 && $now <= $goal)} { integrator DisplacementControl $cn $dof $dU; return 0 }
    }
    integrator DisplacementControl $cn $dof $dU
  }
  return 1
}");
    }

    /// <summary>
    /// Skips the first 'from' tokens and concatenates the values Number gives for each remaining
    /// token, in order.
    /// </summary>
    private static double[] Numbers(string[] parts, int from)
        => parts.Skip(from).SelectMany(Number).ToArray();
}
