using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>
/// Concentrated plastic hinges on the beam elements of the frame: a capacity from the element's
/// fibre section or steel profile at both ends of every member the grouping exposes, and an
/// optional mid-span hinge on members that run mostly horizontal.
/// </summary>
public static class ChronoFrameHinges
{
    public static JsonObject? Build(FeaProject p, StudyOptions o, JsonObject input, List<string> warnings)
    {
        // The dictionary holds the input's own beam objects, so the Iy/Iz scaling below changes
        // the input. A duplicate id makes ToDictionary throw.
        var beams = ((input["beams"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().ToDictionary(b => b["id"]!.GetValue<int>());
        var pos = ((input["nodes"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().ToDictionary(
            n => n["id"]!.GetValue<int>(), n => new V3(n["p"]![0]!.GetValue<double>(), n["p"]![1]!.GetValue<double>(), n["p"]![2]!.GetValue<double>()));
        if (beams.Count == 0) return null;
        // Missing or non-positive Fy uses 355e6.
        double fyDefault = o.Fy is > 0 and var fy ? fy : 355e6;

        // model side: the materials and profiles by name, the curves by id
        var materials = p.Materials.GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.First());
        var profiles = p.Profiles.GroupBy(x => x.Name).ToDictionary(g => g.Key, g => g.First());
        var curves = p.Geometry.Curves.ToDictionary(c => c.Id);

        // fibre side: the study's fibre section of each element that has one
        var fiberOf = new Dictionary<int, (int section, JsonNode spec)>();      // element → (fibre section index, spec)
        var secs = ((o.Fiber?["sections"]) as JsonArray) ?? new JsonArray();
        for (int k = 0; k < secs.Count; k++)
            foreach (var e in (secs[k]?["elements"] as JsonArray) ?? new JsonArray())
                if (e is JsonValue v && v.TryGetValue<int>(out var id)) fiberOf.TryAdd(id, (k, secs[k]!));

        // the beam elements the input carries
        var candidate = p.Mesh.Elements.Where(e => e.Type == "Beam" && beams.ContainsKey(e.Id)).ToList();
        // node → the curves (or, for un-swept elements, the negative element ids) of the bars that meet there
        var curvesAt = new Dictionary<int, HashSet<int>>();
        foreach (var e in p.Mesh.Elements.Where(e => e.Type is "Beam" or "Truss" or "Cable"))
            foreach (var n in e.Nodes)
                (curvesAt.TryGetValue(n, out var s) ? s : curvesAt[n] = new()).Add(e.Source is { Kind: "curve" } src ? src.Id : -e.Id);

        // a node with a constraint, or a curve's own vertex, is a real structural joint: a group
        // that passes through it ends there
        var supports = new HashSet<int>(
            p.Constraints.SelectMany(c => c.Targets));
        var vertices = new HashSet<int>(p.Geometry.Curves.SelectMany(c => c.Nodes));
        // A joint is a node where bars of more than one key meet, or a constrained node, or a
        // curve vertex.
        bool junction(int n) => (curvesAt.TryGetValue(n, out var s) && s.Count > 1)
            || supports.Contains(n) || vertices.Contains(n);

        var sections = new JsonArray();
        var sectionIndex = new Dictionary<string, int>();       // label → index into `sections`
        var hinges = new JsonArray();
        var skipped = new SortedSet<string>();                  // profiles with no capacity model (tubes, angles, ...)
        var ieffApplied = new HashSet<int>();                   // RC beams: FEM must carry the cracked section's stiffness
        int memberNo = 0;
        // Capacities are cached by label: fibre sections by index, profiles by name and fy, so one
        // profile at two yield strengths gets two entries.
        int? section(FeaElement e)
        {
            if (fiberOf.TryGetValue(e.Id, out var f))
            {
                string label = $"fiber:{f.section}";
                if (sectionIndex.TryGetValue(label, out int idx)) return idx;
                var cap = SectionCapacity.FromFiberSection(f.spec);
                string name = f.spec["label"]?.GetValue<string>() ?? $"section {f.section + 1}";
                if (cap == null) { skipped.Add(name); return null; }
                sections.Add(cap.ToJson(name));
                return sectionIndex[label] = sections.Count - 1;
            }
            string? pname = e.Profile ?? (e.Source is { Kind: "curve" } src && curves.TryGetValue(src.Id, out var c) ? c.Section?.Profile : null);
            if (pname == null || !profiles.TryGetValue(pname, out var prof)) return null;
            var mat = materials.GetValueOrDefault(e.Material);
            // Concrete without reinforcement is no member for a bar model, whatever the shape's
            // name: design it first, or give the study its fibre sections.
            if (prof.Shape is "Rectangle" or "Circle" && mat != null && mat.E < 1e11)
            { skipped.Add(prof.Name + " (concrete without reinforcement: design it, or give the study its fibre sections)"); return null; }
            double fy = PushoverTranslator.YieldStrength(mat?.Grade, fyDefault);
            string profileLabel = $"profile:{prof.Name}:{fy}";
            if (sectionIndex.TryGetValue(profileLabel, out int profileIndex)) return profileIndex;
            var profileCap = SectionCapacity.SteelProfile(prof.Shape, prof.Dims, fy);
            if (profileCap == null) { skipped.Add(prof.Name + " (" + prof.Shape + ")"); return null; } // no capacity model
            sections.Add(profileCap.ToJson(prof.Name));
            return sectionIndex[profileLabel] = sections.Count - 1;
        }
        void addEnd(FeaElement e, int end, bool mid)
        {
            // No capacity means no hinge; the element stays elastic.
            if (section(e) is not { } sec) return;
            var b = beams[e.Id];
            var nn = b["n"]!.AsArray().Select(x => x!.GetValue<int>()).ToArray();
            V3 a = pos[nn[0]], bb = pos[nn[1]];
            var (y, z) = LocalAxes(a, bb, (b["up"] as JsonArray) is { } up ? new V3(up[0]!.GetValue<double>(), up[1]!.GetValue<double>(), up[2]!.GetValue<double>()) : null);
            hinges.Add(new JsonObject { ["element"] = e.Id, ["end"] = end, ["section"] = sec, ["y"] = y.ToJson(), ["z"] = z.ToJson(), ["member"] = memberNo, ["mid"] = mid });
        }

        // Group the beams by the curve that swept them, or by a negative key for un-swept
        // elements so they still become their own members.
        foreach (var group in candidate
            .GroupBy(e => e.Source is { Kind: "curve" } src ? src.Id : -e.Id))
        {
            // node → the group's elements that touch it
            var byNode = new Dictionary<int, List<FeaElement>>();
            foreach (var e in group)
                foreach (var n in e.Nodes)
                    (byNode.TryGetValue(n, out var lst) ? lst : byNode[n] = new()).Add(e);
            var used = new HashSet<int>();
            // Walks start only at joints and free ends, so a closed ring with no joint never
            // starts a walk.
            foreach (var start in byNode.Keys.Where(n => junction(n) || byNode[n].Count == 1).ToList())
                foreach (var first in byNode[start].Where(e => !used.Contains(e.Id)).ToList())
                {
                    // grow the group through 2-connections until it hits a joint
                    var chain = new List<FeaElement> { first };
                    var stops = new List<int> { start };
                    used.Add(first.Id);
                    int cur = first.Nodes[0] == start ? first.Nodes[1] : first.Nodes[0];
                    stops.Add(cur);
                    // The walk stops at a joint, a free end or a branch (a node with more than two
                    // group elements).
                    while (!junction(cur) && byNode[cur].Count == 2)
                    {
                        var next = byNode[cur].FirstOrDefault(e => !used.Contains(e.Id));
                        if (next == null) break;
                        used.Add(next.Id); chain.Add(next);
                        cur = next.Nodes[0] == cur ? next.Nodes[1] : next.Nodes[0];
                        stops.Add(cur);
                    }
                    // The end index points at the element node that lies on the member's end: 0
                    // for its first node, 1 for its second.
                    addEnd(chain[0], chain[0].Nodes[0] == stops[0] ? 0 : 1, false);
                    addEnd(chain[^1], chain[^1].Nodes[1] == stops[^1] ? 1 : 0, false);
                    // A mid-span hinge on the middle element of a member of two or more elements,
                    // unless the study turns them off or the member rises steeply between its ends
                    // (arch rib, ramp).
                    var sp = pos[stops[^1]] - pos[stops[0]];
                    // Steepness is rise over chord: a rise of 3 over a chord of 10 gives 0.3,
                    // which gets no mid hinge.
                    if (chain.Count >= 2 && o.MidSpanHinges != false && sp.Length > 0 && Math.Abs(sp.Z) / sp.Length < 0.3)
                    {
                        // Two elements give midIdx 1, so the hinge sits at the node shared by the
                        // two elements.
                        int midIdx = chain.Count / 2;
                        addEnd(chain[midIdx], chain[midIdx].Nodes[0] == stops[midIdx] ? 0 : 1, true);
                    }
                    // Hinges carry their member number, which groups the ends and the mid hinge of
                    // one member.
                    memberNo++;
                    // An RC fibre section's cracked inertia (ieff) scales the element's stiffness,
                    // so the beam runs at the stiffness its hinge capacity assumes.
                    foreach (var e in chain)
                        if (fiberOf.TryGetValue(e.Id, out var fe)
                            && fe.spec["ieff"] is JsonValue vi && vi.TryGetValue<double>(out var f) && f is > 0 and < 1
                            && ieffApplied.Add(e.Id))
                        {
                            beams[e.Id]["Iy"] = beams[e.Id]!["Iy"]!.GetValue<double>() * f;
                            beams[e.Id]["Iz"] = beams[e.Id]!["Iz"]!.GetValue<double>() * f;
                        }
                }
        }
        if (skipped.Count > 0)
            warnings.Add("No plastic hinges on members of " + string.Join(", ", skipped.Take(6))
                + (skipped.Count > 6 ? $" and {skipped.Count - 6} more" : "")
                + ": they stay elastic.");
        if (ieffApplied.Count > 0)
            warnings.Add($"{ieffApplied.Count} RC beam element{(ieffApplied.Count == 1 ? "" : "s")} with the cracked-section stiffness of their fibre section (ieff).");
        var h = new JsonObject { ["sections"] = sections, ["hinges"] = hinges,
            ["geometry"] = o.FrameGeometry == "corotational" ? "corotational" : "pdelta" };
        // Hardening is sent only when it is set and not negative.
        if (o.HingeHardening is >= 0) h["hardening"] = o.HingeHardening.Value;
        return h;
    }

    /// <summary>Section axes: z is the up vector (global Z by default) with its part along the beam
    /// removed, or global X where the beam runs along it; y = z × x.</summary>
    public static (V3 y, V3 z) LocalAxes(V3 a, V3 b, V3? up)
    {
        var x = (b - a).Normalized;
        V3 r = up ?? new V3(0, 0, 1);
        var z = r - x * V3.Dot(r, x);
        // A beam along the up vector (a column with the default up) falls back to global X.
        if (z.Length < 1e-6) { r = new V3(1, 0, 0); z = r - x * V3.Dot(r, x); }
        z = z.Normalized;
        // y = z × x completes a right-handed x, y, z frame.
        return (V3.Cross(z, x), z);
    }
}
