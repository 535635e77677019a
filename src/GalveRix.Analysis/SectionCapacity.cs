using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>
/// Cross-section strength envelope by fibre analysis.
///
/// Two routes produce the same <see cref="PmTable"/>:
///   • steel section → plastic P–M interaction
///     (stress block ±Fy over every fibre);
///   • fibre section (concrete+bars) → neutral-axis sweep with an equivalent
///     concrete stress block and elastic–perfectly-plastic bars.
/// For every axial level N the moment capacity on each face is read off the
/// section's P–M curve, giving My+, My−, Mz+ and Mz− per level.
/// </summary>
public static class SectionCapacity
{
    /// <summary>
    /// Concrete crushing strain at the compressed edge. In Reinforced, every bar strain is scaled
    /// linearly from this value.
    /// </summary>
    private const double Ecu = 0.003;
    /// <summary>
    /// Number of points on the shared axial grid. Both ends are included, so the range is split
    /// into 40 equal intervals.
    /// </summary>
    private const int Levels = 41;

    /// <summary>A mesh cell of the cross-section.</summary>
    internal readonly record struct Fibre(double Y, double Z, double Dy, double Dz, double A, bool Steel);

    /// <summary>Plastic P–M for a steel shape.</summary>
    public static PmTable? SteelProfile(string shape, double[] d, double fy)
    {
        var f = SteelFibres(shape, d);
        // Null when the shape name is not recognised or a required dimension is not positive.
        return f is { Count: > 0 } ? Plastic(f, fy) : null;
    }

    // ---------------------------------------------------------------- fibres

    /// <summary>Mesh a shape about its centroid into area cells.</summary>
    internal static List<Fibre>? SteelFibres(string shape, double[] d)
    {
        var f = new List<Fibre>();
        switch (shape)
        {
            // Dimensions are h, b, tw, tf. If any of the first four is not positive, no case
            // matches and the default returns null.
            case "I-Section" or "I" when d.Length >= 4 && d[..4].All(x => x > 0):
                {
                    var (h, b, tw, tf) = (d[0], d[1], d[2], d[3]);
                    // The web is placed between the flanges, so no area is counted twice.
                    Plate(f, -b / 2, b / 2, h / 2 - tf, h / 2);
                    Plate(f, -b / 2, b / 2, -h / 2, -h / 2 + tf);
                    Plate(f, -tw / 2, tw / 2, -h / 2 + tf, h / 2 - tf);
                    break;
                }
            case "Channel" when d.Length >= 4 && d[..4].All(x => x > 0):
                {
                    var (h, bf, bw, tf) = (d[0], d[1], d[2], d[3]);
                    // The flanges and web start at y = 0. The recentring below moves the whole
                    // channel onto its centroid.
                    Plate(f, 0, bf, h / 2 - tf, h / 2);
                    Plate(f, 0, bf, -h / 2, -h / 2 + tf);
                    Plate(f, 0, bw, -h / 2 + tf, h / 2 - tf);
                    break;
                }
            case "Tee" when d.Length >= 4 && d[..4].All(x => x > 0):
                {
                    var (h, b, tw, tf) = (d[0], d[1], d[2], d[3]);
                    // The flange is on top and the stem runs up from z = 0. The recentring below
                    // removes this offset.
                    Plate(f, -b / 2, b / 2, h - tf, h);
                    Plate(f, -tw / 2, tw / 2, 0, h - tf);
                    break;
                }
            case "Angle" when d.Length >= 3 && d[..3].All(x => x > 0):
                {
                    var (tt, bt, yc) = (d[0], d[1], d[2]);
                    // The optional d[4] is the second leg's thickness and defaults to yc. A d[5]
                    // of 1 mirrors the angle to negative y.
                    var tw = d.Length > 4 && d[4] > 0 ? d[4] : yc;
                    var dir = d.Length > 5 && d[5] == 1 ? -1 : 1;
                    // Min/Max keep the y range ascending after mirroring. If bt equals yc the
                    // second plate has zero width and adds nothing.
                    Plate(f, Math.Min(0, dir * yc), Math.Max(0, dir * yc), 0, tt);
                    Plate(f, Math.Min(dir * yc, dir * bt), Math.Max(dir * yc, dir * bt), 0, tw);
                    break;
                }
            case "Box" when d.Length >= 3 && d[..3].All(x => x > 0):
                {
                    var (b, h, tw) = (d[0], d[1], d[2]);
                    Plate(f, -b / 2, b / 2, h / 2 - tw, h / 2);
                    Plate(f, -b / 2, b / 2, -h / 2, -h / 2 + tw);
                    // The side walls fit between the top and bottom plates, so the corners are
                    // counted once.
                    Plate(f, -b / 2, -b / 2 + tw, -h / 2 + tw, h / 2 - tw);
                    Plate(f, b / 2 - tw, b / 2, -h / 2 + tw, h / 2 - tw);
                    break;
                }
            case "Pipe" when d.Length >= 2 && d[..2].All(x => x > 0):
                // d[0] is the outer diameter and d[1] is the wall thickness.
                Ring(f, d[0] / 2 - d[1], d[0] / 2, true);
                break;
            case "Rectangle" when d.Length >= 2 && d[..2].All(x => x > 0):
                // A solid rectangle is meshed with at most 40 cells per side instead of 60.
                Plate(f, -d[0] / 2, d[0] / 2, -d[1] / 2, d[1] / 2, 40);
                break;
            case "Circle" when d.Length >= 1 && d[0] > 0:
                Disc(f, d[0] / 2, true);
                break;
            default:
                return null;
        }

        // Shift every cell onto the area centroid so moments are taken about it. For example, the
        // Tee is built from its base up and gets pulled down here.
        var cy = f.Sum(x => x.A * x.Y) / f.Sum(x => x.A);
        var cz = f.Sum(x => x.A * x.Z) / f.Sum(x => x.A);
        return [.. f.Select(x => x with { Y = x.Y - cy, Z = x.Z - cz })];
    }

