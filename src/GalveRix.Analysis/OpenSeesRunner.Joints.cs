/*
 * Writes OpenSees commands into a shared StringBuilder for opt-in member modelling: joint springs
 * and steel panel zones, buckling braces split into cambered pieces, layered shell slabs and
 * SFI-MVLEM-3D wall panels. It also reads joint rotations back from the result file and parses the
 * requested outputs. New node, element and material tags come from Plan. The slab cache dictionary
 * and the transformation counter passed by ref carry state from one call to the next. WriteJoints
 * returns a beam-end remap that only the WriteJointMacro calls fill.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>Opt-in joint springs and steel panel zones at beam-column connections. Collects the joints from the input and the steel I-column/girder connections, then writes one macro per connection. Returns the beam-end remap that the macros fill.</summary>
    private static Dictionary<(int, int), int> WriteJoints(StringBuilder sb, Plan plan, JsonObject input, List<JsonObject> beams, Dictionary<int, double[]> pos, Dictionary<int, int> fiberOf)
    {
        // Stays empty when there is no members block, so callers leave every beam end on its
        // original node.
        var remap = new Dictionary<(int, int), int>();
        if (MembersOf(input) is not { } mems) return remap;
        // Keyed by node. Each X and Y holds [M, K] for that axis.
        var joints = new Dictionary<int, (HashSet<int>, double[] X, double[] Y)>();
        if (Flag(mems, "joints"))
            foreach (var jn in input["framePushover"]?["joints"] as JsonArray ?? [])
                if (jn is not null)
                {
                    // A joint entry without "node" throws here. A later entry for the same node
                    // overwrites an earlier one at the assignment below.
                    int node = jn["node"]!.GetValue<int>();
                    var beamIds = (jn["beams"] as JsonArray ?? []).Select(x => x!.GetValue<int>()).ToHashSet();
                    var X = new[] { Num(jn["x"]?["M"]), Num(jn["x"]?["K"]) };
                    var Y = new[] { Num(jn["y"]?["M"]), Num(jn["y"]?["K"]) };
                    // Kept only if it lists at least one beam and at least one axis has a positive
                    // M.
                    if (beamIds.Count > 0 && (X[0] > 0 || Y[0] > 0)) joints[node] = (beamIds, X, Y);
                }
        // Panel-zone parameters per beam-column connection: a W column and its W girder(s). A connection that already carries a joint gets none.
        var sections = input["framePushover"]?["sections"] as JsonArray ?? [];
        var panel = new Dictionary<int, (HashSet<int>, double[] X, double[] Y)>();
        if (Flag(mems, "panelZones"))
        {
            // For each node, every qualifying member end that meets it, with a unit direction
            // pointing from that node into the member.
            var atConnection = new Dictionary<int, List<(int member, JsonNode section, double[] d, bool vertical)>>();
            foreach (var b in beams)
            {
                int id = b["id"]!.GetValue<int>();
                // Only steel I-section members whose steel role is not "brace" take part. A
                // missing kind counts as "I".
                if (!fiberOf.TryGetValue(id, out int fi) || sections[fi] is not { } sec || Text(sec["member"]) != "steel" || Text(sec["kind"], "I") != "I" || Text(sec["steel"]?["role"]) == "brace") continue;
                var nn = b["n"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
                var dir = Sub(pos[nn[1]], pos[nn[0]]);
                // Vertical means the z component is more than 0.7 of the length. For example,
                // (0,0,3) gives 3 > 2.1, so it is vertical. (3,0,1) gives 1 < 2.21, so it is not.
                bool vertical = Math.Abs(dir[2]) > 0.7 * Len(dir);
                for (int e = 0; e < 2; e++)
                {
                    if (!atConnection.TryGetValue(nn[e], out var g)) atConnection[nn[e]] = g = [];
                    // For dir (4,0,0), node n0 gets (1,0,0) and node n1 gets (-1,0,0), so both
                    // point away from their node.
                    g.Add((id, sec, Scale(dir, (e == 0 ? 1 : -1) / Len(dir)), vertical));
                }
            }
            foreach (var (jointNode, rows) in atConnection)
            {
                // When there is no vertical row, the default tuple has a null section, and the
                // check below skips the node.
                var colRow = rows.FirstOrDefault(x => x.vertical);
                var gir = rows.Where(x => !x.vertical).ToList();
                if (colRow.section is null || gir.Count == 0) continue;
                // A user-defined joint takes precedence over a panel zone at the same node.
                if (joints.ContainsKey(jointNode)) continue;
                var col = colRow.section;
                {
                    // G is E divided by steelEOverG. With the defaults, 2e11 / 2.6 ≈ 7.7e10. The
                    // web thickness is used as the panel thickness.
                    var pz = new PanelZone { Dc = Num(col["h"]), Bcf = Num(col["b"]), Tcf = Num(col["steel"]!["tf"]), Tp = Num(col["steel"]!["tw"]), Fy = Num(col["fy"]), G = Num(col["Es"], 2e11) / P("steelEOverG", 2.6) };
                    // girders at this joint, split by their axis
                    double[] vx = ColumnPanelZone([.. gir.Where(x => Math.Abs(x.d[1]) > Math.Abs(x.d[0]))], ref pz);
                    double[] vy = ColumnPanelZone([.. gir.Where(x => Math.Abs(x.d[0]) >= Math.Abs(x.d[1]))], ref pz);
                    // The leg set holds every girder at the node, whatever its axis.
                    panel[jointNode] = (gir.Select(x => x.member).ToHashSet(), vx, vy);
                }
            }
        }
        // With nothing to write, even the shared 999997 material is left out.
        if (joints.Count + panel.Count == 0) return remap;
        // Stiffness of 1e15, written once before any macro.
        sb.AppendLine("uniaxialMaterial Elastic 999997 1.0e15");
        // A beam's end nodes from the member list
        var beamNodes = beams.ToDictionary(b => b["id"]!.GetValue<int>(), b => b["n"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray());
        // Sorted by node so the output order is repeatable. C# evaluates the arguments left to
        // right, so the x spring, then the y spring, are written before the macro line.
        foreach (var (jNode, (legs, px, py)) in joints.OrderBy(x => x.Key))
            WriteJointMacro(sb, plan, jNode, legs, MonotonicSpring(sb, plan, px), MonotonicSpring(sb, plan, py), beamNodes, remap, pos);
        foreach (var (jNode, (legs, px, py)) in panel.OrderBy(x => x.Key))
            WriteJointMacro(sb, plan, jNode, legs, DegradingSpring(sb, plan, px), DegradingSpring(sb, plan, py), beamNodes, remap, pos);
        return remap;
    }

    /// <summary>
    /// Column panel-zone inputs: depth, flange width, flange thickness, panel (web) thickness,
    /// yield stress and shear modulus.
    /// </summary>
    private struct PanelZone { public double Dc, Bcf, Tcf, Tp, Fy, G; }

    /// <summary>Splits a brace into <c>bracePieces</c> corotational forceBeamColumn pieces. The pieces follow a half-sine camber of <c>braceCamber</c>·length in the plane of <paramref name="up"/>. Returns the piece element ids in order; the first piece keeps the brace's id.</summary>
    private static List<int> WriteBucklingBrace(StringBuilder sb, Plan plan, int id, int[] cn, double[] p0, double[] p1, double[] up, int sectionTag, ref int transfNo, string mass)
    {
        double[] d = Sub(p1, p0);
        double len = Len(d);
        double[] u = Scale(d, 1 / len);
        // This is the part of up perpendicular to the brace. up must not be parallel to the brace,
        // or Len(v) below is zero.
        double[] v = Sub(up, Scale(u, Dot(up, u)));
        v = Scale(v, 1 / Len(v));
        int pieces = PI("bracePieces", 8, 2);
        // Midspan offset. For example, 0.001 × a 5 m brace gives 0.005.
        double arc = P("braceCamber", 0.001) * len;
        var nd = new int[pieces + 1];
        nd[0] = cn[0]; nd[pieces] = cn[1];
        // Only interior nodes are created; the ends reuse cn. With 8 pieces, i = 4 gives fr = 0.5
        // and sin = 1, the full camber.
        for (int i = 1; i < pieces; i++)
        {
            double fr = i / (double)pieces;
            var at = Add(Add(p0, Scale(d, fr)), Scale(v, arc * Math.Sin(Math.PI * fr)));
            nd[i] = plan.NewNode();
            sb.AppendLine($"node {nd[i]} {D(at[0])} {D(at[1])} {D(at[2])}");
        }
        // Derived from the brace id, so each brace gets its own integration tag.
        int integ = 900000 + id;
        sb.AppendLine($"beamIntegration {S("integration", "Lobatto")} {integ} {sectionTag} {PI("braceIntegrationPoints", 3, 2)}");
        var ids = new List<int>();
        for (int i = 0; i < pieces; i++)
        {
            // Each piece gets its own corotational transformation. The counter is incremented
            // before use.
            int tr = ++transfNo;
            sb.AppendLine($"geomTransf Corotational {tr} {D(v[0])} {D(v[1])} {D(v[2])}");
            // The first piece keeps the brace id, so results recorded under that id land on the
            // brace.
            int eid = i == 0 ? id : plan.NewElement();
            sb.AppendLine($"element forceBeamColumn {eid} {nd[i]} {nd[i + 1]} {tr} {integ} -iter {PI("elementIterations", 50, 1)} {D(P("elementTolerance", 1e-10))}{mass}");
            ids.Add(eid);
        }
        return ids;
    }

    internal static int LayeredSlabSection(StringBuilder sb, Plan plan, double t, double fc, double fy, double rho, Dictionary<double, int> made)
    {
        int id;
        // Sections are cached per thickness. Key -1 marks that the shared materials 460001–460005
        // have been written.
        if (made.TryGetValue(t, out id)) return id;
        if (!made.ContainsKey(-1))
        {
            double Ec = ConcreteE(fc);
            // ft is concFtCoef × √(fc in MPa), converted back to Pa. For fc = 30e6, 0.33 × 5.477 ≈
            // 1.81e6.
            sb.AppendLine($"nDMaterial ASDConcrete3D 460001 {D(Ec)} {D(P("slabNu", 0.2))} -fc {D(fc)} -ft {D(P("concFtCoef", 0.33) * Math.Sqrt(fc / 1e6) * 1e6)}");
            sb.AppendLine($"nDMaterial PlateFromPlaneStress 460002 460001 {D(Ec / P("concEOverG", 2.4))}");
            sb.AppendLine($"uniaxialMaterial Steel02 460003 {D(fy)} 200000000000 {D(P("steelHardening", 0.01))} {Steel02Shape()}");
            // Rebar layers at 0° and 90°.
            sb.AppendLine($"nDMaterial PlateRebar 460004 460003 0.0");
            sb.AppendLine($"nDMaterial PlateRebar 460005 460003 90.0");
            made[-1] = 0;
        }
        // The -1 marker counts too, so the first thickness gets 470001 and the next gets 470002.
        id = 470000 + made.Count;
        // Cover is capped at t/5. Each of the four rebar layers has thickness pt, so each
        // direction carries ρ·t in total. For t = 0.2 and ρ = 0.01: cover = 0.03, pt = 0.001, and
        // each of 6 core layers is 0.136/6 ≈ 0.0227.
        double cover = Math.Min(P("slabCover", 0.03), t / 5), pt = rho * t / 2;
        var layers = new List<string>();
        layers.Add($"460002 {D(cover)}");
        layers.Add($"460004 {D(pt)}"); layers.Add($"460005 {D(pt)}");
        int cnt = PI("slabCoreLayers", 6, 1);
        for (int i = 0; i < cnt; i++) layers.Add($"460002 {D((t - 2 * cover - 4 * pt) / cnt)}");
        layers.Add($"460005 {D(pt)}"); layers.Add($"460004 {D(pt)}");
        layers.Add($"460002 {D(cover)}");
        // The layers are symmetric: cover, 0°, 90°, core × cnt, 90°, 0°, cover, for cnt + 6 layers
        // in all.
        sb.AppendLine($"section LayeredShell {id} {layers.Count} {string.Join(' ', layers)}");
        made[t] = id;
        return id;
    }

    private static void WriteSfiMaterials(StringBuilder sb, int concrete, int steel, double fc, double ft, double fy, double es)
    {
        double Ec = ConcreteE(fc);
        // A positive cmRc overrides the default. Otherwise rc = max(1.5, fc_MPa/5.2 − 1.9); for 40
        // MPa, that is 7.69 − 1.9 ≈ 5.79.
        double rc = P("cmRc", 0.0) > 0 ? P("cmRc", 0.0) : Math.Max(1.5, fc / 1e6 / 5.2 - 1.9);
        // Compressive strength and strain go in as negatives. The tensile peak strain is ft/Ec.
        sb.AppendLine($"uniaxialMaterial ConcreteCM {concrete} {D(-fc)} {D(-P("concE0", 0.002))} {D(Ec)} {D(rc)} {D(P("cmXcrn", 1.039))} {D(ft)} {D(ft / Ec)} {D(P("cmRt", 1.2))} {D(P("cmXcrp", 10000.0))}");
        // The same hardening ratio is used in tension and compression.
        sb.AppendLine($"uniaxialMaterial SteelMPF {steel} {D(fy)} {D(fy)} {D(es)} {D(P("wallSteelHardening", 0.01))} {D(P("wallSteelHardening", 0.01))} {D(P("mpfR0", 20.0))} {D(P("mpfcR1", 0.925))} {D(P("mpfcR2", 0.15))}");
    }

    private static void WriteSfiPanel(StringBuilder sb, Plan plan, JsonNode pnl, int id)
    {
        var n = pnl["nodes"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
        double width = Num(pnl["width"]), thickness = Num(pnl["t"]);
        double[] rho = pnl["rho"]!.AsArray().Select(x => Num(x)).ToArray();
        int m = rho.Length;
        // Per-fiber widths are used only when their count matches rho. Otherwise the width is
        // split evenly; for example, width 2 with 4 ratios gives 0.5 each.
        double[] widths = pnl["widths"] is JsonArray ws && ws.Count == m ? [.. ws.Select(x => Num(x))] : [.. Enumerable.Repeat(width / m, m)];
        var (concrete, steel, _) = PanelMaterials(plan, pnl, SfiConcrete, SfiSteel, 0.0);
        var mats = new List<int>();
        foreach (double r in rho)
        {
            int mat = plan.NewMaterial();
            double hMin = P("fsamRhoHMin", 0.0025);
            // Each fiber gets its own FSAM material. The first ratio is floored at fsamRhoHMin,
            // 0.0025 by default, and the second at zero.
            sb.AppendLine($"nDMaterial FSAM {mat} 0.0 {steel} {steel} {concrete} {D(Math.Max(hMin, r))} {D(Math.Max(0.0, r))} {D(P("fsamNu", 0.2))} {D(P("fsamAlphaDowel", 0.012))}");
            mats.Add(mat);
        }
        // Expects at least four nodes, one thickness per fiber.
        sb.AppendLine($"element SFI_MVLEM_3D {id} {n[0]} {n[1]} {n[2]} {n[3]} {m} -thick {string.Join(' ', Enumerable.Repeat(D(thickness), m))} -width {string.Join(' ', widths.Select(D))} -mat {string.Join(' ', mats)}");
    }

    internal static void CopyFiberExtras(JsonNode fiber, JsonObject fp)
    {
        // Only non-empty arrays are copied. DeepClone is needed because a JsonNode can belong to
        // only one parent.
        foreach (string k in new[] { "joints", "piles" })
            if (fiber[k] is JsonArray a && a.Count > 0) fp[k] = a.DeepClone();
        if (fiber["condense"] is JsonObject condense) fp["condense"] = condense.DeepClone();
    }

    private static void MarkMembers(JsonObject result, JsonObject input, Plan plan, string resultFile)
    {
        if (MembersOf(input) is not { } mems) return;
        bool engaged = Flag(mems, "shearSprings") || Flag(mems, "joints") || Flag(mems, "panelZones") || Flag(mems, "braceBuckling") || Flag(mems, "wallShear") || mems["slabs"]?.GetValue<string>() == "layered";
        if (!engaged) return;
        (result["warnings"] as JsonArray ?? (JsonArray)(result["warnings"] = new JsonArray())).Add(MembersStatus);
        if (plan.Joints.Count == 0 || !File.Exists(resultFile)) return;
        // Read back the largest rotation each joint reached
        var worst = new Dictionary<int, double>();
        // Rows read "JR <x> <node> <rotation>". Field 2 is the node and field 3 is the value.
        foreach (string line in File.ReadLines(resultFile).Where(l => l.StartsWith("JR ", StringComparison.Ordinal)))
        {
            string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The maximum starts from 0, so a node with only negative values reports 0.
            if (f.Length >= 4) { int n = int.Parse(f[2], CultureInfo.InvariantCulture); worst[n] = Math.Max(worst.GetValueOrDefault(n), double.Parse(f[3], CultureInfo.InvariantCulture)); }
        }
        // Joints with no JR row report 0.
        result["jointRotations"] = new JsonArray(plan.Joints.Select(j => (JsonNode)new JsonObject { ["node"] = j.Node, ["rotation"] = Sig(worst.GetValueOrDefault(j.Node)) }).ToArray());
    }

    /// <summary>
    /// Every character outside letters, digits, _ . - + and space becomes a space. Null becomes an
    /// empty string. For example, "disp;rm" becomes "disp rm".
    /// </summary>
    private static string CleanWords(string s) => Regex.Replace(s ?? "", "[^A-Za-z0-9_.\\-+ ]", " ").Trim();

    /// <summary>The response words of one recorder row. Section and material responses get the integration point inserted.</summary>
    internal static string RecorderWords(JsonObject r)
    {
        string b = CleanWords(r["response"]?.GetValue<string>());
        // The integration point is at least 1. For example, "section force" with ip 2 gives
        // "section 2 force".
        int ip = Math.Max(1, (int)Num(r["ip"], 1));
        string F(string k) => D(Num(r[k]));
        return b switch
        {
            "eigen" => $"eigen{ip}",
            "custom" => CleanWords(r["custom"]?.GetValue<string>()),
            "section fiber stressStrain" => $"section {ip} fiber {F("y")} {F("z")} stressStrain",
            var s when s.StartsWith("section ", StringComparison.Ordinal) => $"section {ip} {s[8..]}",
            var s when s.StartsWith("material ", StringComparison.Ordinal) => $"material {ip} {s[9..]}",
            _ => b,
        };
    }

    /// <summary>The outputs section of the input, or null when it asks for nothing.</summary>
    internal static OutputSpec? ReadOutputSpec(JsonNode os)
    {
        var obj = os?["outputs"] as JsonObject;
        // Defined before the null check but only called after it.
        bool On(string name) => obj[name] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
        if (obj is null) return null;
        var recorders = new List<RecorderSpec>();
        foreach (JsonNode? node in obj["recorders"] as JsonArray ?? [])
        {
            if (node is not JsonObject r) continue;
            int[] Ints(string key) => [.. (r[key] as JsonArray ?? []).Select(x => (int)Num(x)).Where(x => x > 0)];
            var kind = r["type"]?.GetValue<string>() ?? "Node";
            // Unknown recorder types are dropped.
            if (Array.IndexOf(RecorderTypes, kind) < 0) continue;
            // Drift kinds always record "disp" and take their nodes from iNodes instead of ids.
            var custom = kind.EndsWith("Drift", StringComparison.Ordinal);
            var words = custom ? "disp" : RecorderWords(r);
            if (words.Length == 0) continue;
            // Ids must be positive, dofs at most 6, dT non-negative, and dof and perp are clamped
            // to 1–3. Default names number recorders in accepted order.
            recorders.Add(new(r["name"]?.GetValue<string>() is { Length: > 0 } name ? name : $"Recorder {recorders.Count + 1}", kind, r["target"]?.GetValue<string>() ?? "model", custom ? Ints("iNodes") : Ints("ids"), [.. Ints("dofs").Where(d => d <= 6)], words, Math.Max(0, Num(r["dT"])), Ints("jNodes"), Math.Clamp((int)Num(r["dof"], 1), 1, 3), Math.Clamp((int)Num(r["perp"], 3), 1, 3)));
        }
        var spec = new OutputSpec(On("convergence"), On("modal"), On("links"), On("motion"), On("model"), recorders);
        // Returns null when nothing is enabled and no recorder survived.
        return spec.Any ? spec : null;
    }
}
