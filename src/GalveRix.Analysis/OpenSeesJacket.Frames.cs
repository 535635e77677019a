/*
 * Builds JSON for a finished push-over direction run and turns its recorded steps into
 * displaced-shape frames. DirectionJson looks up each step's load factor through a
 * step-to-position map and passes it to Events. It takes the largest factor as "rsr", projects
 * reference displacements onto the push direction and adds per-pile axial and lateral series.
 * PushoverFrames adds labels and times and hands the run to Frames, which writes node motions in
 * m.NodeIds order and reduces each original member to one stress, strain and end-force record.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static GalveRix.Analysis.OpenSeesRunner;

namespace GalveRix.Analysis;

/// <summary>
/// Jacket results: turns finished push-over direction runs into result JSON, and the recorded steps of
/// either study into displaced-shape frames.
/// </summary>
public static partial class OpenSeesJacket
{
    static JsonObject DirectionJson(DirectionRun r, JModel m)
    {
        // Maps each step number to its position in Steps, so r.Lambda[i] is that step's load
        // factor; ToDictionary throws on a repeated step number.
        var idx = r.Steps.Select((s, i) => (s, i)).ToDictionary(x => x.s, x => x.i);
        var (events, members) = Events(r.Steps,
            s => idx.TryGetValue(s, out var i) ? r.Lambda[i] : 0, _ => 0, r.State, r.Watch, m, false);
        // MaxBy keeps the first of equal maxima and throws when Lambda is empty.
        var peak = r.Lambda.Select((l, i) => (l, i)).MaxBy(x => x.l);
        // Dot product with the push direction, e.g. u = (0.1, 0.2, 0) and Dir = (1, 0, 0) give
        // 0.1.
        var disp = r.Ref.Select(u => u[0] * r.Dir[0] + u[1] * r.Dir[1] + u[2] * r.Dir[2]).ToList();

        // Per-pile time series.
        var pileArr = new JsonArray();
        // Piles without springs get no series.
        foreach (var p in m.Piles.Where(pl => pl.Springs.Count > 0))
        {
            var axArr = new JsonArray();
            var latArr = new JsonArray();
            foreach (var s in r.Steps)
            {
                // Axial force is component 0 of the head element's state; it is 0 when the step or
                // element was not recorded.
                axArr.Add(r.State.TryGetValue(s, out var st) && st.TryGetValue(p.HeadElement, out var sf)
                    ? Sig(sf[0]) : 0);
                // Head-node excursion transverse to the pile axis.
                if (r.Watch.TryGetValue(s, out var wt) && wt.TryGetValue(p.HeadNode, out var u))
                {
                    var along = Dot(new[] { u[0], u[1], u[2] }, p.Up);
                    // For a unit Up, this is the length of u with its along-axis part removed: u =
                    // (3, 4, 0) and Up = (0, 0, 1) give 5. Math.Max stops rounding from taking a
                    // negative root.
                    latArr.Add(Sig(Math.Sqrt(Math.Max(0, u[0] * u[0] + u[1] * u[1] + u[2] * u[2] - along * along))));
                }
                else latArr.Add(0);
            }
            pileArr.Add(new JsonObject
            {
                ["curve"] = p.Curve, ["axial"] = axArr, ["lateral"] = latArr,
                ["capacityCompression"] = p.CapC, ["capacityTension"] = p.CapT, ["D"] = p.D,
            });
        }

        // Any reason other than "target" counts as collapse. Base shear scales EnvShear by each
        // factor, e.g. λ = 1.5 and 2000 give 3000.
        return new JsonObject
        {
            ["heading"] = r.Heading,
            ["rsr"] = Sig(peak.l),
            ["peakStep"] = r.Steps[peak.i],
            ["reason"] = r.Reason,
            ["collapsed"] = r.Reason != "target",
            ["environmentalShear"] = r.EnvShear,
            ["lambda"] = new JsonArray(r.Lambda.Select(x => (JsonNode)Sig(x)).ToArray()),
            ["displacement"] = new JsonArray(disp.Select(x => (JsonNode)Sig(x)).ToArray()),
            ["baseShear"] = new JsonArray(r.Lambda.Select(x => (JsonNode)Sig(x * r.EnvShear)).ToArray()),
            ["events"] = events,
            ["members"] = members,
            ["piles"] = pileArr,
        };
    }

    /// <summary>Turns a finished DirectionRun into displaced-shape frames, one per recorded
    /// node step, labelled by heading and load factor.</summary>
    static JsonArray PushoverFrames(DirectionRun r, JModel m)
    {
        var idx = r.Steps.Select((s, i) => (s, i)).ToDictionary(x => x.s, x => x.i);
        return Frames(r.Nodes.Keys.OrderBy(x => x).ToList(), r.Nodes, r.State, m,
            s => $"Heading {r.Heading:0.#}° · λ = {(idx.TryGetValue(s, out var i) ? r.Lambda[i] : 0):0.00}",
            s => idx.TryGetValue(s, out var i) ? r.Lambda[i] : 0);
    }

    static JsonArray Frames(List<int> steps, Dictionary<int, Dictionary<int, double[]>> nodes,
        Dictionary<int, Dictionary<int, double[]>> state, JModel m,
        Func<int, string> label, Func<int, double> time)
    {
        var arr = new JsonArray();
        // One output entry per original member, in Orig order.
        var byOrig = m.Elems.GroupBy(e => e.Orig).OrderBy(g => g.Key).ToList();
        foreach (var s in steps)
        {
            var du = nodes[s];
            var u = new JsonArray(); var rr = new JsonArray();
            foreach (var id in m.NodeIds)
            {
                // Nodes missing from a step get zeros, keeping three values per node id in both
                // arrays.
                var d = du.GetValueOrDefault(id) ?? new double[6];
                for (int k = 0; k < 3; k++) u.Add(Sig(d[k]));
                for (int k = 3; k < 6; k++) rr.Add(Sig(d[k]));
            }
            var fs = state.GetValueOrDefault(s) ?? new();
            var elOrig = new JsonArray(); var vm = new JsonArray(); var s1 = new JsonArray(); var s3 = new JsonArray(); var ev = new JsonArray();
            var beams = new JsonArray();
            foreach (var g in byOrig)
            {
                var els = g.ToList();
                var first = els[0];
                var forces = els.Select(e => fs.GetValueOrDefault(e.Id)).ToList();
                // Trusses and members with any unrecorded sub-element get zero placeholders so
                // that all per-element arrays stay aligned.
                if (forces.Any(x => x == null) || first.Kind == "truss")
                {
                    elOrig.Add(g.Key); vm.Add(0.0); s1.Add(0.0); s3.Add(0.0); ev.Add(0.0);
                    continue;
                }
                var axial = forces[0][0];
                double strain, stress;
                var yieldStrain = first.Fy / first.Mat.E;
                if (first.Kind == "fiber" || first.Kind == "pile")
                {
                    strain = forces.Max(x => x[5]);
                    // Bilinear law with 1% hardening: E = 200000 and Fy = 350 give a yield strain
                    // of 0.00175, so strain 0.00275 maps to 352.
                    stress = strain <= yieldStrain ? first.Mat.E * strain : first.Fy + 0.01 * first.Mat.E * (strain - yieldStrain);
                }
                else
                {
                    var A = Math.Max(first.Prof.A, 1e-12);
                    var Sy = first.Prof.Iy / Math.Max(first.Prof.Cz, 1e-9);
                    var Sz = first.Prof.Iz / Math.Max(first.Prof.Cy, 1e-9);
                    // Worst sub-element of axial force over area plus the larger end moment over
                    // each section modulus; the floors avoid division by zero.
                    stress = forces.Max(x => Math.Abs(x[0]) / A + Math.Max(Math.Abs(x[1]), Math.Abs(x[3])) / Math.Max(Sy, 1e-12) + Math.Max(Math.Abs(x[2]), Math.Abs(x[4])) / Math.Max(Sz, 1e-12));
                    strain = stress / first.Mat.E;
                }
                elOrig.Add(g.Key);
                vm.Add(Sig(stress));
                // Only the first sub-element's axial force sets s1 and s3; tension goes to s1 and
                // compression to s3.
                s1.Add(Sig(axial > 0 ? axial / first.Prof.A : 0));
                s3.Add(Sig(axial < 0 ? axial / first.Prof.A : 0));
                ev.Add(Sig(strain));
                var fi = forces[0];
                var fj = forces[forces.Count - 1];
                beams.Add(new JsonObject
                {
                    ["id"] = g.Key,
                    ["f"] = new JsonArray(new[] { fi[0], 0, 0, 0, -fi[1], -fi[2], fj[0], 0, 0, 0, fj[3], fj[4] }.Select(x => (JsonNode)Sig(x)).ToArray()),
                });
            }
            arr.Add(new JsonObject
            {
                ["label"] = label(s), ["time"] = time(s), ["step"] = s, ["u"] = u, ["r"] = rr,
                ["elements"] = new JsonObject { ["id"] = elOrig, ["vm"] = vm, ["s1"] = s1, ["s3"] = s3, ["ev"] = ev, ["beams"] = beams, ["bars"] = new JsonArray() },
                ["reactions"] = new JsonArray(),
            });
        }
        return arr;
    }
}
