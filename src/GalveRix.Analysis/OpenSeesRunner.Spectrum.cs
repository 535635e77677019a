/*
 * Builds response-spectrum results from solved linear states and writes OpenSees hysteretic
 * springs. The permanent-load frame supplies the nested shape. Each mode's frame, minus a frame of
 * zeroed forces, is divided by its value at the normalising degree of freedom to give a per-mode
 * influence vector. These vectors are scaled by the spectral acceleration, combined over modes by
 * CQC and over directions by SRSS or 100-30-30, then poured back into JSON by Unflatten. Base
 * shears read from the reaction tail of each vector set per-direction scale factors. The spring
 * helpers draw node, element and material tags from the shared Plan counters.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    // Pushes a flat solution vector back into the frame's nested shape, in the order the
    // values were flattened.
    private static JsonObject Unflatten(JsonObject shape, IReadOnlyList<double> v)
    {
        // The shape is deep-cloned because the same permanent frame is the template for several
        // output frames, and filling it in place would overwrite it.
        var clone = shape.DeepClone().AsObject();
        int index = 0;
        // Overwrites every entry of an array with the next values of v; a null node is skipped and
        // consumes nothing.
        void Fill(JsonNode? node)
        {
            if (node is null) return;
            var array = node.AsArray();
            for (int i = 0; i < array.Count; i++) array[i] = v[index++];
        }
        double Next() => v[index++];
        // The walk order is fixed: u, r, beam forces, one scalar per bar, the arrays under "t",
        // then each reaction's f and m. v must hold at least as many values as this walk consumes.
        Fill(clone["u"]);
        Fill(clone["r"]);
        var elements = clone["elements"];
        foreach (var beam in (elements?["beams"] as JsonArray ?? new JsonArray()))
            Fill(beam!["f"]);
        foreach (var bar in (elements?["bars"] as JsonArray ?? new JsonArray()))
            bar!["N"] = Next();
        foreach (var spring in (elements?["t"] as JsonArray ?? new JsonArray()))
            Fill(spring);
        foreach (var reaction in (clone["reactions"] as JsonArray ?? new JsonArray()))
        { Fill(reaction!["f"]); Fill(reaction["m"]); }
        return clone;
    }

    // Response spectrum analysis: each mode is scaled by the spectral acceleration at its own
    // period, the modal responses are combined per direction by CQC and the directions by SRSS
    // or 100-30-30. Base shears below the design target give a scale factor per direction.
    private static JsonObject ParseSpectrum(JsonObject input, Plan plan, List<LinearState> states,
        SortedDictionary<int, double> lambda, Dictionary<(int mode, int dir), double> ratio,
        JsonArray frames, JsonArray log)
    {
        var options = input["options"];
        // Ts is read as ascending, since SpectrumAt returns on the first point whose period is not
        // below T.
        var Ts = (options?["spectrum"]?["T"] as JsonArray ?? []).Select(x => Num(x)).ToArray();
        var Sa = (options?["spectrum"]?["Sa"] as JsonArray ?? []).Select(x => Num(x)).ToArray();
        if (Ts.Length < 2 || Ts.Length != Sa.Length)
            throw new InvalidOperationException("The response spectrum needs at least two (period, acceleration) points.");
        // Direction factors are used only when exactly three are given; otherwise X and Y take 1
        // and Z takes 0.5.
        var dirs = options?["directions"] as JsonArray is { Count: 3 } dArr
            ? dArr.Select(x => Num(x)).ToArray() : [1.0, 1.0, 0.5];
        double zeta = options?["dampingRatio"] is JsonValue ? Num(options["dampingRatio"], 0.05) : 0.05;
        // Any value other than "100-30", including a missing one, selects SRSS.
        bool srss = options?["combination"]?.GetValue<string>() != "100-30";
        // The spectral acceleration at a period: linear between the points, the end values outside them.
        double SpectrumAt(double T)
        {
            // Example: with Ts [0.1, 0.5], Sa [2, 1] and T = 0.3, the result is 2 + (1 −
            // 2)·0.2/0.4 = 1.5.
            if (T <= Ts[0]) return Sa[0];
            for (int i = 1; i < Ts.Length; i++)
                if (T <= Ts[i]) return Sa[i - 1] + (Sa[i] - Sa[i - 1]) * (T - Ts[i - 1]) / (Ts[i] - Ts[i - 1]);
            return Sa[^1];
        }
        // Permanent result and shape.
        var perm = states.FirstOrDefault(s => s.Kind == "F")
            ?? throw new InvalidOperationException("OpenSees returned no permanent-load solution.");
        var permFrame = StateFrame(plan, perm, "Permanent loads", 0, true, true);
        var permValues = Flatten(permFrame);
        int n = permValues.Count;
        // uCount later marks where displacements end and forces begin in the flattened vector.
        int uCount = (permFrame["u"] as JsonArray)!.Count;
        // Zeroed permanent shape, subtracted from each modal frame.
        var zero = new LinearState { Kind = "S" };
        // The zero state carries the same beam and bar keys as the permanent state, so its
        // flattened frame lines up index by index with each modal frame.
        foreach (int key in perm.BeamF.Keys) zero.BeamF[key] = new double[12];
        foreach (int key in perm.BarN.Keys) zero.BarN[key] = 0;
        var zeroed = Flatten(StateFrame(plan, zero, "", 0, true, true));

        var modeStates = states.Where(s => s.Kind == "S").ToDictionary(s => s.Index);
        var freeMass = plan.FreeMass ?? [0, 0, 0];
        // Only positive mode keys with positive eigenvalues are used, in ascending key order
        // because lambda is a SortedDictionary.
        var modeIdx = lambda.Where(kv => kv.Key > 0 && kv.Value > 0).Select(kv => kv.Key).ToList();
        int nm = modeIdx.Count;
        if (nm == 0) throw new InvalidOperationException("No modes found for the spectrum analysis.");
        var w = new double[nm];
        var f = new double[nm];
        var mass = new double[nm][];
        var modeSpec = new double[nm][];    // per mode and direction, times the direction factor
        var modeDisp = new double[nm][];    // per mode and direction, ratio times Sa
        var perFrames = new double[nm][];   // per-mode frames (influence form)
        var shears = new double[nm][];
        var modes = new JsonArray();
        var eff = new double[3];
        for (int k = 0; k < nm; k++)
        {
            int mode = modeIdx[k];
            w[k] = Math.Sqrt(lambda[mode]);
            // The frequency is floored at 1e-9 so that the period stays finite.
            f[k] = Math.Max(w[k] / (2 * Math.PI), 1e-9);
            double T1 = 1.0 / f[k];
            var state = modeStates[mode];
            // The state's Value, cast to int, is the direction slot whose ratio normalises this
            // mode.
            int slot = (int)state.Value;
            double eigenMax = ratio.GetValueOrDefault((mode, slot));
            var modal = Flatten(StateFrame(plan, state, "", 0, true, true));
            perFrames[k] = new double[n];
            // Modes with next to no participating mass (DOFs not connected to the model, no mass
            // there) carry no response: their unit displacement is meaningless.
            bool responds = Math.Abs(eigenMax) * w[k] * w[k] * Math.Abs(eigenMax) * w[k] * w[k] > 1e-14 * Math.Max(1, freeMass.Max());
            if (responds)
                for (int i = 0; i < n && i < modal.Count; i++)
                    perFrames[k][i] = (modal[i] - zeroed[i]) / eigenMax;
            shears[k] = new double[3];
            // The last 6 values per support node are its reaction force and moment; summing the
            // first three over all supports gives the mode's base shear per direction.
            for (int s = 0; s < plan.SupportNodes.Count; s++)
                for (int d = 0; d < 3; d++)
                    shears[k][d] += perFrames[k][(n - 6 * plan.SupportNodes.Count) + 6 * s + d];
            mass[k] = new double[3];
            modeSpec[k] = new double[3];
            modeDisp[k] = new double[3];
            var ratios = new JsonArray();
            for (int d = 0; d < 3; d++)
            {
                double r = responds ? ratio.GetValueOrDefault((mode, d + 1)) : 0;
                mass[k][d] = r * w[k] * w[k];
                // This equals |r·shear|, because the w² factors cancel.
                double eff0 = Math.Abs(mass[k][d] * shears[k][d]) / (w[k] * w[k]);
                eff[d] += eff0; // CQC-independent estimate of the effective mass
                ratios.Add(freeMass[d] > 0 ? eff0 / freeMass[d] : 0);
                // modeDisp holds the ratio times Sa at the mode's period; modeSpec additionally
                // carries the direction factor.
                modeDisp[k][d] = r * SpectrumAt(T1);
                modeSpec[k][d] = modeDisp[k][d] * dirs[d];
            }
            modes.Add(new JsonObject
            {
                ["mode"] = k + 1, ["frequency"] = f[k], ["period"] = T1, ["Sa"] = SpectrumAt(T1),
                ["massRatio"] = ratios
            });
        }

        // Base shears and the modal scale against the target design base shear.
        var target = options?["baseShearTarget"] as JsonArray is { } bArr
            ? bArr.Select(x => Num(x)).ToArray() : Array.Empty<double>();
        var baseShear = new double[3];
        double[] scale = [1, 1, 1];
        // One value per mode (times each mode's factor in the direction) combined by the square root of the sum of squares.
        double SrssOverModes(Func<int, double> value, int dir, double[][] factors) =>
            Math.Sqrt(Enumerable.Range(0, nm).Sum(k => Math.Pow(value(k) * factors[k][dir], 2)));
        // The modal responses (each mode's frame times its factor in the direction) combined by CQC, with the
        // correlation of equal modal damping; scaled, the forces and reactions take the direction's base-shear scale.
        double[] CqcOverModes(int dir, double[][] factors, bool scaled)
        {
            var rho = new double[nm, nm];
            for (int k = 0; k < nm; k++)
                for (int l = 0; l < nm; l++)
                {
                    // Equal modes give r = 1, so rho = 16ζ²/16ζ² = 1. Modes with widely separated
                    // periods tend towards zero correlation.
                    double r = w[l] / w[k];
                    rho[k, l] = 8 * zeta * zeta * (1 + r) * Math.Pow(r, 1.5)
                        / (Math.Pow(1 - r * r, 2) + 4 * zeta * zeta * r * Math.Pow(1 + r, 2));
                }
            // Below this index lie displacements, and with six DOFs per node also rotations. These
            // entries are never scaled; everything after them is scaled.
            int displacements = plan.Ndf == 6 ? 2 * uCount : uCount;
            var result = new double[n];
            for (int i = 0; i < n; i++)
            {
                double sum = 0;
                for (int k = 0; k < nm; k++)
                    for (int l = 0; l < nm; l++)
                        sum += rho[k, l] * perFrames[k][i] * factors[k][dir] * perFrames[l][i] * factors[l][dir];
                // Rounding can leave the double sum slightly negative, which is why it is clamped
                // at zero before the square root.
                result[i] = Math.Sqrt(Math.Max(0, sum)) * (scaled && i >= displacements ? scale[dir] : 1);
            }
            return result;
        }
        // The share of the free mass the modes take in the direction.
        double CumulativeMass(int dir) => freeMass[dir] > 0 ? eff[dir] / freeMass[dir] : 0;

        for (int d = 0; d < 3; d++)
        {
            // The base shear uses modeDisp, so the direction factors do not enter it.
            baseShear[d] = SrssOverModes(k => shears[k][d], d, modeDisp);
            // Scaling only raises the response. For example, a target of 1200 against a base shear
            // of 1000 gives ×1.2, while a base shear of 1500 leaves the scale at 1.
            if (d < target.Length && target[d] > 0 && baseShear[d] > 0 && baseShear[d] < target[d])
                scale[d] = target[d] / baseShear[d];
        }
        var spec = new double[3][];
        for (int d = 0; d < 3; d++)
            spec[d] = dirs[d] != 0 ? CqcOverModes(d, modeSpec, true) : new double[n];
        // Directions combined: SRSS, or 100-30-30.
        var combined = new double[n];
        for (int i = 0; i < n; i++)
        {
            double rx = spec[0][i], ry = spec[1][i], rz = spec[2][i];
            // 100-30-30 takes the largest of the three weighted sums. For rx = 10, ry = 5, rz = 0
            // it gives max(11.5, 8, 4.5) = 11.5, where SRSS would give √125 ≈ 11.18.
            combined[i] = srss ? Math.Sqrt(rx * rx + ry * ry + rz * rz)
                : Math.Max(rx + 0.3 * ry + 0.3 * rz, Math.Max(0.3 * rx + ry + 0.3 * rz, 0.3 * rx + 0.3 * ry + rz));
        }
        var magnitudes = Unflatten(permFrame, combined);
        magnitudes["label"] = $"Seismic response ({(srss ? "CQC, SRSS of directions" : "CQC, 100-30-30")})";
        magnitudes["magnitudes"] = true;
        // A permanent value of exactly zero takes the positive sign.
        var signed = permValues.ToArray();
        for (int i = 0; i < signed.Length && i < combined.Length; i++)
            signed[i] += (signed[i] < 0 ? -1 : 1) * combined[i]; // sign of the permanent response, magnitude of the spectrum
        var envelope = Unflatten(permFrame, signed);
        envelope["label"] = "Permanent + seismic";
        frames.Add(magnitudes);
        frames.Add(envelope);

        // One frame per direction, with the CQC of its modal responses.
        bool designDir = options?["spectrumDesign"] is JsonValue v ? v.GetValue<bool>() : true;
        string[] dirName = ["X", "Y", "Z"];
        for (int d = 0; d < 3; d++)
        {
            if (dirs[d] == 0) continue;
            // Per-direction frames leave out the direction factor but keep the base-shear scale on
            // forces and reactions.
            var frame = Unflatten(permFrame, CqcOverModes(d, modeDisp, true));
            frame["label"] = $"Spectrum {dirName[d]} (CQC{(scale[d] > 1 ? ", scaled ×" + Fmt(scale[d]) : "")})";
            frame["magnitudes"] = true;
            if (designDir) frame["designCase"] = $"Seismic RSA {dirName[d]}";
            frames.Add(frame);
        }

        // The 1e-9 floor keeps the percentages finite when a direction has no free mass.
        log.Add($"Response spectrum: {nm} modes, participating mass {Fmt(100 * eff[0] / Math.Max(freeMass[0], 1e-9))} % (X), " +
            $"{Fmt(100 * eff[1] / Math.Max(freeMass[1], 1e-9))} % (Y), {Fmt(100 * eff[2] / Math.Max(freeMass[2], 1e-9))} % (Z).");
        for (int d = 0; d < 3; d++)
            if (dirs[d] != 0)
            {
                string note = $"Spectrum base shear {dirName[d]}: {Fmt(baseShear[d] / 1000.0)} kN";
                if (d < target.Length && target[d] > 0)
                    note += scale[d] > 1
                        ? $", below the target {Fmt(target[d] / 1000.0)} kN: forces and reactions scaled ×{Fmt(scale[d])}"
                        : $", not below the target {Fmt(target[d] / 1000.0)} kN (no scaling)";
                log.Add(note + ".");
            }
        // Only the X direction is checked against the 90 % mass threshold.
        if (freeMass[0] > 0 && CumulativeMass(0) < 0.9)
            plan.Warnings.Add("Less than 90 % of the mass participates in X: extract more modes " +
                "(ISO 19901-2 / API RP 2EQ, ASCE 7 §12.9.1.1).");
        plan.Warnings.Add("Spectrum frames are magnitudes (CQC): every displacement, member force, " +
            "truss force and reaction is the peak of its own, without sign; the combinations take them with ±.");
        return new JsonObject
        {
            ["spectrum"] = new JsonObject
            {
                ["modes"] = modes,
                ["massRatio"] = new JsonArray(CumulativeMass(0), CumulativeMass(1), CumulativeMass(2)),
                ["combination"] = srss ? "srss" : "100-30",
                ["dampingRatio"] = zeta,
                ["baseShear"] = new JsonArray(baseShear[0], baseShear[1], baseShear[2]),
                ["scale"] = new JsonArray(scale[0], scale[1], scale[2])
            }
        };
    }

    private static JsonNode? MembersOf(JsonObject input)
    {
        // Member options are returned only for frame analyses; for anything else null comes back,
        // and Flag then reads every key as false.
        if (!IsFrameAnalysis(input["analysis"]?.GetValue<string>() ?? "")) return null;
        return input["openSees"]?["members"];
    }

    private static bool Flag(JsonNode? members, string key)
    {
        if (members is null) return false;
        // A missing key reads as false.
        return members[key]?.GetValue<bool>() ?? false;
    }

    /// <summary>Spring from a node to a new anchor node: rigid axially and in rotation, hysteretic in the two transverse directions.</summary>
    private static int WriteShearSpring(StringBuilder sb, Plan plan, int node, double[] p, double[] x, double[] up,
        double k, double length, double vy, double vz)
    {
        // Each call allocates a new material tag and a symmetric backbone. The curve yields at
        // v/k, holds v along a plateau, then drops to res·v. With k = 10000, v = 100, length 2 and
        // P returning 0.004, 0.03 and 0.2, the points are (0.01, 100), (0.018, 100) and (0.078,
        // 20).
        string Mat(double v)
        {
            int mat = plan.NewMaterial();
            double yield = v / k;
            double plateau = P("shearPlateau", 0.004) * length;
            double descent = P("shearDrop", 0.03) * length;
            double res = P("shearResidual", 0.2);
            double pinch = P("shearPinch", 0.5);
            sb.AppendLine($"uniaxialMaterial Hysteretic {mat} {D(v)} {D(yield)} {D(v)} {D(yield + plateau)} {D(res * v)} {D(yield + plateau + descent)} {D(-v)} {D(-yield)} {D(-v)} {D(-yield - plateau)} {D(-res * v)} {D(-yield - plateau - descent)} {D(pinch)} {D(pinch)} {D(P("shearDamageDuctility", 0))} {D(P("shearDamageEnergy", 0))}");
            return mat.ToString(CultureInfo.InvariantCulture);
        }
        // The anchor shares the coordinates p, so the zeroLength element has no length.
        int anchor = plan.NewNode();
        sb.AppendLine($"node {anchor} {D(p[0])} {D(p[1])} {D(p[2])}");
        plan.Positions[anchor] = p;
        // y is up with its component along x removed, then normalised. This requires up not to be
        // parallel to x.
        double[] y = Sub(up, Scale(x, Dot(up, x)));
        y = Scale(y, 1 / Len(y));
        // The rigid material 999998 is written only once per plan, guarded by the flag.
        if (!plan.ImkRigidDefined)
        {
            sb.AppendLine("uniaxialMaterial Elastic 999998 1.0e15");
            plan.ImkRigidDefined = true;
        }
        // z is set to y × x, and the orient vectors passed to OpenSees are x and this z.
        double[] z = Cross(y, x);
        int e = plan.NewElement();
        string matY = Mat(vy);
        string matZ = Mat(vz);
        // Local directions 1 and 4–6 use the rigid material, while 2 and 3 take the hysteretic
        // materials for vy and vz.
        sb.AppendLine($"element zeroLength {e} {node} {anchor} -mat 999998 {matY} {matZ} 999998 999998 999998 -dir 1 2 3 4 5 6 -orient {D(x[0])} {D(x[1])} {D(x[2])} {D(z[0])} {D(z[1])} {D(z[2])}");
        plan.Springs.Add(e);
        return anchor;
    }

    /// <summary>
    /// The negative branch mirrors the three positive points, the same pinch is used for both
    /// factors, and both damage terms are zero.
    /// </summary>
    private static string Backbone(int tag, double m1, double t1, double m2, double t2, double m3, double t3, double pinch)
        => $"uniaxialMaterial Hysteretic {tag} {D(m1)} {D(t1)} {D(m2)} {D(t2)} {D(m3)} {D(t3)} {D(-m1)} {D(-t1)} {D(-m2)} {D(-t2)} {D(-m3)} {D(-t3)} {D(pinch)} {D(pinch)} 0.0 0.0";
}
