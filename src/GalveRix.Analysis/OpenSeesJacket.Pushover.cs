/*
 * Runs a static push-over of a jacket model on OpenSees for each heading and packs the results
 * into one JSON string. Each heading gets its own model copy and script, and all scripts are built
 * before any engine starts. The runs then go in parallel, and each engine's text output is parsed
 * into step, load-factor and displacement histories. The successful run with the lowest peak load
 * factor governs and supplies the animation frames and the reported RSR. Events turns per-step
 * element forces and watched node displacements into first-yield, buckling and pile-failure events
 * ordered by step.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using static GalveRix.Analysis.OpenSeesRunner;

namespace GalveRix.Analysis;

/// <summary>
/// The jacket push-over on OpenSees: the monotonic load-displacement curve per heading, up to and
/// past the peak.  A run ends when the load falls below a share of the peak, when it no longer
/// converges, or when it reaches the target displacement.
/// </summary>
public static partial class OpenSeesJacket
{
    /// <summary>
    /// The result is a JSON string, or the string from Fail when every heading failed. Headings,
    /// environmental and the run arrays share one index k, so environmental must hold one load set
    /// per heading.
    /// </summary>
    private static string RunPushover(string exe, FeaProject p, FeaStudy study, JacketOptions o,
        JModel m, NodalLoads permanent, List<NodalLoads> environmental, List<double> headings,
        string loadsText, List<string> warnings, Action<double, string> report,
        CancellationToken ct, Stopwatch watch)
    {
        // Each direction is its own run on its own engine; the headings run side by side.
        int n              = headings.Count;
        // Entry k of runs, done and scripts belongs to headings[k], so parallel workers write
        // disjoint slots and need no lock for them.
        DirectionRun[] runs = new DirectionRun[n];
        double[] done      = new double[n];
        string[] scripts   = new string[n];
        for (int k = 0; k < n; k++)
        {
            // Writing a script advances the model's node counter and pile records, so each heading
            // gets a copy and no script sees another's nodes.
            var ms = CopyModel(m);
            scripts[k] = ApplySettings(PushoverScript(ms, permanent, environmental[k],
                headings[k], o), study.Options?.OpenSees);
            // Only the first copy's node counter and the pile Written values (matched by Curve)
            // are mirrored into m. The copies should all match, and later reads of m then agree
            // with what the scripts wrote.
            if (k == 0)
            {
                m.NextNode = ms.NextNode;
                foreach (var pl in m.Piles) pl.Written = ms.Piles.First(x => x.Curve == pl.Curve).Written;
            }
        }

        object lockObj = new();
        // At most four engines run at once, fewer if ParallelRuns allows fewer.
        Parallel.For(0, n, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Min(4, ParallelRuns(n, null)), CancellationToken = ct,
        },
        k =>
        {
            // A cancelled run leaves its slot null, and the throw after the loop keeps those slots
            // from being read.
            if (ct.IsCancellationRequested) return;
            runs[k] = RunPushoverOne(exe, scripts[k], environmental[k], headings[k], ct);
            // The done array and the report callback are shared across workers. For n = 4 with two
            // finished, progress is 0.15 + 0.8·2/4 = 0.55, capped at 0.94 so the final stages keep
            // their share.
            lock (lockObj)
            {
                done[k] = 1;
                report(Math.Min(0.94, 0.15 + 0.8 * done.Sum() / n), "OpenSees · push-over, direction " + (k + 1) + " of " + n);
            }
        });
        ct.ThrowIfCancellationRequested();

        // A failed heading only adds a warning. The whole analysis fails only when every heading
        // failed, and then it reports the first error.
        var failed = runs.Where(r => r.Error != null).ToList();
        if (failed.Count == runs.Length)
            return Fail("OpenSees failed: " + failed[0].Error, false);
        foreach (var f in failed)
            warnings.Add("Heading " + f.Heading.ToString("0.#") + "°: OpenSees failed (" + f.Error + ").");

        report(0.96, "OpenSees · reading the results");
        var dirJson = new JsonArray();
        var ok      = runs.Where(r => r.Error == null).ToList();
        // The governing heading is the successful one whose highest load factor is lowest, that
        // is, the weakest direction.
        var gov     = ok.OrderBy(r => r.Lambda.Max()).First();
        foreach (var r in runs)
        {
            // Failed headings stay in the directions array with their error, so the array indices
            // match runs and the governing index.
            if (r.Error != null) { dirJson.Add(new JsonObject { ["heading"] = r.Heading, ["error"] = r.Error }); continue; }
            dirJson.Add(DirectionJson(r, m));
        }
        // Frames come from the governing run only.
        var frames = PushoverFrames(gov, m);

        return new JsonObject
        {
            ["ok"] = true, ["analysis"] = "jacketpushover",
            ["nodeIds"] = new JsonArray(m.NodeIds.Select(x => (JsonNode)x).ToArray()),
            ["frames"] = frames, ["warnings"] = new JsonArray(warnings.Concat(
                runs.SelectMany(r => r.Log.Select(l => "Heading " + r.Heading.ToString("0.#") + "°, OpenSees: " + l))).Select(x => (JsonNode)x).ToArray()),
            ["log"] = new JsonArray(ok.Select(r => (JsonNode)("Heading " + r.Heading.ToString("0.#")
                + "°: RSR " + r.Lambda.Max().ToString("0.00") + " (" + ReasonText(r.Reason)
                + "), 100-year base shear " + (r.EnvShear / 1000).ToString("0") + " kN.")).ToArray()),
            ["solver"] = gov.Version == null ? "OpenSees" : "OpenSees " + gov.Version,
            ["stats"] = new JsonObject
            {
                ["nodes"] = m.Pos.Count, ["elements"] = m.Elems.Count, ["dofs"] = m.Pos.Count * 6,
                ["ms"] = watch.Elapsed.TotalMilliseconds,
            },
            ["jacketPushover"] = new JsonObject
            {
                ["directions"] = dirJson, ["governing"] = Array.IndexOf(runs, gov),
                ["rsr"] = gov.Lambda.Max(), ["referenceNode"] = m.RefNode, ["height"] = m.Height,
                ["loads"] = loadsText, ["permanent"] = permanent.Total()[2],
                ["imperfection"] = o.Imperfection,
                ["piles"] = new JsonArray(m.Piles.Where(pl => pl.Springs.Count > 0).Select(pl =>
                    (JsonNode)new JsonObject
                    {
                        ["curve"] = pl.Curve, ["D"] = pl.D,
                        ["capacityCompression"] = pl.CapC, ["capacityTension"] = pl.CapT,
                        ["springs"] = pl.Springs.Count, ["length"] = pl.Springs.Sum(s => s.Length),
                    }).ToArray()),
                ["fixedBase"] = o.FixedBase,
            },
        }.ToJsonString();
    }

    /// <summary>
    /// Any reason other than strength or convergence reads as the target displacement. The strength
    /// text shows the configured drop share, 80 % by default.
    /// </summary>
    private static string ReasonText(string reason) => reason switch
    {
        "strength"    => "the load fell below " + (100 * OpenSeesRunner.P("jacketStrengthDrop", 0.80)).ToString("0.#") + " % of the peak",
        "convergence" => "no convergence beyond the peak",
        _             => "reached the target displacement",
    };

    /// <summary>The model of one heading's run, copied: each run writes its own nodes and piles
    /// into its script, so each needs its own node positions and pile records.</summary>
    private static JModel CopyModel(JModel m) => new()
    {
        Pos = new Dictionary<int, double[]>(m.Pos), NodeIds = m.NodeIds, Elems = m.Elems, Fixes = m.Fixes,
        Links = m.Links, Piles = m.Piles.Select(pl => new JPile
        {
            Curve = pl.Curve, D = pl.D, T = pl.T, Fy = pl.Fy, E = pl.E, Nodes = pl.Nodes,
            Springs = pl.Springs, CapC = pl.CapC, CapT = pl.CapT,
            HeadElement = pl.HeadElement, HeadNode = pl.HeadNode, TipNode = pl.TipNode, Up = pl.Up,
        }).ToList(),
        NextNode = m.NextNode, NextElem = m.NextElem, NextMat = m.NextMat,
        RefNode = m.RefNode, Height = m.Height, MudlineZ = m.MudlineZ, Msl = m.Msl,
        Mass = m.Mass, Warnings = m.Warnings,
    };

    /// <summary>One heading's push-over run: the script on its own engine, read back into a
    /// DirectionRun. Error stays null when the run finished.</summary>
    private static DirectionRun RunPushoverOne(string exe, string script, NodalLoads env, double heading,
        CancellationToken ct)
    {
        // EnvShear is the horizontal magnitude of the total environmental load. For totals of 3000
        // and 4000 N in x and y it is 5000 N, which the log shows as 5 kN.
        var tot = env.Total();
        // The heading in degrees becomes a unit push direction in the horizontal plane. For
        // example, 90° gives roughly (0, 1, 0).
        double a = heading * Math.PI / 180.0;
        var r = new DirectionRun
        {
            Heading = heading, Dir = new[] { Math.Cos(a), Math.Sin(a), 0 },
            EnvShear = Math.Sqrt(tot[0] * tot[0] + tot[1] * tot[1]),
        };
        var run = RunScript(exe, script, new Dictionary<string, string>(), null, ct);
        r.Version = run.Version;
        // Only WARNING lines from the engine are kept, condensed with a limit of 3, and they are
        // kept even when the run fails.
        r.Log = OpenSeesRunner.Condense(run.Lines.Where(l => l.StartsWith("WARNING", StringComparison.Ordinal)), 3).ToList();
        // On failure the histories stay empty and only Error is set.
        if (!run.Ok) { r.Error = run.Error; return r; }
        ParsePushoverText(run.Text, r);
        r.Error = null;
        return r;
    }

    /// <summary>
    /// Reads the tokens of the engine's output. G gives the reference node's start position, S
    /// gives a step with its load factor and absolute position, and N, W and U give per-step
    /// element states, watched nodes and all nodes. STOP and DROP are flags.
    /// </summary>
    private static void ParsePushoverText(string text, DirectionRun r)
    {
        bool hardStop = false, drop = false;
        foreach (var line in text.Split('\n'))
        {
            var t = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0) continue;
            switch (t[0])
            {
                case "G":
                    // The start position also adds a zero displacement, so Ref has one entry more
                    // than Steps, the initial state first.
                    r.Ref0 = new[] { ParseDouble(t[1]), ParseDouble(t[2]), ParseDouble(t[3]) };
                    r.Ref.Add(new double[3]);
                    break;
                case "S":
                    r.Steps.Add(int.Parse(t[1], System.Globalization.CultureInfo.InvariantCulture));
                    r.Lambda.Add(ParseDouble(t[2]));
                    // Positions are stored relative to the G position. For example, x = 10.3
                    // against a start of 10.0 stores 0.3.
                    r.Ref.Add(new[] { ParseDouble(t[3]) - r.Ref0[0], ParseDouble(t[4]) - r.Ref0[1], ParseDouble(t[5]) - r.Ref0[2] });
                    break;
                case "N": r.State[int.Parse(t[1], System.Globalization.CultureInfo.InvariantCulture)] = ParseState(t); break;
                case "W": r.Watch[int.Parse(t[1], System.Globalization.CultureInfo.InvariantCulture)] = ParseNodes(t); break;
                case "U": r.Nodes[int.Parse(t[1], System.Globalization.CultureInfo.InvariantCulture)] = ParseNodes(t); break;
                case "STOP": hardStop = true; break;
                case "DROP": drop = true; break;
            }
        }
        // Even output with no G or S line leaves Ref with one zero entry.
        if (r.Ref.Count == 0) r.Ref.Add(new double[3]);
        // DROP outranks STOP, so a run that lost strength and then stopped converging reports
        // strength.
        r.Reason = drop ? "strength" : hardStop ? "convergence" : "target";
    }

    // ================ Event detection ================

    /// <summary>Finds, per member and per pile, when it first yielded or buckled, or for a pile
    /// when it plunged, pulled out or moved sideways, in the order it happened.  When pileFirst is
    /// given, the pile events are taken from it.</summary>
    private static (JsonArray Elements, JsonArray Piles) Events(IReadOnlyList<int> steps,
        Func<int, double> lambdaAt, Func<int, double> timeAt,
        Dictionary<int, Dictionary<int, double[]>> state,
        Dictionary<int, Dictionary<int, double[]>> watchNodes, JModel m, bool dynamic,
        IReadOnlyDictionary<(int Head, string Limit), (int Step, double Time)>? pileFirst = null)
    {
        var ev = new List<(int Step, JsonObject Ev)>();

        // Elements are grouped by Curve, one group per member or pile. The first element of a
        // group gives the material and section for the whole group.
        var byCurve = m.Elems.GroupBy(e => e.Curve).ToDictionary(g => g.Key, g => g.ToList());
        var pileCurves = m.Piles.Select(pl => pl.Curve).ToHashSet();
        var elements = new JsonArray();

        foreach (var (curve, els) in byCurve)
        {
            var first = els[0];
            // Yield strain et = Fy/E, and np is the squash load Fy·A.
            var et = first.Fy / first.Mat.E;
            double np = first.Fy * first.Prof.A;
            // The radius of gyration uses the weaker axis. The floors keep an empty section from
            // taking a square root of zero or dividing by zero.
            double r = Math.Sqrt(Math.Max(Math.Min(first.Prof.Iy, first.Prof.Iz), 1e-18)
                                 / Math.Max(first.Prof.A, 1e-12));
            // Slenderness uses the summed length of all elements in the group as the buckling
            // length.
            double lam = els.Sum(e => e.Length) / (Math.PI * r) * Math.Sqrt(first.Fy / first.Mat.E);
            // The buckling load is parabolic up to λ = 1.34 and Euler-type beyond it. At λ = 1 it
            // gives 0.722·np, and at λ = 2 it gives 0.225·np.
            double crN = np * (lam <= 1.34 ? 1 - 0.278 * lam * lam : 0.9 / (lam * lam));

            int? yieldStep = null, buckleStep = null;
            double n0 = 0, lam0 = 0, maxEps = 0, nMin = 0, nMax = 0;
            int yieldElement = 0;
            foreach (var st in steps)
            {
                // Steps without an element state frame are skipped. Those are steps the engine did
                // not report.
                if (!state.TryGetValue(st, out var frame)) continue;
                double fMin = double.PositiveInfinity, fMax = double.NegativeInfinity, fEps = 0;
                foreach (var el in els)
                {
                    if (!frame.TryGetValue(el.Id, out var v)) continue;
                    fMin = Math.Min(fMin, v[0]); fMax = Math.Max(fMax, v[0]);
                    // maxEps is the largest strain over the whole run, while fEps is the largest
                    // strain at this step only.
                    if (v[5] > maxEps) maxEps = v[5];
                    fEps = Math.Max(fEps, v[5]);
                    // Only fiber or pile elements can yield, and only the first element to reach
                    // et at the earliest step is recorded.
                    if (yieldStep == null && v[5] >= et && el.Kind is "fiber" or "pile") { yieldStep = st; yieldElement = el.Orig; }
                }
                // A step where no element of the group has data adds nothing.
                if (double.IsInfinity(fMin)) continue;
                // Both nMin and nMax start at zero, so a member only ever in tension still reports
                // nMin = 0.
                nMin = Math.Min(nMin, fMin); nMax = Math.Max(nMax, fMax);
                double lm = Math.Abs(lambdaAt(st));
                if (!pileCurves.Contains(curve) && buckleStep == null && first.Kind == "fiber")
                {
                    // n0 tracks the most compressive force so far, and lam0 the load factor at
                    // that moment.
                    if (fMin < n0) { n0 = fMin; lam0 = lm; }
                    // Dynamic: the strut buckles once its compression passes 0.9 of the buckling
                    // load while it has yielded.  Static: once its compression falls back below
                    // 85 % of the peak compression it reached, scaled by the load factor.
                    if (dynamic ? fMin < -0.9 * crN && fEps >= et
                                : n0 < -0.1 * np && lam0 > 0 && fMin > 0.85 * n0 * Math.Min(1, lm / lam0))
                        buckleStep = st;
                }
            }
            // The buckle event points to the middle element of the group. The yield event points
            // to the element that yielded first.
            if (yieldStep is int s1) ev.Add((s1, EventJson(s1, curve, yieldElement, "yield", lambdaAt, timeAt, dynamic)));
            if (buckleStep is int s2) ev.Add((s2, EventJson(s2, curve, els[els.Count / 2].Orig, "buckle", lambdaAt, timeAt, dynamic)));
            // Pile groups still give yield events, but they are left out of the member summary.
            if (!pileCurves.Contains(curve))
                elements.Add(new JsonObject
                {
                    ["curve"] = curve, ["maxStrain"] = Sig(maxEps), ["ductility"] = Sig(et > 0 ? maxEps / et : 0),
                    ["state"] = buckleStep != null ? "buckled" : yieldStep != null ? "yield" : "elastic",
                    ["nMin"] = Sig(nMin), ["nMax"] = Sig(nMax), ["Np"] = Sig(np),
                });
        }

        // A pile plunges or pulls out once its head force reaches 95 % of its capacity, and moves
        // sideways once its head has displaced a tenth of its diameter across its axis.
        foreach (var pl in m.Piles.Where(pl => pl.Springs.Count > 0))
        {
            // When pileFirst is given, the first-hit steps come from it, keyed by head element and
            // limit, and no threshold check runs here.
            if (pileFirst != null)
            {
                foreach (var limit in new[] { "plunge", "pullout", "lateral" })
                {
                    if (!pileFirst.TryGetValue((pl.HeadElement, limit), out var hit)) continue;
                    ev.Add((hit.Step, EventJson(hit.Step, pl.Curve, pl.HeadElement, limit,
                        lambdaAt, timeAt, dynamic)));
                }
                continue;
            }

            bool plunged = false, pulledOut = false, movedSideways = false;
            foreach (var st in steps)
            {
                if (state.TryGetValue(st, out var frame) && frame.TryGetValue(pl.HeadElement, out var v))
                {
                    // Axial force is negative in compression, so a plunge compares the negated
                    // force with the compression capacity.
                    if (!plunged && -v[0] >= 0.95 * pl.CapC) { plunged = true; ev.Add((st, EventJson(st, pl.Curve, pl.HeadElement, "plunge", lambdaAt, timeAt, dynamic))); }
                    if (!pulledOut && v[0] >= 0.95 * pl.CapT) { pulledOut = true; ev.Add((st, EventJson(st, pl.Curve, pl.HeadElement, "pullout", lambdaAt, timeAt, dynamic))); }
                }
                if (!movedSideways && watchNodes.TryGetValue(st, out var wf) && wf.TryGetValue(pl.HeadNode, out var wv))
                {
                    // The lateral offset is what remains after removing the component along the
                    // pile axis Up. For D = 1.5 m the limit is 0.15 m.
                    double along = Dot(new[] { wv[0], wv[1], wv[2] }, pl.Up);
                    double lat = Math.Sqrt(Math.Max(0, wv[0]*wv[0] + wv[1]*wv[1] + wv[2]*wv[2] - along*along));
                    if (lat > 0.1 * pl.D) { movedSideways = true; ev.Add((st, EventJson(st, pl.Curve, pl.HeadElement, "lateral", lambdaAt, timeAt, dynamic))); }
                }
            }
        }

        // Events are sorted by step. The sort is stable, so events on the same step keep their
        // insertion order, members before piles.
        return (new JsonArray(ev.OrderBy(e => e.Step).Select(e => (JsonNode)e.Ev).ToArray()), elements);
    }

    private static JsonObject EventJson(int step, int curve, int element, string kind, Func<int, double> lambdaAt,
        Func<int, double> timeAt, bool dynamic)
    {
        var o = new JsonObject
        {
            ["step"] = step, ["member"] = curve, ["element"] = element, ["kind"] = kind,
        };
        // Dynamic events carry a time, while static ones carry the load factor at that step.
        if (dynamic) o["time"] = Sig(timeAt(step)); else o["lambda"] = Sig(lambdaAt(step));
        return o;
    }
}
