using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalveRix.Analysis
{
    // The jacket earthquake script writes "M mode omega meff" and "RAY alpha beta modeA modeB mass" lines, then
    // "T step time dux duy uz shearX shearY" lines and ends with "PK deck step time value",
    // "PK shear step time |V|", "PP pile compression tension lateral" and "PE plunge|pullout|lateral pile step time".
    public static partial class OpenSeesJacket
    {
        /// <summary>
        /// Builds the OpenSees Tcl script for one earthquake record on the jacket and returns it as
        /// text, with the number of record steps in `steps`. The script is built in this order: the
        /// model, the nodal masses, and gravity. It then finds the vibration modes and sets
        /// Rayleigh damping from two chosen modes. The record is applied as uniform base excitation
        /// along the heading, plus a vertical part if one is set. The transient loop steps through
        /// the record with fallback solvers and step halving, tracking peaks on every converged
        /// step. It stops on solver failure or when the deck drift passes the limit, then writes
        /// the peak and pile-event lines.
        /// </summary>
        internal static string TimeHistoryScript(JModel m, NodalLoads permanent, JacketOptions o, StudyOptions so,
                                                 (string Name, double Dt, double[] Accel) rec, out int steps)
        {
            var b = new StringBuilder();
            b.AppendLine($"# FEA jacket earthquake: {rec.Name}");
            WriteModel(b, m, out List<int> _);

            // Nodal masses, with the rotational inertias taken as OpenSeesRunner.P("rotInertia") times the
            // largest translational mass.  ("nmx"/"nmy" hold the translational masses themselves.)
            foreach (var kv in m.Mass)
            {
                // Masses on nodes without a position are skipped here and by the same filter
                // below, so `massNodes` and `nmx`/`nmy` cover exactly the nodes that got a mass
                // command.
                if (!m.Pos.ContainsKey(kv.Key)) continue;
                double[] mass = kv.Value;
                // With the default factor of 0.0001 and masses 10, 10 and 5, each rotational
                // inertia is 0.001.
                double rot = OpenSeesRunner.P("rotInertia", 0.0001) * Math.Max(mass[0], Math.Max(mass[1], mass[2]));
                b.AppendLine($"mass {kv.Key} {F(mass[0])} {F(mass[1])} {F(mass[2])} {F(rot)} {F(rot)} {F(rot)}");
            }
            b.AppendLine("set massNodes {" + string.Join(' ', m.Mass.Keys.Where(m.Pos.ContainsKey)) + "}");
            foreach (var kv in m.Mass.Where(kv => m.Pos.ContainsKey(kv.Key)))
                b.AppendLine($"set nmx({kv.Key}) {F(kv.Value[0])}; set nmy({kv.Key}) {F(kv.Value[1])}");

            // Gravity is written after the masses and before the eigen block, so the modes are
            // those of the jacket under its permanent loads.
            WriteGravity(b, m, permanent);

            // The heading in degrees becomes a unit shaking direction (cx, cy); at 90° cx is about
            // 0, so only the Y excitation is written below.
            double heading = o.Heading * Math.PI / 180.0;
            double cx = Math.Cos(heading);
            double cy = Math.Sin(heading);
            // Out-of-range options fall back to defaults: 5 % damping, scale 1, a 5 s tail, a
            // drift limit of 0.1 of the height, and one sub-step.
            double xi = so.ThDamping is double damping && damping > 0 && damping < 1 ? damping : 0.05;
            double scale = so.ThScale is double sc && sc > 0 ? sc : 1.0;
            double tail = so.ThTail is double tl && tl >= 0 ? tl : 5.0;
            double limit = so.ThDriftLimit is double dl && dl > 0 ? dl : 0.1;
            int subSteps = so.ThSubSteps is int ss && ss > 0 ? ss : 1;
            double dt = rec.Dt;

            // The run covers the record plus the tail; 1000 points at 0.02 s with a 5 s tail give
            // about 1250 steps.
            steps = (int)Math.Ceiling((rec.Accel.Length * dt + tail) / dt);
            // These intervals cap the outputs at about 2000 T lines, 250 saved states and 20
            // frames; for 2500 steps they are 2, 10 and 125.
            int sample = Math.Max(1, (int)Math.Ceiling(steps / 2000.0));
            int stateEvery = Math.Max(1, (int)Math.Ceiling(steps / 250.0));
            int frameEvery = Math.Max(1, (int)Math.Ceiling(steps / 20.0));
            List<int> dampModes = so.ThDampModes;
            // Damping modes are taken only when exactly two are given; 0 tells the script to
            // choose the mode itself.
            int modeA = dampModes != null && dampModes.Count == 2 ? dampModes[0] : 0;
            int modeB = dampModes != null && dampModes.Count == 2 ? dampModes[1] : 0;

            b.AppendLine($"set ref {m.RefNode}; set cx {F(cx)}; set cy {F(cy)}; set xi {F(xi)}; set modeA {modeA}; set modeB {modeB}; set height {F(m.Height)}; set limit {F(limit)}");
            // Sub-steps shrink the solver step while scaling every count, so the output spacing in
            // time stays the same; with 4 sub-steps, 2500 steps at 0.02 s become 10000 steps at
            // 0.005 s, sampled every 8.
            b.AppendLine($"set dt {F(dt / subSteps)}; set nsteps {steps * subSteps}; set sample {sample * subSteps}; set stateEvery {stateEvery * subSteps}; set frameEvery {frameEvery * subSteps}");

            // Only piles with springs are tracked. Each entry holds the head element and node, and
            // the Up vector used to split head movement into axial and lateral parts. It also
            // holds 95 % of the compression and tension capacities and 10 % of the diameter as
            // event thresholds.
            string piles = string.Join(' ', m.Piles.Where(pl => pl.Springs.Count > 0).Select(pl =>
                $"{{{pl.HeadElement} {pl.HeadNode} {F(pl.Up[0])} {F(pl.Up[1])} {F(pl.Up[2])} {F(0.95 * pl.CapC)} {F(0.95 * pl.CapT)} {F(0.1 * pl.D)}}}"));
            b.AppendLine("set jkPiles {" + piles + "}");
            b.AppendLine($"set jkModeCap {OpenSeesRunner.PI("thModes", 12, 1)};set jkMassTarget {F(OpenSeesRunner.P("thMassTarget", 0.9))}; set jkW2 {F(OpenSeesRunner.P("jacketSecondFreqFactor", 3.0))}; set jkHalvings {OpenSeesRunner.PI("thHalvings", 6, 0)}");

            // Effective mass per mode is (Σ m·φ along the shaking)² over a modal norm. That norm
            // counts vertical motion with the mean of the two horizontal masses. Mode a moves the
            // most mass unless modeA is given. Mode b is the first mode after a where the
            // cumulative effective mass reaches the target share of the total. Failing that, b is
            // a+2, capped at the mode count. The alpha and beta values give damping ratio xi at
            // both wa and wb, and beta acts on current stiffness only.
            b.AppendLine(
                "# The vibration modes of the loaded jacket: the damping ratio at the mode that moves most mass along the shaking direction and the\n" +
                "# one that completes 90 % of it.\n" +
                "puts $fh \"G [nodeDisp $ref 1] [nodeDisp $ref 2] [nodeDisp $ref 3]\"\n" +
                "wipeAnalysis\n" +
                "constraints Transformation\n" +
                "numberer RCM\n" +
                "set nmodes [expr {min($jkModeCap, 3 * [llength $massNodes])}]\n" +
                "if {[catch {set lam [eigen $nmodes]} emsg]} { puts \"FEA_ERROR the vibration modes could not be found: $emsg\"; exit }\n" +
                "set totalMass 0.0\n" +
                "foreach n $massNodes { set totalMass [expr {$totalMass + $cx * $cx * $nmx($n) + $cy * $cy * $nmy($n)}] }\n" +
                "set best 1; set bestMeff -1.0; set k 0; set meffs {}\n" +
                "foreach l $lam {\n" +
                "  incr k\n" +
                "  set num 0.0; set den 0.0\n" +
                "  foreach n $massNodes {\n" +
                "    set ev [nodeEigenvector $n $k]\n" +
                "    set ux [lindex $ev 0]; set uy [lindex $ev 1]; set uz [lindex $ev 2]\n" +
                "    set num [expr {$num + $cx * $nmx($n) * $ux + $cy * $nmy($n) * $uy}]\n" +
                "    set den [expr {$den + $nmx($n) * $ux * $ux + $nmy($n) * $uy * $uy + 0.5 * ($nmx($n) + $nmy($n)) * $uz * $uz}]\n" +
                "  }\n" +
                "  set meff 0.0\n" +
                "  if {$den > 0} { set meff [expr {$num * $num / $den}] }\n" +
                "  lappend meffs $meff\n" +
                "  if {$meff > $bestMeff} { set bestMeff $meff; set best $k }\n" +
                "  puts $fh \"M $k [expr {sqrt(abs($l))}] $meff\"\n" +
                "}\n" +
                "set a $best\n" +
                "if {$modeA > 0 && $modeA <= [llength $lam]} { set a $modeA }\n" +
                "set b 0; set cum 0.0; set k 0\n" +
                "foreach me $meffs { incr k; set cum [expr {$cum + $me}]; if {$b == 0 && $k > $a && $cum >= $jkMassTarget * $totalMass} { set b $k } }\n" +
                "if {$b == 0} { set b [expr {min([llength $lam], $a + 2)}] }\n" +
                "if {$modeB > 0 && $modeB <= [llength $lam]} { set b $modeB }\n" +
                "if {$b < $a} { set t $a; set a $b; set b $t }\n" +
                "set wa [expr {sqrt(abs([lindex $lam [expr {$a - 1}]]))}]\n" +
                "set wb [expr {sqrt(abs([lindex $lam [expr {$b - 1}]]))}]\n" +
                "if {$wb <= $wa} { set wb [expr {$jkW2 * $wa}] }\n" +
                "set alpha [expr {2.0 * $xi * $wa * $wb / ($wa + $wb)}]\n" +
                "set beta [expr {2.0 * $xi / ($wa + $wb)}]\n" +
                "puts $fh \"RAY $alpha $beta $a $b $totalMass\"\n" +
                "rayleigh $alpha 0.0 0.0 $beta");

            // Record values are scaled by standard gravity times the user scale, so they are read
            // as multiples of g. Each horizontal direction gets the share cx or cy, and near-zero
            // shares are skipped.
            double accelFactor = OpenSeesRunner.StandardGravity * scale;
            if (Math.Abs(cx) > 1e-9)
                b.AppendLine($"timeSeries Path 3 -dt {F(dt)} -filePath accel.txt -factor {F(accelFactor * cx)}\npattern UniformExcitation 3 1 -accel 3");
            if (Math.Abs(cy) > 1e-9)
                b.AppendLine($"timeSeries Path 4 -dt {F(dt)} -filePath accel.txt -factor {F(accelFactor * cy)}\npattern UniformExcitation 4 2 -accel 4");
            // The vertical pattern reuses the same record, scaled by `o.Vertical`.
            if (o.Vertical > 0)
                b.AppendLine($"timeSeries Path 5 -dt {F(dt)} -filePath accel.txt -factor {F(accelFactor * o.Vertical)}\npattern UniformExcitation 5 3 -accel 5");

            // The transient analysis settings are added after the excitation patterns and before
            // `jk_adv`, which assumes Newton as the default algorithm.
            OpenSeesRunner.AppendTransientAnalysis(b);

            // `jk_adv` first tries one full step. It then tries three other algorithms in turn,
            // resetting to Newton after each. Failing those, it splits the step into two halves,
            // recursing up to `jkHalvings` levels, so the default 6 reaches dt/64. Any failure
            // returns 1, which writes STOP and the final state. Deck peaks and the collapse check
            // use horizontal movement from the post-gravity position. With height 100 and limit
            // 0.1, drift beyond 10 ends the run with COLLAPSE. Pile force is the seventh local
            // force component, with negative values counted as compression. Each PE event records
            // only the first step at which its threshold is passed.
            b.AppendLine(
                "proc jk_adv {h depth} {\n" +
                "  global jkHalvings\n" +
                "  if {[analyze 1 $h] == 0} { return 0 }\n" +
                "  foreach alg {{ModifiedNewton -initial} {KrylovNewton} {NewtonLineSearch 0.8}} {\n" +
                "    algorithm {*}$alg\n" +
                "    set r [analyze 1 $h]\n" +
                "    algorithm Newton\n" +
                "    if {$r == 0} { return 0 }\n" +
                "  }\n" +
                "  if {$depth >= $jkHalvings} { return 1 }\n" +
                "  set h2 [expr {$h / 2.0}]\n" +
                "  if {[jk_adv $h2 [expr {$depth + 1}]] != 0} { return 1 }\n" +
                "  return [jk_adv $h2 [expr {$depth + 1}]]\n" +
                "}\n" +
                "# Peaks at every converged step (the T lines and the saved states are thinned): deck displacement, base shear along the shaking,\n" +
                "# pile head axial force and movement across the pile, and the first step each pile passes its event threshold.\n" +
                "proc jk_peaks {s} {\n" +
                "  global jkPk jkPiles jkPe ref ux0 uy0 cx cy\n" +
                "  set t [getTime]\n" +
                "  set dx [expr {[nodeDisp $ref 1] - $ux0}]; set dy [expr {[nodeDisp $ref 2] - $uy0}]\n" +
                "  set d [expr {sqrt($dx * $dx + $dy * $dy)}]\n" +
                "  if {$d > $jkPk(deck)} { set jkPk(deck) $d; set jkPk(deckS) $s; set jkPk(deckT) $t }\n" +
                "  set v [jk_base]\n" +
                "  set vs [expr {abs([lindex $v 0] * $cx + [lindex $v 1] * $cy)}]\n" +
                "  if {$vs > $jkPk(shear)} { set jkPk(shear) $vs; set jkPk(shearS) $s; set jkPk(shearT) $t }\n" +
                "  foreach p $jkPiles {\n" +
                "    lassign $p e n ux uy uz capC capT lat\n" +
                "    set f [lindex [eleResponse $e localForce] 6]\n" +
                "    if {$f < $jkPk(c$e)} { set jkPk(c$e) $f }\n" +
                "    if {$f > $jkPk(t$e)} { set jkPk(t$e) $f }\n" +
                "    set u [nodeDisp $n]\n" +
                "    set a [expr {[lindex $u 0] * $ux + [lindex $u 1] * $uy + [lindex $u 2] * $uz}]\n" +
                "    set l [expr {sqrt(max(0.0, [lindex $u 0] ** 2 + [lindex $u 1] ** 2 + [lindex $u 2] ** 2 - $a * $a))}]\n" +
                "    if {$l > $jkPk(l$e)} { set jkPk(l$e) $l }\n" +
                "    if {![info exists jkPe(plunge$e)] && -$f >= $capC} { set jkPe(plunge$e) \"$s $t\" }\n" +
                "    if {![info exists jkPe(pullout$e)] && $f >= $capT} { set jkPe(pullout$e) \"$s $t\" }\n" +
                "    if {![info exists jkPe(lateral$e)] && $l > $lat} { set jkPe(lateral$e) \"$s $t\" }\n" +
                "  }\n" +
                "}\n" +
                "set ux0 [nodeDisp $ref 1]; set uy0 [nodeDisp $ref 2]\n" +
                "array set jkPk {deck 0.0 deckS 0 deckT 0.0 shear 0.0 shearS 0 shearT 0.0}\n" +
                "foreach p $jkPiles { set e [lindex $p 0]; set jkPk(c$e) 0.0; set jkPk(t$e) 0.0; set jkPk(l$e) 0.0 }\n" +
                "jk_state $fh 0\n" +
                "jk_nodes $fh U 0 $jkNodes\n" +
                "for {set s 1} {$s <= $nsteps} {incr s} {\n" +
                "  if {[jk_adv $dt 0] != 0} { puts $fh \"STOP $s\"; jk_state $fh $s; jk_nodes $fh W $s $jkWatch; jk_nodes $fh U $s $jkNodes; break }\n" +
                "  jk_peaks $s\n" +
                "  if {$s % $sample == 0} {\n" +
                "    set v [jk_base]\n" +
                "    puts $fh \"T $s [getTime] [nodeDisp $ref 1] [nodeDisp $ref 2] [nodeDisp $ref 3] [lindex $v 0] [lindex $v 1]\"\n" +
                "    puts \"FEA_PROGRESS $s $nsteps\"\n" +
                "    flush stdout\n" +
                "  }\n" +
                "  if {$s % $stateEvery == 0} { jk_state $fh $s; jk_nodes $fh W $s $jkWatch }\n" +
                "  if {$s % $frameEvery == 0} { jk_nodes $fh U $s $jkNodes }\n" +
                "  set dx [expr {[nodeDisp $ref 1] - $ux0}]; set dy [expr {[nodeDisp $ref 2] - $uy0}]\n" +
                "  if {sqrt($dx * $dx + $dy * $dy) > $limit * $height} { puts $fh \"COLLAPSE $s [getTime]\"; jk_state $fh $s; jk_nodes $fh U $s $jkNodes; break }\n" +
                "}\n" +
                "puts $fh \"PK deck $jkPk(deckS) $jkPk(deckT) $jkPk(deck)\"\n" +
                "puts $fh \"PK shear $jkPk(shearS) $jkPk(shearT) $jkPk(shear)\"\n" +
                "foreach p $jkPiles {\n" +
                "  set e [lindex $p 0]\n" +
                "  puts $fh \"PP $e $jkPk(c$e) $jkPk(t$e) $jkPk(l$e)\"\n" +
                "  foreach k {plunge pullout lateral} { if {[info exists jkPe($k$e)]} { puts $fh \"PE $k $e $jkPe($k$e)\" } }\n" +
                "}\n" +
                "close $fh\n" +
                "puts \"FEA_DONE\"");
            return b.ToString();
        }
    }
}
