using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

/// <summary>
/// Pushover: capacity study on pinned `pipe` columns. Pipe members are joined
/// into column units that carry their plastic capacities (Mp, Np), and classical
/// bow imperfections (ISO 19902 §12.4) are applied as nodal offsets for
/// quasi-static runs. The translator only writes the JSON; the solver (Chrono)
/// applies the loads and makes the checks.
/// </summary>
public static class PushoverTranslator
{
    /// <summary>Build the pipe column assembly.</summary>
    public static JsonObject Build(FeaProject p, FeaStudy study, IReadOnlyList<LineMember> members, Dictionary<int, FeaNode> nodes, List<string> warnings, bool dynamic = false)
    {
        var options = study?.Options ?? new StudyOptions();
        // Used when Fy is missing or not positive, and as the fallback of each unit's grade.
        double fy = options.Fy is > 0 ? options.Fy.Value : 355e6; // study-wide fallback (S355)
        var materials = p.Materials.ToDictionary(m => m.Name);

        (double x, double y, double z) Pos(int id) => (nodes[id].X, nodes[id].Y, nodes[id].Z);

        // Topology over the resampled members: which curves touch each node, and
        // the geometric ENDS (a node of two or more curves, a support or a curve
        // vertex). A node that only its own curve's resampled members pass THROUGH
        // is NOT a hinge — M=0 there would turn the whole chain into a mechanism.
        var curvesAt = new Dictionary<int, HashSet<int>>();
        foreach (var m in members)
            foreach (var n in m.Element.Nodes)
            {
                if (!curvesAt.TryGetValue(n, out var cs)) curvesAt[n] = cs = [];
                cs.Add(m.Curve?.Id ?? -m.Element.Id); // nodes-only fallback edge: unique edge id
            }
        var supports = new HashSet<int>(p.Constraints.SelectMany(c => c.Targets));
        var vertices = new HashSet<int>(p.Geometry.Curves.SelectMany(c => c.Nodes));
        bool GeomEnd(int n) => (curvesAt.TryGetValue(n, out var cs2) && cs2.Count > 1) || supports.Contains(n) || vertices.Contains(n);

        // Dims[0] and Dims[1] are read below as outer diameter and wall thickness, so shorter
        // profiles are left out.
        var pipe = members.Where(m => m.Element.Type == "Beam" && m.Profile.Shape == "Pipe" && m.Profile.Dims.Length >= 2).ToList();
        var memberArray = new JsonArray();
        // ISO 19902 §12.4 imperfection: L·imperfection ABSOLUTE. Quasi-static
        // only: a dynamic run gets no added static bow by default. An explicit
        // "0" still means none.
        double a0 = options.Imperfection is >= 0 ? options.Imperfection.Value : (dynamic ? 0.0 : 2e-3);
        int bowed = 0;
        // group piped curves into COLUMN UNITS: Mp and Np come from the unit's
        // first profile and its material yield; the length is the unit's
        // end-to-end distance.
        foreach (var g in pipe.GroupBy(m => m.Curve?.Id ?? -m.Element.Id))
        {
            // unit graph is keyed by NODE only; member ids de-dup re-mesh overlaps.
            var byNode = new Dictionary<int, List<LineMember>>();
            foreach (var m in g) foreach (var n in m.Element.Nodes)
            { if (!byNode.TryGetValue(n, out var l)) byNode[n] = l = []; l.Add(m); }
            var used = new HashSet<int>();
            // Units start at geometric ends or dangling nodes; the list is fixed before the walk
            // marks members used.
            foreach (int start in byNode.Keys.Where(n => GeomEnd(n) || byNode[n].Count == 1).ToList())
            {
                // Copied to a list because the walk adds to used while this loop runs.
                foreach (var first in byNode[start].Where(m => !used.Contains(m.Element.Id)).ToList())
                {
                    // walk the unit chain from this end to the other end
                    var unit = new List<LineMember> { first }; var chain = new List<int> { start }; used.Add(first.Element.Id);
                    int cur = first.Element.Nodes[0] == start ? first.Element.Nodes[1] : first.Element.Nodes[0]; chain.Add(cur);
                    // The walk stops at a geometric end, a branch or a dead end (any count but
                    // two), or when no unused member is left.
                    while (!(GeomEnd(cur) || byNode[cur].Count != 2))
                    {
                        var next = byNode[cur].FirstOrDefault(c => !used.Contains(c.Element.Id)); if (next == null) break;
                        used.Add(next.Element.Id); unit.Add(next);
                        cur = next.Element.Nodes[0] == cur ? next.Element.Nodes[1] : next.Element.Nodes[0]; chain.Add(cur);
                    }
                    var prof = unit[0].Profile;
                    double dOut = prof.Dims[0], t = prof.Dims[1];
                    double fyUnit = YieldStrength(materials.GetValueOrDefault(unit[0].Element.Material)?.Grade, fy);
                    // Tube of d = D − 2t. D = 0.5 m, t = 0.02 m gives A ≈ 0.0302 m² and Zp ≈
                    // 0.00461 m³, so at 355 MPa Np ≈ 10.7 MN and Mp ≈ 1.64 MN·m.
                    double area = Math.PI / 4 * (dOut * dOut - Math.Pow(dOut - 2 * t, 2));
                    double zp = (Math.Pow(dOut, 3) - Math.Pow(dOut - 2 * t, 3)) / 6;
                    var c0 = Pos(chain[0]); var c1 = Pos(chain[^1]);
                    double unitLength = Math.Sqrt((c1.x - c0.x) * (c1.x - c0.x) + (c1.y - c0.y) * (c1.y - c0.y) + (c1.z - c0.z) * (c1.z - c0.z));
                    // chain has one node more than unit; with 4 members mid = 2 and chain[2] is
                    // the middle node.
                    int mid = unit.Count / 2, midNode = chain[mid];
                    // startEnd, endEnd and midEnd give which element end (0 or 1) lies at that
                    // unit node. A one-member unit has no interior node, so no mid hinge.
                    var unitJson = new JsonObject { ["elements"] = new JsonArray([.. unit.Select(m => (JsonNode)m.Element.Id)]), ["Mp"] = fyUnit * zp, ["Np"] = fyUnit * area,
                        ["startEnd"] = unit[0].Element.Nodes[0] == chain[0] ? 0 : 1, ["endEnd"] = unit[^1].Element.Nodes[1] == chain[^1] ? 1 : 0,
                        ["midHinge"] = unit.Count >= 2 && options.MidSpanHinges != false, ["midEnd"] = unit.Count >= 2 && unit[mid].Element.Nodes[0] == midNode ? 0 : 1,
                        ["length"] = unitLength };
                    memberArray.Add(unitJson);
                    // A one-member unit has no interior node to offset.
                    if (a0 > 0 && unit.Count >= 2 && unitLength > 0)
                    {
                        // bow realised as ACTUAL nodal offsets: every interior unit
                        // node gets L·a0·sin(π·s) along the unit normal, s being its
                        // projected position along the unit.
                        double ux = (c1.x - c0.x) / unitLength, uy = (c1.y - c0.y) / unitLength, uz = (c1.z - c0.z) / unitLength;
                        double nx = -uy, ny = ux, nz = 0.0; // normal in the xy bow plane
                        double nl = Math.Sqrt(nx * nx + ny * ny);
                        // A vertical axis has no xy component, so the bow falls back to x.
                        if (nl < 1e-6) { nx = 1; ny = 0; nz = 0; nl = 1; } // column along z: bow in x
                        nx /= nl; ny /= nl;
                        for (int k = 1; k < chain.Count - 1; k++)
                        {
                            var pn = Pos(chain[k]);
                            // s is the fraction along the chord; the clamp keeps the sine from
                            // turning negative past either end.
                            double s = ((pn.x - c0.x) * ux + (pn.y - c0.y) * uy + (pn.z - c0.z) * uz) / unitLength;
                            double dev = a0 * unitLength * Math.Sin(Math.PI * Math.Clamp(s, 0, 1));
                            var n = nodes[chain[k]];
                            // The shared dictionary is updated, so the caller's node positions
                            // carry the bow.
                            nodes[chain[k]] = new FeaNode { Id = n.Id, X = pn.x + dev * nx, Y = pn.y + dev * ny, Z = pn.z + dev * nz };
                        }
                        bowed++;
                    }
                }
            }
        }
        if (bowed > 0) warnings.Add($"Pushover: bow imperfections of L·{a0:G3} applied to {bowed} members (ISO 19902 §12.4).");
        var j = new JsonObject { ["members"] = memberArray, ["midSpan"] = options.MidSpanHinges != false, ["pattern"] = options.PushoverPattern ?? "wave" };
        // Returns before point loads, so a dynamic run never gets them.
        if (dynamic) { j.Remove("pattern"); return j; } // dynamic: no Pushover load pattern
        if (options.PushoverPattern == "point" && options.PointLoad is { Node: > 0 } pl)
            j["pointLoads"] = new JsonArray(new JsonObject { ["node"] = pl.Node, ["f"] = new JsonArray(pl.Force.Select(x => (JsonNode)x).ToArray()) });
        else if (options.PushoverPattern == "point") warnings.Add("Pushover with point loads: no load node given.");
        return j;
    }

