using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    internal static Condensed Condense(JsonObject input, string analysis)
    {
        if (input["framePushover"] is not JsonObject fp || fp["condense"] is not JsonObject c ||
            analysis is not ("framepushover" or "frametimehistory")) return null;
        if (fp["bridge"] is not null || input["bridge"] is not null) return null;
        bool floors = c["floors"]?.GetValue<bool>() != false;
        bool beams = c["beams"]?.GetValue<bool>() != false;

        var a = new CondenseScope
        {
            hinged = beams && c["hinges"]?.GetValue<bool>() != false && !ImkMode(input),
            inp    = (JsonObject)input.DeepClone(),
        };
        a.res  = new Condensed { Input = a.inp };
        var parameters = (JsonObject)a.inp["framePushover"];
        var nodes = (a.inp["nodes"] as JsonArray ?? new JsonArray()).Select(n => (id: n["id"].GetValue<int>(), p: Vec(n["p"]))).ToList();
        a.pos  = nodes.ToDictionary(n => n.id, n => n.p);
        var rho = (a.inp["materials"] as JsonArray ?? new JsonArray()).Select(m => Num(m["density"], 0)).ToList();
        double[] g = a.inp["gravity"] is JsonArray ga ? Vec(ga) : null;
        var beamsP  = (a.inp["beams"]  as JsonArray ?? new JsonArray()).Select(b => b.AsObject()).ToList();
        var shellsP = (a.inp["shells"] as JsonArray ?? new JsonArray()).Select(b => b.AsObject()).ToList();
        a.res.MaxNode = nodes.Count == 0 ? 0 : nodes.Max(n => n.id);
        a.res.MaxElement = new[] { "beams", "bars", "shells", "tetras", "hexas", "cables" }
            .SelectMany(a.ElementsOf).Select(e => e["id"].GetValue<int>()).DefaultIfEmpty().Max();
        a.forces = new Dictionary<int, double[]>();
        foreach (var f in a.inp["forces"] as JsonArray ?? new JsonArray()) a.AddForce(f["node"].GetValue<int>(), Vec(f["f"]), f["m"] is null ? null : Vec(f["m"]));
        a.keep = new HashSet<int>();
        foreach (var s in a.inp["supports"] as JsonArray ?? new JsonArray()) a.keep.Add(s["node"].GetValue<int>());
        foreach (var r in a.inp["rigidLinks"] as JsonArray ?? new JsonArray()) { a.keep.Add(r["master"].GetValue<int>()); a.keep.Add(r["slave"].GetValue<int>()); }
        foreach (var m in a.inp["masses"]      as JsonArray ?? new JsonArray()) a.keep.Add(m["node"].GetValue<int>());
        if (parameters["controlNode"] is { } cn) a.keep.Add(cn.GetValue<int>());
        a.KeepDevices(parameters["devices"]); a.KeepDevices(parameters["soil"]); a.KeepDevices(a.inp["devices"]);

        var rigid = new List<int[]>();
        var wallPanels = WallPanelsOf(a.inp);

        var shellBeamTwin = new HashSet<int>();
        foreach (var wp in wallPanels.Values.Distinct())
        {
            int mat = wp["element"].GetValue<int>();
            foreach (var id in wp["elements"] as JsonArray ?? new JsonArray())
                if (id.GetValue<int>() != mat) shellBeamTwin.Add(id.GetValue<int>());
        }

        var slabLoadShells = new List<(double z, int[] nn)>();
        var shellsKept = new JsonArray();
        int condensedSlabShells = 0;
        foreach (var shell in shellsP)
        {
            int e = shell["id"].GetValue<int>();
            int[] corners = ElementNodes(shell);
            if (shellBeamTwin.Contains(e)) { rigid.Add(corners); continue; }
            if (wallPanels.TryGetValue(e, out var wp))
            {
                shell["n"] = new JsonArray(wp["nodes"].AsArray().Select(x => (JsonNode)x.GetValue<int>()).ToArray());
                shellsKept.Add(shell.DeepClone());
                continue;
            }
            var pp = corners.Select(a.PositionOf).ToArray();
            double[] nrm = corners.Length == 3 ? Cross(Sub(pp[1], pp[0]), Sub(pp[2], pp[0])) : Cross(Sub(pp[2], pp[0]), Sub(pp[3], pp[1]));
            double size = Len(nrm);
            if (floors && size > 0 && Math.Abs(nrm[2]) / size > 0.7)
            {
                double d = rho[shell["mat"].GetValue<int>()];
                if (g is not null && d > 0)
                    foreach (int nn in corners) a.AddForce(nn, Scale(g, d * Num(shell["t"], 0) * size / 2 / corners.Length), null);
                rigid.Add(corners);
                slabLoadShells.Add((pp.Average(q => q[2]), corners));
                condensedSlabShells++;
                continue;
            }
            shellsKept.Add(shell.DeepClone());
        }
        a.inp["shells"] = shellsKept;

        a.refs = new Dictionary<int, int>();
        foreach (var b in beamsP)
            foreach (int id in ElementNodes(b)) a.AddRef(id);
        foreach (var coll in new[] { "bars", "cables", "tetras", "hexas" })
            foreach (var e in a.inp[coll] as JsonArray ?? new JsonArray()) foreach (int id in ElementNodes(e.AsObject())) a.AddRef(id);
        foreach (var f in shellsKept) foreach (int id in ElementNodes(f.AsObject())) a.AddRef(id);
        foreach (int k in a.keep) a.AddRef(k);

        var cm = rigid.SelectMany(s => s).Where(a.IsUnreferenced).ToHashSet();
        a.parent = cm.ToDictionary(n => n, n => n);
        foreach (var col in rigid)
        {
            int[] inRig = col.Where(cm.Contains).ToArray();
            for (int k = 1; k < inRig.Length; k++)
            {
                int pa = a.RootOf(inRig[0]), pb = a.RootOf(inRig[k]);
                if (pa != pb) a.parent[pa] = pb;
            }
        }

        var interior = new Dictionary<int, HashSet<int>>();
        foreach (var col in rigid)
        {
            int anchor = col.FirstOrDefault(cm.Contains);
            if (anchor == 0 && !cm.Contains(0)) continue;
            int rc = a.RootOf(anchor);
            if (!interior.TryGetValue(rc, out var set)) interior[rc] = set = new HashSet<int>();
            foreach (int n in col) if (!cm.Contains(n)) set.Add(n);
        }

        int dropped = 0;
        foreach (var s in cm)
        {
            var pb = new InterpScope { outer = a };
            var rim = interior.GetValueOrDefault(a.RootOf(s));
            if (rim is null || rim.Count == 0) { dropped++; continue; }
            pb.p = a.pos[s];
            var near = rim.Select(pb.DistanceTo).OrderBy(q => q.Item2).Take(4).ToArray();
            pb.sum = near.Sum(q => 1 / q.Item2);
            var w = near.Select(pb.Weight).ToArray();
            a.res.Interp[s] = w;
            if (!a.forces.Remove(s, out double[] f)) continue;
            foreach (var (nn, wt) in w) a.AddForce(nn, Scale(f.Take(3).ToArray(), wt), Scale(f.Skip(3).ToArray(), wt));
        }
        if (dropped > 0) a.res.Notes.Add($"{dropped} nodes of the condensed slabs and walls had no node left around them; their loads were dropped.");

        a.fiberOf = new Dictionary<int, int>();
        a.secs    = parameters["sections"] as JsonArray ?? new JsonArray();
        if (floors)
            foreach (var s in a.secs)
                if (s?["member"]?.GetValue<string>() == "beam" && s["kind"]?.GetValue<string>() == "rect")
                    s["widthFibres"] = PI("condensedBeamWidthFibres", 2, 1);

        for (int k = 0; k < a.secs.Count; k++)
            foreach (var id in a.secs[k]["elements"] as JsonArray ?? new JsonArray()) a.fiberOf[id.GetValue<int>()] = k;

        int mergedInto = 0;
        var beamsOut = beamsP;
        if (beams && !ImkMode(input))
        {
            var beam = new BeamScope { outer = a };
            beam.beamRefs = new Dictionary<int, List<JsonObject>>();
            foreach (var e in beamsP) foreach (int tag in ElementNodes(e))
            { if (!beam.beamRefs.TryGetValue(tag, out var r)) beam.beamRefs[tag] = r = new(); r.Add(e); }

            var heads = new Dictionary<int, JsonObject>();
            var tails = new HashSet<int>();
            foreach (var b in beamsP) { int i = ElementNodes(b)[1]; if (!beam.IsChainJoint(i)) continue; var m = beam.beamRefs[i].First(x => !ReferenceEquals(x, b)); heads[b["id"].GetValue<int>()] = m; tails.Add(m["id"].GetValue<int>()); }

            var pz          = parameters["rigid"]         as JsonObject;
            var plastic     = parameters["plasticLength"] as JsonObject;
            var embedded    = parameters["hinges"]        as JsonObject;
            var heatByHead  = new JsonObject();
            beam.gone  = new HashSet<int>();
            beamsOut = new List<JsonObject>();

            foreach (var b in beamsP)
            {
                var run = new RunScope { outer = beam };
                int id = b["id"].GetValue<int>();
                if (tails.Contains(id)) continue;

                var raw = new List<JsonObject> { b };
                while (heads.TryGetValue(raw[^1]["id"].GetValue<int>(), out var m) && raw.Count < 10000) raw.Add(m);
                if (raw.Count == 1) { beamsOut.Add(b); continue; }

                var boundary = new List<int> { ElementNodes(raw[0])[0] };
                boundary.AddRange(raw.Select(x => ElementNodes(x)[1]));
                int pinned = boundary[0], conj = boundary[^1];
                run.a0 = a.pos[pinned];
                var du = Sub(a.pos[conj], run.a0);
                double astLen = Len(du);
                run.x = Scale(du, 1 / astLen);
                var ss = boundary.Select(run.StationOf).ToArray();

                var fn = (JsonObject)b.DeepClone();
                fn["n"] = new JsonArray(pinned, conj);
                beamsOut.Add(fn);
                mergedInto += raw.Count - 1;

                for (int i = 0; i < raw.Count; i++)
                {
                    int aid = raw[i]["id"].GetValue<int>();
                    a.res.MergedBeams[aid] = (id, ss[i] / astLen, ss[i + 1] / astLen);
                    if (i > 0) beam.gone.Add(aid);
                }

                int lastTag = raw[^1]["id"].GetValue<int>();
                var cs = lastTag.ToString(CultureInfo.InvariantCulture);
                var cb = id.ToString(CultureInfo.InvariantCulture);
                if (a.fiberOf.TryGetValue(lastTag, out int seci) && a.fiberOf.TryGetValue(id, out int secj) && seci != secj) heatByHead[cb] = seci;

                foreach (var map in new[] { pz, plastic, embedded })
                {
                    if (map is null) continue;
                    double End(string key, int e) => map[key] is JsonArray va && va.Count > e ? Num(va[e], 0) : 0;
                    if (map[cb] is not null || map[cs] is not null)
                        map[cb] = new JsonArray(End(cb, 0), End(cs, 1));
                }

                for (int i = 1; i < boundary.Count - 1; i++)
                {
                    int mid = boundary[i];
                    a.res.Interp[mid] = new[] { (pinned, 1 - ss[i] / astLen), (conj, ss[i] / astLen) };
                    if (a.forces.Remove(mid, out double[] fm))
                    {
                        double d = ss[i], rest = astLen - d;
                        var f = fm.Take(3).ToArray();
                        var mm  = fm.Skip(3).ToArray();
                        var bend = Cross(run.x, f);
                        a.AddForce(pinned, Scale(f, rest / astLen), Add(Scale(bend, d * rest * rest / (astLen * astLen)), Scale(mm, rest / astLen)));
                        a.AddForce(conj,   Scale(f, d    / astLen), Add(Scale(bend, -d*d * rest / (astLen * astLen)), Scale(mm, d    / astLen)));
                    }
                }
            }

            foreach (var s in a.secs)
                if (s?["elements"] is JsonArray els)
                    s["elements"] = new JsonArray(els.Where(beam.IsKept).Select(e => (JsonNode)e.GetValue<int>()).ToArray());
            foreach (var map in new[] { pz, plastic, embedded })
                if (map is not null)
                    foreach (int gone in beam.gone) map.Remove(gone.ToString(CultureInfo.InvariantCulture));
            if (heatByHead.Count > 0) parameters["hingeSectionJ"] = heatByHead;
            if (a.hinged && embedded is null && plastic is not null) parameters["hinges"] = plastic.DeepClone();
            a.inp["beams"] = new JsonArray(beamsOut.Select(b => b.DeepClone()).ToArray());
        }
        a.written = new HashSet<int>();
        foreach (var b in beamsOut) foreach (int id in ElementNodes(b)) a.written.Add(id);
        foreach (var coll in new[] { "bars", "cables", "tetras", "hexas" })
            foreach (var e in a.inp[coll] as JsonArray ?? new JsonArray()) foreach (int id in ElementNodes(e.AsObject())) a.written.Add(id);
        foreach (var f in shellsKept) foreach (int id in ElementNodes(f.AsObject())) a.written.Add(id);
        a.written.UnionWith(a.keep);

        foreach (int key in a.res.Interp.Keys.ToList()) a.res.Interp[key] = a.ResolveInterp(key, 0).Where(a.KeepsWeight).ToArray();
        foreach (int key in a.res.Interp.Keys.Where(a.written.Contains).ToList()) a.res.Interp.Remove(key);
        foreach (int key in a.forces.Keys.Where(a.IsFoldedAway).ToList()) { var f = a.forces[key]; a.forces.Remove(key); if (a.res.Interp.TryGetValue(key, out var ss1) && ss1.Length > 0) { double tot = ss1.Sum(x => x.Item2); foreach (var (nn, wt) in ss1) a.AddForce(nn, Scale(f.Take(3).ToArray(), wt / tot), Scale(f.Skip(3).ToArray(), wt / tot)); } }
        a.inp["nodes"]  = new JsonArray(nodes.Where(a.IsWrittenNode).Select(n => (JsonNode)new JsonObject { ["id"] = n.Item1, ["p"] = new JsonArray(n.Item2[0], n.Item2[1], n.Item2[2]) }).ToArray());
        a.inp["forces"] = new JsonArray(a.forces.Where(a.IsWrittenForce).OrderBy(kv => kv.Key).Select(kv => (JsonNode)new JsonObject { ["node"] = kv.Key, ["f"] = new JsonArray(kv.Value[0], kv.Value[1], kv.Value[2]), ["m"] = new JsonArray(kv.Value[3], kv.Value[4], kv.Value[5]) }).ToArray());

        foreach (var wp in wallPanels.Values.Distinct())
            if (wp["inner"] is JsonObject inner)
                foreach (string s in new[] { "bottom", "top" })
                    if (inner[s] is JsonArray arr) inner[s] = new JsonArray(arr.Where(a.IsWrittenRef).Select(n => (JsonNode)n.GetValue<int>()).ToArray());

        if (floors && slabLoadShells.Count > 0)
        {
            double span  = Math.Max(1, a.pos.Values.Max(q => q[2]) - a.pos.Values.Min(q => q[2]));
            double tol   = Math.Max(0.01, 0.0001 * span);
            foreach (var gz in slabLoadShells.GroupBy(s => Math.Round(s.z / tol)).OrderBy(gz => gz.Key))
            {
                var floor = new FloorScope { up = new Dictionary<int, int>() };
                foreach (var (_, nn) in gz)
                    for (int i = 1; i < nn.Length; i++)
                    {
                        int ra = floor.RootOf(nn[0]), rb = floor.RootOf(nn[i]);
                        if (ra != rb) floor.up[ra] = rb;
                    }

                foreach (var grp in gz.SelectMany(s => s.nn).Distinct().Where(a.written.Contains).GroupBy(floor.RootOf))
                {
                    var loaded = grp.OrderBy(n => n).ToList();
                    if (loaded.Count < 2) continue;
                    a.res.Diaphragms.Add((gz.Average(s => s.z), loaded));
                }
            }
        }

        a.res.Notes.Add($"Condensed analysis model: {nodes.Count - a.written.Count:N0} of {nodes.Count:N0} nodes and {condensedSlabShells:N0} slab shells, {shellBeamTwin.Count:N0} wall shells and {mergedInto:N0} beam elements merged away; {a.res.Diaphragms.Count} rigid floors.");
        return a.res;
    }
}