    /// <summary>P–M table for a fibre-section entry (steel shape or reinforced concrete).</summary>
    public static PmTable? FromFiberSection(JsonNode s)
    {
        // Defaults: kind "rect", h equal to b, fy 400e6 (the β1 step treats stresses as Pa).
        var kind = s["kind"]?.GetValue<string>() ?? "rect";
        var b = Num(s["b"]);
        var h = Num(s["h"], b);
        var fy = Num(s["fy"], 400e6);
        // A steel sub-object is used only for the I, box and pipe kinds. Any other kind falls
        // through to the reinforced route.
        if (s["steel"] is JsonObject st && (kind == "I" || kind == "box" || kind == "pipe"))
        {
            // The box thickness t falls back to tw. The pipe diameter is b, or h when b is not
            // positive.
            var d = kind == "I" ? [h, b, Num(st["tw"]), Num(st["tf"])]
                  : kind == "box" ? [b, h, Num(st["t"], Num(st["tw"]))]
                  : new[] { b > 0 ? b : h, Num(st["t"], Num(st["tw"])) };
            return SteelProfile(kind == "I" ? "I-Section" : kind == "box" ? "Box" : "Pipe", d, fy);
        }

        // Each bar is an array [y, z, area]. Entries that are shorter or have a non-positive area
        // are dropped.
        var bars = (s["bars"] as JsonArray ?? [])
            .Select(q => q as JsonArray).Where(q => q is { Count: >= 3 })
            .Select(q => (y: Num(q![0]), z: Num(q[1]), a: Num(q[2])))
            .Where(q => q.a > 0).ToList();
        // A reinforced section needs at least one bar and a positive width.
        if (bars.Count == 0 || b <= 0) return null;

        var f = new List<Fibre>();
        // For a circle, b is the diameter and h is not used.
        if (kind == "circle") Disc(f, b / 2, steel: false);
        else
        {
            Plate(f, -b / 2, b / 2, -h / 2, h / 2, 40, false);
            if (s["flange"] is JsonObject fl)
            {
                // The flange depth is capped at h. Overhangs are added only when the flange is
                // wider than the web.
                var bf = Num(fl["bf"]); var hf = Math.Min(Num(fl["hf"]), h);
                if (bf > b && hf > 0)
                {
                    // The two overhangs sit against the top face, from h/2 − hf up to h/2.
                    Plate(f, -bf / 2, -b / 2, h / 2 - hf, h / 2, 20, false);
                    Plate(f, b / 2, bf / 2, h / 2 - hf, h / 2, 20, false);
                }
            }
        }
        // Bars are point fibres (Dy = Dz = 0). They carry area but never move the concrete edge
        // found in Reinforced.
        foreach (var (y, z, a) in bars) f.Add(new Fibre(y, z, 0, 0, a, true));

        // Defaults: f'c 30e6 and Es 200e9.
        return Reinforced(f, Num(s["fc"], 30e6), fy, Num(s["Es"], 200e9));
    }

