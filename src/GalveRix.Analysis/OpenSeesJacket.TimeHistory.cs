/*
 * Runs an earthquake time-history analysis of a jacket in OpenSees and turns the solver's tagged
 * text output into one JSON result string. RunTimeHistory picks a ground-motion record and builds
 * the script. It hands the samples over as accel.txt and parses each output line by its first
 * field into time series and per-step dictionaries. Unknown tags go to ThTrack. After parsing, it
 * fills in step times, projects deck motion and base shear onto the heading, and merges peaks from
 * the series with any peaks ThTrack holds. PilePeaks, DominantPeriod and Residual derive the
 * summary values, and AddMass accumulates lumped nodal mass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using static GalveRix.Analysis.OpenSeesRunner;

namespace GalveRix.Analysis;

public static partial class OpenSeesJacket {

    static string RunTimeHistory(string exe, FeaProject p, FeaStudy study, JacketOptions o, JModel m, NodalLoads permanent,
                                 List<string> warnings, Action<double, string> report, CancellationToken ct, Stopwatch watch) {
        var options = study.Options ?? new StudyOptions();
        var records = Records(options);
        // With no record there is nothing to drive the model, so the run fails before OpenSees is
        // started.
        if (records.Count == 0) return Fail("The jacket earthquake needs a ground motion record.", false);

        // A null ThRecord selects index 0, and an out-of-range index is clamped, so 5 with three
        // records picks the last one.
        var (recordName, recordDt, samples) = records[Math.Clamp(options.ThRecord.GetValueOrDefault(), 0, records.Count - 1)];
        // The script also yields the script step count, which is reported later multiplied by the
        // sub-step count.
        var script = OpenSeesRunner.ApplySettings(
            TimeHistoryScript(m, permanent, o, options, (recordName, recordDt, samples), out var steps), options.OpenSees);
        // Samples are written one per line in round-trip format with the invariant culture, so the
        // solver reads the exact values whatever the machine locale.
        var accelText = string.Join('\n', samples.Select(a => a.ToString("R", CultureInfo.InvariantCulture)));
        report(0.1, "OpenSees · jacket earthquake · " + recordName);
        // Progress for step s of n maps onto 0.1 to 0.95, and Math.Max guards against n being
        // zero.
        var run = RunScript(exe, script, new Dictionary<string, string> { ["accel.txt"] = accelText },
            (s, n) => report(0.1 + 0.85 * s / Math.Max(1, n), $"OpenSees · jacket earthquake · step {s} of {n}"), ct);
        // A failed run is still read when its output holds a time-step line after the first line,
        // so a partial history survives a solver error.
        if (!run.Ok && !run.Text.Contains("\nT ", StringComparison.Ordinal))
            return Fail("OpenSees failed: " + run.Error, false);

        report(0.96, "OpenSees · reading the results");
        var time = new List<double>();
        var deckX = new List<double>();
        var deckY = new List<double>();
        var shearX = new List<double>();
        var shearY = new List<double>();
        // Step 0 is pinned to time 0 so that frames and events at the initial state get a time.
        var stepTime = new Dictionary<int, double> { [0] = 0 };
        var state = new Dictionary<int, Dictionary<int, double[]>>();
        var watchNodes = new Dictionary<int, Dictionary<int, double[]>>();
        var frameNodes = new Dictionary<int, Dictionary<int, double[]>>();
        var modes = new JsonArray();
        var track = new ThTrack();
        JsonObject? damping = null;
        var ground = new double[3];
        var stopped = false;
        var collapsed = false;
        double collapseTime = 0, totalMass = 0;
        // A null or non-positive ThSubSteps means one sub-step; a record dt of 0.01 with 4
        // sub-steps gives stepDt 0.0025.
        var subSteps = options.ThSubSteps is int sub and > 0 ? sub : 1;
        var stepDt = recordDt / subSteps;

        foreach (var line in run.Text.Split('\n')) {
            var f = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0) continue;
            switch (f[0]) {
                case "G":
                    // The G line sets the ground displacement that later T lines subtract, so it
                    // only affects deck values that follow it.
                    ground = [ParseDouble(f[1]), ParseDouble(f[2]), ParseDouble(f[3])];
                    break;
                case "M":
                    // The third field is treated as a circular frequency, so 6.283 gives a period
                    // of 1.0 s; the 1e-12 floor avoids dividing by zero.
                    modes.Add(new JsonObject {
                        ["mode"] = int.Parse(f[1], CultureInfo.InvariantCulture),
                        ["period"] = OpenSeesRunner.Sig(2 * Math.PI / Math.Max(ParseDouble(f[2]), 1e-12)),
                        ["effectiveMass"] = OpenSeesRunner.Sig(ParseDouble(f[3])),
                    });
                    break;
                case "RAY":
                    // The reported ratio comes from the options, not from the solver line, and
                    // defaults to 0.05 unless it lies strictly between 0 and 1.
                    totalMass = ParseDouble(f[5]);
                    damping = new JsonObject {
                        ["ratio"] = options.ThDamping is double ratio and > 0 and < 1 ? ratio : 0.05,
                        ["alpha"] = ParseDouble(f[1]),
                        ["beta"] = ParseDouble(f[2]),
                        ["modeA"] = int.Parse(f[3], CultureInfo.InvariantCulture),
                        ["modeB"] = int.Parse(f[4], CultureInfo.InvariantCulture),
                    };
                    break;
                case "T":
                    // Deck displacement is stored relative to the ground, and the two base-shear
                    // fields are negated before storing.
                    var step = int.Parse(f[1], CultureInfo.InvariantCulture);
                    stepTime[step] = ParseDouble(f[2]);
                    time.Add(ParseDouble(f[2]));
                    deckX.Add(ParseDouble(f[3]) - ground[0]);
                    deckY.Add(ParseDouble(f[4]) - ground[1]);
                    shearX.Add(-ParseDouble(f[6]));
                    shearY.Add(-ParseDouble(f[7]));
                    break;
                case "N":
                    // A repeated N, W or U line for the same step replaces the earlier one.
                    state[int.Parse(f[1], CultureInfo.InvariantCulture)] = ParseState(f);
                    break;
                case "W":
                    watchNodes[int.Parse(f[1], CultureInfo.InvariantCulture)] = ParseNodes(f);
                    break;
                case "U":
                    frameNodes[int.Parse(f[1], CultureInfo.InvariantCulture)] = ParseNodes(f);
                    break;
                case "STOP":
                    stopped = true;
                    break;
                case "COLLAPSE":
                    collapsed = true;
                    collapseTime = ParseDouble(f[2]);
                    break;
                default:
                    // Any other tag, including event and peak lines, is left for ThTrack to
                    // interpret.
                    track.Read(f);
                    break;
            }
        }

        // TryAdd keeps times already read from T lines, so event times fill only the gaps.
        // Remaining state and frame steps are estimated as step times stepDt.
        foreach (var (_, (eventStep, eventTime)) in track.Events) stepTime.TryAdd(eventStep, eventTime);
        foreach (var s in state.Keys.Concat(frameNodes.Keys)) stepTime.TryAdd(s, s * stepDt);

        // The heading in degrees selects the direction that deck and shear are projected onto; at
        // 90 degrees, deck equals deckY.
        var heading = o.Heading * Math.PI / 180.0;
        var c = Math.Cos(heading);
        var sn = Math.Sin(heading);
        var deck = deckX.Zip(deckY, (a, b) => a * c + b * sn).ToList();
        var shear = shearX.Zip(shearY, (a, b) => a * c + b * sn).ToList();
        // Drift is the horizontal magnitude and ignores the heading; IndexOf returns the first
        // step that reaches the maximum.
        var drift = deckX.Zip(deckY, (a, b) => Math.Sqrt(a * a + b * b)).ToList();
        var peakDeckAt = drift.Count > 0 ? drift.IndexOf(drift.Max()) : 0;
        // Peak shear is found by absolute value, so a large negative swing counts.
        var peakShearAt = shear.Count > 0 ? shear.Select(x => Math.Abs(x)).ToList().IndexOf(shear.Max(x => Math.Abs(x))) : 0;

        var stateSteps = state.Keys.OrderBy(x => x).ToList();
        // Tracked events are passed on only when ThTrack recorded piles.
        var (events, members) = Events(stateSteps, _ => 1.0, s => stepTime.GetValueOrDefault(s), state, watchNodes, m, true,
            track.Piles.Count > 0 ? track.Events : null);
        var piles = PilePeaks(m, stateSteps, state, watchNodes, track);
        // Values from ThTrack take precedence over peaks found in the series; an empty series
        // gives zeros.
        var peakDeck = track.Deck ?? (drift.Count > 0 ? (0, time[peakDeckAt], drift[peakDeckAt]) : (0, 0.0, 0.0));
        var peakShear = track.Shear ?? (shear.Count > 0 ? (0, time[peakShearAt], Math.Abs(shear[peakShearAt])) : (0, 0.0, 0.0));
        // Ground acceleration is thinned for output: 10000 samples give every = 2, which keeps
        // 5000 points with groundDt doubled.
        var every = Math.Max(1, samples.Length / 4000);
        var scale = options.ThScale is double sc and > 0 ? sc : 1.0;
        var frames = Frames(frameNodes.Keys.OrderBy(x => x).ToList(), frameNodes, state, m,
            s => $"t = {stepTime.GetValueOrDefault(s):0.00} s", s => stepTime.GetValueOrDefault(s));

        // Every series value is passed through Sig before it is written.
        static JsonArray Sigs(IEnumerable<double> values) => new(values.Select(x => (JsonNode?)OpenSeesRunner.Sig(x)).ToArray());

        // Solver warnings are condensed with a limit of 3 and prefixed, then placed after the
        // warnings collected earlier.
        var warningLines = warnings.Concat(OpenSeesRunner.Condense(
                run.Lines.Where(l => l.StartsWith("WARNING", StringComparison.Ordinal)), 3).Select(l => "OpenSees: " + l))
            .Select(x => (JsonNode?)x).ToArray();

        // The drift ratio falls back to 0 when the model height is not positive.
        return new JsonObject {
            ["ok"] = true,
            ["analysis"] = "jackettimehistory",
            ["nodeIds"] = new JsonArray(m.NodeIds.Select(x => (JsonNode?)x).ToArray()),
            ["frames"] = frames,
            ["warnings"] = new JsonArray(warningLines),
            ["log"] = new JsonArray(),
            ["solver"] = run.Version == null ? "OpenSees" : "OpenSees " + run.Version,
            ["stats"] = new JsonObject {
                ["nodes"] = m.Pos.Count,
                ["elements"] = m.Elems.Count,
                ["dofs"] = m.Pos.Count * 6,
                ["ms"] = watch.Elapsed.TotalMilliseconds,
            },
            ["jacketTimeHistory"] = new JsonObject {
                ["heading"] = o.Heading,
                ["record"] = recordName,
                ["scale"] = scale,
                ["groundDt"] = recordDt * every,
                ["groundAccel"] = Sigs(samples.Where((_, i) => i % every == 0).Select(a => a * StandardGravity * scale)),
                ["time"] = Sigs(time),
                ["deck"] = Sigs(deck),
                ["deckX"] = Sigs(deckX),
                ["deckY"] = Sigs(deckY),
                ["baseShear"] = Sigs(shear),
                ["peak"] = new JsonObject {
                    ["deck"] = peakDeck.Value,
                    ["deckTime"] = peakDeck.Time,
                    ["drift"] = m.Height > 0 ? peakDeck.Value / m.Height : 0.0,
                    ["shear"] = peakShear.Value,
                    ["shearTime"] = peakShear.Time,
                },
                ["residual"] = Residual(time, deck, DominantPeriod(modes, damping)),
                ["height"] = m.Height,
                ["referenceNode"] = m.RefNode,
                ["modes"] = modes,
                ["damping"] = damping,
                ["totalMass"] = totalMass,
                ["collapsed"] = collapsed,
                ["collapseTime"] = collapseTime,
                ["stopped"] = stopped,
                ["events"] = events,
                ["members"] = members,
                ["piles"] = piles,
                ["steps"] = steps * subSteps,
            },
        }.ToJsonString();
    }

    /// <summary>
    /// For each pile with springs, the peak axial force at the head element and the peak lateral
    /// head displacement are tracked over the given steps. Low and high start at 0, so the reported
    /// compression and tension are never negative. Tracked pile peaks from ThTrack are merged in
    /// afterwards.
    /// </summary>
    internal static JsonArray PilePeaks(JModel m, IReadOnlyList<int> steps, Dictionary<int, Dictionary<int, double[]>> state,
                                        Dictionary<int, Dictionary<int, double[]>> watchNodes, ThTrack track) {
        var peaks = new JsonArray();
        foreach (var pl in m.Piles.Where(pl => pl.Springs.Count > 0)) {
            double low = 0, high = 0, lateral = 0;
            foreach (var s in steps) {
                if (state.TryGetValue(s, out var forces) && forces.TryGetValue(pl.HeadElement, out var force)) {
                    low = Math.Min(low, force[0]);
                    high = Math.Max(high, force[0]);
                }
                if (watchNodes.TryGetValue(s, out var disps) && disps.TryGetValue(pl.HeadNode, out var u)) {
                    // Lateral is the part of the displacement perpendicular to the pile's Up
                    // vector: u = (3, 4, 0) with Up = (0, 0, 1) gives 5. The Math.Max(0, …) stops
                    // rounding from producing the square root of a negative.
                    var along = Dot(new double[] { u[0], u[1], u[2] }, pl.Up);
                    lateral = Math.Max(lateral, Math.Sqrt(Math.Max(0, u[0] * u[0] + u[1] * u[1] + u[2] * u[2] - along * along)));
                }
            }
            if (track.Piles.TryGetValue(pl.HeadElement, out var tracked)) {
                low = Math.Min(low, tracked.Compression);
                high = Math.Max(high, tracked.Tension);
                lateral = Math.Max(lateral, tracked.Lateral);
            }
            peaks.Add(new JsonObject {
                ["curve"] = pl.Curve,
                ["capacityCompression"] = pl.CapC,
                ["capacityTension"] = pl.CapT,
                ["peakCompression"] = -low,
                ["peakTension"] = Math.Max(0, high),
                ["peakLateral"] = lateral,
                ["D"] = pl.D,
            });
        }
        return peaks;
    }

    /// <summary>
    /// Prefers the mode that matches the damping's modeA, otherwise the first mode listed, and
    /// returns 0 when there are no modes.
    /// </summary>
    internal static double DominantPeriod(JsonArray modes, JsonObject? damping) {
        var modeA = damping?["modeA"]?.GetValue<int>();
        var mode = modes.FirstOrDefault(x => modeA is not null && x?["mode"]?.GetValue<int>() == modeA) ?? modes.FirstOrDefault();
        return mode?["period"]?.GetValue<double>() ?? 0;
    }

    /// <summary>
    /// Averages the deck displacement over the last t1 seconds. When time ends at 20 s and t1 is
    /// 1.5 s, samples at 18.5 s or later are averaged. The last value is returned when t1 is not
    /// positive or NaN, or when the record is shorter than t1.
    /// </summary>
    internal static double Residual(IReadOnlyList<double> time, IReadOnlyList<double> deck, double t1) {
        if (deck.Count == 0) return 0;
        if (!(t1 > 0) || time[time.Count - 1] - time[0] < t1) return deck[deck.Count - 1];
        var from = time[time.Count - 1] - t1;
        double sum = 0;
        var count = 0;
        for (var i = 0; i < deck.Count; i++) {
            if (time[i] >= from) {
                sum += deck[i];
                count++;
            }
        }
        return count > 0 ? sum / count : deck[deck.Count - 1];
    }

    /// <summary>
    /// Creates a zeroed mass triple for a node on first use, then adds to it, so repeated calls
    /// accumulate.
    /// </summary>
    static void AddMass(int node, double mx, double my, double mz, JModel m) {
        if (!m.Mass.TryGetValue(node, out var mass)) m.Mass[node] = mass = new double[3];
        mass[0] += mx;
        mass[1] += my;
        mass[2] += mz;
    }

    internal sealed partial class JacketOptions {
        public int? Case { get; init; }
        public List<double> Directions { get; init; }
        public double Imperfection { get; init; }
        public double TargetDrift { get; init; }
        public int Steps { get; init; }
        public bool FixedBase { get; init; }
        public bool? Cyclic { get; init; }
        public double Heading { get; init; }
        public double Vertical { get; init; }
        public int PhaseSteps { get; init; }
        /// <summary>
        /// Null when no point load is given; otherwise it holds a node id and its force vector.
        /// </summary>
        public (int Node, double[] Force)? Point { get; init; }
    }
}