    /// <summary>Yield strength in Pa from a material grade: A36 is 250 MPa,
    /// "Gr. NN" or "Grade NN" is read in ksi (so Gr.42 is 42 ksi, not 42 MPa), otherwise a
    /// three-digit token that is no ASTM designation (A992) is read in MPa; no token gives
    /// <paramref name="fallback"/>.</summary>
    public static double YieldStrength(string? grade, double fallback)
    {
        if (string.IsNullOrWhiteSpace(grade)) return fallback;
        var upper = grade.ToUpperInvariant();
        // Checked first, so "A36" is never read by the patterns below.
        if (upper.Contains("A36")) return 250e6;
        // The word boundary keeps three-digit numbers out. "Gr. 50" gives 50 × 6.894757e6 ≈ 344.7
        // MPa.
        var ksi = Regex.Match(upper, @"GR(?:ADE)?\.?\s*(\d{2})\b");
        if (ksi.Success) return double.Parse(ksi.Groups[1].Value) * 6.894757e6;
        // The lookbehind skips digits after "A" or another digit, so "A992" gives no match while
        // "S355" gives 355 MPa.
        var mpa = Regex.Match(upper, @"(?<!A\s*|\d)(\d{3})");
        if (mpa.Success) return double.Parse(mpa.Groups[1].Value) * 1e6;
        return fallback;
    }
}
