/*
 * Builds a reduced copy of a frame pushover or time-history model. Near-horizontal slab shells and
 * secondary wall-panel shells become rigid groups, and the loads on their unreferenced nodes are
 * moved to nearby retained nodes. Straight chains of beams are merged into single elements, with
 * point loads at dropped joints turned into end forces and moments. A CondenseScope carries the
 * positions, forces, reference counts and kept nodes through these passes in a fixed order: forces
 * and kept nodes first, then shells, reference counts, slab/wall folding, beam merging, and
 * finally output filtering and diaphragm grouping. The returned Condensed holds the rewritten
 * input plus interpolation weights, merged-beam fractions, diaphragms and notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>
    /// Returns null when condensing is not requested, the analysis is not a frame pushover or time
    /// history, or a bridge is present; the caller's input is never modified because all edits go
    /// to a deep clone.
    /// </summary>
    internal static Condensed Condense(JsonObject input, string analysis)
    {
        if (input["framePushover"] is not JsonObject fp || fp["condense"] is not JsonObject c ||
            analysis is not ("framepushover" or "frametimehistory")) return null;
        if (fp["bridge"] is not null || input["bridge"] is not null) return null;
        // Missing flags count as enabled; only an explicit false switches floors or beam merging
        // off.
        bool floors = c["floors"]?.GetValue<bool>() != false;
        bool beams = c["beams"]?.GetValue<bool>() != false;

        var state = new CondenseScope
        {
            hinged = beams && c["hinges"]?.GetValue<bool>() != false && !ImkMode(input),
            input  = (JsonObject)input.DeepClone(),
        };
        state.result = new Condensed { Input = state.input };
        var pushover = (JsonObject)state.input["framePushover"];
        var nodes = (state.input["nodes"] as JsonArray ?? new JsonArray()).Select(n => (id: n["id"].GetValue<int>(), p: Vec(n["p"]))).ToList();
        state.pos  = nodes.ToDictionary(n => n.id, n => n.p);
        var rho = (state.input["materials"] as JsonArray ?? new JsonArray()).Select(m => Num(m["density"], 0)).ToList();
        double[] g = state.input["gravity"] is JsonArray ga ? Vec(ga) : null;
        var inputBeams  = (state.input["beams"]  as JsonArray ?? new JsonArray()).Select(b => b.AsObject()).ToList();
        var inputShells = (state.input["shells"] as JsonArray ?? new JsonArray()).Select(b => b.AsObject()).ToList();
        // MaxNode and MaxElement come from the uncondensed model, so ids above them cannot collide
        // with ids removed here; DefaultIfEmpty makes an empty model yield 0.
        state.result.MaxNode = nodes.Count == 0 ? 0 : nodes.Max(n => n.id);
        state.result.MaxElement = new[] { "beams", "bars", "shells", "tetras", "hexas", "cables" }
            .SelectMany(state.ElementsOf).Select(e => e["id"].GetValue<int>()).DefaultIfEmpty().Max();
        state.forces = new Dictionary<int, double[]>();
        // Input forces are accumulated before any folding so later redistribution can take them
        // from this dictionary.
        foreach (var f in state.input["forces"] as JsonArray ?? new JsonArray()) state.AddForce(f["node"].GetValue<int>(), Vec(f["f"]), f["m"] is null ? null : Vec(f["m"]));
        // Supports, rigid-link ends, masses, the control node and device/soil nodes are kept so
        // they are never folded into a slab or wall.
        state.keep = new HashSet<int>();
        foreach (var s in state.input["supports"] as JsonArray ?? new JsonArray()) state.keep.Add(s["node"].GetValue<int>());
        foreach (var r in state.input["rigidLinks"] as JsonArray ?? new JsonArray()) { state.keep.Add(r["master"].GetValue<int>()); state.keep.Add(r["slave"].GetValue<int>()); }
        foreach (var m in state.input["masses"]      as JsonArray ?? new JsonArray()) state.keep.Add(m["node"].GetValue<int>());
        if (pushover["controlNode"] is { } cn) state.keep.Add(cn.GetValue<int>());
        state.KeepDevices(pushover["devices"]); state.KeepDevices(pushover["soil"]); state.KeepDevices(state.input["devices"]);

        var rigid = new List<int[]>();
        var wallPanels = WallPanelsOf(state.input);

        // Every shell listed in a wall panel except the panel's own element is merged away; its
        // corners become a rigid group.
        var mergedWallShells = new HashSet<int>();
        foreach (var wp in wallPanels.Values.Distinct())
        {
            int panelElement = wp["element"].GetValue<int>();
            foreach (var id in wp["elements"] as JsonArray ?? new JsonArray())
                if (id.GetValue<int>() != panelElement) mergedWallShells.Add(id.GetValue<int>());
        }

        var slabLoadShells = new List<(double z, int[] nn)>();
        var shellsKept = new JsonArray();
        int condensedSlabShells = 0;
        foreach (var shell in inputShells)
        {
            int e = shell["id"].GetValue<int>();
            int[] corners = ElementNodes(shell);
            if (mergedWallShells.Contains(e)) { rigid.Add(corners); continue; }
            if (wallPanels.TryGetValue(e, out var wp))
            {
                // The panel's representative shell is kept but rewired to the panel's node list.
                shell["n"] = new JsonArray(wp["nodes"].AsArray().Select(x => (JsonNode)x.GetValue<int>()).ToArray());
                shellsKept.Add(shell.DeepClone());
                continue;
            }
            var points = corners.Select(state.PositionOf).ToArray();
            // A triangle uses the cross product of two edges and a quad the cross product of its
            // diagonals; in both cases the length is twice the area.
            double[] normal = corners.Length == 3 ? Cross(Sub(points[1], points[0]), Sub(points[2], points[0])) : Cross(Sub(points[2], points[0]), Sub(points[3], points[1]));
            double size = Len(normal);
            // A shell counts as a floor when its unit normal has a vertical component above 0.7,
            // that is, it is tilted less than about 45.6 degrees from horizontal.
            if (floors && size > 0 && Math.Abs(normal[2]) / size > 0.7)
            {
                double d = rho[shell["mat"].GetValue<int>()];
                if (g is not null && d > 0)
                    foreach (int nn in corners) state.AddForce(nn, Scale(g, d * Num(shell["t"], 0) * size / 2 / corners.Length), null);
                rigid.Add(corners);
                slabLoadShells.Add((points.Average(q => q[2]), corners));
                condensedSlabShells++;
                continue;
            }
            shellsKept.Add(shell.DeepClone());
        }
        state.input["shells"] = shellsKept;

        // Counts how many retained elements and kept-node entries touch each node; slab and wall
        // corners with no such reference become candidates for folding.
        state.refs = new Dictionary<int, int>();
        foreach (var b in inputBeams)
            foreach (int id in ElementNodes(b)) state.AddRef(id);
        foreach (var coll in new[] { "bars", "cables", "tetras", "hexas" })
            foreach (var e in state.input[coll] as JsonArray ?? new JsonArray()) foreach (int id in ElementNodes(e.AsObject())) state.AddRef(id);
        foreach (var f in shellsKept) foreach (int id in ElementNodes(f.AsObject())) state.AddRef(id);
        foreach (int k in state.keep) state.AddRef(k);

        // Condensed nodes in rigid groups that share a node are unioned, so a whole slab region
        // ends up with one root.
        var condensedNodes = rigid.SelectMany(s => s).Where(state.IsUnreferenced).ToHashSet();
        state.parent = condensedNodes.ToDictionary(n => n, n => n);
        foreach (var group in rigid)
        {
            int[] inGroup = group.Where(condensedNodes.Contains).ToArray();
            for (int k = 1; k < inGroup.Length; k++)
            {
                int ra = state.RootOf(inGroup[0]), rb = state.RootOf(inGroup[k]);
                if (ra != rb) state.parent[ra] = rb;
            }
        }

        // For each region root, collects the referenced corner nodes of its groups; these form the
        // rim that absorbs loads from the region's folded nodes.
        var interior = new Dictionary<int, HashSet<int>>();
        foreach (var group in rigid)
        {
            int anchor = group.FirstOrDefault(condensedNodes.Contains);
            // FirstOrDefault returns 0 both when no condensed node exists and when node 0 is
            // condensed, so the second test tells the two apart.
            if (anchor == 0 && !condensedNodes.Contains(0)) continue;
            int root = state.RootOf(anchor);
            if (!interior.TryGetValue(root, out var set)) interior[root] = set = new HashSet<int>();
            foreach (int n in group) if (!condensedNodes.Contains(n)) set.Add(n);
        }

        int dropped = 0;
        foreach (var s in condensedNodes)
        {
            var interp = new InterpScope { outer = state };
            var rim = interior.GetValueOrDefault(state.RootOf(s));
            // A region with no rim has nowhere to send its nodes' loads; the node is counted for
            // the note and gets no interpolation.
            if (rim is null || rim.Count == 0) { dropped++; continue; }
            interp.p = state.pos[s];
            // Uses up to four nearest rim nodes, with the sum of inverse distances stored for
            // Weight.
            var near = rim.Select(interp.DistanceTo).OrderBy(q => q.Item2).Take(4).ToArray();
            interp.sum = near.Sum(q => 1 / q.Item2);
            var w = near.Select(interp.Weight).ToArray();
            state.result.Interp[s] = w;
            // The node's force, if any, leaves the dictionary and is added to the rim nodes scaled
            // by each weight; components 0–2 are forces and 3–5 moments.
            if (!state.forces.Remove(s, out double[] f)) continue;
            foreach (var (nn, wt) in w) state.AddForce(nn, Scale(f.Take(3).ToArray(), wt), Scale(f.Skip(3).ToArray(), wt));
        }
        if (dropped > 0) state.result.Notes.Add($"{dropped} nodes of the condensed slabs and walls had no node left around them; their loads were dropped.");

        state.sectionOf = new Dictionary<int, int>();
        state.sections  = pushover["sections"] as JsonArray ?? new JsonArray();
        // With floors condensed, rectangular beam sections get their width fibre count from the
        // condensedBeamWidthFibres parameter, default 2.
        if (floors)
            foreach (var s in state.sections)
                if (s?["member"]?.GetValue<string>() == "beam" && s["kind"]?.GetValue<string>() == "rect")
                    s["widthFibres"] = PI("condensedBeamWidthFibres", 2, 1);

        // When an element appears in several sections, the later section index wins.
        for (int k = 0; k < state.sections.Count; k++)
            foreach (var id in state.sections[k]["elements"] as JsonArray ?? new JsonArray()) state.sectionOf[id.GetValue<int>()] = k;

        int mergedAway = 0;
        var beamsOut = inputBeams;
        if (beams && !ImkMode(input))
        {
            var beam = new BeamScope { outer = state };
            beam.beamRefs = new Dictionary<int, List<JsonObject>>();
            foreach (var e in inputBeams) foreach (int tag in ElementNodes(e))
            { if (!beam.beamRefs.TryGetValue(tag, out var r)) beam.beamRefs[tag] = r = new(); r.Add(e); }

            var nextOf = new Dictionary<int, JsonObject>();
            var tails = new HashSet<int>();
            // For each beam whose j-node is a chain joint, the other beam at that node becomes its
            // successor and is marked as a tail, so chains start only at non-tail beams.
            foreach (var b in inputBeams) { int i = ElementNodes(b)[1]; if (!beam.IsChainJoint(i)) continue; var m = beam.beamRefs[i].First(x => !ReferenceEquals(x, b)); nextOf[b["id"].GetValue<int>()] = m; tails.Add(m["id"].GetValue<int>()); }

            var rigidEnds   = pushover["rigid"]         as JsonObject;
            var plastic     = pushover["plasticLength"] as JsonObject;
            var hinges      = pushover["hinges"]        as JsonObject;
            var endSectionByHead = new JsonObject();
            beam.gone  = new HashSet<int>();
            beamsOut = new List<JsonObject>();

            foreach (var b in inputBeams)
            {
                var run = new RunScope { outer = beam };
                int id = b["id"].GetValue<int>();
                if (tails.Contains(id)) continue;

                var chain = new List<JsonObject> { b };
                while (nextOf.TryGetValue(chain[^1]["id"].GetValue<int>(), out var m) && chain.Count < 10000) chain.Add(m);
                if (chain.Count == 1) { beamsOut.Add(b); continue; }

                // Boundary nodes are the head's i-node followed by every member's j-node; a
                // 3-member chain has 4 boundary nodes and 2 interior ones.
                var boundary = new List<int> { ElementNodes(chain[0])[0] };
                boundary.AddRange(chain.Select(x => ElementNodes(x)[1]));
                int first = boundary[0], last = boundary[^1];
                run.origin = state.pos[first];
                var du = Sub(state.pos[last], run.origin);
                double runLength = Len(du);
                run.axis = Scale(du, 1 / runLength);
                var stations = boundary.Select(run.StationOf).ToArray();

                // The merged element copies the head beam's properties and keeps its id but spans
                // from the first to the last boundary node.
                var merged = (JsonObject)b.DeepClone();
                merged["n"] = new JsonArray(first, last);
                beamsOut.Add(merged);
                mergedAway += chain.Count - 1;

                for (int i = 0; i < chain.Count; i++)
                {
                    int memberId = chain[i]["id"].GetValue<int>();
                    // Each member records the head id and its start and end as fractions of the
                    // run length, so member results can be mapped back onto the merged beam.
                    state.result.MergedBeams[memberId] = (id, stations[i] / runLength, stations[i + 1] / runLength);
                    if (i > 0) beam.gone.Add(memberId);
                }

                int lastTag = chain[^1]["id"].GetValue<int>();
                var lastKey = lastTag.ToString(CultureInfo.InvariantCulture);
                var headKey = id.ToString(CultureInfo.InvariantCulture);
                // When the last member's section differs from the head's, the head is mapped to
                // that section for use at the j-end.
                if (state.sectionOf.TryGetValue(lastTag, out int lastSection) && state.sectionOf.TryGetValue(id, out int headSection) && lastSection != headSection) endSectionByHead[headKey] = lastSection;

                // End-property arrays hold i-end then j-end values, so the merged beam takes the
                // head's i value and the last member's j value; for example head [0.3, 0.1] and
                // last [0.2, 0.4] give [0.3, 0.4], with missing entries read as 0.
                foreach (var map in new[] { rigidEnds, plastic, hinges })
                {
                    if (map is null) continue;
                    double End(string key, int e) => map[key] is JsonArray va && va.Count > e ? Num(va[e], 0) : 0;
                    if (map[headKey] is not null || map[lastKey] is not null)
                        map[headKey] = new JsonArray(End(headKey, 0), End(lastKey, 1));
                }

                // Each interior joint is interpolated linearly between the run ends, and its load
                // becomes fixed-end reactions: with L=4 and d=1 the first end takes 3/4 of the
                // force and moment 9/16 of the bending term, the last 1/4 and −3/16.
                for (int i = 1; i < boundary.Count - 1; i++)
                {
                    int mid = boundary[i];
                    state.result.Interp[mid] = new[] { (first, 1 - stations[i] / runLength), (last, stations[i] / runLength) };
                    if (state.forces.Remove(mid, out double[] fm))
                    {
                        double d = stations[i], rest = runLength - d;
                        var f = fm.Take(3).ToArray();
                        var mm  = fm.Skip(3).ToArray();
                        // The cross product of the run axis and the load gives the bending
                        // direction used for the fixed-end moments P·a·b²/L² and −P·a²·b/L².
                        var bend = Cross(run.axis, f);
                        state.AddForce(first, Scale(f, rest / runLength), Add(Scale(bend, d * rest * rest / (runLength * runLength)), Scale(mm, rest / runLength)));
                        state.AddForce(last,  Scale(f, d    / runLength), Add(Scale(bend, -d*d * rest / (runLength * runLength)), Scale(mm, d    / runLength)));
                    }
                }
            }

            // Section element lists and end-property maps are rewritten so no removed member is
            // still listed.
            foreach (var s in state.sections)
                if (s?["elements"] is JsonArray els)
                    s["elements"] = new JsonArray(els.Where(beam.IsKept).Select(e => (JsonNode)e.GetValue<int>()).ToArray());
            foreach (var map in new[] { rigidEnds, plastic, hinges })
                if (map is not null)
                    foreach (int gone in beam.gone) map.Remove(gone.ToString(CultureInfo.InvariantCulture));
            if (endSectionByHead.Count > 0) pushover["hingeSectionJ"] = endSectionByHead;
            // If hinges are enabled but none are given, the plastic-length map is copied as the
            // hinge map.
            if (state.hinged && hinges is null && plastic is not null) pushover["hinges"] = plastic.DeepClone();
            state.input["beams"] = new JsonArray(beamsOut.Select(b => b.DeepClone()).ToArray());
        }
        // Written nodes are those still used by an output element plus every kept node; only these
        // appear in the rewritten model.
        state.written = new HashSet<int>();
        foreach (var b in beamsOut) foreach (int id in ElementNodes(b)) state.written.Add(id);
        foreach (var coll in new[] { "bars", "cables", "tetras", "hexas" })
            foreach (var e in state.input[coll] as JsonArray ?? new JsonArray()) foreach (int id in ElementNodes(e.AsObject())) state.written.Add(id);
        foreach (var f in shellsKept) foreach (int id in ElementNodes(f.AsObject())) state.written.Add(id);
        state.written.UnionWith(state.keep);

        // Interpolation chains are resolved to final targets and filtered by KeepsWeight, and
        // nodes that are themselves written drop their entry.
        foreach (int key in state.result.Interp.Keys.ToList()) state.result.Interp[key] = state.ResolveInterp(key, 0).Where(state.KeepsWeight).ToArray();
        foreach (int key in state.result.Interp.Keys.Where(state.written.Contains).ToList()) state.result.Interp.Remove(key);
        // Leftover forces on folded-away nodes are spread with weights renormalised to sum to 1,
        // e.g. remaining 0.6 and 0.2 become 0.75 and 0.25; with no weights the force is discarded.
        foreach (int key in state.forces.Keys.Where(state.IsFoldedAway).ToList()) { var f = state.forces[key]; state.forces.Remove(key); if (state.result.Interp.TryGetValue(key, out var weights) && weights.Length > 0) { double tot = weights.Sum(x => x.Item2); foreach (var (nn, wt) in weights) state.AddForce(nn, Scale(f.Take(3).ToArray(), wt / tot), Scale(f.Skip(3).ToArray(), wt / tot)); } }
        state.input["nodes"]  = new JsonArray(nodes.Where(state.IsWrittenNode).Select(n => (JsonNode)new JsonObject { ["id"] = n.Item1, ["p"] = new JsonArray(n.Item2[0], n.Item2[1], n.Item2[2]) }).ToArray());
        // Forces are written sorted by node id, each with both a force and a moment triple.
        state.input["forces"] = new JsonArray(state.forces.Where(state.IsWrittenForce).OrderBy(kv => kv.Key).Select(kv => (JsonNode)new JsonObject { ["node"] = kv.Key, ["f"] = new JsonArray(kv.Value[0], kv.Value[1], kv.Value[2]), ["m"] = new JsonArray(kv.Value[3], kv.Value[4], kv.Value[5]) }).ToArray());

        // Wall-panel inner bottom and top node lists are trimmed to nodes that remain.
        foreach (var wp in wallPanels.Values.Distinct())
            if (wp["inner"] is JsonObject inner)
                foreach (string s in new[] { "bottom", "top" })
                    if (inner[s] is JsonArray arr) inner[s] = new JsonArray(arr.Where(state.IsWrittenRef).Select(n => (JsonNode)n.GetValue<int>()).ToArray());

        if (floors && slabLoadShells.Count > 0)
        {
            // The level tolerance is 0.01 or 1e-4 of the height span, whichever is larger: a
            // 30-unit span gives max(0.01, 0.003) = 0.01.
            double span  = Math.Max(1, state.pos.Values.Max(q => q[2]) - state.pos.Values.Min(q => q[2]));
            double tol   = Math.Max(0.01, 0.0001 * span);
            // Slab shells are bucketed by rounded height so shells at nearly the same elevation
            // form one level.
            foreach (var level in slabLoadShells.GroupBy(s => Math.Round(s.z / tol)).OrderBy(level => level.Key))
            {
                // Within a level, shells sharing corners are unioned so each connected floor patch
                // gets one root.
                var floor = new FloorScope { up = new Dictionary<int, int>() };
                foreach (var (_, nn) in level)
                    for (int i = 1; i < nn.Length; i++)
                    {
                        int ra = floor.RootOf(nn[0]), rb = floor.RootOf(nn[i]);
                        if (ra != rb) floor.up[ra] = rb;
                    }

                // Only written corner nodes enter a diaphragm; a patch with fewer than two such
                // nodes yields none.
                foreach (var grp in level.SelectMany(s => s.nn).Distinct().Where(state.written.Contains).GroupBy(floor.RootOf))
                {
                    var loaded = grp.OrderBy(n => n).ToList();
                    if (loaded.Count < 2) continue;
                    // The diaphragm height is the average over all shells in the level, not just
                    // this patch.
                    state.result.Diaphragms.Add((level.Average(s => s.z), loaded));
                }
            }
        }

        // The nodes count in this note is the number of original nodes not written.
        state.result.Notes.Add($"Condensed analysis model: {nodes.Count - state.written.Count:N0} of {nodes.Count:N0} nodes and {condensedSlabShells:N0} slab shells, {mergedWallShells.Count:N0} wall shells and {mergedAway:N0} beam elements merged away; {state.result.Diaphragms.Count} rigid floors.");
        return state.result;
    }
}
