/*
 * Writes OpenSees Tcl for wall panels, pier materials, rigid links, damping flags and wall gauges,
 * and turns the wall result lines that come back into JSON. Panels come from
 * framePushover.walls.panels and are indexed by element id. WritePierMaterials fills
 * plan.WallPierMaterials, and PanelMaterials reads it, so pier materials must be written before
 * any panel that refers to a pier. The gauge Tcl procs print WG and WGX lines; ReadWallGauge and
 * ReadWallGaugePeak collect those lines, and ReadWallStrain collects its own lines. WallResults
 * and WallGaugeResults then build the output arrays, sorted by id.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>
    /// Writes the thDampModel/thDampK line only when an openSees.damping object exists. The
    /// springEls line is always written, so the Tcl variable is always defined. Unknown values fall
    /// back to rayleigh and committed.
    /// </summary>
    internal static void AppendDampingSettings(StringBuilder sb, Plan plan, JsonObject input)
    {
        var damping = input["openSees"]?["damping"];
        string model = damping?["model"]?.GetValue<string>() is "modal" or "stiffness"
            ? damping!["model"]!.GetValue<string>()
            : "rayleigh";
        string stiffness = damping?["stiffness"]?.GetValue<string>() is "initial" or "current"
            ? damping!["stiffness"]!.GetValue<string>()
            : "committed";
        if (damping != null)
            sb.AppendLine($"set thDampModel {model}; set thDampK {stiffness}");
        // A missing flag gives null, and null != false is true, so springs are listed unless
        // undampedSprings is explicitly false.
        bool listSprings = damping?["undampedSprings"]?.GetValue<bool>() != false;
        // The first two braces of the triple are an escaped literal brace. Springs 5 and 7 give
        // "set springEls {5 7}", and a false flag gives "set springEls {}".
        sb.AppendLine($"set springEls {{{(listSprings ? string.Join(' ', plan.Springs) : "")}}}");
    }

    /// <summary>
    /// Maps the main element id and every id in "elements" to the same panel node. If an id
    /// repeats, the later panel wins. With no panels array the result is an empty map.
    /// </summary>
    private static Dictionary<int, JsonNode> WallPanelsOf(JsonObject input)
    {
        var byElement = new Dictionary<int, JsonNode>();
        foreach (var panel in input["framePushover"]?["walls"]?["panels"] as JsonArray ?? new JsonArray())
        {
            if (panel == null) continue;
            byElement[panel["element"]!.GetValue<int>()] = panel;
            foreach (var element in panel["elements"] as JsonArray ?? new JsonArray())
                byElement[element!.GetValue<int>()] = panel;
        }
        return byElement;
    }

    /// <summary>
    /// Ties each inner edge node to a corner of its panel: bottom nodes to nodes[0], top nodes to
    /// nodes[3]. Nodes that are supported, or that are a corner of any panel, are skipped.
    /// linked.Add keeps a node shared by two panels to a single link, and the returned set lists
    /// every tied node.
    /// </summary>
    private static HashSet<int> WriteWallLinks(StringBuilder sb, IEnumerable<JsonNode> panels, HashSet<int> supported)
    {
        var linked = new HashSet<int>();
        // Removes repeated entries, such as one panel reached through several element ids, so its
        // links are not written twice.
        var distinct = panels.Distinct().ToList();
        var panelNodes = distinct
            .SelectMany(p => p["nodes"]!.AsArray().Select(x => x!.GetValue<int>()))
            .ToHashSet();
        foreach (var panel in distinct)
        {
            var inner = panel["inner"];
            if (inner == null) continue;
            var nodes = panel["nodes"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
            foreach (var (edge, master) in new[] { ("bottom", nodes[0]), ("top", nodes[3]) })
            {
                foreach (var n in inner[edge] as JsonArray ?? new JsonArray())
                {
                    int slave = n!.GetValue<int>();
                    if (!supported.Contains(slave) && !panelNodes.Contains(slave) && linked.Add(slave))
                        sb.AppendLine($"rigidLink beam {master} {slave}");
                }
            }
        }
        return linked;
    }

    /// <summary>
    /// Writes the base concrete and steel at the fixed wall or SFI ids from walls-level fc, ft and
    /// fy. Es defaults to 2e11 and is shared by every pier.
    /// </summary>
    private static void WritePierMaterials(StringBuilder sb, Plan plan, JsonNode walls, bool sfi)
    {
        double fc = Num(walls["fc"], 0);
        double ft = Num(walls["ft"], 0);
        double fy = Num(walls["fy"], 0);
        double es = Num(walls["Es"], 2e11);
        if (sfi)
            WriteSfiMaterials(sb, SfiConcrete, SfiSteel, fc, ft, fy, es);
        else
            WriteWallMaterials(sb, WallConcrete, WallSteel, fc, ft, fy, es);

        // Piers with equal strengths share one material pair. With base fc 25e6, piers
        // [{fc:30e6},{},{fc:30e6}] give one new pair for piers 0 and 2, and pier 1 is skipped.
        var shared = new Dictionary<(double, double, double), (int Concrete, int Steel, double Fc)>();
        var piers = walls["piers"] as JsonArray ?? new JsonArray();
        for (int i = 0; i < piers.Count; i++)
        {
            var pier = piers[i];
            // Only an fc or fy entry makes a pier a candidate; ft alone is read only once one of
            // these is present.
            if (pier?["fc"] == null && pier?["fy"] == null) continue;
            double pierFc = Num(pier!["fc"], fc);
            double pierFt = Num(pier["ft"], ft);
            double pierFy = Num(pier["fy"], fy);
            // A pier whose values all equal the base uses the base materials and gets no entry.
            if (pierFc == fc && pierFt == ft && pierFy == fy) continue;
            var key = (pierFc, pierFt, pierFy);
            if (!shared.TryGetValue(key, out var mats))
            {
                mats = (plan.NewMaterial(), plan.NewMaterial(), pierFc);
                if (sfi)
                    WriteSfiMaterials(sb, mats.Concrete, mats.Steel, pierFc, pierFt, pierFy, es);
                else
                    WriteWallMaterials(sb, mats.Concrete, mats.Steel, pierFc, pierFt, pierFy, es);
                shared[key] = mats;
            }
            // The key is the pier's index in the array, which a panel's "pier" value must match.
            plan.WallPierMaterials[i] = mats;
        }
    }

    /// <summary>
    /// Returns the pier's material pair and fc when the panel names a pier that has an entry.
    /// Otherwise it returns the given defaults unchanged.
    /// </summary>
    private static (int, int, double) PanelMaterials(Plan plan, JsonNode pnl, int concrete, int steel, double fc)
    {
        var pier = pnl["pier"];
        if (pier == null || !plan.WallPierMaterials.TryGetValue(pier.GetValue<int>(), out var mats))
            return (concrete, steel, fc);
        return mats;
    }

    /// <summary>
    /// Compression values are passed negative, following the OpenSees sign convention. Concrete02
    /// also takes a tensile strength and a softening slope, ft divided by a strain; ft 2e6 over
    /// 0.002 gives 1e9.
    /// </summary>
    private static void WriteWallMaterials(StringBuilder sb, int concrete, int steel, double fc, double ft, double fy, double es)
    {
        if (ConcreteTension())
            sb.AppendLine($"uniaxialMaterial Concrete02 {concrete} {D(-fc)} {D(-P("wallE0", 0.002))} {D(-P("wallResidual", 0.2) * fc)} {D(-P("wallEcu", 0.006))} {D(P("concLambda", 0.1))} {D(ft)} {D(ft / P("concTensionStrain", 0.002))}");
        else
            sb.AppendLine($"uniaxialMaterial Concrete01 {concrete} {D(-fc)} {D(-P("wallE0", 0.002))} {D(-P("wallResidual", 0.2) * fc)} {D(-P("wallEcu", 0.006))}");
        sb.AppendLine(SteelMaterial("barModel", steel, fy, es, P("wallSteelHardening", 0.01)));
    }

    /// <summary>
    /// Builds one MVLEM_3D element with m fibers, where m is the length of rho. Each panel gets its
    /// own elastic shear material, with stiffness E/(E-to-G ratio) × factor × t × width / height, a
    /// shear modulus times area over height.
    /// </summary>
    private static void WriteWallPanel(StringBuilder sb, Plan plan, JsonNode pnl, int id, double sharedFc)
    {
        var nodes = pnl["nodes"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
        double width = Num(pnl["width"], 0);
        double height = Num(pnl["height"], 0);
        double thick = Num(pnl["t"], 0);
        var rho = pnl["rho"]!.AsArray().Select(x => Num(x, 0)).ToArray();
        int m = rho.Length;
        // Explicit widths are used only when their count equals m. Otherwise the width is split
        // evenly: width 3 with four rho values gives 0.75 each.
        var widths = pnl["widths"] is JsonArray given && given.Count == m
            ? given.Select(x => Num(x, 0)).ToArray()
            : Enumerable.Repeat(width / m, m).ToArray();
        // Repeats a token m times, since thickness and material tags are given per fiber.
        string Rep(string p) => string.Join(' ', Enumerable.Repeat(p, m));

        var (concrete, steel, fc) = PanelMaterials(plan, pnl, WallConcrete, WallSteel, sharedFc);
        double ec = ConcreteE(fc);
        int shear = plan.NewMaterial();
        sb.AppendLine($"uniaxialMaterial Elastic {shear} {D(P("wallShearFactor", 1) * ec / P("concEOverG", 2.4) * thick * width / height)}");
        sb.AppendLine($"element MVLEM_3D {id} {nodes[0]} {nodes[1]} {nodes[2]} {nodes[3]} {m} -thick {Rep(D(thick))} -width {string.Join(' ', widths.Select(D))} -rho {string.Join(' ', rho.Select(D))} -matConcrete {Rep(concrete.ToString(CultureInfo.InvariantCulture))} -matSteel {Rep(steel.ToString(CultureInfo.InvariantCulture))} -matShear {shear}");
    }

    /// <summary>
    /// Reads step from p[1] and element from p[2], then stores p[3] and p[4] for that step. A
    /// repeated step overwrites the earlier pair, and the sorted map keeps steps in order for the
    /// arrays.
    /// </summary>
    private static void ReadWallStrain(string[] p, Dictionary<int, SortedDictionary<int, (double, double)>> walls)
    {
        int element = int.Parse(p[2], CultureInfo.InvariantCulture);
        if (!walls.TryGetValue(element, out var steps))
            walls[element] = steps = new SortedDictionary<int, (double, double)>();
        steps[int.Parse(p[1], CultureInfo.InvariantCulture)] =
            (double.Parse(p[3], CultureInfo.InvariantCulture), double.Parse(p[4], CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Elements are ordered by id. epsMax and epsMin follow step order, and the peaks are the
    /// largest first value and the smallest second value.
    /// </summary>
    private static JsonArray WallResults(Dictionary<int, SortedDictionary<int, (double, double)>> walls) =>
        new JsonArray(walls.OrderBy(x => x.Key).Select(x => (JsonNode)new JsonObject
        {
            ["element"] = x.Key,
            ["epsMax"] = new JsonArray(x.Value.Values.Select(v => (JsonNode)Sig(v.Item1)).ToArray()),
            ["epsMin"] = new JsonArray(x.Value.Values.Select(v => (JsonNode)Sig(v.Item2)).ToArray()),
            ["peakMax"] = x.Value.Values.Max(v => v.Item1),
            ["peakMin"] = x.Value.Values.Min(v => v.Item2),
        }).ToArray());

    /// <summary>
    /// Packs valid gauges into Tcl lists and defines fea_wg, which updates running peaks each step
    /// and may print WG lines, and fea_wg_peaks, which prints one WGX line per gauge.
    /// </summary>
    private static void AppendWallGauges(StringBuilder sb, Plan plan)
    {
        var gauges = plan.WallGauges;
        if (gauges == null || gauges.Count <= 0) return;

        var axial = new List<string>();
        var shear = new List<string>();
        foreach (var g in gauges)
        {
            if (g == null) continue;
            int id = g["id"]!.GetValue<int>();
            var nodes = g["nodes"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
            double h = Num(g["h"], 0);
            // Also rejects a NaN height, since every comparison with NaN is false.
            if (!(h > 0)) continue;
            if (g["kind"]?.GetValue<string>() == "shear")
            {
                // A shear gauge needs four nodes and a positive width. A gauge of any other kind
                // is axial and needs exactly two nodes.
                if (nodes.Length == 4 && Num(g["w"], 0) > 0)
                {
                    var dir = g["dir"]!.AsArray();
                    var panels = (g["panels"] as JsonArray ?? new JsonArray())
                        .Select(x => x!.GetValue<int>().ToString(CultureInfo.InvariantCulture));
                    shear.Add($"{{{id} {nodes[0]} {nodes[1]} {nodes[2]} {nodes[3]} {D(Num(dir[0], 0))} {D(Num(dir[1], 0))} {D(Num(g["w"], 0))} {D(h)} {{{string.Join(' ', panels)}}}}}");
                }
            }
            else if (nodes.Length == 2)
            {
                axial.Add($"{{{id} {nodes[0]} {nodes[1]} {D(h)}}}");
            }
        }
        if (axial.Count + shear.Count == 0) return;

        var timeHistory = plan.TimeHistory;
        // Per-step output is on when there is no time history. Otherwise it needs output that is
        // not summary-only and no more gauges than MaxGaugeHistories.
        bool history = timeHistory == null
            || !timeHistory.SummaryOnly && axial.Count + shear.Count <= MaxGaugeHistories;
        sb.AppendLine($"set wgA {{{string.Join(' ', axial)}}}");
        sb.AppendLine($"set wgS {{{string.Join(' ', shear)}}}");
        sb.AppendLine($"set wgHist {(history ? 1 : 0)}");
        // The axial strain is the change in vertical displacement divided by h. The shear strain
        // is the mean horizontal drift along (cx,cy) over h plus the mean vertical offset over w.
        // With h 3, both drifts 0.006 and no vertical offset, gam is 0.5×0.012/3 = 0.002. V sums
        // force components 0/6 and 1/7 of each panel. A WGX line is printed only once a step has
        // lifted the max above the −1e30 start.
        sb.AppendLine(
            "foreach g [concat $wgA $wgS] { set id [lindex $g 0]; set wgMax($id) -1.0e30; set wgMin($id) 1.0e30; set wgV($id) 0.0 }\r\n" +
            "proc fea_wg {step} {\r\n" +
            "  global fh wgA wgS wgMax wgMin wgV wgHist hEvery\r\n" +
            "  set out [expr {$wgHist && $step % $hEvery == 0}]\r\n" +
            "  foreach g $wgA {\r\n" +
            "    lassign $g id nb nt h\r\n" +
            "    set e [expr {([nodeDisp $nt 3] - [nodeDisp $nb 3]) / $h}]\r\n" +
            "    if {$e > $wgMax($id)} { set wgMax($id) $e }\r\n" +
            "    if {$e < $wgMin($id)} { set wgMin($id) $e }\r\n" +
            "    if {$out} { puts $fh \"WG $step $id $e 0.0\" }\r\n" +
            "  }\r\n" +
            "  foreach g $wgS {\r\n" +
            "    lassign $g id n1 n2 n3 n4 cx cy w h panels\r\n" +
            "    foreach k {1 2 3 4} nd [list $n1 $n2 $n3 $n4] {\r\n" +
            "      set u($k) [expr {$cx * [nodeDisp $nd 1] + $cy * [nodeDisp $nd 2]}]\r\n" +
            "      set v($k) [nodeDisp $nd 3]\r\n" +
            "    }\r\n" +
            "    set gam [expr {0.5 * (($u(4) - $u(1)) + ($u(3) - $u(2))) / $h + 0.5 * (($v(2) - $v(1)) + ($v(3) - $v(4))) / $w}]\r\n" +
            "    set V 0.0\r\n" +
            "    foreach p $panels {\r\n" +
            "      set f [eleResponse $p globalForce]\r\n" +
            "      if {[llength $f] >= 12} { set V [expr {$V + $cx * ([lindex $f 0] + [lindex $f 6]) + $cy * ([lindex $f 1] + [lindex $f 7])}] }\r\n" +
            "    }\r\n" +
            "    if {$gam > $wgMax($id)} { set wgMax($id) $gam }\r\n" +
            "    if {$gam < $wgMin($id)} { set wgMin($id) $gam }\r\n" +
            "    if {abs($V) > $wgV($id)} { set wgV($id) [expr {abs($V)}] }\r\n" +
            "    if {$out} { puts $fh \"WG $step $id $gam $V\" }\r\n" +
            "  }\r\n" +
            "}\r\n" +
            "proc fea_wg_peaks {} {\r\n" +
            "  global fh wgA wgS wgMax wgMin wgV\r\n" +
            "  foreach g [concat $wgA $wgS] { set id [lindex $g 0]; if {$wgMax($id) > -1.0e29} { puts $fh \"WGX $id $wgMax($id) $wgMin($id) $wgV($id)\" } }\r\n" +
            "}");
    }

    /// <summary>
    /// Unparsable text, NaN or infinity becomes 0, so one bad token cannot spoil peaks or JSON
    /// output.
    /// </summary>
    private static double FiniteOrZero(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : 0;

    /// <summary>
    /// A WG line carries step, id, value and shear. Lines with fewer than five tokens are ignored.
    /// </summary>
    private static void ReadWallGauge(string[] p, Dictionary<int, SortedDictionary<int, (double, double)>> hist)
    {
        if (p.Length < 5) return;
        int id = int.Parse(p[2], CultureInfo.InvariantCulture);
        if (!hist.TryGetValue(id, out var steps))
            hist[id] = steps = new SortedDictionary<int, (double, double)>();
        steps[int.Parse(p[1], CultureInfo.InvariantCulture)] = (FiniteOrZero(p[3]), FiniteOrZero(p[4]));
    }

    /// <summary>
    /// A WGX line carries id, max, min and peak absolute shear; a later line for the same id
    /// replaces an earlier one.
    /// </summary>
    private static void ReadWallGaugePeak(string[] p, Dictionary<int, (double, double, double)> peaks)
    {
        if (p.Length < 5) return;
        peaks[int.Parse(p[1], CultureInfo.InvariantCulture)] = (FiniteOrZero(p[2]), FiniteOrZero(p[3]), FiniteOrZero(p[4]));
    }

    /// <summary>
    /// Gauge ids from either source are listed in ascending order. WGX peaks take priority; without
    /// them the peaks are computed from history, with vMax as the largest absolute shear. A gauge
    /// with neither source is dropped.
    /// </summary>
    private static JsonArray WallGaugeResults(Dictionary<int, SortedDictionary<int, (double, double)>> hist, Dictionary<int, (double, double, double)> peaks) =>
        new JsonArray(hist.Keys.Union(peaks.Keys).Order().Select<int, JsonNode?>(id =>
        {
            var gauge = new JsonObject { ["id"] = id };
            hist.TryGetValue(id, out var steps);
            if (peaks.TryGetValue(id, out var peak))
            {
                gauge["max"] = Sig(peak.Item1);
                gauge["min"] = Sig(peak.Item2);
                gauge["vMax"] = Sig(peak.Item3);
            }
            else if (steps != null && steps.Count > 0)
            {
                gauge["max"] = Sig(steps.Values.Max(x => x.Item1));
                gauge["min"] = Sig(steps.Values.Min(x => x.Item1));
                gauge["vMax"] = Sig(steps.Values.Max(x => Math.Abs(x.Item2)));
            }
            else
            {
                return null;
            }
            if (steps != null && steps.Count > 0)
            {
                gauge["steps"] = new JsonArray(steps.Keys.Select(k => (JsonNode)k).ToArray());
                gauge["value"] = new JsonArray(steps.Values.Select(x => (JsonNode)Sig(x.Item1)).ToArray());
                // Axial gauges print a shear of 0.0, so they never get a "shear" array.
                if (steps.Values.Any(x => x.Item2 != 0))
                    gauge["shear"] = new JsonArray(steps.Values.Select(x => (JsonNode)Sig(x.Item2)).ToArray());
            }
            return gauge;
        }).Where(x => x != null).ToArray());
}
