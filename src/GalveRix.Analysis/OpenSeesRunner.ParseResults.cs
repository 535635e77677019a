/*
 * Turns the line-oriented text output of an OpenSees run into the JSON result the caller returns,
 * with one frame per mode or a single static frame. Pushover, time-history, collapse and the
 * linear-family analyses go to their own parsers; every other analysis is parsed here.
 * Displacements, reactions, beam forces, bar forces and mode rows are first collected into
 * dictionaries keyed by id, and only then assembled into frames. Solid and shell members get
 * stresses from the nodal displacements, and `Principal` reduces a six-component stress to its
 * extreme principal values.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>
    /// Relative gap below which two successive modal frequencies count as one repeated mode;
    /// frequencies under 1 Hz use an absolute gap of 1e-6 Hz instead.
    /// </summary>
    private const double SameFrequencyTolerance = 1e-6;

    public static JsonObject ParseResults(string text, JsonObject input, Plan plan)
    {
        // Each earlier branch returns, so the code below handles only modal and static results.
        if (plan.Analysis == "framepushover") return ParsePushover(text, plan);
        if (plan.Analysis == "frametimehistory") return ParseTimeHistory(text, plan);
        if (plan.Analysis == "framecollapse") return ParseCollapse(text, plan);
        if (IsLinearFamily(plan.Analysis)) return ParseLinearFamily(text, input, plan);
        int ndf = plan.Ndf;
        // Builds one frame from a per-node vector map, emitting three translations per node in
        // `plan.NodeIds` order and, for 6-dof models, three rotations in a parallel array.
        JsonObject Frame(string label, double? frequency, Dictionary<int, double[]> shape, double scale)
        {
            var u = new JsonArray(); var r = new JsonArray();
            foreach (int id in plan.NodeIds)
            {
                // A node with no entry in the map contributes zeros, so the arrays always have
                // three (or six) values per listed node.
                double[] v = shape.GetValueOrDefault(id) ?? new double[ndf];
                for (int i = 0; i < 3; i++) u.Add(v[i] * scale);
                if (ndf == 6) for (int i = 3; i < 6; i++) r.Add(v[i] * scale);
            }
            var frame = new JsonObject { ["label"] = label, ["time"] = 0.0, ["u"] = u };
            if (frequency is double f) frame["frequency"] = f;
            if (ndf == 6) frame["r"] = r;
            return frame;
        }
        var disp = new Dictionary<int, double[]>();
        var rx = new Dictionary<int, double[]>();
        var beamForces = new Dictionary<int, double[]>();
        var barForces = new Dictionary<int, double>();
        // Keyed by mode number, so modes are visited in ascending order whatever order the lines
        // arrive in.
        var rows = new SortedDictionary<int, (double, Dictionary<int, double[]>)>();
        foreach (string raw in text.Split('\n'))
        {
            string[] cols = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than two tokens, such as blank ones, are skipped; lines with an
            // unknown tag fall through the switch and are ignored.
            if (cols.Length < 2) continue;
            switch (cols[0])
            {
                case "U": disp[int.Parse(cols[1])] = Pad(Numbers(cols, 2), ndf); break;
                case "R": rx[int.Parse(cols[1])] = Pad(Numbers(cols, 2), ndf); break;
                case "B": beamForces[int.Parse(cols[1])] = Numbers(cols, 2); break;
                case "T": barForces[int.Parse(cols[1])] = double.Parse(cols[2], CultureInfo.InvariantCulture); break;
                // An `M` line records a mode's eigenvalue and starts an empty shape map for that
                // mode.
                case "M": rows[int.Parse(cols[1])] = (double.Parse(cols[2], CultureInfo.InvariantCulture), new Dictionary<int, double[]>()); break;
                // The indexer throws if no `M` line for this mode came earlier, so each mode's `M`
                // line must come before its `V` lines.
                case "V": rows[int.Parse(cols[1])].Item2[int.Parse(cols[2])] = Pad(Numbers(cols, 3), ndf); break;
            }
        }
        var frames = new JsonArray();
        if (plan.Analysis == "modal")
        {
            // Frequency of the last accepted mode, used to drop the second member of each repeated
            // pair.
            double? lastFrequency = null;
            foreach (var (_, (eig, shape)) in rows)
            {
                // Non-positive eigenvalues have no real frequency and are dropped without using up
                // a mode slot.
                if (eig <= 0) continue;
                double frequency = Math.Sqrt(eig) / (2 * Math.PI);
                // For example, an eigenvalue of 3947.84 gives sqrt(3947.84) / 2π ≈ 10 Hz; a
                // following mode within 1e-6 × 10 = 1e-5 Hz of it is skipped.
                if (lastFrequency is double last && Math.Abs(frequency - last) <= SameFrequencyTolerance * Math.Max(frequency, 1)) continue;
                // The duplicate test runs first, so a repeated mode never ends the loop by itself.
                if (frames.Count >= plan.Modes) break;
                lastFrequency = frequency;
                // The largest translation magnitude over all nodes; dividing by it scales the
                // shape so its peak displacement is 1, and a zero peak leaves the shape unscaled.
                double peak = shape.Values.Select(d => Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2])).DefaultIfEmpty(0).Max();
                frames.Add(Frame($"Mode {frames.Count + 1} ({frequency:0.###} Hz)", frequency, shape, peak > 0 ? 1 / peak : 1));
            }
            if (frames.Count == 0) throw new InvalidOperationException("OpenSees returned no modes.");
        }
        else
        {
            // A static result with no `U` lines cannot form a frame.
            if (disp.Count == 0) throw new InvalidOperationException("OpenSees returned no displacements.");
            // Any NaN, infinity or component above 1e9 in magnitude rejects the whole solution.
            if (disp.Values.SelectMany(d => d).Any(v => !double.IsFinite(v) || Math.Abs(v) > 1e9)) throw new InvalidOperationException(
                "The OpenSees solution is not finite: the model is a mechanism or its stiffness is singular.");
            var frame = Frame("Static", null, disp, 1);
            frame["elements"] = ElementResults(plan, disp, beamForces, barForces);
            var reactions = new JsonArray();
            // One reaction per support node; a support without an `R` line reports zero force.
            foreach (int n in plan.SupportNodes)
            {
                double[] r = rx.GetValueOrDefault(n) ?? new double[ndf];
                // Moments are zero in 3-dof models, which carry no rotational reactions.
                reactions.Add(new JsonObject { ["node"] = n,
                    ["f"] = new JsonArray(r[0], r[1], r[2]),
                    ["m"] = ndf == 6 ? new JsonArray(r[3], r[4], r[5]) : new JsonArray(0.0, 0.0, 0.0) });
            }
            frame["reactions"] = reactions;
            frames.Add(frame);
        }
        var warnings = new JsonArray();
        foreach (string w in plan.Warnings) warnings.Add(w);
        return new JsonObject { ["ok"] = true, ["analysis"] = plan.Analysis,
            ["nodeIds"] = new JsonArray(plan.NodeIds.Select(n => (JsonNode)n).ToArray()),
            ["frames"] = frames, ["warnings"] = warnings };
    }

    /// <summary>Major and minor principal values of a six-component Voigt stress or strain vector.</summary>
    private static (double Major, double Minor) Principal(double[] s)
    {
        // The order is xx, yy, zz, then the xy, yz and xz shears, the same order `SolidStress`
        // returns.
        var (a, b, c, d, e, f) = (s[0], s[1], s[2], s[3], s[4], s[5]);
        // `squares` is the squared norm of the deviator, with each shear counted twice for its
        // symmetric partner; `scale` is sqrt(J2/3).
        double mean = (a + b + c) / 3, squares = (a - mean) * (a - mean) + (b - mean) * (b - mean)
            + (c - mean) * (c - mean) + 2 * (d * d + e * e + f * f);
        double scale = Math.Sqrt(squares / 6);
        double B(double v) => v / scale;
        // A purely hydrostatic state has no deviator, and the normalised form below would divide
        // by zero.
        if (scale < 1e-30) return (mean, mean);
        double p1 = B(a - mean), p2 = B(b - mean), p3 = B(c - mean);
        double q1 = B(d), q2 = B(e), q3 = B(f);
        // Half the determinant of the normalised deviator equals cos 3θ; the clamp keeps rounding
        // from pushing it outside the domain of `Acos`.
        double halfDetB = (p1 * (p2 * p3 - q2 * q2) - q1 * (q1 * p3 - q2 * q3) + q3 * (q1 * q2 - p2 * q3)) / 2;
        // θ lies in [0, π/3], which makes cos θ the largest root and cos(θ + 2π/3) the smallest.
        double theta = Math.Acos(Math.Clamp(halfDetB, -1, 1)) / 3;
        // Uniaxial (1,0,0,0,0,0) gives mean 1/3, scale 1/3 and halfDetB 1, so θ = 0 and the result
        // is (1, 0).
        return (mean + 2 * scale * Math.Cos(theta), mean + 2 * scale * Math.Cos(theta + 2 * Math.PI / 3));
    }

    /// <summary>A solid member's stress from its corner displacements: isoparametric strains
    /// (Jacobian at the centroid) through the isotropic elastic law.</summary>
    private static double[]? SolidStress(Plan plan, Member m, Dictionary<int, double[]> disp)
    {
        int k = m.Nodes.Length;
        double[][] X = m.Nodes.Select(i => plan.Positions[i]).ToArray();
        double[][] x = m.Nodes.Select(i => disp.GetValueOrDefault(i)).ToArray();
        // A missing displacement on any corner gives no stress rather than a partial one.
        if (x.Any(d => d == null)) return null;
        // reference-space derivative of each corner's shape function at the centroid
        double[][] d = k == 4
            ? new double[][] { new[]{-1.0,-1,-1}, new[]{1.0,0,0}, new[]{0.0,1,0}, new[]{0.0,0,1} }
            : new double[][] { new[]{-1.0,-1,-1}, new[]{1.0,-1,-1}, new[]{1.0,1,-1}, new[]{-1.0,1,-1},
                               new[]{-1.0,-1,1}, new[]{1.0,-1,1}, new[]{1.0,1,1}, new[]{-1.0,1,1} }
                .Select(p => new[] { p[0]/8, p[1]/8, p[2]/8 }).ToArray();
        var J = new double[3, 3];
        // J[i,j] is the derivative of global coordinate j along reference axis i; four-node
        // members use the linear tetrahedron, and all others use the eight-node brick.
        for (int a = 0; a < k; a++) for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) J[i, j] += d[a][i] * X[a][j];
        double det = J[0, 0] * (J[1, 1] * J[2, 2] - J[1, 2] * J[2, 1])
                   - J[0, 1] * (J[1, 0] * J[2, 2] - J[1, 2] * J[2, 0])
                   + J[0, 2] * (J[1, 0] * J[2, 1] - J[1, 1] * J[2, 0]);
        if (Math.Abs(det) < 1e-300) return null;
        var inv = new double[3, 3];
        inv[0, 0] = (J[1, 1] * J[2, 2] - J[1, 2] * J[2, 1]) / det;
        inv[0, 1] = -(J[0, 1] * J[2, 2] - J[0, 2] * J[2, 1]) / det;
        inv[0, 2] = (J[0, 1] * J[1, 2] - J[0, 2] * J[1, 1]) / det;
        inv[1, 0] = -(J[1, 0] * J[2, 2] - J[1, 2] * J[2, 0]) / det;
        inv[1, 1] = (J[0, 0] * J[2, 2] - J[0, 2] * J[2, 0]) / det;
        inv[1, 2] = -(J[0, 0] * J[1, 2] - J[0, 2] * J[1, 0]) / det;
        inv[2, 0] = (J[1, 0] * J[2, 1] - J[1, 1] * J[2, 0]) / det;
        inv[2, 1] = -(J[0, 0] * J[2, 1] - J[0, 1] * J[2, 0]) / det;
        inv[2, 2] = (J[0, 0] * J[1, 1] - J[0, 1] * J[1, 0]) / det;
        var B = new double[3, 3];
        for (int a = 0; a < k; a++) for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
        {
            // Through the inverse Jacobian, `r` is corner a's shape-function derivative with
            // respect to global axis j, so B[i,j] builds up du_i/dx_j.
            double r = inv[j, 0] * d[a][0] + inv[j, 1] * d[a][1] + inv[j, 2] * d[a][2];
            B[i, j] += x[a][i] * r;
        }
        // Engineering shear strains are the symmetric sums of the gradient, which drops the
        // rotation part.
        double exx = B[0, 0], eyy = B[1, 1], ezz = B[2, 2], gx = B[0, 1] + B[1, 0], gy = B[1, 2] + B[2, 1], gz = B[0, 2] + B[2, 0];
        double lambda = m.E * m.Nu / ((1 + m.Nu) * (1 - 2 * m.Nu));
        double mu = m.E / (2 * (1 + m.Nu));
        double volumetric = exx + eyy + ezz;
        // E·Eps0/(1−2ν) equals (3λ+2μ)·Eps0, the stress an isotropic initial strain Eps0 would
        // cause; it is removed from each normal component.
        double eps = m.Eps0 != 0 ? m.E * m.Eps0 / (1 - 2 * m.Nu) : 0;
        return new[] { lambda * volumetric + 2 * mu * exx - eps, lambda * volumetric + 2 * mu * eyy - eps, lambda * volumetric + 2 * mu * ezz - eps, mu * gx, mu * gy, mu * gz };
    }

    /// <summary>A plate or wall panel's top/bottom stress from the displacement field: membrane
    /// strain plus the bending curvature from the nodal rotations, through the isotropic
    /// plane-stress law. Stresses are given in the panel's local edge frame, not the global x axis.</summary>
    private static double[]? ShellStress(Plan plan, Member m, Dictionary<int, double[]> disp)
    {
        int k = m.Nodes.Length;
        double[][] X = m.Nodes.Select(i => plan.Positions[i]).ToArray();
        double[][] u = m.Nodes.Select(i => disp.GetValueOrDefault(i)).ToArray();
        // Bending needs the rotations, so every node must carry six dofs.
        if (u.Any(x => x == null || x.Length < 6)) return null;
        double[][] w = u.Select(x => new[] { x[0], x[1], x[2] }).ToArray();
        double[][] th = u.Select(x => new[] { x[3], x[4], x[5] }).ToArray();
        // the panel's edge frame: chord direction then the normal
        double[] e1 = k == 4 ? Add(Sub(X[1], X[0]), Sub(X[2], X[3])) : Sub(X[1], X[0]);
        double[] n = k == 4 ? Cross(Sub(X[2], X[0]), Sub(X[3], X[1])) : Cross(Sub(X[1], X[0]), Sub(X[2], X[0]));
        if (Len(n) <= 0 || Len(e1) <= 0) return null;
        n = Scale(n, 1 / Len(n));
        // Removing the normal component keeps e1 in the panel plane even when a quad is warped.
        e1 = Sub(e1, Scale(n, Dot(e1, n)));
        e1 = Scale(e1, 1 / Len(e1));
        double[] e2 = Cross(n, e1);
        // Corner coordinates are projected into the panel plane with corner 0 as origin.
        double[] xl = X.Select(p => Dot(Sub(p, X[0]), e1)).ToArray(), yl = X.Select(p => Dot(Sub(p, X[0]), e2)).ToArray();
        double[] a = new double[k], c = new double[k];
        if (k == 4)
        {
            // bilinear shape functions sampled at the centroid
            double[] hc = { -0.25, 0.25, 0.25, -0.25 }, hj = { -0.25, -0.25, 0.25, 0.25 };
            double m11 = 0, m12 = 0, m21 = 0, m22 = 0;
            for (int i = 0; i < 4; i++) { m11 += hc[i] * xl[i]; m12 += hc[i] * yl[i]; m21 += hj[i] * xl[i]; m22 += hj[i] * yl[i]; }
            double det = m11 * m22 - m12 * m21;
            if (Math.Abs(det) <= 0) return null;
            // Inverting the 2×2 centroid Jacobian turns the reference derivatives into a[i] =
            // ∂N_i/∂x and c[i] = ∂N_i/∂y.
            for (int i = 0; i < 4; i++) { a[i] = (m22 * hc[i] - m12 * hj[i]) / det; c[i] = (-m21 * hc[i] + m11 * hj[i]) / det; }
        }
        else
        {
            // `dd` is twice the signed triangle area; for corners (0,0), (1,0), (0,1) it is 1,
            // giving a = (−1, 1, 0) and c = (−1, 0, 1), the gradients of N0 = 1 − x − y and the
            // others.
            double dd = (xl[1] - xl[0]) * (yl[2] - yl[0]) - (xl[2] - xl[0]) * (yl[1] - yl[0]);
            if (Math.Abs(dd) <= 0) return null;
            for (int i = 0; i < 3; i++)  // b_i = (y_j - y_k)/D, c_i = (x_k - x_j)/D, j k the other two
            {
                int j = (i + 1) % 3, l = (i + 2) % 3;
                a[i] = (yl[j] - yl[l]) / dd;
                c[i] = (xl[l] - xl[j]) / dd;
            }
        }
        double eps1 = 0, eps2 = 0, gam = 0, kap1 = 0, kap2 = 0, kap12 = 0;
        for (int i = 0; i < k; i++)
        {
            double uo = Dot(w[i], e1), vo = Dot(w[i], e2), tx = Dot(th[i], e1), ty = Dot(th[i], e2);
            eps1 += a[i] * uo;
            eps2 += c[i] * vo;
            gam += c[i] * uo + a[i] * vo;
            kap1 += a[i] * ty;
            // Curvatures come from the in-plane rotation components: κ1 = ∂θy/∂x, κ2 = −∂θx/∂y,
            // and κ12 combines both.
            kap2 += -c[i] * tx;
            kap12 += c[i] * ty - a[i] * tx;
        }
        // The initial strain acts on the membrane normal strains only; shear and curvature are
        // left unchanged.
        eps1 -= m.Eps0;
        eps2 -= m.Eps0;
        // isotropic plane stress
        double s = m.E / (1 - m.Nu * m.Nu);
        var result = new double[6];
        int o = 0;
        // Stresses are taken at the top and bottom faces about the offset mid-surface `Zo`, giving
        // σ1, σ2 and τ12 for the top followed by the bottom.
        foreach (double z in new[] { m.Zo + m.T / 2, m.Zo - m.T / 2 })
        {
            double e = eps1 + z * kap1, f = eps2 + z * kap2, g = gam + z * kap12;
            result[o++] = s * (e + m.Nu * f);
            result[o++] = s * (f + m.Nu * e);
            // s·(1−ν)/2 equals E/(2(1+ν)), the shear modulus.
            result[o++] = s * (1 - m.Nu) / 2 * g;
        }
        return result;
    }
}
