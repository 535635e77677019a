/*
 * Reads the line-oriented text that an OpenSees time-history run echoes and turns it into one JSON
 * result. Each line's first token is a record tag, and the loop files its numbers into lists and
 * dictionaries. A modes-only plan returns early with just the modes. Otherwise the collected data
 * becomes snapshot frames (plus an optional envelope frame), curve peaks, storey drifts, hinge
 * histories, floor spectra, wall results, collapse and removal records, and warnings. The plan
 * supplies the metadata the echo lacks: node and beam order, storeys, ground motion and run flags.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>Turns OpenSees' time-history echo into the result payload. Pure.</summary>
    internal static JsonObject ParseTimeHistory(IEnumerable<string> lines, Plan plan)
    {
        // Every number is parsed with the invariant culture, so a decimal point reads the same
        // under any machine locale. A malformed token throws and ends the whole parse.
        double Dbl(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        var po = plan.Pushover;
        var th = plan.TimeHistory;
        // Each curve starts at t = 0; the P lines append the live steps.
        var time = new List<double> { 0 };
        var roof = new List<double> { 0 };
        var baseShear = new List<double> { 0 };
        var roofB = new List<double> { 0 };                 // roof motion along the second direction
        var baseB = new List<double> { 0 };                 // base shear along the second direction
        // Damage events are kept in arrival order, as (step, member, end, kind).
        var damage = new List<(int Step, int Element, int End, string Kind)>();
        // Yield curvature per member end, taken from Y lines; a later Y line for the same end
        // overwrites the earlier one.
        var yieldPhi = new Dictionary<(int Element, int End), double>();
        var slipY = new Dictionary<(int Element, int End), double>();
        // Curvature samples per member end, sorted by step so that Values come out in step order
        // whatever order the lines arrived in.
        var hinge = new Dictionary<(int, int), SortedDictionary<int, double>>();
        var hingeV = new Dictionary<(int, int), SortedDictionary<int, double>>();
        var hingeS = new Dictionary<(int, int), SortedDictionary<int, double>>();   // debonding slip
        var hingeMax = new Dictionary<(int, int), (double Phi, double V)>();        // per member and end
        var storyPeaks = new Dictionary<int, (double Drift, double Time, double Residual)>(); // along the push axis ($dof)
        var storyPeaks2 = new Dictionary<int, (double Drift, double Time, double Residual)>();
        // Mode tuples: an index, two numbers and an optional fourth that defaults to 0. They are
        // handed to ModeResults as read.
        var mods = new List<(int, double, double, double)>();
        var ray = new double[5];                            // the Rayleigh coefficients (α, β), their two modes and the total mass
        // -1 means the event never came. The checks below test >= 0, so an event reported at t = 0
        // still counts.
        double stopT = -1;
        double collapseT = -1;
        double timeoutT = -1;
        var collapseReason = "drift";
        var removals = new List<(int Step, int Element, double Time, string Reason)>();
        var steps = new List<int>();                                // the snapshot steps
        var disp = new Dictionary<int, Dictionary<int, double[]>>();    // step → node → displacements
        var reactions = new Dictionary<int, Dictionary<int, double[]>>();
        var strains = new Dictionary<int, Dictionary<int, (double, double)>>();
        var endForces = new Dictionary<int, Dictionary<int, double[]>>();     // step → member → end forces
        var weights = new Dictionary<int, double>();
        var wallStrains = new Dictionary<int, SortedDictionary<int, (double, double)>>();
        var wallGauges = new Dictionary<int, SortedDictionary<int, (double, double)>>();
        var wallGaugeMax = new Dictionary<int, (double, double, double)>();
        var floorAccel = new List<double[]>();
        var envDisp = new List<double[]>();                 // the envelope displacements
        var envForces = new List<double[]>();               // the envelope beam forces
        // This stays null unless a PK line with at least nine tokens arrives; when set, Crest
        // prefers it over scanning the lists.
        double[]? peaks = null;
        var energy = new EnergyReader();
        // With fullTh false, no per-step hinge samples are stored and no shear history is written.
        var fullTh = !th.SummaryOnly;
        foreach (var line in lines)
        {
            // Trimming and dropping empty entries folds runs of spaces. Lines with fewer than two
            // tokens are skipped, so every case may read t[1].
            var t = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length < 2) continue;
            switch (t[0])
            {
                case "P":
                    // Steps of 0 or below are skipped because the seeded zero already stands for
                    // the gravity state. The two second-direction columns are optional; missing
                    // ones add 0, so the lists keep the same length as time.
                    if (int.Parse(t[1], CultureInfo.InvariantCulture) <= 0) break;
                    time.Add(Dbl(t[2]));
                    roof.Add(Dbl(t[3]));
                    baseShear.Add(Dbl(t[4]));
                    roofB.Add(t.Length > 5 ? Dbl(t[5]) : 0);
                    baseB.Add(t.Length > 6 ? Dbl(t[6]) : 0);
                    break;
                case "C":
                case "Y":
                    // C and Y share the layout step, member, end. A Y line may also carry the
                    // yield curvature at t[4] and the yield slip at t[5].
                    damage.Add((int.Parse(t[1]), int.Parse(t[2]), int.Parse(t[3]),
                        t[0] == "Y" ? "yield" : "crush"));
                    if (t[0] == "Y" && t.Length > 4)
                        yieldPhi[(int.Parse(t[2]), int.Parse(t[3]))] = Dbl(t[4]);
                    if (t[0] == "Y" && t.Length > 5)
                        slipY[(int.Parse(t[2]), int.Parse(t[3]))] = Dbl(t[5]);
                    break;
                case "V":
                    damage.Add((int.Parse(t[1]), int.Parse(t[2]), int.Parse(t[3]), "shear"));
                    break;
                case "H":
                {
                    var h = int.Parse(t[1]);
                    // Samples are thinned to steps that are multiples of HingeEvery. For example,
                    // HingeEvery 5 keeps steps 0, 5, 10 and so on.
                    if (!fullTh || h % th.HingeEvery != 0) break;
                    var key = (int.Parse(t[2]), int.Parse(t[3]));
                    if (!hinge.TryGetValue(key, out var hs))
                        hinge[key] = hs = new SortedDictionary<int, double>();
                    hs[h] = Dbl(t[4]);
                    // The shear (t[5]) and slip (t[6]) columns are optional, so their histories
                    // can be shorter than the curvature history for the same end.
                    if (t.Length > 5)
                    {
                        if (!hingeV.TryGetValue(key, out var hv))
                            hingeV[key] = hv = new SortedDictionary<int, double>();
                        hv[h] = Dbl(t[5]);
                    }
                    if (t.Length > 6)
                    {
                        if (!hingeS.TryGetValue(key, out var hsl))
                            hingeS[key] = hsl = new SortedDictionary<int, double>();
                        hsl[h] = Dbl(t[6]);
                    }
                    break;
                }
                case "PK":
                    // Nine tokens means the tag plus a (peak, time) pair for each of the four
                    // curves, which Crest reads at 2·curve and 2·curve+1. A shorter PK line is
                    // ignored.
                    if (t.Length < 9) break;
                    peaks = Numbers(t, 1);
                    break;
                case "EN":
                case "EG":
                case "EGN":
                case "EGX":
                case "ENT":
                    // All energy tags pass the whole token array to the EnergyReader, which keeps
                    // its own state for Series and Totals below.
                    energy.Read(t);
                    break;
                case "HM":      // peak phi and V per member end
                    // A repeated HM line for the same member end overwrites the earlier one.
                    hingeMax[(int.Parse(t[1]), int.Parse(t[2]))] = (Dbl(t[3]), Dbl(t[4]));
                    break;
                case "ST":      // per-storey peaks along the push axis ($dof): (drift, time, residual drift)
                    storyPeaks[int.Parse(t[1])] = (Dbl(t[2]), Dbl(t[3]), Dbl(t[4]));
                    break;
                case "ST2":     // per-storey peaks along the other horizontal ($dof2; bidirectional runs)
                    storyPeaks2[int.Parse(t[1])] = (Dbl(t[2]), Dbl(t[3]), Dbl(t[4]));
                    break;
                case "M":
                    mods.Add((int.Parse(t[1]), Dbl(t[2]), Dbl(t[3]), t.Length > 4 ? Dbl(t[4]) : 0));
                    break;
                case "RAY":     // the Rayleigh damping coefficients α, β and the two modes they were built from
                    // Up to five values are read; a short RAY line leaves the remaining slots at
                    // 0.
                    for (int i = 0; i < 5 && i + 1 < t.Length; i++) ray[i] = Dbl(t[i + 1]);
                    break;
                case "STOP":    // the run did not converge
                    // The stop time is the third token; t[1] is not read here.
                    stopT = Dbl(t[2]);
                    break;
                case "TIMEOUT": // the run reached its time limit
                    timeoutT = Dbl(t[2]);
                    break;
                case "COLLAPSE":
                    collapseT = Dbl(t[2]);
                    // The reason token is optional; without it the collapse stays a drift
                    // collapse.
                    if (t.Length > 3) collapseReason = t[3];
                    break;
                case "RM":      // an element removal
                    // A removal needs step, element, time and reason; a shorter RM line is
                    // dropped.
                    if (t.Length < 5) break;
                    removals.Add((int.Parse(t[1], CultureInfo.InvariantCulture),
                        int.Parse(t[2], CultureInfo.InvariantCulture), Dbl(t[3]), t[4]));
                    break;
                case "WS":
                    ReadWallStrain(t, wallStrains);
                    break;
                case "WG":
                    ReadWallGauge(t, wallGauges);
                    break;
                case "WGX":
                    ReadWallGaugePeak(t, wallGaugeMax);
                    break;
                case "W":       // nodal weights
                    // A repeated node overwrites its earlier weight.
                    weights[int.Parse(t[1])] = Dbl(t[2]);
                    break;
                case "F":       // a snapshot step
                    // F lines may repeat; they are de-duplicated and sorted after the loop.
                    steps.Add(int.Parse(t[1]));
                    break;
                case "U":
                    // U, R and B lines read step, id, then numbers from t[3]. A repeated (step,
                    // id) pair overwrites the earlier values.
                    StepSlot(disp, int.Parse(t[1]))[int.Parse(t[2])] = Numbers(t, 3);
                    break;
                case "R":
                    StepSlot(reactions, int.Parse(t[1]))[int.Parse(t[2])] = Numbers(t, 3);
                    break;
                case "B":
                    StepSlot(endForces, int.Parse(t[1]))[int.Parse(t[2])] = Numbers(t, 3);
                    break;
                case "S":
                    StepSlot(strains, int.Parse(t[1]))[int.Parse(t[2])] = (Dbl(t[3]), Dbl(t[4]));
                    break;
                case "FA":
                    floorAccel.Add(Numbers(t, 1));
                    break;
                case "ABS":
                    // This sets the flag on the plan's own time-history object, so the change
                    // outlives this call for anything that holds the same plan.
                    th.Absolute = true;
                    break;
                case "EU":
                    envDisp.Add(Numbers(t, 1));
                    break;
                case "EB":
                    envForces.Add(Numbers(t, 1));
                    break;
                default:
                    break;
            }
        }
        // The modes-only return comes before the step check, so a run with no P lines still
        // succeeds here; its node and frame lists are empty.
        if (th.ModesOnly) return new JsonObject
        {
            ["ok"] = true,
            ["analysis"] = plan.Analysis,
            ["nodeIds"] = new JsonArray(),
            ["frames"] = new JsonArray(),
            ["frameTimeHistory"] = new JsonObject
            {
                ["modes"] = ModeResults(mods, th.TotalMass),
                ["totalMass"] = th.TotalMass,
                ["height"] = po.Height,
                ["stories"] = th.Stories.Count,
            },
            ["warnings"] = new JsonArray(plan.Warnings.Select(w => (JsonNode)w).ToArray()),
        };
        // Two entries is the minimum: the seeded zero plus at least one live P line.
        if (time.Count < 2)
            throw new InvalidOperationException(
                "OpenSees returned no time history steps (the first step did not converge).");

        // Sorting makes the frames follow step order and makes the last element the last real
        // snapshot.
        steps = steps.Distinct().OrderBy(x => x).ToList();
        // The last envelope record becomes an extra snapshot that stands for the whole run.
        if (envDisp.Count >= 3 && steps.Count > 0)
        {
            var lastD = envDisp[envDisp.Count - 1];
            var end = new Dictionary<int, double[]>();
            // Node i of plan.NodeIds takes six consecutive values; for example, i = 2 reads
            // indices 12 to 17. Nodes past the end of the record are left out.
            for (int i = 0; i < plan.NodeIds.Count && 6 * i + 5 < lastD.Length; i++)
                end[plan.NodeIds[i]] = lastD.Skip(6 * i).Take(6).ToArray();
            // int.MaxValue sorts after every real step, and FrameLabel and the envelope flag
            // recognise it by that value.
            disp[int.MaxValue] = end;
            if (envForces.Count >= 3)
            {
                var lastF = envForces[envForces.Count - 1];
                // Beams, in plan member order, take twelve values each; k = 1 reads indices 12 to
                // 23. The sign of the first six values of each beam is flipped.
                var beams = plan.Members.Where(m => m.Kind == "Beam").Select(m => m.Id).ToList();
                var forces = new Dictionary<int, double[]>();
                for (int k = 0; k < beams.Count && 12 * k + 11 < lastF.Length; k++)
                {
                    var f = lastF.Skip(12 * k).Take(12).ToArray();
                    for (int n = 0; n < 6; n++) f[n] = -f[n];
                    forces[beams[k]] = f;
                }
                endForces[int.MaxValue] = forces;
            }
            // The envelope borrows the strains of the last real snapshot, if that step has any.
            if (strains.TryGetValue(steps[steps.Count - 1], out var lastStrains))
                strains[int.MaxValue] = lastStrains;
            steps.Add(int.MaxValue);
        }
        // A sample's time: the P line of that sample (time[0] is the gravity state); the envelope stands at the end of the run.
        double FrameTime(int step) => time[Math.Clamp(step, 0, time.Count - 1)];
        string FrameLabel(int step) => step == int.MaxValue ? "Envelope (peaks of the run)"
            : step == 0 ? "Gravity loads" : $"t = {FrameTime(step):0.00} s";
        double EventTime(int step) => FrameTime(step);
        // A curve's peak and its time: from the PK line (peak, time for each curve) or else from the list.
        (double Peak, double Time) Crest(int curve, List<double> list, int at) =>
            peaks != null && peaks.Length > 2 * curve + 1 ? (peaks[2 * curve], peaks[2 * curve + 1]) : (list[at], time[at]);
        // BuildFrames gets the label and time delegates, so the snapshot and envelope frames are
        // named and timed as defined above.
        var frameData = BuildFrames(plan, steps, disp, reactions, strains, endForces, FrameLabel, FrameTime);
        // The envelope flag goes on the last entry of frameData, matching the envelope step that
        // was appended last.
        if (steps.Count > 0 && steps[steps.Count - 1] == int.MaxValue)
            frameData[frameData.Count - 1]["envelope"] = true;
        // the step of the largest absolute value of each curve
        int iRoof = 0, iBaseShear = 0, iRoofB = 0, iBaseB = 0;
        // The strict comparison keeps the earliest step on ties. A curve that stays at zero
        // therefore reports index 0 and time 0, and the sign of the peak is kept.
        for (int i = 1; i < roof.Count; i++)
        {
            if (Math.Abs(roof[i]) > Math.Abs(roof[iRoof])) iRoof = i;
            if (Math.Abs(baseShear[i]) > Math.Abs(baseShear[iBaseShear])) iBaseShear = i;
            if (Math.Abs(roofB[i]) > Math.Abs(roofB[iRoofB])) iRoofB = i;
            if (Math.Abs(baseB[i]) > Math.Abs(baseB[iBaseB])) iBaseB = i;
        }
        var (roofPeak, roofT) = Crest(0, roof, iRoof);
        var (baseShearPeak, baseShearT) = Crest(1, baseShear, iBaseShear);
        var (roofBPeak, roofBT) = Crest(2, roofB, iRoofB);
        var (baseBPeak, baseBT) = Crest(3, baseB, iBaseB);
        var stories = new JsonArray();
        for (int i = 0; i < th.Stories.Count; i++)
        {
            // Storeys are numbered from 1. A storey with no ST line gets the default tuple, with
            // zero drift, time and residual.
            var st = storyPeaks.GetValueOrDefault(i + 1);
            var s = new JsonObject
            {
                ["index"] = i + 1,
                ["z"] = th.Stories[i].Z,
                ["height"] = th.Stories[i].H,
                ["maxDrift"] = st.Drift,
                ["time"] = st.Time,
                ["residual"] = st.Residual,
            };
            if (th.Bidirectional)
            {
                var st2 = storyPeaks2.GetValueOrDefault(i + 1);
                s["maxDrift2"] = st2.Drift;
                s["time2"] = st2.Time;
                s["residual2"] = st2.Residual;
            }
            stories.Add(s);
        }
        var hingeList = new JsonArray();
        // Events keep their arrival order, and each one's time is the P-line time of its step.
        foreach (var kv in damage)
            hingeList.Add(new JsonObject
            {
                ["step"] = kv.Step,
                ["time"] = EventTime(kv.Step),
                ["element"] = kv.Element,
                ["end"] = kv.End,
                ["kind"] = kv.Kind,
            });
        var hingeHist = new JsonArray();
        // Keys come from HM peaks or sampled histories, but only ends that the plan has curves
        // for, ordered by member and then end.
        foreach (var key in hingeMax.Keys.Union(hinge.Keys)
                     .Where(k => plan.Curves.ContainsKey(k))
                     .OrderBy(k => k.Item1).ThenBy(k => k.Item2))
        {
            // With no HM line, both peaks start at 0.
            var (phiMax, vMax) = hingeMax.GetValueOrDefault(key);
            var h = hinge.GetValueOrDefault(key);
            var rec = new JsonObject
            {
                ["element"] = key.Item1,
                ["end"] = key.Item2,
                ["phiY"] = yieldPhi.TryGetValue(key, out var ph) ? ph : null,
                ["phi"] = new JsonArray((h?.Values ?? Enumerable.Empty<double>()).Select(x => (JsonNode?)Sig(x)).ToArray()),
                ["phiMax"] = Math.Max(phiMax, h is { Count: > 0 } ? h.Values.Max() : 0),
                ["vMax"] = vMax,
            };
            // An end with no shear column gets an empty array.
            if (fullTh) rec["v"] = new JsonArray(
                (hingeV.GetValueOrDefault(key) ?? new SortedDictionary<int, double>())
                .Values.Select(x => (JsonNode?)Sig(x)).ToArray());
            // Slip is written only when at least one sample is positive.
            if (hingeS.TryGetValue(key, out var sl) && sl.Values.Any(v => v > 0))
                rec["slip"] = new JsonArray(sl.Values.Select(x => (JsonNode?)Sig(x)).ToArray());
            if (slipY.TryGetValue(key, out var slipYv))
                rec["slipY"] = slipYv;
            hingeHist.Add(rec);
        }
        // Storey drift across both directions counts the second direction only in bidirectional
        // runs.
        var maxDrift = storyPeaks.Count > 0 ? storyPeaks.Values.Max(s => s.Drift) : 0d;
        if (th.Bidirectional && storyPeaks2.Count > 0)
            maxDrift = Math.Max(maxDrift, storyPeaks2.Values.Max(s => s.Drift));
        // A COLLAPSE or a STOP marks the run as collapsed. A TIMEOUT alone does not; it only
        // selects the "time" reason when a STOP also came.
        var collapsedRun = collapseT >= 0 || stopT >= 0;
        // The same period list feeds FloorResults and is echoed as floorSpectra.periods.
        var specs = SpectrumPeriods(60, 0.05, 4.0);          // for the floor spectra
        // A stride of 0 stands for the case where HingeEvery is int.MaxValue.
        var stride = th.HingeEvery == int.MaxValue ? 0 : th.HingeEvery;
        var payload = new JsonObject
        {
            ["direction"] = po.Dof == 1 ? "X" : "Y",
            ["controlNode"] = po.ControlNode,
            ["height"] = po.Height,
            ["groundDt"] = th.Dt,
            ["groundAccel"] = th.SummaryOnly ? new JsonArray()
                : new JsonArray(th.Accel.Select(x => (JsonNode?)Sig(x)).ToArray()),
            ["time"] = new JsonArray(time.Select(x => (JsonNode?)Sig(x)).ToArray()),
            ["roof"] = new JsonArray(roof.Select(x => (JsonNode?)Sig(x)).ToArray()),
            ["baseShear"] = new JsonArray(baseShear.Select(x => (JsonNode?)Sig(x)).ToArray()),
            ["peak"] = new JsonObject
            {
                ["roof"] = roofPeak,
                ["roofTime"] = roofT,
                ["roofDrift"] = Math.Abs(roofPeak) / po.Height,
                ["shear"] = baseShearPeak,
                ["shearTime"] = baseShearT,
                ["storyDrift"] = maxDrift,
            },
            ["residualRoof"] = roof[roof.Count - 1],
            ["energy"] = energy.Series(),
            ["energyTotals"] = energy.Totals(),
            ["stories"] = stories,
            ["modes"] = ModeResults(mods, th.TotalMass),
            ["damping"] = new JsonObject
            {
                ["ratio"] = th.Xi,
                ["modeA"] = (int)ray[2],
                ["modeB"] = (int)ray[3],
                ["alpha"] = ray[0],
                ["beta"] = ray[1],
            },
            ["totalMass"] = th.TotalMass,
            ["events"] = hingeList,
            ["hinges"] = hingeHist,
            ["hingeStride"] = stride,
            ["weights"] = new JsonArray(weights.OrderBy(x => x.Key)
                .Select(x => (JsonNode?)new JsonObject { ["node"] = x.Key, ["w"] = x.Value }).ToArray()),
            ["collapsed"] = collapsedRun,
            ["components"] = th.AccelV != null ? 3 : (th.Bidirectional ? 2 : 1),
        };
        // The shake vector is added only when ShakeS is nonzero.
        if (po.ShakeS != 0) payload["shake"] = ShakeVector(po);
        if (th.Bidirectional)
        {
            if (!th.SummaryOnly)
                payload["groundAccel2"] = new JsonArray(th.Accel2.Select(x => (JsonNode?)Sig(x)).ToArray());
            payload["roof2"] = new JsonArray(roofB.Select(x => (JsonNode?)Sig(x)).ToArray());
            payload["baseShear2"] = new JsonArray(baseB.Select(x => (JsonNode?)Sig(x)).ToArray());
            payload["peak2"] = new JsonObject
            {
                ["roof"] = roofBPeak,
                ["roofTime"] = roofBT,
                ["roofDrift"] = Math.Abs(roofBPeak) / po.Height,
                ["shear"] = baseBPeak,
                ["shearTime"] = baseBT,
                ["storyDrift"] = storyPeaks2.Count > 0 ? storyPeaks2.Values.Max(s => s.Drift) : 0d,
            };
            payload["residualRoof2"] = roofB[roofB.Count - 1];
        }
        // a summary-only run keeps no time series
        if (th.SummaryOnly)
        {
            // The series are emptied only after the peaks and residuals above have been taken from
            // the full lists.
            payload["time"] = new JsonArray();
            payload["roof"] = new JsonArray();
            payload["baseShear"] = new JsonArray();
            payload.Remove("roof2");
            payload.Remove("baseShear2");
        }
        // The floor block and its spectrum settings appear only when FloorResults returns at least
        // one floor.
        var floors = FloorResults(th, floorAccel, po, specs);
        if (floors.Count > 0)
        {
            payload["floors"] = floors;
            payload["floorSpectra"] = new JsonObject
            {
                ["periods"] = new JsonArray(specs.Select(x => (JsonNode?)Sig(x)).ToArray()),
                ["damping"] = th.FloorDamping,
                ["dt"] = th.Dt,
                ["absolute"] = true,
            };
        }
        if (wallStrains.Count > 0) payload["walls"] = WallResults(wallStrains);
        if (wallGauges.Count > 0 || wallGaugeMax.Count > 0)
            payload["wallGauges"] = WallGaugeResults(wallGauges, wallGaugeMax);
        if (collapsedRun)
        {
            // A COLLAPSE time wins over a STOP time. Any COLLAPSE reason other than "ground" is
            // reported as drift.
            payload["collapse"] = new JsonObject
            {
                ["time"] = collapseT >= 0 ? collapseT : stopT,
                ["reason"] = collapseT >= 0
                    ? (collapseReason == "ground" ? "ground" : "drift")
                    : timeoutT >= 0 ? "time" : "convergence",
            };
        }
        // Removals are listed only when the plan enables removal. Each one expands to the element
        // and every beam merged into it, all sharing its step, time and reason.
        if (th.Removal != null)
        {
            var ra = new JsonArray();
            foreach (var (step, el, removedAt, reason) in removals)
            {
                // the element and the beams merged into it
                var group = new List<int> { el };
                group.AddRange(plan.MergedBeams
                    .Where(x => x.Value.Member == el && x.Key != el).Select(x => x.Key).OrderBy(x => x));
                foreach (var id in group)
                    ra.Add(new JsonObject
                    {
                        ["element"] = id,
                        ["step"] = step,
                        ["time"] = removedAt,
                        ["reason"] = reason,
                    });
            }
            payload["removals"] = ra;
        }
        var warnings = new JsonArray();
        foreach (var w in plan.Warnings) warnings.Add(w);
        // A part that yields under its own gravity loads is a design defect, not a
        // surprise of the collapse.
        var selfYield = damage.Where(e => e.Step == 0 && e.Kind == "yield")
            .Select(e => e.Element).Distinct().Count();
        if (selfYield > 0)
            warnings.Add($"{selfYield} member{(selfYield == 1 ? "" : "s")} already yield under the gravity loads alone: their reinforcement is not enough for them (design the beams and columns first, or check the load combination of the study).");
        // Removals whose reason is "detached" are left out of the count.
        var refused = removals.Where(r => r.Reason != "detached").ToList();
        if (th.Removal != null && refused.Count > 0)
            warnings.Add($"Element removal: {refused.Count} member{(refused.Count == 1 ? " was" : "s were")} removed, the first at t = {refused[0].Time:0.00} s. From there the run is a collapse simulation (no contact: falling parts pass through the floors and the ground), not an acceptance check.");
        // At most one run-end warning is added, in this priority: ground collapse, drift collapse,
        // time limit, non-convergence.
        if (collapseT >= 0 && collapseReason == "ground")
            warnings.Add($"The structure came down at t = {collapseT:0.00} s: a floor reached the base level (element removal).");
        else if (collapseT >= 0)
            warnings.Add($"The frame collapsed at t = {collapseT:0.00} s: a storey drift passed {th.DriftLimit * 100:0.#} %.");
        else if (timeoutT >= 0)
            warnings.Add($"The analysis stopped at t = {timeoutT:0.00} s: the run reached its time limit (an IDA run near collapse crawls in ever smaller steps); it counts as not converged.");
        else if (stopT >= 0)
            warnings.Add($"The analysis stopped at t = {stopT:0.00} s: it did not converge (the frame has probably collapsed).");

        // The node ids come from plan.OutputNodeIds, and the warnings combine the plan's own with
        // those added above.
        return new JsonObject
        {
            ["ok"] = true,
            ["analysis"] = plan.Analysis,
            ["nodeIds"] = new JsonArray(plan.OutputNodeIds.Select(n => (JsonNode?)n).ToArray()),
            ["frames"] = frameData,
            ["frameTimeHistory"] = payload,
            ["warnings"] = warnings,
        };
    }
}
