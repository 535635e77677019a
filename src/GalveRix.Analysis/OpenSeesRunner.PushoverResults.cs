/*
 * Turns the line-based text a pushover run prints into the JSON result. Each line is split on
 * spaces: its first token picks the record kind and its second is read as an integer, the step for
 * most kinds. The values are gathered into lists and into dictionaries keyed by step, by (element,
 * end) or by wall. After the loop the capacity curve yields the peak, the ultimate point and an
 * equivalent elasto-plastic yield, or the net energy for cyclic runs. The hinge histories are then
 * filtered and ordered, and warnings are added from the flags the stop records set.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    private static JsonObject ParsePushover(string text, Plan plan)
    {
        var po = plan.Pushover;
        var disp = new List<double>();
        var shear = new List<double>();
        // Yield, crush and shear events in file order, each with the step on which it was printed;
        // the step is later turned into a displacement.
        var yields = new List<(int Step, int Element, int End, string Kind)>();
        var phiYields = new Dictionary<(int, int), double>();
        // Keyed by (element, end), each maps step to value; histV holds the second H value and
        // slips the third, both only when the line carries them.
        var hist = new Dictionary<(int, int), SortedDictionary<int, double>>();
        var histV = new Dictionary<(int, int), SortedDictionary<int, double>>();
        var slips = new Dictionary<(int, int), SortedDictionary<int, double>>();
        var slipYields = new Dictionary<(int, int), double>();
        bool stopped = false, shearStop = false;
        string? fallback = null;
        var frameSteps = new List<int>();
        var fU = new Dictionary<int, Dictionary<int, double[]>>();
        var fR = new Dictionary<int, Dictionary<int, double[]>>();
        var fS = new Dictionary<int, Dictionary<int, (double Strain, double Stress)>>();
        var fB = new Dictionary<int, Dictionary<int, double[]>>();
        var wStrain = new Dictionary<int, SortedDictionary<int, (double Max, double Min)>>();
        var wGauge = new Dictionary<int, SortedDictionary<int, (double Value, double Shear)>>();
        var wGaugePeak = new Dictionary<int, (double Max, double Min, double VMax)>();
        var weights = new Dictionary<int, double>();
        foreach (string line in text.Split('\n'))
        {
            // Lines with fewer than two tokens are skipped; every other line needs an integer
            // second token, or int.Parse throws.
            string[] f = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 2) continue;
            int id = int.Parse(f[1], CultureInfo.InvariantCulture);
            switch (f[0])
            {
                // Curve points are appended in file order, so disp[i] and shear[i] are paired by
                // position, not by the step token.
                case "P": disp.Add(double.Parse(f[2], CultureInfo.InvariantCulture));
                          shear.Add(double.Parse(f[3], CultureInfo.InvariantCulture)); break;
                case "C":
                case "Y":
                {
                    // For C and Y lines, f[2] and f[3] are the element and the end; a Y line may
                    // add the yield curvature in f[4] and the yield slip in f[5], and a later Y
                    // line for the same end overwrites both.
                    yields.Add((id, int.Parse(f[2]), int.Parse(f[3]), f[0] == "Y" ? "yield" : "crush"));
                    if (f[0] == "Y" && f.Length > 4)
                        phiYields[(int.Parse(f[2]), int.Parse(f[3]))] =
                            double.Parse(f[4], CultureInfo.InvariantCulture);
                    if (f[0] == "Y" && f.Length > 5)
                        slipYields[(int.Parse(f[2]), int.Parse(f[3]))] =
                            double.Parse(f[5], CultureInfo.InvariantCulture);
                    break;
                }
                case "V":
                {
                    yields.Add((id, int.Parse(f[2]), int.Parse(f[3]), "shear"));
                    break;
                }
                case "H":
                {
                    var key = (int.Parse(f[2]), int.Parse(f[3]));
                    // A repeated H line for the same end and step keeps only the last value.
                    if (!hist.TryGetValue(key, out SortedDictionary<int, double>? hp)) hist[key] = hp = new();
                    hp[id] = double.Parse(f[4], CultureInfo.InvariantCulture);
                    if (f.Length > 5)
                    {
                        if (!histV.TryGetValue(key, out SortedDictionary<int, double>? hp2)) histV[key] = hp2 = new();
                        hp2[id] = double.Parse(f[5], CultureInfo.InvariantCulture);
                    }
                    if (f.Length > 6)
                    {
                        if (!slips.TryGetValue(key, out SortedDictionary<int, double>? sp)) slips[key] = sp = new();
                        sp[id] = double.Parse(f[6], CultureInfo.InvariantCulture);
                    }
                    break;
                }
                case "STOP": stopped = true; break;
                // f[2] is the lateral load and f[3] the reactions, each divided by 1000 for the kN
                // in the message; a line with fewer than four tokens leaves fallback null.
                case "NEQ": if (f.Length >= 4) fallback = $"step {id}, the solution a fall-back accepted, has {ParseD(f[3]) / 1000d:0} kN of reactions against {ParseD(f[2]) / 1000d:0} kN of lateral load"; break;
                case "SHEAR": shearStop = true; break;
                case "WS": ReadWallStrain(f, wStrain); break;
                case "WG": ReadWallGauge(f, wGauge); break;
                case "WGX": ReadWallGaugePeak(f, wGaugePeak); break;
                case "W": weights[id] = double.Parse(f[2], CultureInfo.InvariantCulture); break;
                case "F": frameSteps.Add(id); break;
                // Per step, the integer in f[2] keys the numbers read from f[3] onward; a repeat
                // of the same key replaces the earlier array.
                case "U": StepSlot(fU, id)[int.Parse(f[2])] = Numbers(f, 3); break;
                case "R": StepSlot(fR, id)[int.Parse(f[2])] = Numbers(f, 3); break;
                case "B": StepSlot(fB, id)[int.Parse(f[2])] = Numbers(f, 3); break;
                case "S":
                    StepSlot(fS, id)[int.Parse(f[2])] = (
                        double.Parse(f[3], CultureInfo.InvariantCulture),
                        double.Parse(f[4], CultureInfo.InvariantCulture));
                    break;
            }
        }
        // Two points are the minimum, because the initial stiffness below reads disp[1] and
        // shear[1].
        if (disp.Count < 2)
            throw new InvalidOperationException(
                "OpenSees returned no pushover steps (the first step did not converge).");
        // Frame 0 is the gravity state at zero displacement; a frame step past the curve is
        // clamped to the last point, so its drift label does not index out of range.
        var frames = BuildFrames(plan, frameSteps, fU, fR, fS, fB, k => k == 0 ? "Gravity loads" :
            $"Step {k} · drift {100.0 * disp[Math.Min(k, disp.Count - 1)] / po.Height:0.00} %",
            k => k == 0 ? 0.0 : disp[Math.Min(k, disp.Count - 1)]);
        int iPeak = 0;
        // The peak is the point of largest absolute shear, and the first such point wins on ties.
        for (int i = 1; i < shear.Count; i++) if (Math.Abs(shear[i]) > Math.Abs(shear[iPeak])) iPeak = i;
        var pk = new JsonObject { ["shear"] = Sig(shear[iPeak]), ["displacement"] = Sig(disp[iPeak]) };
        // The capacity: a drop below a share of the peak, or a shear-failure stop.
        int iEnd = shear.Count - 1; bool reached = shearStop;
        // Example: with a peak of 500 kN and a share of 0.8, the first later point at or below 400
        // kN becomes iEnd; with no such drop the last point is used and reached stays false unless
        // a shear stop set it.
        for (int i = iPeak + 1; !shearStop && i < shear.Count; i++)
            if (shear[i] <= P("pushUltimate", 0.8) * shear[iPeak]) { iEnd = i; reached = true; break; }
        var r = new JsonObject
        {
            ["direction"] = po.Dof == 1 ? "X" : "Y",
            ["controlNode"] = po.ControlNode,
            ["height"] = po.Height,
            ["pattern"] = po.Pattern,
            ["displacement"] = new JsonArray(disp.Select(x => (JsonNode?)Sig(x)).ToArray()),
            ["baseShear"] = new JsonArray(shear.Select(x => (JsonNode?)Sig(x)).ToArray()),
            ["peak"] = pk,
            ["stopped"] = stopped,
            // The weights read back per node, ordered by node id.
            ["weights"] = new JsonArray(weights.OrderBy(kv => kv.Key).Select(kv =>
                (JsonNode?)new JsonObject { ["node"] = kv.Key, ["w"] = kv.Value }).ToArray()),
        };
        // The shake vector is only added when ShakeS is non-zero.
        if (po.ShakeS != 0)
            r["shake"] = ShakeVector(po);
        if (po.Cyclic)
        {
            var en = 0.0;
            // This is a trapezoidal sum over every segment: segments that move back along the
            // displacement subtract, so the result is the net area of the loops.
            for (int i = 1; i < shear.Count; i++) en += 0.5 * (shear[i] + shear[i - 1]) * (disp[i] - disp[i - 1]);
            r["cyclic"] = true;
            r["energy"] = en;
        }
        else
        {
            // Yield and ultimate, by the elasto-plastic equivalence: the area
            // under the curve (energy absorbed) decides the yield strength of
            // an elastic branch at the initial stiffness.
            var area = 0.0;
            for (int i = 1; i <= iEnd; i++) area += 0.5 * (shear[i] + shear[i - 1]) * (disp[i] - disp[i - 1]);
            // Initial stiffness comes from the first step alone; if the first displacement is not
            // positive, ke is zero and no yield or ultimate point is written.
            double ke = disp[1] > 0 ? shear[1] / disp[1] : 0;
            double dmax = disp[iEnd];
            // Equating the area to an elasto-plastic curve, area = qy·dmax − qy²/(2ke), gives a
            // quadratic in qy whose smaller root is kept; a negative discriminant leaves yield and
            // ultimate out.
            if (ke > 0 && dmax > 0 && dmax * dmax - 2.0 * area / ke >= 0)
            {
                // Example: ke = 100, dmax = 0.1 and area 0.375 give qy = 100·(0.1 − √(0.01 −
                // 0.0075)) = 5, dy = 0.05 and a ductility of 2.
                double qy = ke * (dmax - Math.Sqrt(dmax * dmax - 2.0 * area / ke));
                double dy = qy / ke;
                r["yield"]   = new JsonObject { ["displacement"] = dy, ["shear"] = qy };
                r["ultimate"] = new JsonObject
                {
                    ["displacement"] = Sig(dmax), ["ductility"] = dy > 0 ? dmax / dy : 0,
                    ["reached"] = reached, ["reason"] = shearStop ? "shear" : reached ? "strength" : "end",
                };
            }
        }
        var evs = new JsonArray();
        // An event whose step lies past the curve takes the last displacement.
        foreach (var (st, e, end, kind) in yields)
            evs.Add(new JsonObject { ["step"] = st,
                ["displacement"] = Sig(disp[Math.Min(st, disp.Count - 1)]),
                ["element"] = e, ["end"] = end, ["kind"] = kind });
        r["events"] = evs;
        // The hinges: each member end's history along the push, for the ends
        // the plan lists (all when it lists none), ordered.
        var hinges = new JsonArray();
        foreach (var kv in hist
            .Where(kv => plan.HingeEnds?.Contains(kv.Key) ?? true)
            .OrderBy(kv => kv.Key.Item1).ThenBy(kv => kv.Key.Item2))
        {
            var (e, end) = kv.Key;
            // phiY and slipY are null when no Y line gave them, and slip is null unless some
            // sampled slip is positive; v is empty when no H line had a fifth value, so the arrays
            // can differ in length.
            var h = new JsonObject
            {
                ["element"] = e, ["end"] = end,
                ["phiY"] = phiYields.TryGetValue((e, end), out double py) ? (JsonNode?)py : null,
                ["phi"] = new JsonArray(kv.Value.OrderBy(x => x.Key).Select(
                    x => (JsonNode?)Sig(x.Value)).ToArray()),
                ["v"] = new JsonArray((histV.GetValueOrDefault((e, end)) ?? new())
                    .OrderBy(x => x.Key).Select(x => (JsonNode?)Sig(x.Value)).ToArray()),
                ["slip"] = slips.TryGetValue((e, end), out SortedDictionary<int, double>? slipP) &&
                    slipP.Values.Any(v => v > 0) ? new JsonArray(slipP.OrderBy(x => x.Key)
                        .Select(x => (JsonNode?)Sig(x.Value)).ToArray()) : null,
                ["slipY"] = slipYields.TryGetValue((e, end), out double slipY)
                    ? (JsonNode?)slipY : null,
            };
            hinges.Add(h);
        }
        r["hinges"] = hinges;
        // Wall strain and gauge blocks are added only when their records appeared, so the keys may
        // be absent.
        if (wStrain.Count > 0)
        {
            r["walls"] = WallResults(wStrain);
        }
        if (wGauge.Count > 0 || wGaugePeak.Count > 0)
        {
            r["wallGauges"] = WallGaugeResults(wGauge, wGaugePeak);
        }
        var warn = new JsonArray();
        foreach (string w in plan.Warnings) warn.Add(w);
        // Step-0 yields were printed under gravity before any push; they are counted once per
        // element, however many of its ends yield.
        int early = yields.Where(e => e.Step == 0 && e.Kind == "yield")
            .Select(e => e.Element).Distinct().Count();
        if (early > 0)
            warn.Add($"{early} member{(early == 1 ? "" : "s")} already yield under the gravity loads alone: " +
                "their reinforcement is not enough for them (design the beams and columns first, " +
                "or check the load combination of the study).");
        if (shearStop)
            warn.Add("The push was stopped by the shear check: a member end shear reached its ACI capacity Vc + Vs (stop at shear failure is on). Beyond it the response is not credible.");
        if (stopped)
            warn.Add($"The push stopped at {100.0 * disp[disp.Count - 1] / po.Height:0.00} % drift: the analysis did not converge (the frame has probably reached its capacity).");
        // fallback is set only by an NEQ line with at least four tokens.
        if (fallback != null)
            warn.Add("The push stopped out of equilibrium (" + fallback + ") and one more solve did not restore it: the curve ends at the step before, the last in equilibrium.");
        // The curve object sits under framePushover, beside the frames, the plan's output node ids
        // and the warnings.
        return new JsonObject
        {
            ["ok"] = true,
            ["analysis"] = plan.Analysis,
            ["nodeIds"] = new JsonArray(plan.OutputNodeIds.Select(n => (JsonNode?)n).ToArray()),
            ["frames"] = frames,
            ["framePushover"] = r,
            ["warnings"] = warn,
        };
    }
}
