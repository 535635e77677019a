using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
        // Column-removal pushdown. Picks the downward loads on the bays around the removed column and writes
        // the script that takes the column's forces off over the removal steps (patterns 5 and 6). It then
        // pushes that area down, first with load control up to Ω_N and then with displacement control on
        // the node up to the capacity. For each step it writes a "P" line to the results file:
        //   P <step> <load factor> <push-down disp> <load factor>
        // Throws when no gravity loads lie inside the area.
    static void AppendCollapsePushdown(StringBuilder sb,
        Dictionary<int, double[]> loads, Dictionary<int, double[]> pos, JsonNode scenario, int node, List<int> orphans)
    {
        // The script written here calls fea_try, fea_step, fea_check and fea_frame (written by
        // AppendFrameSetup) and reads $fh, $bnodes, $rf, $u0, $climit, $cSteps, $cOmega and
        // $fibEl, so all of them must come earlier in the script.
        var area = scenario["area"];
        // Missing bounds leave the area open on that side. The default floor is the removed node's
        // own height less 1 mm, so it takes the loads at and above that level; pos must hold the
        // removed node.
        double x0 = Num(area?["x0"], double.NegativeInfinity), x1 = Num(area?["x1"], double.PositiveInfinity),
               y0 = Num(area?["y0"], double.NegativeInfinity), y1 = Num(area?["y1"], double.PositiveInfinity),
               zMin = Num(area?["z"], pos[node][2] - 0.001);
        var skip = orphans.ToHashSet();
        // Only downward (negative z) loads count, and nodes with no position are dropped. Each
        // bound has a 1 mm tolerance. Ordering by id keeps the written script the same from run to
        // run.
        var areaLoads = loads.Where(kv => kv.Value[2] < 0 && !skip.Contains(kv.Key) && pos.TryGetValue(kv.Key, out var p)
            && p[0] >= x0 - 0.001 && p[0] <= x1 + 0.001 && p[1] >= y0 - 0.001 && p[1] <= y1 + 0.001
            && p[2] >= zMin - 0.001).OrderBy(kv => kv.Key).ToList();
        if (areaLoads.Count == 0) throw new NotSupportedException("The pushdown found no gravity loads on the bays around the removed column.");
        sb.AppendLine($"set cnode {node}");
        // Written as a positive total: loads of -40 and -60 give AREA 100.
        sb.AppendLine($"puts $fh \"AREA {D(areaLoads.Sum(kv => -kv.Value[2]))}\""); // the gravity load on the area around the removed column
        // recovery tiers for the load-controlled steps: pairs of substep count and tolerance, the last one looser
        sb.AppendLine($"set cTiers {{{PI("subSteps1", 10, 1)} 1.0e-8 {PI("subSteps2", 100, 1)} 1.0e-8 {PI("subSteps2", 100, 1)} {D(P("lastResortTolStatic", 1e-6))}}}; set cTierIter {PI("lastResortIterations", 100, 1)}; set cRemoval {PI("pushdownRemovalSteps", 10, 1)}");
        // fea_lstep pat dl: one load-controlled step worth dl of the pattern's factor, retried in tiers over the remaining factor gap
        sb.AppendLine(@"proc fea_lstep {pat dl} {
  global cTiers cTierIter
  set goal [expr {[getLoadFactor $pat] + $dl}]
  integrator LoadControl $dl
  if {[fea_try] == 0} { return 0 }
  foreach {n tol} $cTiers {
    set left [expr {$goal - [getLoadFactor $pat]}]
    if {abs($left) <= 1.0e-9 * max(1.0, abs($dl))} { return 0 }
    test NormDispIncr $tol $cTierIter 0
    integrator LoadControl [expr {$left / $n}]
    set ok 0
    for {set i 0} {$i < $n && $ok == 0} {incr i} { set ok [fea_try] }
    test NormDispIncr 1.0e-8 40 0
    if {$ok == 0} { return 0 }
  }
  return 1
}");
        // Removal: the column's forces held (pattern 5) and taken off again (pattern 6) in $cRemoval static steps.
        sb.AppendLine(@"# Removal: the column's forces held (pattern 5) and taken off again (pattern 6) in $cRemoval static steps.
timeSeries Constant 5
pattern Plain 5 5 { foreach n $bnodes { load $n {*}$rf($n) } }
timeSeries Linear 6
pattern Plain 6 6 { foreach n $bnodes { set v {}; foreach x $rf($n) { lappend v [expr {-$x}] }; load $n {*}$v } }
wipeAnalysis
constraints Transformation
numberer RCM
if {[catch {system UmfPack}]} {system BandGeneral}
test NormDispIncr 1.0e-8 40 0
algorithm Newton
analysis Static
set idx 0; set done 0
for {set i 0} {$i < $cRemoval} {incr i} {
  if {[fea_lstep 6 [expr {1.0 / $cRemoval}]] != 0} { puts $fh ""STOP $idx 0""; fea_frame $idx; set done 1; break }
  incr idx
  puts $fh ""P $idx [getLoadFactor 6] [expr {[nodeDisp $cnode 3] - $u0}] 1.0""
  fea_check $idx
  if {abs([nodeDisp $cnode 3] - $u0) > $climit} { puts $fh ""COLLAPSE $idx 0""; fea_frame $idx; set done 1; break }
}
puts $fh ""REMOVED $idx""
if {!$done} { fea_frame $idx }");
        // The push runs only when the removal neither failed nor collapsed.
        sb.AppendLine("if {!$done} {");
        // Freezes gravity and the removal state as constant and resets the time, so pattern 7
        // starts from a factor of 0.
        sb.AppendLine("loadConst -time 0.0");
        sb.AppendLine("timeSeries Linear 7");
        sb.AppendLine("pattern Plain 7 7 {");
        // A factor λ on pattern 7 adds λ times the area's gravity on top of the gravity already
        // held, so the reported load factor is 1 + λ.
        foreach (var (n, f) in areaLoads) sb.AppendLine($"  load {n} 0.0 0.0 {D(f[2])} 0.0 0.0 0.0"); // gravity only
        sb.AppendLine("}");
        sb.AppendLine("# Pushdown: load control to Ω_N, then displacement control on the node to the capacity (the peak load factor).");
        // Half the steps go to load control, at least 4: cSteps 30 gives 15, cSteps 6 gives 4.
        sb.AppendLine("set n1 [expr {max(4, $cSteps / 2)}]");
        // With Ω_N = 2 and n1 = 15 each step adds about 0.067 of the area's gravity.
        sb.AppendLine("set dl [expr {($cOmega - 1.0) / double($n1)}]");
        sb.AppendLine("set peakF 1.0; set reached 0");
        // Gravity alone already meets Ω_N, so the load-controlled loop is skipped.
        sb.AppendLine("if {$cOmega <= 1.0} { set reached 1; puts $fh \"OMEGA $idx\" }");
        sb.AppendLine("for {set i 0} {$i < $n1 && !$reached && !$done} {incr i} {");
        sb.AppendLine("  if {[fea_lstep 7 $dl] != 0} break");
        sb.AppendLine("  incr idx");
        sb.AppendLine("  set f [expr {1.0 + [getLoadFactor 7]}]");
        sb.AppendLine("  set d [expr {[nodeDisp $cnode 3] - $u0}]");
        sb.AppendLine("  puts $fh \"P $idx $f $d $f\"");
        sb.AppendLine("  fea_check $idx");
        sb.AppendLine("  puts \"FEA_PROGRESS $idx $cSteps\"; flush stdout");
        sb.AppendLine("  if {$f > $peakF} { set peakF $f }");
        sb.AppendLine("  if {abs($d) > $climit} { puts $fh \"COLLAPSE $idx $f\"; fea_frame $idx; set done 1; break }");
        // The 1e-6 slack keeps a factor that lands on Ω_N only up to rounding from missing the
        // mark.
        sb.AppendLine("  if {$f >= $cOmega - 1.0e-6} { set reached 1; puts $fh \"OMEGA $idx\"; fea_frame $idx }");
        sb.AppendLine("  if {$idx % 4 == 0 && !$reached} { fea_frame $idx }");
        sb.AppendLine("}");
        sb.AppendLine("if {!$done} {");
        sb.AppendLine("  set n2 [expr {max(4, $cSteps - $n1)}]");
        // Negative, so the push goes down. The distance left to the collapse limit is spread over
        // n2 steps, with at least 1e-4 in total: a limit of 0.5 with 0.1 already moved and n2 = 15
        // gives about -0.0267 per step.
        sb.AppendLine("  set dU [expr {-max(1.0e-4, $climit - abs([nodeDisp $cnode 3] - $u0)) / double($n2)}]");
        sb.AppendLine("  for {set i 0} {$i < $n2} {incr i} {");
        sb.AppendLine("    if {[fea_step $cnode 3 $dU] != 0} { puts $fh \"STOP $idx [expr {1.0 + [getLoadFactor 7]}]\"; break }");
        sb.AppendLine("    incr idx");
        sb.AppendLine("    set f [expr {1.0 + [getLoadFactor 7]}]");
        sb.AppendLine("    set d [expr {[nodeDisp $cnode 3] - $u0}]");
        sb.AppendLine("    puts $fh \"P $idx $f $d $f\"");
        sb.AppendLine("    fea_check $idx");
        sb.AppendLine("    puts \"FEA_PROGRESS $idx $cSteps\"; flush stdout");
        sb.AppendLine("    if {$f > $peakF} { set peakF $f }");
        sb.AppendLine("    if {!$reached && $f >= $cOmega} { set reached 1; puts $fh \"OMEGA $idx\"; fea_frame $idx }");
        sb.AppendLine("    if {$f < 0.8 * $peakF} break"); // capacity passed (the descending branch has been tracked far enough)
        sb.AppendLine("    if {$idx % 4 == 0} { fea_frame $idx }");
        sb.AppendLine("  }");
        // Always ends on a frame of the last state reached.
        sb.AppendLine("  fea_frame $idx");
        sb.AppendLine("}");
        sb.AppendLine("}");
        // One HM line per watched hinge end that fea_check reached, giving its peak curvature and
        // peak shear over the whole run.
        sb.AppendLine("foreach id $fibEl { foreach pe $hingeEnds($id) { lassign $pe sec end; if {[info exists phiMax($id,$end)]} { puts $fh \"HM $id $end $phiMax($id,$end) $vMax($id,$end)\" } } }");
    }
}
