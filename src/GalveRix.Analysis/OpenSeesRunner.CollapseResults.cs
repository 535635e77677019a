/*
 * Reads the line-based text that the OpenSees collapse run prints and builds the JSON result the
 * viewer plays. Each line starts with a tag, and the tag picks which collection it fills: the drop
 * history, events, hinge rotations and shears, modes, and per-step node and element data. These
 * collections then feed BuildFrames for the frame sets, a peak search, the hinge and event arrays,
 * and one scenario entry. The entry gets dynamic-only or pushdown-only fields and plain-language
 * notes. StepSlot groups the per-step data by step number, then by node or element id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    // ---- the collapse results ----------------------------------------------------------

    /// <summary>
    /// Turns the results of the collapse analysis into what the viewer plays: one frame set
    /// per pushdown step it recorded, each with its own moments, and the timeline between them.
    /// </summary>
    private static JsonObject ParseCollapse(string text, Plan plan)
    {
        double Dbl(string s) => double.Parse(s, CultureInfo.InvariantCulture);
        int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
        // Clamps the step to the last recorded index, so a step past the end of a series reads its
        // final value. For example, with four entries, step 7 reads v[3]. The lists are indexed by
        // step number, so they only line up when P lines arrive once per step, in step order.
        double At(List<double> v, int step) => v[Math.Min(step, v.Count - 1)];

        var dynamic = plan.Collapse.Procedure == "dynamic";
        // Each series is seeded with step 0, the intact frame under gravity: no time or drop, and
        // a factor of 1. P lines for step 0 or below are skipped so this seed is not added twice.
        var x = new List<double> { 0 };
        var disp = new List<double> { 0 };
        var factor = new List<double> { 1 };                 // pushdown load factor / gravity multiplier
        var events = new List<(int step, int element, int end, string kind)>();
        var yieldPhi = new Dictionary<(int Element, int End), double>();
        var phi = new Dictionary<(int, int), SortedDictionary<int, double>>();
        var vShear = new Dictionary<(int, int), SortedDictionary<int, double>>();
        var hingePeak = new Dictionary<(int, int), (double Phi, double V)>();
        var modes = new List<(int n, double omega, double mass, double area)>();
        var columns = new JsonArray();
        var verticalMode = Array.Empty<double>();
        int omegaStep = -1, stopStep = -1, collapseStep = -1, removed = -1;
        double areaLoad = 0;
        var steps = new List<int>();
        var dispBy = new Dictionary<int, Dictionary<int, double[]>>();
        var reactionBy = new Dictionary<int, Dictionary<int, double[]>>();
        var strainBy = new Dictionary<int, Dictionary<int, (double Strain, double Stress)>>();
        var forceBy = new Dictionary<int, Dictionary<int, double[]>>();

        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var l = lines[i];
            var f = l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line with fewer than two tokens has no tag and no value, so it is skipped. This
            // also skips the empty piece left after a trailing newline.
            if (f.Length < 2) continue;
            switch (f[0])
            {
                case "P":
                    if (Int(f[1]) <= 0) break;
                    // The load factor is optional. Without a fifth token the step counts as factor
                    // 1.
                    x.Add(Dbl(f[2])); disp.Add(Dbl(f[3])); factor.Add(f.Length > 4 ? Dbl(f[4]) : 1);
                    break;
                case "RF":
                    columns.Add(new JsonObject { ["node"] = Int(f[1]), ["f"] = new JsonArray(Numbers(f, 2).Select(v => (JsonNode?)Sig(v)).ToArray()) });
                    break;
                case "M":
                    modes.Add((Int(f[1]), Dbl(f[2]), Dbl(f[3]), Dbl(f[4])));
                    break;
                case "VERT":
                    verticalMode = Numbers(f, 1);
                    break;
                case "REMOVED":
                    removed = Int(f[1]);
                    break;
                case "OMEGA":
                    // Only the first OMEGA line counts: the step where the pushdown first reached
                    // the increase factor. STOP, COLLAPSE and AREA lines instead overwrite, so the
                    // last one wins.
                    if (omegaStep < 0) omegaStep = Int(f[1]);
                    break;
                case "STOP":
                    stopStep = Int(f[1]);
                    break;
                case "COLLAPSE":
                    collapseStep = Int(f[1]);
                    break;
                case "AREA":
                    areaLoad = Dbl(f[1]);
                    break;
                case "C":
                case "Y":
                    events.Add((Int(f[1]), Int(f[2]), Int(f[3]), f[0] == "Y" ? "yield" : "crush"));
                    // Only yield lines can carry the yield rotation of that member end. A later
                    // yield of the same end overwrites it.
                    if (f[0] == "Y" && f.Length > 4) yieldPhi[(Int(f[2]), Int(f[3]))] = Dbl(f[4]);
                    break;
                case "V":
                    events.Add((Int(f[1]), Int(f[2]), Int(f[3]), "shear"));
                    break;
                case "H":
                    var key = (Int(f[2]), Int(f[3]));
                    // Rotations are kept per member end and sorted by step, so the viewer's phi
                    // array comes out in time order. A repeated step for the same end overwrites
                    // the earlier value. The shear series is only created when a sixth token is
                    // present.
                    if (!phi.TryGetValue(key, out var map)) phi[key] = map = new SortedDictionary<int, double>();
                    map[Int(f[1])] = Dbl(f[4]);
                    if (f.Length > 5)
                    {
                        if (!vShear.TryGetValue(key, out var sh)) vShear[key] = sh = new SortedDictionary<int, double>();
                        sh[Int(f[1])] = Dbl(f[5]);
                    }
                    break;
                case "HM":
                    hingePeak[(Int(f[1]), Int(f[2]))] = (Dbl(f[3]), Dbl(f[4]));
                    break;
                case "F":
                    steps.Add(Int(f[1]));
                    break;
                case "U":
                    StepSlot(dispBy, Int(f[1]))[Int(f[2])] = Numbers(f, 3);
                    break;
                case "R":
                    StepSlot(reactionBy, Int(f[1]))[Int(f[2])] = Numbers(f, 3);
                    break;
                case "B":
                    StepSlot(forceBy, Int(f[1]))[Int(f[2])] = Numbers(f, 3);
                    break;
                case "S":
                    StepSlot(strainBy, Int(f[1]))[Int(f[2])] = (Dbl(f[3]), Dbl(f[4]));
                    break;
            }
        }

        // Fails only when nothing past the intact frame was recorded and the run reported neither
        // a stop nor a collapse.
        if (x.Count < 2 && stopStep < 0 && collapseStep < 0)
            throw new InvalidOperationException("OpenSees returned no step after the column removal (the first step did not converge).");

        // Duplicate F lines for the same step are dropped, and frames are built in ascending step
        // order.
        steps = steps.Distinct().OrderBy(s => s).ToList();

        // One frame set per step that was recorded, each with its own moments.
        var frames = BuildFrames(plan, steps, dispBy, reactionBy, strainBy, forceBy,
            s => s == 0 ? "Gravity loads, intact frame" :
                 dynamic ? $"t = {At(x, s):0.000} s · drop {At(disp, s) * -1000:0.0} mm" :
                           $"load factor {At(factor, s):0.00} · drop {At(disp, s) * -1000:0.0} mm",
            s => dynamic ? At(x, s) : s);

        // Peak after the removal (step 0 is the intact frame).
        var peakIndex = 0;
        // The strict comparison keeps the earliest step on a tie. If every drop is zero, the peak
        // stays at step 0.
        for (var s = 1; s < disp.Count; s++) if (Math.Abs(disp[s]) > Math.Abs(disp[peakIndex])) peakIndex = s;

        var hinges = new JsonArray();
        // When the plan has no HingeEnds set, every hinge is kept. Otherwise only the listed
        // member ends are kept, ordered by element and then by end.
        foreach (var (key, rot) in phi.Where(h => plan.HingeEnds?.Contains(h.Key) ?? true).OrderBy(h => h.Key.Item1).ThenBy(h => h.Key.Item2))
        {
            var (e, n) = key;
            // A hinge with no HM line gets a peak of (0, 0). phiMax then falls back to the largest
            // recorded rotation, which always exists because a hinge is only created by an H line.
            var peak = hingePeak.GetValueOrDefault((e, n));
            hinges.Add(new JsonObject
            {
                ["element"] = e, ["end"] = n,
                ["phiY"] = yieldPhi.TryGetValue((e, n), out var yield) ? yield : null,
                ["phi"] = new JsonArray(rot.Values.Select(v => (JsonNode?)Sig(v)).ToArray()),
                ["phiMax"] = Math.Max(peak.Phi, rot.Values.Max()),
                ["v"] = new JsonArray((vShear.GetValueOrDefault((e, n)) ?? new SortedDictionary<int, double>()).Values.Select(v => (JsonNode?)Sig(v)).ToArray()),
                ["vMax"] = peak.V,
            });
        }

        var eventList = new JsonArray();
        foreach (var (s, e, n, kind) in events)
            eventList.Add(new JsonObject { ["step"] = s, ["x"] = At(x, s), ["element"] = e, ["end"] = n, ["kind"] = kind });

        var collapse = plan.Collapse;
        var scenario = collapse.Scenario;
        // A collapse overrides a stop. "stopped" means non-convergence that came before the drop
        // reached the limit.
        var collapsed = collapseStep >= 0;
        var stopped = !collapsed && stopStep >= 0;
        var entry = new JsonObject
        {
            ["name"] = collapse.Name,
            ["location"] = scenario["location"]?.DeepClone(),
            ["storey"] = scenario["storey"]?.DeepClone(),
            ["node"] = collapse.Node,
            ["elements"] = scenario["elements"]?.DeepClone(),
            ["procedure"] = collapse.Procedure,
            ["span"] = scenario["span"]?.DeepClone(),
            ["limit"] = collapse.Limit,
            ["x"] = new JsonArray(x.Select(v => (JsonNode?)Sig(v)).ToArray()),
            ["disp"] = new JsonArray(disp.Select(v => (JsonNode?)Sig(v)).ToArray()),
            ["peak"] = new JsonObject { ["disp"] = disp[peakIndex], ["x"] = x[peakIndex], ["step"] = peakIndex },
            ["final"] = disp[^1],
            ["removedStep"] = removed,
            ["columnForces"] = columns,
            ["events"] = eventList,
            ["hinges"] = hinges,
            ["collapsed"] = collapsed,
            ["stopped"] = stopped,
        };
        // The collapse object names the deciding step and its time or step value. The reason says
        // whether the displacement limit or convergence ended the run.
        if (collapsed || stopped)
            entry["collapse"] = new JsonObject
            {
                ["step"] = collapseStep >= 0 ? collapseStep : stopStep,
                ["x"] = At(x, collapseStep >= 0 ? collapseStep : stopStep),
                ["reason"] = collapseStep >= 0 ? "displacement" : "convergence",
            };

        if (dynamic)
        {
            entry["modes"] = new JsonArray(modes.Select(m => (JsonNode?)new JsonObject
            {
                ["mode"] = m.n,
                ["period"] = m.omega > 0 ? 2 * Math.PI / m.omega : 0.0,
                ["verticalMass"] = m.mass,
            }).ToArray());
            // The VERT line must supply five numbers: the mode number, its period, the ramp time,
            // and the two Rayleigh coefficients alpha and beta.
            if (verticalMode.Length >= 5)
            {
                entry["verticalMode"] = (int)verticalMode[0];
                entry["period"] = verticalMode[1];
                entry["rampTime"] = verticalMode[2];
                entry["damping"] = new JsonObject { ["ratio"] = collapse.Damping, ["alpha"] = verticalMode[3], ["beta"] = verticalMode[4] };
                // The tail is the samples within one vertical period of the final time. For
                // example, with an end time of 5.0 s and a period of 0.4 s, it takes samples with
                // t ≥ 4.6. Their average drop is reported as the steady value only if the run
                // ended normally and the tail has more than two samples.
                var tail = Enumerable.Range(0, x.Count).Where(i => x[i] >= x[^1] - verticalMode[1]).ToList();
                if (!collapsed && !stopped && tail.Count > 2)
                    entry["steady"] = tail.Average(i => disp[i]);
            }
        }
        else
        {
            entry["factor"] = new JsonArray(factor.Select(v => (JsonNode?)Sig(v)).ToArray());
            entry["omega"] = collapse.Omega;
            entry["omegaStep"] = omegaStep;
            // The capacity includes the seeded factor of 1, so it is never below 1.
            entry["capacity"] = factor.Max();
            entry["areaLoad"] = areaLoad;
            // This is the drop at the step where the column was removed. It is only written when a
            // REMOVED line was seen.
            if (removed >= 0) entry["removalDisp"] = At(disp, removed);
        }

        var notes = new JsonArray();
        foreach (var w in plan.Warnings) notes.Add(w);
        // Counts distinct elements, not member ends, that yield at step 0, the intact frame under
        // gravity.
        var already = events.Where(e => e.step == 0 && e.kind == "yield").Select(e => e.element).Distinct().Count();
        if (already > 0)
            notes.Add($"{already} member{(already == 1 ? "" : "s")} already yield under the gravity loads of the intact frame: their reinforcement is not enough for them.");
        if (collapsed)
            notes.Add($"Collapse: the node above the removed column dropped more than {collapse.Limit * 1000:0} mm.");
        else if (stopped)
            notes.Add("The analysis stopped: it did not converge after the column removal, before the drop reached the collapse limit. Likely a collapse, but not shown by the drop: read the hinges and the drop at the stop.");
        else if (!dynamic && omegaStep < 0)
            notes.Add($"The pushdown did not reach the dynamic increase factor Ω_N = {collapse.Omega:0.00} (capacity {factor.Max():0.00}).");

        // Only one scenario is returned, wrapped in an array. The notes list the plan's warnings
        // first, then the notes from this run.
        return new JsonObject
        {
            ["ok"] = true,
            ["analysis"] = plan.Analysis,
            ["nodeIds"] = new JsonArray(plan.NodeIds.Select(n => (JsonNode?)n).ToArray()),
            ["frames"] = frames,
            ["frameCollapse"] = new JsonObject { ["procedure"] = collapse.Procedure, ["scenarios"] = new JsonArray(entry) },
            ["warnings"] = notes,
        };
    }

    /// <summary>
    /// Returns the inner dictionary for a step, creating it on first use. A repeated id at the same
    /// step overwrites the earlier entry.
    /// </summary>
    private static Dictionary<int, T> StepSlot<T>(Dictionary<int, Dictionary<int, T>> d, int step)
    {
        if (!d.TryGetValue(step, out var m)) d[step] = m = new Dictionary<int, T>();
        return m;
    }
}
