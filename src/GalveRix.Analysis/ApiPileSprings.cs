using System.Text;

namespace GalveRix.Analysis;

/// <summary>
/// API RP 2A-WSD p–y / t–z / Qz–z curves for piles in clay and sand, and the spring elements
/// that carry them in an OpenSees model.
/// </summary>
public static class ApiPileSprings
{
    /// <summary>Lateral earth pressure coefficient for shaft friction in sand; also the depth factor of the static sand p–y curve.</summary>
    public const double SandK = 0.8;

    /// <summary>
    /// Returns null only for an empty list. Top and Bottom may come in either order. Depths above
    /// every layer map to the shallowest layer and depths below every layer to the deepest. On a
    /// shared boundary the shallower layer wins because it is tested first.
    /// </summary>
    public static SoilLayer? LayerAt(IReadOnlyList<SoilLayer> layers, double z)
    {
        if (layers.Count == 0) return null;
        var ls = layers.OrderBy(l => Math.Min(l.Top, l.Bottom)).ToList();
        foreach (var l in ls)
            if (z >= Math.Min(l.Top, l.Bottom) && z <= Math.Max(l.Top, l.Bottom)) return l;
        return z < Math.Min(ls[0].Top, ls[0].Bottom) ? ls[0] : ls[^1];
    }

    /// <summary>
    /// Linear in depth across the layer. A missing end value takes the other one, both missing
    /// gives 0, and a zero-thickness layer gives the top value. Example: 20 at top, 40 at bottom, z
    /// at mid-layer gives 30.
    /// </summary>
    static double Interp(SoilLayer l, double z, double? top, double? bottom)
    {
        var a = top ?? bottom ?? 0;
        var b = bottom ?? top ?? 0;
        var zt = Math.Min(l.Top, l.Bottom);
        var zb = Math.Max(l.Top, l.Bottom);
        var f = zb > zt ? Math.Clamp((z - zt) / (zb - zt), 0, 1) : 0;
        return a + (b - a) * f;
    }
    public static double Cu(IReadOnlyList<SoilLayer> layers, double z)
    { var l = LayerAt(layers, z); return l != null && l.Type == "clay" ? Interp(l, z, l.CuTop, l.CuBottom) : 0; }

    /// <summary>Effective vertical stress, integrating the buoyant weight down to z.</summary>
    public static double SigmaV(IReadOnlyList<SoilLayer> layers, double z)
    {
        // Layer boundaries inside (0, z) split the integral so each slice uses one layer's Gamma,
        // looked up at the slice midpoint. Example: Gamma 8 to 2 m and 10 below, z = 5 gives 8·2 +
        // 10·3 = 46.
        if (layers.Count == 0 || z <= 0) return 0;
        var zs = new List<double> { 0, z };
        foreach (var l in layers)
        {
            if (l.Top > 0 && l.Top < z) zs.Add(l.Top);
            if (l.Bottom > 0 && l.Bottom < z) zs.Add(l.Bottom);
        }
        zs.Sort();
        double s = 0;
        for (var i = 1; i < zs.Count; i++)
            s += LayerAt(layers, (zs[i - 1] + zs[i]) / 2)!.Gamma * (zs[i] - zs[i - 1]);
        return s;
    }

    /// <summary>API static-loading coefficients A, B and C from the internal friction angle (degrees).</summary>
    public static (double A, double B, double C) SandCoefficients(double phiDeg)
    {
        double ph = phiDeg * Math.PI / 180, psi = ph / 2;
        double alpha = Math.PI / 4 + ph / 2;
        double C = Math.Pow(Math.Tan(Math.PI / 4 - ph / 2), 2);
        double tA = Math.Tan(alpha), tAP = Math.Tan(alpha - ph);
        double A = 0.4 * Math.Tan(ph) * Math.Sin(alpha) / (tAP * Math.Cos(psi)) + tA * tA * Math.Tan(psi) / tAP + 0.4 * tA * (Math.Tan(ph) * Math.Sin(alpha) - Math.Tan(psi));
        double B = tA / tAP - C;
        double Cs = C * (Math.Pow(tA, 8) - 1) + 0.4 * Math.Tan(ph) * Math.Pow(tA, 4);
        return (A, B, Cs);
    }