    // ------------------------------------------------------------ solvers

    /// <summary>Plastic-stress-block P–M over the fibre layout: every fibre at ±Fy.</summary>
    internal static PmTable Plastic(List<Fibre> f, double fy) =>
        Table(f, (dirY, dirZ) =>
        {
            var proj = f.Select(x => x.Y * dirY + x.Z * dirZ).ToArray();
            // The 1e-9 margins make k = 0 put every fibre in tension (+Fy) and k = 600 put every
            // fibre in compression (−Fy).
            var min = proj.Min() - 1e-9; var max = proj.Max() + 1e-9;
            var pts = new List<(double N, double My, double Mz)>(601);
            for (var k = 0; k <= 600; k++)
            {
                var n0 = max - (max - min) * k / 600;
                double N = 0, My = 0, Mz = 0;
                for (var i = 0; i < f.Count; i++)
                {
                    // Fibres beyond n0 along the sweep direction are compressed. Stress is
                    // negative in compression because N is tension-positive.
                    var s = (proj[i] > n0 ? -1 : 1) * fy;
                    // My = Σ σ·A·z and Mz = −Σ σ·A·y. Reinforced uses the same convention.
                    N += s * f[i].A; My += s * f[i].A * f[i].Z; Mz -= s * f[i].A * f[i].Y;
                }
                pts.Add((N, My, Mz));
            }
            return pts;
        });

