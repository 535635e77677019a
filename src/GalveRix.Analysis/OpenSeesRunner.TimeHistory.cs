/*
 * Turns the study's time-history settings into checked numbers (the record, mass, storeys, sample
 * stride) held in plan.TimeHistory, then appends the script in run order: Tcl variables, damping
 * settings, then modes and damping. With ModesOnly it stops there. Otherwise it adds the dampers,
 * ground motion, recorders, analysis, the optional energy and removal setups, and the stepping
 * loop. The loop reads the Tcl variables set earlier, such as thStride, thFrameEvery and
 * storeyCols, so those lines must come before it.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

// The frame time history (OpenSeesRunner.TimeHistory.cs): the fibre frame of the pushover under a ground motion. The gravity
// loads are held, the lumped mass and the damping of the loaded frame's modes are set, and the record is stepped with
// fall-backs. Every sample writes the roof displacement and the base shear (P), checks the hinges and now and then writes a
// frame; the storey drifts and the peaks close the results.
public static partial class OpenSeesRunner
{
    // At most about this many samples of a record (the P lines) and frames of a run.
    private const int ThSamples = 2000;
    /// <summary>
    /// Used as a divisor for frame spacing: 2000 samples give one frame every ceil(2000 / 40) = 50
    /// samples.
    /// </summary>
    private const int ThFrames = 40;

    /// <summary>The frame time history: sets plan.TimeHistory and writes the gravity hold, the modes and damping, the ground
    /// motion, the recorders and the time-stepping loop.</summary>
    private static void AppendTimeHistory(StringBuilder sb, Plan plan, PushoverPlan po, JsonNode timeHistory, List<FiberWatch> fibers,
        Dictionary<int, double[]> loads, Dictionary<int, double[]> pos, List<JsonObject> beams, JsonObject input)
    {
        // Arrays with fewer than two values give null, so a one-value record counts as no ground
        // motion.
        static double[]? Series(JsonNode? n) => n is JsonArray a && a.Count > 1 ? [.. a.Select(x => Num(x))] : null;
        double dt = Num(timeHistory["dt"], 0);
        var accel = Series(timeHistory["accel"]);
        // The negated test also rejects a NaN time step, which a plain dt <= 0 would let through.
        if (!(dt > 0) || accel == null) throw new NotSupportedException("The time history has no ground motion.");
        // A summary run sets HingeEvery to int.MaxValue and skips the frames written during the
        // loop.
        bool summary = timeHistory["summaryOnly"]?.GetValue<bool>() ?? false;

        // The mass: the weight of the study's downward loads over g and the point masses on the free nodes, and the members'
        // own mass when the analysis settings take it from the elements (they carry it as their -mass).
        var baseSet = po.BaseNodes.ToHashSet();
        var mass = LumpedMass(loads, input, baseSet, plan.Warnings, out double fromLoads, out double fromPoints, out double g);
        // Member mass is used only when the mass source is exactly "elements"; base nodes are left
        // out of it.
        bool elementMass = input["openSees"]?["mass"]?["source"]?.GetValue<string>() == "elements";
        var memberMass = elementMass ? plan.NodeMass.Where(m => !baseSet.Contains(m.Key)).ToDictionary(m => m.Key, m => m.Value) : null;
        double fromElements = memberMass?.Values.Sum() ?? 0;
        // The negated sum rejects both zero and NaN total mass.
        if (!(fromLoads + fromPoints + fromElements > 0)) throw new NotSupportedException(NoMassMessage("time history", elementMass));
        plan.Notes.Add(MassNote(fromLoads, g, fromPoints, fromElements, input["gravity"] != null));

        // The storeys: their floor heights and storey heights, and the columns whose drift each one reads.
        var shells = ((input["shells"] as JsonArray) ?? []).Select(s => s!.AsObject()).ToList();
        var (levels, columns) = FindStoreys(beams, shells, pos, po);
        // The tolerance is 1e-3 of the height, but never below 1e-3: a 30 m frame gives 0.03, a
        // 0.5 m frame gives 0.001.
        double baseZ = po.BaseNodes.Min(n => pos[n][2]), tol = 1e-3 * Math.Max(1, po.Height);
        // Each storey height is its floor minus the floor below; the first floor is measured from
        // the lowest base node. Floors at 3 and 6 over a base at 0 give heights 3 and 3.
        var stories = levels.Select((z, i) => (Z: z, H: z - (i == 0 ? baseZ : levels[i - 1]))).ToList();

        double tail = Math.Max(0, Num(timeHistory["tail"], 0));
        // The record's own steps plus the free-vibration tail. For 1001 values, dt 0.01 and tail
        // 2: 1000 + 200 = 1200. The 1e-9 stops rounding error from adding a step.
        int steps = accel.Length - 1 + (int)Math.Ceiling(tail / dt - 1e-9);
        // A frameStride of at least 1 is used truncated. Otherwise the stride keeps samples near
        // ThSamples: 1200 steps give 1, 5000 steps give ceil(5000 / 2000) = 3.
        int stride = Num(timeHistory["frameStride"], 0) >= 1 ? (int)Num(timeHistory["frameStride"], 0) : Math.Max(1, (int)Math.Ceiling(steps / (double)ThSamples));
        // Ceiling division: 5000 steps with stride 3 give 1667 samples.
        int samples = (steps + stride - 1) / stride;
        // When enabled, crush and shear removal default to on and the extra time to 2.
        var removal = timeHistory["removal"] is JsonObject rm && rm["enabled"]?.GetValue<bool>() == true
            ? new RemovalPlan(Num(rm["fracture"], 0), rm["crush"]?.GetValue<bool>() ?? true, rm["shear"]?.GetValue<bool>() ?? true, Num(rm["extraTime"], 2))
            : null;
        // HingeEvery spaces the hinge checks so a run gets about 400 of them: 1667 samples give
        // one every 5. TotalMass adds the member mass to the lumped mass.
        plan.TimeHistory = new TimeHistoryPlan
        {
            Dt = dt,
            Accel = accel,
            Accel2 = Series(timeHistory["accel2"]),
            AccelV = Series(timeHistory["accelV"]),
            Xi = Num(timeHistory["damping"], 0.05),
            DriftLimit = Num(timeHistory["driftLimit"], 0.1),
            Stories = stories,
            TotalMass = mass.Values.Sum() + fromElements,
            Removal = removal,
            FloorDamping = Num(timeHistory["floorDamping"], 0.05),
            HingeEvery = summary ? int.MaxValue : Math.Max(1, (int)Math.Ceiling(samples / 400.0)),
            SummaryOnly = summary,
            ModesOnly = timeHistory["modesOnly"]?.GetValue<bool>() ?? false,
        };
        var th = plan.TimeHistory;
        // Called after plan.TimeHistory is assigned, so it works on that plan object.
        FindFloors(th, mass, pos, po.Height);
        // The member ends whose hinge histories the results keep: the watched fibre ends and the concentrated hinges.
        foreach (var f in fibers)
            foreach (var (id, ends) in f.Ends)
                foreach (var (_, end) in ends) plan.Curves[(id, end)] = f.IntegrationTag;
        // Concentrated hinges are written after the fibre ends, so a spring on the same element
        // end replaces the fibre tag.
        foreach (var e in plan.ImkEnds) plan.Curves[(e.Element, e.End)] = e.Spring;

        // These setup blocks run in the order they are appended, before the time-history variables
        // below.
        AppendWeights(sb, loads, baseSet, plan);
        AppendGravityHold(sb);
        AppendFrameSetup(sb, plan, po, fibers, beams.Select(b => b["id"]!.GetValue<int>()).ToList());
        var modes = timeHistory["modes"] as JsonArray;
        sb.AppendLine($"set hEvery {th.HingeEvery}; set thH {D(po.Height)}");
        // thSub is at least 1. thFrameEvery is ceil(samples / ThFrames), the number of samples
        // between regular frames.
        sb.AppendLine($"set thDt {D(dt)}; set thN {steps}; set thSub {Math.Max(1, (int)Num(timeHistory["subSteps"], 1))}; set thStride {stride}; set thFrameEvery {Math.Max(1, (samples + ThFrames - 1) / ThFrames)}");
        // A thTimeLimit of 0 turns off the wall-clock stop, because the loop tests it only when
        // above 0.
        sb.AppendLine($"set thXi {D(th.Xi)}; set thLimit {D(th.DriftLimit)}; set thSummary {(summary ? 1 : 0)}; set thTimeLimit {D(Num(timeHistory["timeLimit"], 0))}; set thHalvings {PI("thHalvings", 4, 0)}");
        // The two damping modes are taken only when exactly two are given; otherwise both are 0.
        sb.AppendLine($"set thModeA {(modes is { Count: 2 } ? (int)Num(modes[0]) : 0)}; set thModeB {(modes is { Count: 2 } ? (int)Num(modes[1]) : 0)}");
        sb.AppendLine($"set thValues {{{string.Join(' ', accel.Select(D))}}}");
        if (th.Accel2 != null) sb.AppendLine($"set thValues2 {{{string.Join(' ', th.Accel2.Select(D))}}}");
        if (th.AccelV != null) sb.AppendLine($"set thValuesV {{{string.Join(' ', th.AccelV.Select(D))}}}");
        // Sorted by node tag, so eMass lists nodes in ascending order. Member mass is added to any
        // lumped mass already at the same node.
        var moving = new SortedDictionary<int, double>(mass);
        foreach (var (n, m) in memberMass ?? []) moving[n] = moving.GetValueOrDefault(n) + m;
        sb.AppendLine($"set eMass {{{string.Join(' ', moving.Select(m => $"{m.Key} {D(m.Value)}"))}}}");
        sb.AppendLine($"set bearingEls {{{string.Join(' ', plan.Bearings)}}}");
        // Each storey's columns {lower upper height}; the ground storey's lower node is the ground (0).
        sb.AppendLine($"set nlev {stories.Count}");
        for (int i = 0; i < stories.Count; i++)
        {
            // For the ground storey, lower node 0 means the ground, so fea_drift does not subtract
            // a lower displacement. Its upper nodes are the lower nodes of the first column list,
            // or, when there are none, every node within tol of the first floor.
            var cols = i > 0 ? columns[i - 1] : (columns.Count > 0 && columns[0].Count > 0 ? columns[0].Select(c => c.Lower).Distinct()
                : plan.NodeIds.Where(n => Math.Abs(pos[n][2] - levels[0]) <= tol)).Select(n => (Lower: 0, Upper: n, H: stories[0].H)).ToList();
            sb.AppendLine($"set storeyCols({i + 1}) {{{string.Join(' ', cols.Select(c => $"{{{c.Lower} {c.Upper} {D(c.H)}}}"))}}}");
        }
        AppendDampingSettings(sb, plan, input);
        AppendModesAndDamping(sb, mass, memberMass);
        // A modes-only run ends here, with no ground motion, loop or time-history output appended.
        if (th.ModesOnly) return;

        WriteViscousDampers(sb, plan, input);
        AppendGroundMotion(sb, th);
        AppendTimeHistoryRecorders(sb, plan, th);
        AppendTransientAnalysis(sb);
        // The energy balance walks the elements of the start of the shaking: none with element removal.
        int energy = removal == null && PI("energy", 1, 0) > 0 ? summary ? 2 : 1 : 0;
        // 0 when element removal is planned or energy is turned off; otherwise 2 for a summary run
        // and 1 for a full run. The loop only tests whether it is nonzero.
        sb.AppendLine($"set feaEnergy {energy}");
        if (energy > 0) AppendEnergySetup(sb, plan, input);
        if (removal != null) AppendRemoval(sb, plan, po, removal, mass, pos, steps, dt);
        // fea_rel subtracts the gravity-state displacement thU0, so drifts and roof values count
        // only the shaking. fea_adv tries four algorithms at the full step, then splits it into
        // halves recursively; with thHalvings 4 the smallest step is h/16. A sample is taken every
        // thStride steps, at the last step, or as soon as a drift exceeds thLimit. Extra frames
        // are written when the roof moves past 1.3 times the largest roof displacement that
        // triggered one before, starting from 1e-3 of the height.
        string loop = """
            # The displacement of a node in a direction since the gravity state, relative to the ground under multiple-support excitation.
            proc fea_rel {n d} {
              global thU0 feaGround
              set u [expr {[nodeDisp $n $d] - $thU0($n,$d)}]
              if {[info exists feaGround] && $feaGround >= 0} { set u [expr {$u - [nodeDisp $feaGround $d]}] }
              return $u
            }
            # One record step h: the algorithms in turn, then two half steps (at most $thHalvings halvings deep). 0 when it converged.
            proc fea_adv {h depth} {
              global thHalvings
              foreach alg {{Newton} {ModifiedNewton -initial} {KrylovNewton} {NewtonLineSearch 0.8}} {
                algorithm {*}$alg
                if {[analyze 1 $h] == 0} { algorithm Newton; return 0 }
              }
              algorithm Newton
              if {$depth >= $thHalvings} { return 1 }
              set h2 [expr {$h / 2.0}]
              if {[fea_adv $h2 [expr {$depth + 1}]] != 0} { return 1 }
              return [fea_adv $h2 [expr {$depth + 1}]]
            }
            # The storey drifts now (the largest of each storey's columns, signed: the last one is the residual), their peaks and times,
            # and the peaks of the roof; returns the largest drift now.
            proc fea_drift {} {
              global nlev storeyCols dmax dtime dcur dof dof2 cn shakeC shakeS pkU pkUt pkU2 pkU2t
              set t [getTime]; set worst 0.0
              for {set i 1} {$i <= $nlev} {incr i} {
                foreach d [list $dof $dof2] {
                  set cur 0.0
                  foreach c $storeyCols($i) {
                    lassign $c lo up h
                    set du [fea_rel $up $d]
                    if {$lo > 0} { set du [expr {$du - [fea_rel $lo $d]}] }
                    if {abs($du / $h) > abs($cur)} { set cur [expr {$du / $h}] }
                  }
                  set dcur($i,$d) $cur
                  if {abs($cur) > $dmax($i,$d)} { set dmax($i,$d) [expr {abs($cur)}]; set dtime($i,$d) $t }
                  if {abs($cur) > $worst} { set worst [expr {abs($cur)}] }
                }
              }
              set u [expr {$shakeC * [fea_rel $cn $dof] + $shakeS * [fea_rel $cn $dof2]}]
              set u2 [expr {$shakeC * [fea_rel $cn $dof2] - $shakeS * [fea_rel $cn $dof]}]
              if {abs($u) > abs($pkU)} { set pkU $u; set pkUt $t }
              if {abs($u2) > abs($pkU2)} { set pkU2 $u2; set pkU2t $t }
              return $worst
            }
            # A sample: the roof along and across the shaking and the base shears (the end forces of the elements at the base nodes),
            # P idx time roof shear roof2 shear2; returns the roof displacement.
            proc fea_sample {idx} {
              global fh baseEls dof dof2 cn shakeC shakeS pkV pkVt pkV2 pkV2t
              set v 0.0; set v2 0.0
              foreach be $baseEls {
                lassign $be e j
                set f [eleResponse $e globalForce]
                set per [expr {[llength $f] / max(1, [llength [eleNodes $e]])}]
                if {$per < 2} continue
                set f1 [lindex $f [expr {$j * $per + $dof - 1}]]; set f2 [lindex $f [expr {$j * $per + $dof2 - 1}]]
                set v [expr {$v - $shakeC * $f1 - $shakeS * $f2}]
                set v2 [expr {$v2 - $shakeC * $f2 + $shakeS * $f1}]
              }
              set t [getTime]
              if {abs($v) > abs($pkV)} { set pkV $v; set pkVt $t }
              if {abs($v2) > abs($pkV2)} { set pkV2 $v2; set pkV2t $t }
              set u [expr {$shakeC * [fea_rel $cn $dof] + $shakeS * [fea_rel $cn $dof2]}]
              puts $fh "P $idx $t $u $v [expr {$shakeC * [fea_rel $cn $dof2] - $shakeS * [fea_rel $cn $dof]}] $v2"
              return $u
            }
            # A frame of the run, once a sample (the reactions first: the energy steps leave the dynamic ones).
            proc fea_thframe {idx} {
              global thLast
              if {$thLast == $idx} return
              set thLast $idx
              reactions
              fea_frame $idx
            }
            # The gravity state: the datum of the drifts and the roof; the elements (and their end) at the base nodes.
            set thNodes $cn
            for {set i 1} {$i <= $nlev} {incr i} { foreach c $storeyCols($i) { lappend thNodes {*}[lrange $c 0 1] } }
            foreach n [lsort -unique -integer $thNodes] { if {$n > 0} { foreach d {1 2} { set thU0($n,$d) [nodeDisp $n $d] } } }
            for {set i 1} {$i <= $nlev} {incr i} { foreach d {1 2} { set dmax($i,$d) 0.0; set dtime($i,$d) 0.0; set dcur($i,$d) 0.0 } }
            set pkU 0.0; set pkUt 0.0; set pkV 0.0; set pkVt 0.0; set pkU2 0.0; set pkU2t 0.0; set pkV2 0.0; set pkV2t 0.0
            set baseEls {}
            foreach e [getEleTags] { set ns [eleNodes $e]; foreach bn $baseNodes { set j [lsearch -exact $ns $bn]; if {$j >= 0} { lappend baseEls [list $e $j] } } }
            set idx 0; set done 0; set thLast -1; set snap [expr {1.0e-3 * $thH}]; set thT0 [clock seconds]
            fea_check 0
            fea_thframe 0
            if {$feaEnergy} { fe::init }
            for {set k 1} {$k <= $thN && !$done} {incr k} {
              set h [expr {$thDt / $thSub}]; set bad 0
              for {set j 0} {$j < $thSub} {incr j} { if {[fea_adv $h 0] != 0} { set bad 1; break } }
              if {$bad} { incr idx; fea_sample $idx; fea_check $idx 1; puts $fh "STOP $idx [getTime]"; fea_thframe $idx; break }
              if {$feaEnergy} { fe::step $k }
              set worst [fea_drift]
              if {$k % $thStride == 0 || $k == $thN || $worst > $thLimit} {
                incr idx
                set u [fea_sample $idx]
                fea_check $idx [expr {$idx % 4 == 0}]
                if {$feaEnergy} { fe::sample $idx [getTime] 0 }
                puts "FEA_PROGRESS $k $thN"; flush stdout
                if {$worst > $thLimit} {
                  puts $fh "COLLAPSE $idx [getTime]"
                  fea_thframe $idx; set done 1
                } elseif {!$thSummary && ($idx % $thFrameEvery == 0 || abs($u) > 1.3 * $snap)} {
                  fea_thframe $idx
                  if {abs($u) > $snap} { set snap [expr {abs($u)}] }
                }
                # An IDA run near collapse crawls in ever smaller steps: its time limit stops it (it counts as not converged).
                if {!$done && $thTimeLimit > 0 && [clock seconds] - $thT0 > $thTimeLimit} {
                  puts $fh "TIMEOUT $idx [getTime]"; puts $fh "STOP $idx [getTime]"; fea_thframe $idx; set done 1
                }
              }
            }
            fea_thframe $idx
            if {$feaEnergy} { fe::sample $idx [getTime] 1 }
            if {$feaEnergy} { fe::totals [getTime] }
            """;
        // With removal planned, the loop text is first passed through RemovalLoop. The output
        // block is appended after the loop in either case.
        sb.AppendLine(removal != null ? RemovalLoop(loop) : loop);
        AppendTimeHistoryOutput(sb);
    }
}
