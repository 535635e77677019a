/*
 * Writes the Tcl for a bridge's parts into the model script. Bearings become twoNodeLink elements
 * with one uniaxial material per direction, and abutments become zeroLength springs to new fixed
 * anchor nodes. Each bent contributes a seat/base node pair whose peak relative displacements
 * along and across are tracked by emitted Tcl procs. For a frame time history with multiSupport,
 * the support and anchor fixities are merged into held nodes, and WriteMultiSupport emits
 * fea_excite, which builds delayed ground-motion series and imposes them in a MultipleSupport
 * pattern. State is shared through the Plan's tag counters and BridgeDelays and through pos, which
 * gains each anchor node.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    // Bridge parts: bearings become two-node links, abutments become zero-length
    // springs to fixed anchor nodes, and the bent joints are watched for relative
    // displacement.
    private static List<(int Node, bool[] DofFixed)> WriteBridgeParts(StringBuilder sb, Plan plan,
        JsonObject bridge, Dictionary<int, double[]> pos, JsonObject input,
        List<(int Node, bool[] Fixed)> supports)
    {
        // Collects each anchor node created below with all six DOFs fixed; it is returned and also
        // merged with supports when the held set is built.
        var extra = new List<(int Node, bool[] Fixed)>();
        var fixAll = new[] { true, true, true, true, true, true };
        sb.AppendLine("# Bridge: bearings, abutments (OpenSeesRunner.Bridge.cs)");
        // A uniaxialMaterial from its spec, $tag replaced by a new material tag; returns the tag.
        int DefineMaterial(string spec)
        {
            // Every call takes a fresh material tag, so identical specs still yield separate
            // materials.
            int tag = plan.NewMaterial();
            sb.AppendLine("uniaxialMaterial " + spec.Replace("$tag", tag.ToString(CultureInfo.InvariantCulture)));
            return tag;
        }
        // A sliding direction: elastic-perfectly-plastic at the friction force, reached over the bearing's slip
        // displacement; free (a token stiffness) without friction.
        int SlidingMaterial(double friction) => friction > 0
            ? DefineMaterial($"ElasticPP $tag {D(friction / P("bearingSlip", 0.002))} {D(P("bearingSlip", 0.002))}")
            : DefineMaterial($"Elastic $tag {D(P("bearingFree", 1.0))}");

        // A missing bearings array gives an empty loop.
        foreach (JsonNode? n in bridge["bearings"] as JsonArray ?? new JsonArray())
        {
            int top = n!["top"]!.GetValue<int>();
            int bottom = n["bottom"]!.GetValue<int>();
            // A bearing whose end nodes are not in pos is skipped without defining any materials.
            if (!pos.ContainsKey(top) || !pos.ContainsKey(bottom)) continue;
            // The along vector is flattened to horizontal and then normalised; the 1e-9 floor
            // avoids a division by zero. Example: (3,4,5) becomes (3,4,0) and then (0.6,0.8,0).
            double[] along = Vec(n["along"]); along[2] = 0;
            along = Scale(along, 1 / Math.Max(1e-9, Len(along)));
            double friction = Num(n["friction"]);
            // When kv is absent, 1e10 is passed to Num as the fallback vertical stiffness.
            int mV = DefineMaterial($"Elastic $tag {D(Num(n["kv"], 1e10))}");
            // An explicit kAlong or kAcross gives a linear spring; otherwise friction decides.
            // Example: friction 50 with a slip of 0.002 gives ElasticPP stiffness 25000 and yield
            // strain 0.002, so it yields at 50.
            int mL = n["kAlong"] is JsonValue jl ? DefineMaterial($"Elastic $tag {D(Num(jl))}") : SlidingMaterial(friction);
            int mA = n["kAcross"] is JsonValue ja ? DefineMaterial($"Elastic $tag {D(Num(ja))}") : SlidingMaterial(friction);
            // The orient vector puts local x vertical and local y along the bearing, so dirs 1, 2
            // and 3 take mV, mL and mA in that order.
            sb.AppendLine($"element twoNodeLink {plan.NewElement()} {bottom} {top} -mat {mV} {mL} {mA} " +
                          $"-dir 1 2 3 -orient 0 0 1 {D(along[0])} {D(along[1])} 0");
        }

        foreach (JsonNode? n in bridge["abutments"] as JsonArray ?? new JsonArray())
        {
            // Node ids that are not in pos are dropped from the abutment.
            var nodes = (n!["nodes"] as JsonArray ?? new JsonArray())
                .Select(q => q!.GetValue<int>()).Where(pos.ContainsKey).ToList();
            if (nodes.Count == 0) continue;
            double[] inward = Vec(n["inward"]), across = Vec(n["across"]);
            // Local x is the inward vector and y the across vector, so dir 1 below is backfill
            // bearing inward and dir 2 is the shear key across.
            string orient = $"-orient {D(inward[0])} {D(inward[1])} {D(inward[2])} " +
                            $"{D(across[0])} {D(across[1])} {D(across[2])}";
            var backfill = n["backfill"];
            var shear = n["shearKey"];
            // The value is -1 when there is no shear key node, so no deck node matches it.
            int centralNode = shear?["node"]?.GetValue<int>() ?? -1;
            foreach (int d in nodes)
            {
                // Each anchor is placed at its deck node's coordinates, so the zeroLength element
                // between them has zero length.
                int ground = plan.NewNode();                 // fixed anchor at the deck node
                double[] pg = pos[d];
                sb.AppendLine($"node {ground} {D(pg[0])} {D(pg[1])} {D(pg[2])}");
                sb.AppendLine($"fix {ground} 1 1 1 1 1 1");
                // The anchor is registered in pos so that the coordinate searches and
                // multi-support code later in this method see it.
                pos[ground] = pg;
                extra.Add((ground, fixAll));
                // An abutment delay is stored per anchor node, and WriteMultiSupport uses it to
                // group nodes by arrival time.
                if (n["delay"] is JsonValue dly) plan.BridgeDelays[ground] = Num(dly);
                var mats = new List<int>(); var dirs = new List<int>();
                if (backfill != null)
                {
                    // K and F are split evenly over the abutment nodes. Example: K 1000 and F 200
                    // over 4 nodes give 250 and 50 per spring.
                    double share = Num(backfill["K"]) / nodes.Count;
                    double force = Num(backfill["F"]) / nodes.Count;
                    double gap = Num(backfill["gap"], 0.025);
                    // The force and gap are passed negative, and the gap is floored at 1e-6 so it
                    // is never zero.
                    mats.Add(DefineMaterial($"HyperbolicGapMaterial $tag {D(share)} {D(share)} {D(P("abutRf", 0.7))} " +
                                 $"{D(-force)} {D(-Math.Max(gap, 1e-6))}"));
                    dirs.Add(1);
                }
                // The shear key spring goes only on the one named node.
                if (shear != null && d == centralNode)
                {
                    double k = Num(shear["K"]), fy = Num(shear["F"]);
                    double gap = Math.Max(Num(shear["gap"]), 1e-6);
                    // Two gap materials, one opening in the positive direction and one in the
                    // negative, are put in parallel so the key engages after the gap in either
                    // direction.
                    int positive = DefineMaterial($"ElasticPPGap $tag {D(k)} {D(fy)} {D(gap)}");
                    int negative = DefineMaterial($"ElasticPPGap $tag {D(k)} {D(-fy)} {D(-gap)}");
                    mats.Add(DefineMaterial($"Parallel $tag {positive} {negative}")); dirs.Add(2);
                }
                // A node with neither spring keeps its fixed anchor but gets no element.
                if (mats.Count == 0) continue;
                // mats and dirs were filled in matching order, so each material pairs with its
                // direction.
                sb.AppendLine($"element zeroLength {plan.NewElement()} {ground} {d} -mat {string.Join(' ', mats)} " +
                              $"-dir {string.Join(' ', dirs)} {orient}");
            }
        }

        // Bearing-to-column joints for the redundancy and shake studies.
        var bearingBottoms = (bridge["bearings"] as JsonArray ?? new JsonArray())
            .Select(b => b!["bottom"]!.GetValue<int>()).Where(pos.ContainsKey).ToList();
        var watch = new List<string>();
        foreach (JsonNode? bent in bridge["bents"] as JsonArray ?? new JsonArray())
        {
            var seat = Vec(bent!["seat"]);
            // Only the first column of each bent is used.
            var column = bent["columns"]?[0];
            if (column?["elements"] is not JsonArray) continue;
            var colBase = Vec(column["base"]);
            // The base node is the first pos entry matching the column base within 1e-6 on every
            // axis, or -1 when none matches.
            int baseNode = pos.Where(kv => Math.Abs(kv.Value[0] - colBase[0]) < 1e-6
                                        && Math.Abs(kv.Value[1] - colBase[1]) < 1e-6
                                        && Math.Abs(kv.Value[2] - colBase[2]) < 1e-6)
                .Select(kv => kv.Key).DefaultIfEmpty(-1).First();
            var colTop = Vec(column["top"]);
            // The seat node is first taken as the bearing bottom nearest the seat point.
            int seatNode = bearingBottoms.Count > 0
                ? bearingBottoms.MinBy(b => Len(Sub(pos[b], seat))) : -1;
            // When there is no bearing bottom, or the nearest is more than 5.0 away, a node 800.0
            // below the column top in z is searched instead, with a tolerance of 1e-3.
            if (seatNode < 0 || Len(Sub(pos[seatNode], seat)) > 5.0)
                seatNode = pos.Where(kv =>
                    Math.Abs(kv.Value[0] - colTop[0]) < 1e-3
                    && Math.Abs(kv.Value[1] - colTop[1]) < 1e-3
                    && Math.Abs(kv.Value[2] - (colTop[2] - 800.0)) < 1e-3).Select(kv => kv.Key)
                    .DefaultIfEmpty(-1).First();
            // A bent lacking either node is not watched.
            if (baseNode < 0 || seatNode < 0) continue;
            var along = Vec(bent["along"]); var across = Vec(bent["across"]);
            // Each entry is a braced Tcl list {seat base ax ay cx cy}, and fea_bridge unpacks it
            // with lassign.
            watch.Add($"{{{seatNode} {baseNode} {D(along[0])} {D(along[1])} {D(across[0])} {D(across[1])}}}");
        }
        sb.AppendLine($"set brWatch {{{string.Join(' ', watch)}}}");
        // fea_bridge projects the seat-minus-base horizontal displacement onto the along and
        // across components and keeps each peak with its time in brMax(i). Example: ux 0.03, uy
        // -0.04, along (1,0), across (0,1) give da 0.03 and dc 0.04. fea_bridge_end writes one BT
        // line per index to fh.
        sb.AppendLine("proc fea_bridge {} {\n" +
            "  global brWatch brMax\n" +
            "  set i 0\n" +
            "  foreach w $brWatch {\n" +
            "    lassign $w s b ax ay cx cy\n" +
            "    set ux [expr {[nodeDisp $s 1] - [nodeDisp $b 1]}]; set uy [expr {[nodeDisp $s 2] - [nodeDisp $b 2]}]\n" +
            "    set da [expr {abs($ux * $ax + $uy * $ay)}]; set dc [expr {abs($ux * $cx + $uy * $cy)}]\n" +
            "    if {![info exists brMax($i)]} { set brMax($i) {0.0 0.0 0.0 0.0} }\n" +
            "    lassign $brMax($i) ma mc ta tc\n" +
            "    if {$da > $ma} { set ma $da; set ta [getTime] }\n" +
            "    if {$dc > $mc} { set mc $dc; set tc [getTime] }\n" +
            "    set brMax($i) [list $ma $mc $ta $tc]\n" +
            "    incr i\n  }\n}\n" +
            "proc fea_bridge_end {} {\n" +
            "  global brWatch brMax fh\n" +
            "  for {set i 0} {$i < [llength $brWatch]} {incr i} { if {[info exists brMax($i)]} { puts $fh \"BT $i $brMax($i)\" } }\n" +
            "}");

        // Multiple-support excitation: the ground motion is imposed at every held
        // node, with optional arrival delays per node.
        if (plan.Analysis == "frametimehistory" && bridge["multiSupport"] is JsonObject ms
            && input["timeHistory"] is JsonObject th)
        {
            // The flag is set once these conditions hold, even if WriteMultiSupport later returns
            // without writing anything.
            plan.BridgeMultiSupport = true;
            // Keys that parse as integers are taken as node ids, and others are ignored. These
            // entries overwrite any abutment delay stored for the same node.
            if (ms["delays"] is JsonObject delays)
                foreach (var kv in delays)
                    if (int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int d))
                        plan.BridgeDelays[d] = Num(kv.Value);
            // A joint counts as held in the shake when either a support or an
            // abutment anchor keeps it.
            var held = new Dictionary<int, bool[]>();
            // A node listed more than once has its first three flags ORed together, so it is held
            // in a direction when any source fixes that direction.
            foreach (var (node, fixedDofs) in supports.Concat(extra))
            {
                if (!held.TryGetValue(node, out bool[]? previous)) previous = held[node] = new bool[3];
                for (int k = 0; k < 3 && k < fixedDofs.Length; k++) previous[k] |= fixedDofs[k];
            }
            // Only nodes held in x or y are passed on. The shaken dof is 2 when the pushover
            // direction is "Y" and 1 otherwise.
            WriteMultiSupport(sb, plan, th, pos,
                held.Where(kv => kv.Value[0] || kv.Value[1]).ToDictionary(kv => kv.Key, kv => kv.Value),
                input["framePushover"]?["direction"]?.GetValue<string>() == "Y" ? 2 : 1);
        }
        return extra;
    }

    // The unit shake direction split into the component along the pushover axis
    // and the component along the orthogonal horizontal.
    internal static (double Along, double Across) ShakeComponents(JsonObject? bridge, bool alongY)
    {
        // Returns (1, 0) when shake is absent, does not have exactly two entries, or has zero
        // length.
        if (bridge?["shake"] is not JsonArray sv || sv.Count != 2) return (1, 0);
        double x = Num(sv[0]), y = Num(sv[1]);
        double len = Math.Sqrt(x * x + y * y);
        if (len <= 1e-9) return (1, 0);
        (x, y) = (x / len, y / len);
        double along = alongY ? y : x, across = alongY ? x : y;
        // A near-zero across part snaps the result to a pure ±1 along. Example: shake [3,4] with
        // alongY false gives (0.6, 0.8), and [-2,0] gives (-1, 0).
        return Math.Abs(across) < 1e-6 ? (Math.Sign(along) < 0 ? -1 : 1, 0) : (along, across);
    }

    // The shake direction as a JSON vector in model axes.
    internal static JsonArray ShakeVector(PushoverPlan po) => po.Dof != 2
        ? new JsonArray(po.ShakeC, po.ShakeS) : new JsonArray(po.ShakeS, po.ShakeC);
    /// <summary>
    /// Integrates acceleration to velocity by the trapezoid rule, then subtracts a constant
    /// acceleration equal to the final velocity divided by the duration, so the corrected velocity
    /// ends at zero. It then integrates again. Example: accel [1,1,1] with dt 1 gives v [0,1,2] and
    /// drift 1, so every corrected series is zero.
    /// </summary>
    internal static (double[] Accel, double[] Veloc, double[] Disp) GroundHistories(double[] accel, double dt)
    {
        int n = accel.Length;
        var v = new double[n];
        for (int i = 1; i < n; i++) v[i] = v[i - 1] + 0.5 * (accel[i - 1] + accel[i]) * dt;
        // With one sample or none the drift is 0 and the record is left unchanged.
        double drift = n > 1 ? v[^1] / ((n - 1) * dt) : 0;
        double[] a2 = accel.Select(x => x - drift).ToArray();
        var v2 = new double[n]; var d2 = new double[n];
        for (int i = 1; i < n; i++)
        {
            v2[i] = v2[i - 1] + 0.5 * (a2[i - 1] + a2[i]) * dt;
            // This displacement step is exact when acceleration varies linearly over the step.
            d2[i] = d2[i - 1] + v2[i - 1] * dt + (2 * a2[i - 1] + a2[i]) * dt * dt / 6;
        }
        return (a2, v2, d2);
    }

    // Writes the multiple-support excitation as the Tcl proc fea_excite: the
    // ground-motion series per delay group and the imposed motions of every
    // held node.
    private static void WriteMultiSupport(StringBuilder sb, Plan plan, JsonObject th,
        Dictionary<int, double[]> pos, Dictionary<int, bool[]> held, int dof)
    {
        var heldAll = held.Keys.ToList();
        // The orthogonal horizontal DOF is 2 when dof is 1, and 1 otherwise.
        int dof2 = dof == 1 ? 2 : 1;                   // the orthogonal horizontal
        double dt = Num(th["dt"]);
        var accel = (th["accel"] as JsonArray ?? new JsonArray()).Select(x => Num(x)).ToList();
        // Returns without writing fea_excite when dt is not positive or there are fewer than two
        // samples.
        if (dt <= 0 || accel.Count < 2) return;
        // Appends tail/dt zeros, rounded up. Example: tail 1.0 with dt 0.01 adds 100 zeros, and a
        // negative tail adds none.
        for (int k = 0; k < (int)Math.Ceiling(Math.Max(0, Num(th["tail"])) / dt); k++) accel.Add(0);
        var (a, v, d) = GroundHistories(accel.ToArray(), dt);
        // Only delays of nodes present in pos take part in the grouping.
        var known = plan.BridgeDelays.Where(kv => pos.ContainsKey(kv.Key)).ToList();

        // The axis argument is 1-based and is read from the node's merged translation flags.
        bool Held(int node, int axis) => held[node].Length >= axis && held[node][axis - 1];

        // Each held node takes the delay of the delay node nearest to it, and all nodes share
        // delay 0 when there are none. The groups are ordered by increasing delay.
        var groups = heldAll.Where(pos.ContainsKey)
            .GroupBy(n => known.Count > 0 ? known.MinBy(kv => Len(Sub(pos[n], pos[kv.Key]))).Value : 0)
            .OrderBy(g => g.Key).ToList();
        // maxShift is the largest delay in steps. Example: delay 0.25 with dt 0.01 gives 25.
        int maxShift = groups.Count > 0 ? (int)Math.Round(groups.Max(g => g.Key) / dt) : 0;
        sb.AppendLine("proc fea_excite {} {");
        // The proc reads dof, dof2, shakeC and shakeS as Tcl globals; shakeC defaults to 1.0 and
        // shakeS to 0.0 when they are unset.
        sb.AppendLine("  global dof dof2 shakeC shakeS");
        sb.AppendLine("  if {![info exists shakeC]} { set shakeC 1.0; set shakeS 0.0 }");
        sb.AppendLine("  global cn feaGround");
        // The held node nearest the control node becomes feaGround.
        sb.AppendLine("  set feaGround -1; set best 1e30; set cc [nodeCoord $cn]");
        // feaGround is the held node nearest the control node cn in plan x,y; on a tie the earlier
        // node in group order is kept.
        sb.AppendLine($"  foreach n {{{string.Join(' ', groups.SelectMany(g => g).Where(heldAll.Contains))}}} " +
                      "{ set c [nodeCoord $n]; set d2 [expr {pow([lindex $c 0] - [lindex $cc 0], 2) + pow([lindex $c 1] - [lindex $cc 1], 2)}]; " +
                      "if {$d2 < $best} { set best $d2; set feaGround $n } }");
        // Each group takes three consecutive series tags: the first group gets 7001 to 7003 and
        // the second 7004 to 7006.
        int tag = 7000;
        int gi = 0;
        foreach (var g in groups)
        {
            sb.AppendLine($"  timeSeries Path {tag += 1} -dt {D(dt)} -values {{{Delayed(a, false)}}}");
            sb.AppendLine($"  timeSeries Path {tag += 1} -dt {D(dt)} -values {{{Delayed(v, false)}}}");
            sb.AppendLine($"  timeSeries Path {tag += 1} -dt {D(dt)} -values {{{Delayed(d, true)}}}");
            // Delayed shifts a series right by round(delay/dt) samples, repeating the first sample
            // and keeping the same length. Example: a shift of 2 gives s0, s0, s0, s1, and so on.
            string Delayed(double[] series, bool kt) =>
                string.Join(' ', Enumerable.Range(0, series.Length).Select(i => D(series[
                    Math.Min(series.Length - 1, Math.Max(0, i - (int)Math.Round(g.Key / dt)))])))
                + (kt ? " " + D((maxShift + 50) * dt, "G0") : "");
        }
        // Held fixes in the shaken directions give way to the imposed motions.
        foreach (int n in heldAll.Where(pos.ContainsKey))
        {
            // Held fixes in dof are always released, while those in dof2 are released only when
            // shakeS is nonzero at run time.
            if (Held(n, dof)) sb.AppendLine($"  remove sp {n} $dof");
            if (Held(n, dof2)) sb.AppendLine($"  if {{$shakeS != 0}} {{ remove sp {n} $dof2 }}");
        }
        // Separate second-horizontal and vertical records, used only when the
        // shake is not inclined.
        var dirs = new List<(double[] A, double[] V, double[] D, string Which, int Base)>();
        // accel2 is imposed in $dof2 and accelV in global direction 3.
        var components = new List<(string Name, string Axis)> { ("accel2", "$dof2"), ("accelV", "3") };
        int groupCount = groups.Count;
        foreach (var (name, which) in components)
        {
            // A component that is absent or has fewer than two samples is skipped.
            if (th[name] is not JsonArray arr || arr.Count < 2) continue;
            var vals = arr.Select(x => Num(x)).ToList();
            while (vals.Count < accel.Count) vals.Add(0);
            // The component is padded with zeros or truncated to the main record's length, tail
            // included.
            var (da, dv, dd) = GroundHistories(vals.Take(accel.Count).ToArray(), dt);
            // Each extra direction starts its series tags 3×groupCount above the previous one.
            // Example: with two groups the main series use 7001 to 7006, a first extra direction
            // 7007 to 7012, and a second 7013 to 7018.
            int baseTag = 7000 + 3 * groupCount * (dirs.Count + 1);
            dirs.Add((da, dv, dd, which, baseTag));
            int gj = 0;
            foreach (var g in groups)
            {
                // These series are defined at run time only when shakeS is zero.
                sb.AppendLine($"  if {{$shakeS == 0}} {{ timeSeries Path {baseTag + 3 * gj + 1} -dt {D(dt)} -values {{{Delayed(da, false)}}} }}");
                sb.AppendLine($"  if {{$shakeS == 0}} {{ timeSeries Path {baseTag + 3 * gj + 2} -dt {D(dt)} -values {{{Delayed(dv, false)}}} }}");
                sb.AppendLine($"  if {{$shakeS == 0}} {{ timeSeries Path {baseTag + 3 * gj + 3} -dt {D(dt)} -values {{{Delayed(dd, true)}}} }}");
                gj++;
                string Delayed(double[] series, bool kt) =>
                    string.Join(' ', Enumerable.Range(0, series.Length).Select(i => D(series[
                        Math.Min(series.Length - 1, Math.Max(0, i - (int)Math.Round(g.Key / dt)))])))
                    + (kt ? " " + D((maxShift + 50) * dt, "G0") : "");
            }
            foreach (int n in heldAll.Where(pos.ContainsKey))
            {
                // The vertical axis reads the third held flag directly.
                bool axisHeld = which == "3" ? held[n].Length > 2 && held[n][2] : Held(n, dof2);
                if (axisHeld) sb.AppendLine($"  if {{$shakeS == 0}} {{ remove sp {n} {which} }}");
            }
        }
        sb.AppendLine("  pattern MultipleSupport 3 {");
        // Ground-motion tags for the extra directions start at 1001, clear of the main ones, which
        // start at 1.
        int gi2 = 1000;
        foreach (var (a2, v2, d2, which, baseTag) in dirs)
        {
            int gk = 0;
            foreach (var g in groups)
            {
                gi2++;          // ground-motion tags continue across both directions
                sb.AppendLine($"    if {{$shakeS == 0}} {{");
                // The accel, vel and disp tags are this group's three series within the
                // direction's tag block.
                sb.AppendLine($"      groundMotion {gi2} Plain -accel {baseTag + 3 * gk + 1} -vel {baseTag + 3 * gk + 2} -disp {baseTag + 3 * gk + 3}");
                foreach (int n in g.Where(heldAll.Contains))
                    sb.AppendLine($"      imposedMotion {n} {which} {gi2}");
                sb.AppendLine("    }");
                gk++;
            }
        }
        // The counter is reset so the main motions reuse the series tags written in the first
        // loop.
        tag = 7000;
        foreach (var g in groups)
        {
            gi++;
            // Each group's record is imposed in dof scaled by shakeC. When shakeS is nonzero, a
            // second motion from the same series goes in dof2 scaled by shakeS. Example: shake
            // (0.6, 0.8) splits one record as 0.6 and 0.8.
            sb.AppendLine($"    groundMotion {gi} Plain -accel {tag + 1} -vel {tag + 2} -disp {tag + 3} -fact $shakeC");
            foreach (int n in g.Where(heldAll.Contains)) sb.AppendLine($"    imposedMotion {n} $dof {gi}");
            sb.AppendLine("    if {$shakeS != 0} {");
            sb.AppendLine($"      groundMotion {gi += 1} Plain -accel {tag + 1} -vel {tag + 2} -disp {tag + 3} -fact $shakeS");
            foreach (int n in g.Where(heldAll.Contains)) sb.AppendLine($"      imposedMotion {n} $dof2 {gi}");
            sb.AppendLine("    }");
            // Advances to the next group's block of three series tags.
            tag += 3;
        }
        sb.AppendLine("  }");
        sb.AppendLine("}");
    }
}
