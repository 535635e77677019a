namespace GalveRix.Analysis;

/// <summary>Nodal loads equivalent to an area load on a surface.</summary>
internal static class AreaLoad
{
    /// <summary>
    /// Area load on an element's polygon, shared equally by its nodes; projected ones use the
    /// area's projection along the direction.
    /// </summary>
    public static void OnElement(V3[] pts, IReadOnlyList<int> ids, V3 dir, double q, bool projected, Thermal.AddForce add)
    {
        V3 normal = V3.Newell(pts);
        // The Newell vector's length is twice the polygon area. Example: a 2×3 panel gives 12, so
        // area 6, and with q = 1 on 4 nodes each node gets 1.5.
        double area = projected ? Math.Abs(V3.Dot(normal, dir)) / 2.0 : normal.Length / 2.0;
        var force = dir * (q * area / ids.Count);
        foreach (var id in ids)
            add(id, force, default);
    }

    /// <summary>
    /// Surface load (<see cref="FeaLoad.Distribution"/>: all-way or one-way) taken to the
    /// surface's edges through their tributary depths. The part over analysed members lying on
    /// an edge goes to the members' end nodes, the rest to the edge's corner nodes; load that
    /// finds neither is reported as a warning.
    /// </summary>
    public static void OnPanel(FeaSurface surf, FeaLoad l, V3 dir, Func<int, V3> pos,
        IReadOnlyList<LineMember> members, ISet<int> used, Thermal.AddForce add, List<string> warnings)
    {
        var pts = surf.Nodes.Select(pos).ToArray();
        int n = pts.Length;
        if (n < 3) return;
        var normal = V3.Newell(pts);
        if (normal.Length <= 0) return;
        // A projected load is scaled by the cosine between the surface normal and the load
        // direction.
        double mag = l.Magnitude * (l.Projected == true ? Math.Abs(V3.Dot(normal.Normalized, dir)) : 1.0);

        string? note;
        var depth = Depths(pts, oneWay: l.Distribution == "one-way", out note);
        if (note != null) warnings.Add($"Area load {l.Id} on surface {surf.Id}: {note}");
        double lost = 0.0;
        for (int e = 0; e < n; e++)
        {
            var a = pts[e];
            var t = (pts[(e + 1) % n] - a) / (pts[(e + 1) % n] - a).Length;   // unit
            double len = (pts[(e + 1) % n] - a).Length;
            if (len <= 0) continue;
            double Along(V3 p) => V3.Dot(p - a, t);
            var f = depth[e];                                       // tapered depth on this edge
            double tol = 1e-6 * Math.Max(1.0, len);
            // A point is on the edge when its projection falls within [0, len] and its offset from
            // the edge line is within tol.
            bool OnEdge(V3 p) => Along(p) is var s && s >= -tol && s <= len + tol && (p - a - t * s).Length <= tol;
            // Share is the total load of this edge's tributary strip.
            double share = mag * Integral(f, 0.0, len, len).area;

            double onMembers = 0.0;                                 // load over member-covered spans
            foreach (var m in members)
            {
                int pa = m.Element.Nodes[0], pb = m.Element.Nodes[1];      // member nodes
                var va = pos(pa);
                var vb = pos(pb);
                if (!used.Contains(pa) || !used.Contains(pb)) continue;    // not analysed
                if (!OnEdge(va) || !OnEdge(vb)) continue;                  // not on this edge
                double s0 = Math.Clamp(Along(va), 0, len), s1 = Math.Clamp(Along(vb), 0, len);
                if (Math.Abs(s1 - s0) <= tol) continue;
                // The span's load is split to the member ends by the lever rule about its
                // centroid. Example: span 0..4 with centroid at 1 sends 3/4 to pa and 1/4 to pb.
                var (area, moment) = Integral(f, Math.Min(s0, s1), Math.Max(s0, s1), len);
                if (area <= 0) continue;
                var mean = moment / area;
                double spanLoad = mag * area;
                add(pa, dir * (spanLoad * (s1 - mean) / (s1 - s0)), default);
                add(pb, dir * (spanLoad * (mean - s0) / (s1 - s0)), default);
                if (m.Element.Type == "Beam")                  // moment the opposite way at the two ends
                {
                    var L = vb - va;
                    double Lm = L.Length;
                    // Fixed-end moment w·L²/12, using the span load spread evenly over the member.
                    var endMoment = V3.Cross(L / Lm, dir * (spanLoad / Lm)) * (Lm * Lm / 12.0);
                    add(pa, default, endMoment);
                    add(pb, default, endMoment * -1.0);
                }
                onMembers += spanLoad;
            }

            // A remainder that is negative or negligible is dropped.
            double rest = share - onMembers;                               // imposed on the corner/edge nodes
            if (rest <= 1e-9 * Math.Max(1.0, Math.Abs(share))) continue;
            // Only analysed corner nodes take load; a single one takes all of the remainder.
            var onNodes = new[] { surf.Nodes[e], surf.Nodes[(e + 1) % n] }.Where(used.Contains).ToArray();
            if (onNodes.Length == 0) { lost += rest; continue; }           // neither a member nor a node
            foreach (var pid in onNodes)
                add(pid, dir * (rest / onNodes.Length), default);
        }
        if (lost > 0)
            warnings.Add($"Area load {l.Id} on surface {surf.Id}: {lost:G4} N found no member or corner node to act on " +
                "(the surface has no shells and its edges no members).");
    }