    public static double SandSubgrade(double phi)
    {
        // Piecewise linear in phi and flat outside 28–38 degrees. Example: phi 30 gives 5.4e6 +
        // 0.5·10.9e6 = 10.85e6.
        if (phi <= 28) return 5.4e6;
        if (phi <= 32) return 5.4e6 + (phi - 28) / 4 * (16.3e6 - 5.4e6);
        if (phi <= 38) return 16.3e6 + (phi - 32) / 6 * (34.0e6 - 16.3e6);
        return 34.0e6;
    }

    static readonly (string Name, double Delta, double FMax, double Nq, double QMax)[] SandClasses =
    {
        ("very loose", 15, 47800, 8, 1.9e6), ("loose", 20, 67000, 12, 2.9e6), ("medium", 25, 81300, 20, 4.8e6),
        ("dense", 30, 95700, 40, 9.6e6), ("very dense", 35, 114800, 50, 1.2e7),
    };

    public static (double Delta, double FMax, double Nq, double QMax) SandClass(SoilLayer l)
    {
        var hit = SandClasses.FirstOrDefault(k => k.Name == l.Density);
        // FirstOrDefault yields a tuple with a null Name when no density name matches. The class
        // then comes from phi, round((phi − 20)/5) clamped to 0..4, so phi 30 (also used when phi
        // is null) picks "medium".
        if (hit.Name == null) hit = SandClasses[Math.Clamp((int)Math.Round(((l.Phi ?? 30) - 20) / 5), 0, 4)];
        return (hit.Delta, hit.FMax, hit.Nq, hit.QMax);
    }
    public static (int Type, double Ult, double Y50) PY(IReadOnlyList<SoilLayer> layers, double z, double D, bool cyclic)
    {
        var l = LayerAt(layers, z);
        // Zero capacity here makes Write skip the spring entirely.
        if (l == null || z <= 0) return (1, 0, 1);
        double pv = SigmaV(layers, z);

        if (l.Type == "clay")
        {
            // API Eq. 43, with J defaulting to 0.5.
            double cu = Cu(layers, z), J = l.J ?? OpenSeesRunner.P("pileClayJ", 0.5);
            // Capacity per unit length: the lesser of the shallow and deep failure terms, times
            // the diameter.
            double puClay = Math.Min(3 * cu + pv + J * cu * z / D, 9 * cu) * D;
            if (cyclic)
            {
                // x* of API Eq. 45: the depth at and below which the clay loses its
                // initial stiffness under cyclic loading.
                double xstar = cu > 0 ? 6 * D / (l.Gamma * D / cu + J) : 0;
                double red = OpenSeesRunner.P("pileCyclicClay", 0.72);
                // At and below x* the full reduction applies. Above x* it is scaled linearly, from
                // zero at the surface up to red at x*. When cu is zero, x* is 0 and the full
                // reduction applies.
                puClay *= z >= xstar ? red : red * z / Math.Max(xstar, 1e-9);
            }
            return (1, puClay, OpenSeesRunner.P("pileY50Factor", 2.5) * (l.Eps50 ?? OpenSeesRunner.P("pileEps50", 0.01)) * D);   // API Eq. 46
        }

        var (A, B, C) = SandCoefficients(l.Phi ?? 30);
        double puSand = Math.Min((A * z + B * D) * pv, C * D * pv);                            // API Eq. 31
        // Cyclic uses the factor as given. Static uses 3 − 0.8·z/D, floored at that factor; for
        // example z/D = 1 gives 2.2.
        double s = cyclic ? OpenSeesRunner.P("pileCyclicSandA", 0.9) : Math.Max(OpenSeesRunner.P("pileCyclicSandA", 0.9), 3 - SandK * z / D);  // API Eq. 32
        double k = l.K > 0 ? l.K.Value : SandSubgrade(l.Phi ?? 30);
        // The negated comparison also catches NaN.
        if (!(puSand > 0)) return (2, 0, 1);
        // p = A·pu·tanh(k·z·y/(A·pu)) reaches half of A·pu at y = atanh(0.5)·A·pu/(k·z).
        return (2, s * puSand, Math.Atanh(0.5) * s * puSand / (k * z));                           // API Eq. 33-35
    }