    /// <summary>
    /// Neutral-axis sweep for a reinforced fibre section.
    /// Steel fibres use an elastic–perfectly-plastic law (strain from a linear
    /// profile with ε = Ecu at the compressed edge); concrete fibres an equivalent
    /// stress block (0.85 f'c in compression over β1·c, zero in tension).
    /// </summary>
    internal static PmTable Reinforced(List<Fibre> f, double fc, double fy, double es)
    {
        // Stress-block depth factor β1 (fc in MPa).
        var fcMpa = fc / 1e6;
        // Worked values: f'c = 30 MPa gives 0.85 − 0.05·2/7 ≈ 0.836. At 56 MPa and above it is
        // clamped to 0.65.
        var beta1 = Math.Clamp(0.85 - 0.05 * (fcMpa - 28) / 7, 0.65, 0.85);
        return Table(f, (dirY, dirZ) =>
        {
            var proj = f.Select(x => x.Y * dirY + x.Z * dirZ).ToArray();
            // Half the cell size along the sweep axis, used to find the outer concrete edges. It
            // is zero for bars.
            var half = f.Select(x => 0.5 * (Math.Abs(dirY) * x.Dy + Math.Abs(dirZ) * x.Dz)).ToArray();
            // Progressive-compression sweep (same convention as the plastic sweep):
            // NA starts at the top edge of the concrete and grows downward.
            var top = double.MinValue; var bot = double.MaxValue;
            // Only concrete fibres set top and bot, so the compressed edge is the concrete face.
            for (var i = 0; i < f.Count; i++) if (!f[i].Steel)
                { top = Math.Max(top, proj[i] + half[i]); bot = Math.Min(bot, proj[i] - half[i]); }
            var span = top - bot;

            var curve = new List<(double N, double My, double Mz)>();
            // pure tension: every bar yields at +Fy.
            double pn = 0, pmy = 0, pmz = 0;
            // Concrete carries nothing in tension, so only the bars count here.
            foreach (var x in f.Where(x => x.Steel)) { pn += fy * x.A; pmy += fy * x.A * x.Z; pmz -= fy * x.A * x.Y; }
            curve.Add((pn, pmy, pmz));

            for (var k = 1; k <= 500; k++)
            {
                // Up to k = 400, c grows quadratically to 1.5·span, which puts more points at
                // small depths. For example, k = 200 gives c = 0.375·span. Above that, c rises
                // linearly to 20·span at k = 500, approaching uniform compression.
                var c = span * (k <= 400 ? 1.5 * Math.Pow(k / 400.0, 2) : 1.5 + 18.5 * (k - 400) / 100.0);
                double N = 0, My = 0, Mz = 0;
                for (var i = 0; i < f.Count; i++)
                {
                    // Depth of the fibre below the compressed edge.
                    var w = top - proj[i];
                    double s;
                    if (f[i].Steel)
                    {
                        // Strain is zero at depth c and negative below it. For example, w = 2c
                        // gives −Ecu.
                        var strain = Ecu * (c - w) / c; // positive compression
                        // The sign flips to tension-positive. The clamp caps the stress at ±fy.
                        s = -Math.Clamp(es * strain, -fy, fy);
                        if (w <= beta1 * c) s += 0.85 * fc; // concrete displaced by the bar
                    }
                    else s = w <= beta1 * c ? -0.85 * fc : 0.0;
                    N += s * f[i].A; My += s * f[i].A * f[i].Z; Mz -= s * f[i].A * f[i].Y;
                }
                curve.Add((N, My, Mz));
            }
            // pure compression point: all concrete crushed at 0.85 f'c + steel at
            // its yield compression (−Fy).
            double pc = 0, pcy = 0, pcz = 0;
            foreach (var x in f)
            {
                // Each bar carries −fy plus the 0.85 f'c for the concrete it displaces.
                var s = x.Steel ? -fy + 0.85 * fc : -0.85 * fc;
                pc += s * x.A; pcy += s * x.A * x.Z; pcz -= s * x.A * x.Y;
            }
            curve.Add((pc, pcy, pcz));
            return curve;
        });
    }

    // ------------------------------------------------------------ plumbing

    /// <summary>
    /// Sweep the neutral axis (progressive compression) for the My and Mz
    /// families of a fibre layout, read each onto the shared axial grid.
    /// Sign convention: N = tension +; Dir=(0,±1) ⇒ My; Dir=(±1,0) ⇒ Mz.
    /// </summary>
    private static PmTable Table(List<Fibre> f, Func<double, double, List<(double N, double My, double Mz)>> sweep)
    {
        // Negating the opposite-direction families makes each face's capacity read positive.
        var yPos = sweep(0, -1).Select(p => (p.N, p.My)).ToList();   // sagging My+ (+curvature)
        var yNeg = sweep(0, 1).Select(p => (p.N, -p.My)).ToList();   // hogging My− (−curvature)
        var zPos = sweep(1, 0).Select(p => (p.N, p.Mz)).ToList();
        var zNeg = sweep(-1, 0).Select(p => (p.N, -p.Mz)).ToList();
        var all = yPos.Concat(yNeg).Concat(zPos).Concat(zNeg).ToList();
        // The grid covers the combined axial range of all four families. A family that does not
        // reach a level takes its end value in Read.
        var nMin = all.Min(p => p.N); var nMax = all.Max(p => p.N);
        // For example, nMin = −10 and nMax = 30 give levels −10, −9, …, 30.
        var levels = Enumerable.Range(0, Levels).Select(k => nMin + (nMax - nMin) * k / (Levels - 1)).ToArray();
        return new PmTable(levels, Read(yPos, levels), Read(yNeg, levels), Read(zPos, levels), Read(zNeg, levels));
    }