    /// <summary>
    /// Sampled transfer: the surface is split into small triangles and each triangle's load,
    /// weighted by the load's profile at its centroid, goes to the nearest carrying edge
    /// (all edges, or the long pair for one-way on a rectangle).
    /// </summary>
    public static void OnPanelSampled(FeaSurface surf, FeaLoad l, V3 dir,
        Func<int, V3> pos, IReadOnlyList<LineMember> members, ISet<int> used,
        Thermal.AddForce add, List<string> warnings)
    {
        var pts = surf.Nodes.Select(pos).ToArray();
        int n = pts.Length;
        if (n < 3) return;
        var normal = V3.Newell(pts);
        if (normal.Length <= 0) return;
        double mag = l.Magnitude * (l.Projected == true ? Math.Abs(V3.Dot(normal.Normalized, dir)) : 1.0);
        var len = pts.Select((_, i) => (pts[(i + 1) % n] - pts[i]).Length).ToArray();
        // Right angles at all four corners, tested as near-zero dot products of consecutive edge
        // directions.
        bool rect = n == 4 && Enumerable.Range(0, 4).All(i => Math.Abs(V3.Dot((pts[(i + 1) % 4] - pts[i]).Normalized,
                                                                              (pts[(i + 2) % 4] - pts[(i + 1) % 4]).Normalized)) < 1e-3);
        var edges = l.Distribution == "one-way" && rect
            ? (len[0] >= len[1] ? new[] { 0, 2 } : new[] { 1, 3 })            // span across the short sides
            : Enumerable.Range(0, n).ToArray();
        double lost = 0.0;

        // Triangles are split down to level Cells, and further while their corners lie in
        // different profile regions, up to MaxLevels.
        const int MaxLevels = 10;
        const int Cells = 4;

        // Puts the load of the triangle ABC on the nearest carrying edge.
        void Tri(V3 A, V3 B, V3 C, int level)
        {
            bool Mixed() => Region(A) != Region(B) || Region(B) != Region(C);
            // Every fan triangle is split at least Cells times, giving 4⁴ = 256 pieces. Pieces
            // straddling profile regions keep splitting up to MaxLevels.
            if (level >= Cells && (!Mixed() || level >= MaxLevels))
            {
                var c = (A + B + C) / 3.0;
                // Weight = load × piece area × profile factor at the centroid; a zero weight goes
                // nowhere.
                double w = mag * V3.Cross(B - A, C - A).Length / 2.0 * (l.Profile?.Factor(c.X, c.Y, c.Z) ?? 1.0);
                if (w == 0) return;
                // Nearest by distance to the clamped foot point on the edge; on a tie the first
                // edge in the list wins.
                int e = edges.MinBy(x => EdgeInfo(c, x, out _));
                EdgeInfo(c, e, out double s);
                if (!Impose(e, s, w)) lost += w;                                   // neither member nor node
                return;
            }
            var p = (A + B) / 2.0; var q = (B + C) / 2.0; var r = (C + A) / 2.0;
            Tri(A, p, r, level + 1); Tri(p, B, q, level + 1);
            Tri(r, q, C, level + 1); Tri(p, q, r, level + 1);
        }

        // Fan from the first node; this covers the polygon only when it is convex.
        for (int i = 1; i + 1 < n; i++)
            Tri(pts[0], pts[i], pts[i + 1], 0);
        if (lost != 0)
            warnings.Add($"Area load {l.Id} on surface {surf.Id}: {lost:G4} N found no member or corner node to act on.");

        // Without a profile every point is region 0, so no extra splitting happens.
        int Region(V3 p) => l.Profile?.Region(p.X, p.Y, p.Z) ?? 0;

        double EdgeInfo(V3 p, int i, out double s)
        {
            var a = pts[i]; var t = (pts[(i + 1) % n] - a) / len[i];
            s = Math.Clamp(V3.Dot(p - a, t), 0, len[i]);
            return (p - a - t * s).Length;
        }

        // Gives weight w at position s along edge e to the first analysed member on that edge
        // covering s, otherwise to the edge's corner nodes.
        bool Impose(int e, double s, double w)
        {
            var a = pts[e]; var t = (pts[(e + 1) % n] - a) / len[e];
            double tol = 1e-6 * Math.Max(1.0, len[e]);
            foreach (var m in members)
            {
                int pa = m.Element.Nodes[0], pb = m.Element.Nodes[1];
                if (!used.Contains(pa) || !used.Contains(pb)) continue;
                var va = pos(pa); var vb = pos(pb);
                double a1 = V3.Dot(va - a, t), b1 = V3.Dot(vb - a, t);
                if ((va - a - t * a1).Length > tol || (vb - a - t * b1).Length > tol) continue;
                // s must fall within the member's span; zero-length members are passed over.
                if (s < Math.Min(a1, b1) - tol || s > Math.Max(a1, b1) + tol || Math.Abs(b1 - a1) <= tol) continue;
                double p = Math.Clamp((s - a1) / (b1 - a1), 0, 1);
                add(pa, dir * (w * (1 - p)), default);
                add(pb, dir * (w * p), default);
                return true;
            }
            int e0 = surf.Nodes[e], e1 = surf.Nodes[(e + 1) % n];
            // Split linearly by position between the two corners; if only one corner is analysed
            // it takes all.
            double f = s / len[e];
            if (used.Contains(e0) && used.Contains(e1))
            {
                add(e0, dir * (w * (1 - f)), default);
                add(e1, dir * (w * f), default);
                return true;
            }
            if (used.Contains(e0) || used.Contains(e1))
            {
                add(used.Contains(e0) ? e0 : e1, dir * w, default);
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Tributary depth along each edge as a function of the distance along it. Rectangles get the
    /// roof formula capped at half the short side, or for one-way spanning a constant half short
    /// side on the long edges and nothing on the short ones; other panels taper from the edge's
    /// ends to the height of their area centroid above it.
    /// </summary>
    private static Func<double, double>[] Depths(V3[] pts, bool oneWay, out string? note)
    {
        int n = pts.Length;
        var len = pts.Select((_, i) => (pts[(i + 1) % n] - pts[i]).Length).ToArray();
        note = null;
        if (n == 4 && Enumerable.Range(0, 4).All(i =>
                Math.Abs(V3.Dot((pts[(i + 1) % 4] - pts[i]).Normalized, (pts[(i + 2) % 4] - pts[(i + 1) % 4]).Normalized)) < 1e-3))
        {
            return Enumerable.Range(0, 4).Select<int, Func<double, double>>(i =>
            {
                var shortSide = Math.Min(len[0], len[1]);
                if (oneWay)
                {
                    var longEdges = len[0] >= len[1] ? new[] { 0, 2 } : new[] { 1, 3 };
                    return Array.Exists(longEdges, j => j == i) ? _ => shortSide / 2.0 : _ => 0.0;
                }
                double L = len[i];
                // Depth rises at 45° from each corner, capped at half the short side. Example, 4×6
                // panel: the long edges each carry 8 and the short edges each 4, totalling 24, the
                // panel area.
                return s => Math.Max(0.0, Math.Min(Math.Min(s, L - s), shortSide / 2.0));
            }).ToArray();
        }
        if (oneWay) note = "one-way distribution needs a rectangular panel; the load is shared by all edges.";
        var c = new V3(0, 0, 0); double at = 0;
        for (int i = 1; i + 1 < n; i++)
        {
            double a = V3.Cross(pts[i] - pts[0], pts[i + 1] - pts[0]).Length / 2.0;
            c = c + (pts[0] + pts[i] + pts[i + 1]) * (a / 3.0); at += a;
        }
        // Area-weighted centroid of the fan triangles; a zero-area panel falls back to the vertex
        // average.
        c = at > 0 ? c / at : pts.Aggregate(new V3(0, 0, 0), (s, x) => s + x) / n;
        return Enumerable.Range(0, n).Select<int, Func<double, double>>(i =>
        {
            var a = pts[i]; double L = len[i];
            var t = (pts[(i + 1) % n] - a) / L;
            double sa = Math.Clamp(V3.Dot(c - a, t), 0, L);
            double h = ((c - a) - t * V3.Dot(c - a, t)).Length;
            // Triangular profile: zero at both ends of the edge, peaking at height h at the foot
            // of the centroid.
            return s => s <= sa ? (sa > 0 ? h * s / sa : h) : (L > sa ? h * (L - s) / (L - sa) : h);
        }).ToArray();
    }

    /// <summary>∫fds and ∫sf ds over [s0,s1], split at a 64-step grid of the edge with
    /// Simpson's rule on each piece.</summary>
    private static (double area, double moment) Integral(Func<double, double> depth, double s0, double s1, double len)
    {
        var cuts = new SortedSet<double> { s0, s1 };
        // Simpson's rule is exact for ∫f and ∫sf on any piece where the depth is linear.
        for (int i = 1; i < 64; i++) { double s = len * i / 64.0; if (s > s0 && s < s1) cuts.Add(s); }
        double area = 0, moment = 0; double? prev = null;
        foreach (var s in cuts)
        {
            if (prev is { } a)
            {
                double b = (a + s) / 2.0;
                double fa = depth(a), fb = depth(b), fs = depth(s);
                area += (s - a) / 6.0 * (fa + 4 * fb + fs);
                moment += (s - a) / 6.0 * (a * fa + 4 * b * fb + s * fs);
            }
            prev = s;
        }
        return (area, moment);
    }
}