    public static (double Ult, double Z50) TZ(IReadOnlyList<SoilLayer> layers, double z, double D)
    {
        var l = LayerAt(layers, z);
        if (l == null || z <= 0) return (0, OpenSeesRunner.P("pileTzClay", 0.0031) * D);
        double pv = SigmaV(layers, z);

        if (l.Type == "clay")
        {
            // With no effective stress the ratio is set huge, which sends the factor to the lower
            // branch of Eq. 40.
            double cu = Cu(layers, z), alpha = pv > 0 ? cu / pv : 1e9;
            // Capped at 1. Example: cu/σv = 0.25 gives 0.5/0.5 = 1.
            double psi = Math.Min(1, alpha <= 1 ? 0.5 / Math.Sqrt(alpha) : 0.5 * Math.Pow(alpha, -0.25));  // API Eq. 40
            return (psi * cu, OpenSeesRunner.P("pileTzClay", 0.0031) * D);                   // API Eq. 39
        }

        var (delta, fMax, _, _) = SandClass(l);
        // Unlike clay, the sand z50 does not scale with the diameter.
        return (Math.Min(OpenSeesRunner.P("pileSandK", SandK) * pv * Math.Tan(delta * Math.PI / 180), fMax), OpenSeesRunner.P("pileTzSand", 0.0254 / 3));  // API Eq. 38
    }

    public static double QZ(IReadOnlyList<SoilLayer> layers, double z)
    {
        var l = LayerAt(layers, z);
        if (l == null || z <= 0) return 0;
        if (l.Type == "clay") return 9 * Cu(layers, z);                                     // API Eq. 42
        var (_, _, nq, qMax) = SandClass(l);                                                // API Eq. 37
        return Math.Min(nq * SigmaV(layers, z), qMax);
    }

    static string D(double x) => OpenSeesRunner.D(x);