    /// <summary>Capacity at every grid axial level, interpolated linearly on the curve and floored at zero.</summary>
    private static double[] Read(List<(double N, double M)> curve, double[] levels)
    {
        // The sweeps run from tension toward compression, but the bracket search below needs
        // ascending N.
        var c = curve.OrderBy(p => p.N).ToList();
        return levels.Select(n =>
        {
            // Levels outside the curve's range take the nearest end value.
            if (n <= c[0].N) return Math.Max(0, c[0].M);
            if (n >= c[^1].N) return Math.Max(0, c[^1].M);
            var hi = c.FindIndex(p => p.N >= n); // bracket [hi-1, hi]
            var a = c[hi - 1]; var b = c[hi];
            // Two points with equal N take the lower point's moment instead of dividing by zero.
            var w = b.N > a.N ? (n - a.N) / (b.N - a.N) : 0;
            return Math.Max(0, a.M + w * (b.M - a.M));
        }).ToArray();
    }

    /// <summary>
    /// Splits the rectangle [y0,y1]×[z0,z1] into cells. The longer side gets max cells and the
    /// other side a proportional count, with at least 4. For example, 0.2 × 0.01 with max 60 gives
    /// 60 × 4. A zero or negative extent adds nothing.
    /// </summary>
    private static void Plate(List<Fibre> f, double y0, double y1, double z0, double z1, int max = 60, bool steel = true)
    {
        var w = y1 - y0; var h = z1 - z0;
        if (w <= 0 || h <= 0) return;
        var k = Math.Max(w, h);
        var ny = Math.Clamp((int)Math.Ceiling(max * w / k), 4, max);
        var nz = Math.Clamp((int)Math.Ceiling(max * h / k), 4, max);
        var dy = w / ny; var dz = h / nz;
        for (var i = 0; i < ny; i++)
            for (var j = 0; j < nz; j++)
                f.Add(new Fibre(y0 + (i + 0.5) * dy, z0 + (j + 0.5) * dz, dy, dz, dy * dz, steel));
    }

    /// <summary>Annulus as 4 radial bands × 96 angular cells.</summary>
    private static void Ring(List<Fibre> f, double ri, double ro, bool steel)
    {
        for (var p = 0; p < 4; p++)
        {
            var r0 = ri + (ro - ri) * p / 4; var r1 = ri + (ro - ri) * (p + 1) / 4;
            // Each cell sits at the band's mid-radius but carries an exact share of the band's
            // area, so the total is π(ro² − ri²).
            var r = (r0 + r1) / 2; var a = Math.PI * (r1 * r1 - r0 * r0) / 96;
            for (var q = 0; q < 96; q++)
            {
                double t = 2 * Math.PI * (q + 0.5) / 96;
                f.Add(new Fibre(r * Math.Cos(t), r * Math.Sin(t), r1 - r0, r1 - r0, a, steel));
            }
        }
    }

    private static void Disc(List<Fibre> f, double r, bool steel)
    {
        const int rings = 20;
        for (var p = 0; p < rings; p++)
        {
            var r0 = r * p / rings; var r1 = r * (p + 1) / rings;
            // The angular count keeps arc length close to the radial step, with at least 6 cells.
            // For example, the inner band gets 6 cells and the outer band (rr = 0.975r) gets 123.
            var rr = (r0 + r1) / 2; var nth = Math.Max(6, (int)Math.Ceiling(2 * Math.PI * rr / (r / rings)));
            var a = Math.PI * (r1 * r1 - r0 * r0) / nth;
            for (var q = 0; q < nth; q++)
            {
                double t = 2 * Math.PI * (q + 0.5) / nth;
                f.Add(new Fibre(rr * Math.Cos(t), rr * Math.Sin(t), r1 - r0, r1 - r0, a, steel));
            }
        }
    }

    /// <summary>
    /// Missing or non-numeric values return the fallback.
    /// </summary>
    internal static double Num(JsonNode? n, double fallback = 0) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback;
}
