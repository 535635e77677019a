using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>The end of the time-history script: writes the peaks of the roof and base shear, the storeys' peak drifts, the
    /// hinges' peaks and the wall gauges' peaks, then copies the recorders' files into the results.</summary>
    internal static void AppendTimeHistoryOutput(System.Text.StringBuilder sb) {
        // Both directions are written apart: the peaks of a bidirectional shaking are not the envelope of its components' peaks.
        sb.AppendLine(
            "puts $fh \"PK $pkU $pkUt $pkV $pkVt $pkU2 $pkU2t $pkV2 $pkV2t\"\r\n" +
            "for {set i 1} {$i <= $nlev} {incr i} {\r\n" +
            "  puts $fh \"ST $i $dmax($i,$dof) $dtime($i,$dof) $dcur($i,$dof)\"\r\n" +
            "  puts $fh \"ST2 $i $dmax($i,$dof2) $dtime($i,$dof2) $dcur($i,$dof2)\"\r\n" +
            "}\r\n" +
            "foreach id $fibEl { foreach pe $hingeEnds($id) { lassign $pe sec end; if {[info exists phiMax($id,$end)]} { puts $fh \"HM $id $end $phiMax($id,$end) $vMax($id,$end)\" } } }\r\n" +
            // The wall gauges' peaks are written before the recorders are removed.
            "if {[llength [info procs fea_wg_peaks]]} { fea_wg_peaks }\r\n" +
            "remove recorders\r\n" +
            "foreach {tag name} {FA floors.out EU envU.out EB envB.out} {\r\n" +
            "  if {[file exists $name]} {\r\n" +
            "    set rf [open $name r]\r\n" +
            "    while {[gets $rf line] >= 0} { if {[string trim $line] ne \"\"} { puts $fh \"$tag $line\" } }\r\n" +
            "    close $rf\r\n" +
            "  }\r\n" +
            "}");
    }

    /// <summary>
    /// The elastic pseudo-acceleration response spectrum of a ground motion at the given periods: the exact step-by-step
    /// response of a unit mass from rest to a record linear between its samples, with two components the peak of their
    /// vector sum; a zero period gives the peak ground acceleration. The spectrum is in the units of the accelerations.
    /// </summary>
    public static double[] ResponseSpectrum(
        double dt, double[] a1, double[]? a2, double[] periods, double xi = 0.05)
    {
        // Past the end of a shorter series the ground is taken as 0, so the step loop can run to
        // the longer record's length.
        double At(double[] series, int step) => step < series.Length ? series[step] : 0.0;
        var sa = new double[periods.Length];
        for (var pi = 0; pi < periods.Length; pi++)
        {
            var t = periods[pi];
            // Zero, negative and NaN periods all land here and give the peak ground acceleration
            // (the vector magnitude when there are two components).
            if (!(t > 0.0))
            {
                var peak = 0.0;
                for (var s = 0; s < a1.Length; s++)
                    peak = Math.Max(peak, a2 == null
                        ? Math.Abs(a1[s])
                        : Math.Sqrt(a1[s] * a1[s] + (s < a2.Length ? a2[s] * a2[s] : 0.0)));
                sa[pi] = peak;
                continue;
            }
            // Requires xi < 1: the damped frequency takes the square root of 1 − xi². For example,
            // t = 0.5 s gives w = 4π ≈ 12.57 rad/s and, with xi = 0.05, wd ≈ 12.55 rad/s.
            double w = 2.0 * Math.PI / t, wd = w * Math.Sqrt(1.0 - xi * xi), e = Math.Exp(-xi * w * dt);
            double sn = Math.Sin(wd * dt), cs = Math.Cos(wd * dt), zd = xi / Math.Sqrt(1.0 - xi * xi), k = w * w;
            // These are the coefficients of the exact recurrence for a load linear over one step.
            // a11, a12, a21 and a22 give the new displacement, and a31, a32, a41 and a42 the new
            // velocity, from the old displacement, the old velocity and the step's two ground
            // samples. They hold only for a constant dt, so they are built once per period.
            double a11 = e * (zd * sn + cs), a12 = e * sn / wd;
            double a21 = 1.0 / k * (2.0 * xi / (w * dt) + e * (((1 - 2 * xi * xi) / (wd * dt) - zd) * sn - (1 + 2 * xi / (w * dt)) * cs));
            double a22 = 1.0 / k * (1 - 2 * xi / (w * dt) + e * ((2 * xi * xi - 1) / (wd * dt) * sn + 2 * xi / (w * dt) * cs));
            double a31 = -e * (w / (t > 0 ? Math.Sqrt(1.0 - xi * xi) : 1.0)) * sn, a32 = e * (cs - zd * sn);
            double a41 = 1.0 / k * (-1 / dt + e * ((w / Math.Sqrt(1.0 - xi * xi) + xi / dt / Math.Sqrt(1.0 - xi * xi)) * sn + cs / dt));
            double a42 = 1.0 / (k * dt) * (1 - e * (zd * sn + cs));
            // p and q are the first component's displacement and velocity, and vv and ww the
            // second's; both start at rest. peakSa holds a peak displacement until it is scaled
            // below.
            double p = 0, q = 0, vv = 0, ww = 0, peakSa = 0;
            var nsteps = Math.Max(a1.Length, a2?.Length ?? 0);
            // Each step spans samples i and i + 1, so n samples give n − 1 steps. A single sample
            // gives no step and a spectral value of 0.
            for (var i = 0; i + 1 < nsteps; i++)
            {
                // For a unit mass, the load is minus the ground acceleration.
                double b10 = -At(a1, i), b11 = -At(a1, i + 1);
                double pp = a11 * p + a12 * q + a21 * b10 + a22 * b11;
                double qq = a31 * p + a32 * q + a41 * b10 + a42 * b11;
                p = pp; q = qq;
                double rm;
                if (a2 != null)
                {
                    double b20 = -At(a2, i), b21 = -At(a2, i + 1);
                    double vn = a11 * vv + a12 * ww + a21 * b20 + a22 * b21;
                    double wn = a31 * vv + a32 * ww + a41 * b20 + a42 * b21;
                    // The peak is taken of the resultant displacement at each step, not of each
                    // component on its own.
                    vv = vn; ww = wn; rm = Math.Sqrt(p * p + vv * vv);
                }
                else rm = Math.Abs(p);
                if (rm > peakSa) peakSa = rm;
            }
            // Pseudo-acceleration = ω² × peak displacement. For example, t = 1 s gives k ≈ 39.48,
            // and a peak of 0.01 gives Sa ≈ 0.395.
            sa[pi] = k * peakSa;
        }
        return sa;
    }

    /// <summary>Resamples a series (t, y) at the constant time step dt, by linear interpolation.</summary>
    private static double[] Resample(List<double> t, List<double> y, double dt)
    {
        if (t.Count == 0) return Array.Empty<double>();
        // This counts the samples from 0 through the last time inclusive. The 1e-9 keeps a last
        // time that lies a rounding error below a whole multiple of dt from losing its sample. For
        // example, a last time of 10.0 with dt = 0.01 gives 1001 samples.
        int n = (int)Math.Floor(t[^1] / dt + 1e-9) + 1;
        var r = new double[n];
        // j only moves forward, so the input times must be ascending; this makes the resampling
        // one pass.
        var j = 0;
        for (var i = 0; i < n; i++)
        {
            double ti = i * dt;
            while (j + 1 < t.Count && t[j + 1] < ti) j++;
            // Past the last input sample, the last value is held.
            if (j + 1 >= t.Count) r[i] = y[^1];
            else
            {
                double h = t[j + 1] - t[j];
                // A zero-length interval (a repeated time) takes the later value instead of
                // dividing by zero. The clamp keeps times before t[0] from extrapolating.
                r[i] = h > 0 ? y[j] + (y[j + 1] - y[j]) * Math.Clamp((ti - t[j]) / h, 0.0, 1.0) : y[j + 1];
            }
        }
        return r;
    }

    /// <summary>A ground acceleration component at the time t, interpolated between its samples; 0 outside the record.</summary>
    private static double GroundAt(double[]? a, double dt, double t)
    {
        if (a == null || a.Length == 0) return 0.0;
        // p is the position in samples. For example, dt = 0.01 and t = 0.025 give i = 2 and
        // halfway to sample 3.
        double p = t / dt;
        var i = (int)Math.Floor(p);
        if (i < 0 || i >= a.Length) return 0.0;
        // The last sample has no successor to interpolate toward, so it is returned as it is.
        return i + 1 >= a.Length ? a[i] : a[i] + (a[i + 1] - a[i]) * (p - i);
    }

    /// <summary>
    /// The floors' results: each floor's absolute acceleration along and across the shaking (in g), resampled at the record's
    /// time step, its peaks and its elastic response spectra.
    /// </summary>
    private static JsonArray FloorResults(
        TimeHistoryPlan th, List<double[]> rows, PushoverPlan po, double[] periods)
    {
        // (c, s) rotate the model's two horizontal axes into along and across the shaking.
        int dof = po.Dof; double c = po.ShakeC, s = po.ShakeS;
        var arr = new JsonArray();
        if (rows.Count == 0 || th.Floors.Count == 0) return arr;
        // Column 0 is the time. Each distinct node gets the next pair of columns, 1 + 2i and 2 +
        // 2i, so a node shared by two floors is read once. This layout must match the node order
        // of the floor recorder's rows.
        var col = th.Floors.SelectMany(f => f.Nodes).Distinct().Select((n, i) => (n, i))
                           .ToDictionary(x => x.n, x => 1 + 2 * x.i);
        // The leading 0 pairs with the at-rest sample that starts each floor's series.
        var t = new List<double> { 0.0 };
        t.AddRange(rows.Select(r => r[0]));
        JsonArray Arr(double[] values) => new(values.Select(v => (JsonNode)Sig(v)).ToArray());
        for (var k = 0; k < th.Floors.Count; k++)
        {
            var (z, nodes, mass) = th.Floors[k];
            // The floor's mass must be nonzero: it divides the weighted sums below.
            double total = mass.Sum();
            var ax = new List<double> { 0.0 };     // the run starts at rest
            var ay = new List<double> { 0.0 };
            foreach (var r in rows)
            {
                // The floor's mass-weighted acceleration along and across the shaking; made absolute with the ground's components.
                var sum = 0.0; var sumn = 0.0;
                for (var q = 0; q < nodes.Length; q++)
                {
                    var coli = col[nodes[q]];
                    // A row too short for this node leaves the node out of the sums, while its
                    // mass still stays in the total.
                    if (coli + 1 < r.Length) { sum += mass[q] * r[coli]; sumn += mass[q] * r[coli + 1]; }
                }
                // With dof 1 the first column of each pair is the push axis; otherwise the two
                // columns swap roles.
                double aDof = (dof == 1 ? sum : sumn) / total, aDof2 = (dof == 1 ? sumn : sum) / total;
                // Absolute rows already include the ground. Relative rows get the ground
                // components at the row's time. Absolute can be switched on while the echo is
                // parsed.
                double gc = th.Absolute ? 0.0 : GroundAt(th.Accel, th.Dt, r[0]);
                double gn = th.Absolute ? 0.0 : GroundAt(th.Accel2, th.Dt, r[0]);
                ax.Add((c * aDof + s * aDof2 + gc) / StandardGravity);
                ay.Add((c * aDof2 - s * aDof + gn) / StandardGravity);
            }
            // The spectrum recurrence needs a constant step, so the series go onto the record's dt
            // first.
            var au = Resample(t, ax, th.Dt);
            var av = Resample(t, ay, th.Dt);
            var entry = new JsonObject
            {
                ["index"] = k + 1,
                ["z"] = z,
                ["nodes"] = new JsonArray(nodes.Select(nd => (JsonNode)nd).ToArray()),
                ["pfa"] = new JsonArray(
                    au.Length == 0 ? 0.0 : au.Max(Math.Abs), av.Length == 0 ? 0.0 : av.Max(Math.Abs)),
                ["sa"] = new JsonArray(
                    Arr(ResponseSpectrum(th.Dt, au, null, periods, th.FloorDamping)),
                    Arr(ResponseSpectrum(th.Dt, av, null, periods, th.FloorDamping))),
            };
            // A summary-only run keeps the peaks and spectra but drops the series themselves.
            if (!th.SummaryOnly)
                entry["accel"] = new JsonArray(Arr(au), Arr(av));
            arr.Add(entry);
        }
        return arr;
    }

    /// <summary>
    /// The modes' results: each mode's period and its effective mass along and across the shaking as shares of the total mass.
    /// </summary>
    private static JsonArray ModeResults(
        List<(int Mode, double Omega, double EffectiveMass, double EffectiveMass2)> modes, double totalMass)
    {
        var arr = new JsonArray();
        foreach (var m in modes)
            arr.Add(new JsonObject
            {
                ["mode"] = m.Mode,
                ["period"] = m.Omega > 0 ? 2.0 * Math.PI / m.Omega : 0.0,
                ["effectiveMass"] = totalMass > 0 ? m.EffectiveMass / totalMass : 0.0,
                ["effectiveMass2"] = totalMass > 0 ? m.EffectiveMass2 / totalMass : 0.0,
            });
        return arr;
    }

    /// <summary>
    /// Any '\r' left at a line's end is removed by the parser's Trim.
    /// </summary>
    private static JsonObject ParseTimeHistory(string text, Plan plan)
        => ParseTimeHistory(text.Split('\n'), plan);
}