    /// <summary>
    /// Lumps soil reaction at every pile node over the half-lengths to its neighbours; the first and
    /// last nodes take one half-length only, and the last node also carries the end bearing.
    /// </summary>
    public static List<PileSpring> Springs(IReadOnlyList<SoilLayer> layers, IReadOnlyList<(int Node, double Elev)> nodes, double D, double t, bool cyclic, double springsBelow = 0)
    {
        var list = new List<PileSpring>();
        if (nodes.Count < 2 || layers.Count == 0) return list;
        double shaft = 0;
        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i].Node;
            // Elev is used as depth below ground and must increase along the list. A node whose
            // tributary lies wholly above springsBelow gets no spring.
            double upper = i > 0 ? (nodes[i - 1].Elev + nodes[i].Elev) / 2 : nodes[i].Elev;
            double lower = i + 1 < nodes.Count ? (nodes[i].Elev + nodes[i + 1].Elev) / 2 : nodes[i].Elev;
            upper = Math.Max(upper, springsBelow);
            double len = lower - upper;
            if (len <= 1e-9) continue;
            double z = (upper + lower) / 2;
            var layer = LayerAt(layers, z)!;
            var (pyType, pult, y50) = PY(layers, z, D, cyclic);
            var (tult, z50) = TZ(layers, z, D);
            // The t–z spring acts over the outer shaft; the inner wall friction is accumulated
            // for the plug check at the pile tip.
            double shaftFriction = tult * Math.PI * D * len;
            // Inner diameter D − 2t; a wall of half the diameter or more contributes nothing
            // inside.
            shaft += tult * Math.PI * Math.Max(0, D - 2 * t) * len;
            double qu = 0, q50 = 0;
            if (i == nodes.Count - 1)
            {
                // An open pipe bears the lesser of the plugged base and the inner wall
                // friction plus the annulus.
                double pluggedBase = QZ(layers, nodes[i].Elev) * Math.PI * D * D / 4;
                double annulus = QZ(layers, nodes[i].Elev) * Math.PI / 4 * (D * D - Math.Pow(Math.Max(0, D - 2 * t), 2));
                // Only a wall thickness strictly between 0 and D/2 is treated as an open pipe;
                // anything else bears as a closed end.
                qu = (t > 0 && t < D / 2) ? Math.Min(pluggedBase, shaft + annulus) : pluggedBase;
                q50 = OpenSeesRunner.P("pileQz50", 0.013) * D;
            }
            // Pult is scaled by the tributary length to give a force; shaftFriction already
            // includes it.
            list.Add(new PileSpring(node, z, len, layer.Type, pyType, pult * len, y50, shaftFriction, z50, qu, q50));
        }
        return list;
    }

    /// <summary>
    /// Appends the spring elements to an OpenSees script and returns, per spring, the pile node,
    /// the fully fixed ground node created for it, and the tags of its shaft and base elements.
    /// </summary>
    public static List<(int Node, int Ground, int TzE, int QzE)> Write(StringBuilder sb, IEnumerable<PileSpring> springs, double diameter, double[] up, Dictionary<int, double[]> pos, Func<int> newNode, Func<int> newElement, Func<int> newMaterial)
    {
        var rows = new List<(int, int, int, int)>();
        // The second orientation vector is taken perpendicular to the pile axis.
        double[] w = Math.Abs(up[2]) < 0.9 ? new double[] { 0, 0, 1 } : new double[] { 1, 0, 0 };
        double[] c = { up[1] * w[2] - up[2] * w[1], up[2] * w[0] - up[0] * w[2], up[0] * w[1] - up[1] * w[0] };
        string orient = $"-orient {D(up[0])} {D(up[1])} {D(up[2])} {D(c[0])} {D(c[1])} {D(c[2])}";
        foreach (var s in springs)
        {
            // Springs with no capacity create no ground node or elements.
            if (s.Pult <= 1e-6 && s.Tult <= 1e-6 && s.Qult <= 1e-6) continue;
            var xyz = pos[s.Node];
            int ground = newNode();
            sb.AppendLine($"node {ground} {D(xyz[0])} {D(xyz[1])} {D(xyz[2])}");
            sb.AppendLine($"fix {ground} 1 1 1 1 1 1");
            var mats = new List<string>(); var dofs = new List<string>();
            if (s.Tult > 1e-6)
            {
                int mt = newMaterial();
                sb.AppendLine($"uniaxialMaterial TzSimple1 {mt} 1 {D(s.Tult)} {D(s.Z50)} {D(OpenSeesRunner.P("pileTzDashpot", 0.0))}");
                // Local direction 1 is along the pile axis. Directions 2 and 3 share the p–y
                // material and direction 4 is torsion.
                mats.Add($"{mt}"); dofs.Add("1");
            }
            if (s.Pult > 1e-6)
            {
                int mp = newMaterial();
                sb.AppendLine($"uniaxialMaterial PySimple1 {mp} {s.PyType} {D(s.Pult)} {D(s.Y50)} {D(OpenSeesRunner.P("pilePyDrag", 0.0))} {D(OpenSeesRunner.P("pilePyDashpot", 0.0))}");
                mats.Add($"{mp} {mp}"); dofs.Add("2 3");
            }
            if (s.Tult > 1e-6)
            {
                // Torsion about the pile axis, from the shaft friction.
                int ma = newMaterial();
                // Stiffness Tult·D²/4 over Z50, with Z50 floored at 1e-6.
                sb.AppendLine($"uniaxialMaterial Elastic {ma} {D(s.Tult * diameter * diameter / 4 / Math.Max(s.Z50, 1e-6))}");
                mats.Add($"{ma}"); dofs.Add("4");
            }
            int tzElement = 0;
            if (mats.Count > 0)
            {
                tzElement = newElement();
                sb.AppendLine($"element zeroLength {tzElement} {ground} {s.Node} -mat {string.Join(' ', mats)} -dir {string.Join(' ', dofs)} {orient}");
            }
            int qzElement = 0;
            if (s.Qult > 1e-6)
            {
                int mq = newMaterial();
                // Type 1 with zero suction and zero damping.
                sb.AppendLine($"uniaxialMaterial QzSimple1 {mq} 1 {D(s.Qult)} {D(s.Qz50)} 0.0 0.0");
                qzElement = newElement();
                sb.AppendLine($"element zeroLength {qzElement} {ground} {s.Node} -mat {mq} -dir 1 {orient}");
            }
            // The ground node is registered so later position lookups find it.
            pos[ground] = xyz;
            rows.Add((s.Node, ground, tzElement, qzElement));
        }
        return rows;
    }
}
