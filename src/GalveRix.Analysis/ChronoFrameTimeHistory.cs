using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>
/// The Chrono path of the frame time history: the static model translation plus the chosen ground
/// motion record (in m/s²), the damping and step settings, and the plastic hinges of the members.
/// Runs a single record, a record suite or an incremental dynamic analysis over scaled levels.
/// </summary>
public static class ChronoFrameTimeHistory
{
    /// <summary>
    /// Standard gravity. Record samples are in g and leave here in m/s², e.g. 0.3 at scale 2 gives
    /// 0.3 × 2 × 9.80665 = 5.884 m/s².
    /// </summary>
    private const double G = 9.80665;

    /// <summary>
    /// Accel is the first horizontal component, Accel2 the second and AccelV the vertical. Dt = 0
    /// marks a record that no run may use.
    /// </summary>
    internal sealed record GroundRecord(string Name, double Dt, double[] Accel, double[]? Accel2, double[]? AccelV);

    private static double[]? Values(JsonNode? n)
    {
        // A non-array, or fewer than two samples, counts as no component. A null sample reads as
        // 0.
        if (n is not JsonArray a || a.Count <= 1) return null;
        return a.Select(x => x?.GetValue<double>() ?? 0).ToArray();
    }

    /// <summary>The study's records; a record without a time step or samples gets Dt = 0 (unusable).</summary>
    internal static List<GroundRecord> Records(StudyOptions o)
    {
        JsonArray list = o.ThRecords as JsonArray ?? new JsonArray();
        return list.Select(r =>
        {
            var record = new GroundRecord(r?["name"]?.GetValue<string>() ?? "Record", r?["dt"]?.GetValue<double>() ?? 0,
                Values(r?["accel"]) ?? [], Values(r?["accel2"]), Values(r?["accelV"]));
            // Unusable records stay in the list with Dt = 0 rather than being dropped, so
            // positions still match ThRecord and the IDA factor rows.
            return record.Dt > 0 && record.Accel.Length > 1 ? record : record with { Dt = 0 };
        }).ToList();
    }

    internal static bool Usable(GroundRecord r) => r.Dt > 0;

    /// <summary>The selected record when it is usable, else the first usable one.</summary>
    internal static int Chosen(StudyOptions o, List<GroundRecord> records)
    {
        // An out-of-range ThRecord is clamped, e.g. 7 with three records picks 2. An empty list
        // clamps to 0 and is caught below.
        int index = Math.Clamp(o.ThRecord ?? 0, 0, Math.Max(0, records.Count - 1));
        // Returns -1 when no record is usable.
        return records.Count > 0 && Usable(records[index]) ? index : records.FindIndex(Usable);
    }

    private static (double[] H1, double[]? H2, double[]? V) Components(GroundRecord r, StudyOptions o)
    {
        string mode = o.ThComponents ?? "all";
        // "h1" keeps only the first horizontal and "h1h2" drops the vertical. Any other value,
        // "all" included, keeps every component the record has.
        double[]? h2 = mode == "h1" ? null : r.Accel2;
        double[]? v = mode is "h1" or "h1h2" ? null : r.AccelV;
        // Swapping needs a surviving second horizontal; the vertical never moves.
        return o.ThSwap == true && h2 is not null ? (h2, r.Accel, v) : (r.Accel, h2, v);
    }

    private static JsonArray Ms2(double[] a, double scale) =>
        new JsonArray(a.Select(x => (JsonNode?)(x * scale * G)).ToArray());

    /// <summary>
    /// Absent components are removed, not left alone. Sweep reuses a cloned input, and a stale
    /// accel2 or accelV from the study's record would otherwise drive another record's run.
    /// </summary>
    private static void SetMotion(JsonObject th, GroundRecord r, double scale, (double[] H1, double[]? H2, double[]? V) c)
    {
        th["dt"] = r.Dt;
        th["accel"] = Ms2(c.H1, scale);
        if (c.H2 is not null) th["accel2"] = Ms2(c.H2, scale);
        else th.Remove("accel2");
        if (c.V is not null) th["accelV"] = Ms2(c.V, scale);
        else th.Remove("accelV");
    }

    public static Translation Translate(FeaProject p, int? studyId)
    {
        FeaStudy? study = ModelTranslator.FindStudy(p, "FrameTimeHistory", studyId);
        if (study is null)
            return new Translation(new JsonObject(), ["The model has no Frame Time History study."], [],
                new StudyInfo(null, "Frame time history", "FrameTimeHistory"));
        var info = new StudyInfo(study.Id, study.Name, "FrameTimeHistory");
        // The frame model comes from the static translation of the same study, and its errors and
        // warnings carry over.
        Translation t = ModelTranslator.Translate(p, "Static", study.Id, null);
        List<string> errors = t.Errors.ToList();
        List<string> warnings = t.Warnings.ToList();
        StudyOptions o = study.Options ?? new StudyOptions();
        List<GroundRecord> records = Records(o);
        if (!records.Any(Usable))
            errors.Add("The time history has no ground motion record: import or generate one (Ground Motion).");
        if (errors.Count > 0) return t with { Errors = errors, Study = info };

        JsonObject input = t.Input;
        input["analysis"] = "frametimehistory";
        // Without a solver key, Handles routes this input to the Chrono path.
        input.Remove("solver");
        input.Remove("openSees");
        var push = new JsonObject { ["direction"] = o.PushDirection == "Y" ? "Y" : "X" };
        if (o.Fiber?["controlNode"] is JsonValue node && node.TryGetValue(out int controlNode))
            push["controlNode"] = controlNode;
        input["framePushover"] = push;

        // Chosen cannot be -1 here, because the check above returned when no record was usable.
        GroundRecord record = records[Chosen(o, records)];
        // Absent options fall back to a tail of 5 s, 1 sub-step, damping 0.05 and a drift limit of
        // 0.1. A zero tail or damping is kept, while a zero sub-step count or drift limit falls
        // back.
        var th = new JsonObject
        {
            ["tail"] = o.ThTail >= 0 ? o.ThTail.Value : 5.0,
            ["subSteps"] = o.ThSubSteps > 0 ? o.ThSubSteps.Value : 1,
            ["damping"] = o.ThDamping >= 0 ? o.ThDamping.Value : 0.05,
            ["driftLimit"] = o.ThDriftLimit > 0 ? o.ThDriftLimit.Value : 0.1
        };
        if (o.ThFrameStride > 0) th["frameStride"] = o.ThFrameStride.Value;
        if (o.ThDampModes is { Count: 2 } modes) th["modes"] = new JsonArray(modes[0], modes[1]);
        // A missing or non-positive scale runs the record as recorded (scale 1).
        SetMotion(th, record, o.ThScale > 0 ? o.ThScale.Value : 1, Components(record, o));
        input["timeHistory"] = th;

        JsonObject? hinges = ChronoFrameHinges.Build(p, o, input, warnings);
        if (hinges?["hinges"] is not JsonArray { Count: > 0 })
            warnings.Add("The time history found no member with a plastic capacity (steel profiles, or RC members with their fibre sections): the frame stays elastic.");
        if (hinges is not null) input["frameHinges"] = hinges;
        if (o.Fiber?["walls"] is not null)
            warnings.Add("Chrono models the walls as elastic shells: their fibre (MVLEM) panels need the OpenSees solver.");
        if (o.ThRemoval?["enabled"] is JsonValue removal && removal.TryGetValue(out bool enabled) && enabled)
            warnings.Add("Element removal needs the OpenSees solver (fibre strains): on Chrono the run stops at the collapse limit as usual.");
        // Duration is the sample count of the record's first horizontal × Dt, e.g. 500 samples at
        // 0.005 s = 2.5 s, which warns.
        if (record.Accel.Length * record.Dt < 3)
            warnings.Add("The ground motion record is shorter than 3 s.");
        return t with { Warnings = warnings, Study = info };
    }

    public static bool Handles(Translation t) =>
        t.Input["analysis"]?.GetValue<string>() == "frametimehistory" && t.Input["solver"] is null;

    internal static bool IsIda(StudyOptions o) => o.ThIda?["scales"] is JsonArray { Count: > 0 };

    internal static bool IsSuite(StudyOptions o) =>
        o.ThSuite?["enabled"] is JsonValue v && v.TryGetValue(out bool enabled) && enabled;

    public static string Run(FeaProject p, int? studyId, Translation t, Action<double, string> report, CancellationToken ct,
        Func<JsonObject, Action<double, string>?, CancellationToken, string> solve)
    {
        StudyOptions o = ModelTranslator.FindStudy(p, "FrameTimeHistory", studyId)?.Options ?? new StudyOptions();
        // A suite takes precedence over an IDA when both are set. Suite runs get no per-run
        // progress callback from here.
        if (IsSuite(o))
            return OpenSeesTimeHistory.RunSuite(p, studyId, t, report, ct, (input, c) => Finish(solve(input, null, c)));
        if (IsIda(o))
            return RunIda(p, studyId, t, report, ct, solve);
        return Finish(solve(t.Input, report, ct));
    }

    private static string Failure(string message) =>
        new JsonObject { ["ok"] = false, ["message"] = message }.ToJsonString();

    /// <summary>Turns the gravity-yield count and the collapse record of a successful run into warnings.</summary>
    public static string Finish(string output)
    {
        // The output must be a JSON object. A failed run, or one without frameTimeHistory, goes
        // back unchanged.
        JsonObject r = JsonNode.Parse(output)!.AsObject();
        if (r["ok"]?.GetValue<bool>() != true || r["frameTimeHistory"] is not JsonObject fth) return output;
        JsonArray warnings = r["warnings"] as JsonArray ?? new JsonArray();
        int gravityYield = fth["gravityYield"]?.GetValue<int>() ?? 0;
        fth.Remove("gravityYield");
        if (gravityYield > 0)
            warnings.Add($"{gravityYield} plastic hinge{(gravityYield == 1 ? "" : "s")} already yield under the gravity loads alone: those members are too weak for them (design the beams and columns first, or check the load combination of the study).");
        if (fth["collapse"] is JsonObject collapse)
        {
            double time = collapse["time"]!.GetValue<double>();
            warnings.Add(collapse["reason"]?.GetValue<string>() switch
            {
                "drift" => $"The frame collapsed at t = {time:0.00} s: a storey drift passed the collapse limit.",
                "time" => $"The analysis stopped at t = {time:0.00} s: the run reached its time limit; it counts as not converged.",
                _ => $"The analysis stopped at t = {time:0.00} s: it did not converge (the frame has probably collapsed)."
            });
        }
        r["warnings"] = warnings;
        return r.ToJsonString();
    }

    /// <summary>
    /// Incremental dynamic analysis: one run per record and level (the chosen record, or all of them),
    /// the full result kept for the run closest to the study's own scale, summaries for the others.
    /// </summary>
    public static string RunIda(FeaProject p, int? studyId, Translation baseTranslation, Action<double, string> report, CancellationToken ct,
        Func<JsonObject, Action<double, string>?, CancellationToken, string> solve) =>
        RunIda(p, studyId, baseTranslation, report, ct, (input, r, c) => Finish(solve(input, r, c)), "Chrono");

    /// <summary>The incremental dynamic analysis on <paramref name="solver"/>, whose <paramref name="solve"/> gives finished results.</summary>
    internal static string RunIda(FeaProject p, int? studyId, Translation baseTranslation, Action<double, string>? report, CancellationToken ct,
        Func<JsonObject, Action<double, string>?, CancellationToken, string> solve, string solver)
    {
        StudyOptions o = ModelTranslator.FindStudy(p, "FrameTimeHistory", studyId)!.Options;
        List<GroundRecord> records = Records(o);
        JsonArray? factors = o.ThIda!["factors"] as JsonArray;
        List<double> scales = (o.ThIda["scales"] as JsonArray)!.Select(x => x!.GetValue<double>()).ToList();
        // Without factors, the levels are the positive scales sorted and deduplicated, e.g. [2,
        // 0.5, 2, -1] gives [0.5, 2]. With factors they stay as given, because each factor row is
        // read by the same position k.
        List<double> levels = factors is null ? scales.Where(x => x > 0).Distinct().OrderBy(x => x).ToList() : scales;
        bool allRecords = o.ThIda["allRecords"]?.GetValue<bool>() ?? false;
        int chosen = Chosen(o, records);

        var jobs = new List<(int Record, double Scale, double Level)>();
        for (int i = 0; i < records.Count; i++)
        {
            if (!(allRecords || i == chosen) || !Usable(records[i])) continue;
            for (int k = 0; k < levels.Count; k++)
                jobs.Add((i, factors?[i]?[k]?.GetValue<double>() ?? levels[k], levels[k]));
        }
        if (jobs.Count == 0) return Failure("The incremental dynamic analysis has no level to run.");
        return Sweep(o, records, baseTranslation, jobs, o.ThIda, "ida", "incremental dynamic analysis", report, ct, solve, solver);
    }

    /// <summary>
    /// Runs the records at their scales (the jobs) with the study's settings, one after the other: the full result kept for
    /// the run of the chosen record closest to the study's own scale, summaries for the others, listed under
    /// frameTimeHistory.<paramref name="key"/> {runs, main}.
    /// </summary>
    internal static string Sweep(StudyOptions o, List<GroundRecord> records, Translation baseTranslation,
        List<(int Record, double Scale, double Level)> jobs, JsonNode? settings, string key, string what, Action<double, string>? report,
        CancellationToken ct, Func<JsonObject, Action<double, string>?, CancellationToken, string> solve, string solver)
    {
        int chosen = Chosen(o, records);
        double own = o.ThScale > 0 ? o.ThScale.Value : 1;
        // The main run is the chosen record's job whose scale is nearest the study's own on a log
        // scale. With own 1 and scales 0.5 and 1.5, |ln 1.5| = 0.41 beats |ln 0.5| = 0.69. With no
        // such job, main is job 0.
        int main = Enumerable.Range(0, jobs.Count).Where(i => jobs[i].Record == chosen)
            .OrderBy(i => Math.Abs(Math.Log(jobs[i].Scale / own))).FirstOrDefault();
        // The default limit per run is 3600; a zero or negative limit sends none.
        double timeLimit = settings?["timeLimit"] is JsonValue tl && tl.TryGetValue(out double limit) ? limit : 3600;

        var results = new JsonObject?[jobs.Count];
        string? firstError = null;
        for (int k = 0; k < jobs.Count; k++)
        {
            ct.ThrowIfCancellationRequested();
            (int rec, double scale, _) = jobs[k];
            // Each run starts from a fresh copy of the base input, so motion and flags never leak
            // between runs.
            var input = (JsonObject)baseTranslation.Input.DeepClone();
            JsonObject th = input["timeHistory"]!.AsObject();
            SetMotion(th, records[rec], scale, Components(records[rec], o));
            if (k != main) th["summaryOnly"] = true;
            if (timeLimit > 0) th["timeLimit"] = timeLimit;
            int index = k, count = jobs.Count;
            JsonObject result = JsonNode.Parse(solve(input, (f, stage) =>
                report?.Invoke(0.02 + 0.96 * (index + Math.Clamp(f, 0, 1)) / count,
                    $"{solver} · {what} · run {index + 1} of {count} · {stage}"), ct))!.AsObject();
            // A cancelled flag in the result ends the whole sweep as a cancellation, not as a
            // failed run.
            if (result["cancelled"]?.GetValue<bool>() ?? false) throw new OperationCanceledException();
            if (result["ok"]?.GetValue<bool>() ?? false) results[k] = result;
            else firstError ??= result["message"]?.GetValue<string>() ?? $"{solver} failed.";
        }
        if (results.All(r => r is null)) return Failure(firstError ?? $"{solver} failed.");
        // If the main run failed, the first successful one becomes main, and "main" in the output
        // is that job position.
        if (results[main] is null) main = Enumerable.Range(0, jobs.Count).First(i => results[i] is not null);

        JsonObject output = results[main]!;
        var runs = new JsonArray();
        for (int i = 0; i < jobs.Count; i++)
        {
            var run = new JsonObject
            {
                ["record"] = jobs[i].Record,
                ["name"] = records[jobs[i].Record].Name,
                ["scale"] = jobs[i].Scale,
                ["level"] = jobs[i].Level,
                ["ok"] = results[i] is not null
            };
            if (results[i]?["frameTimeHistory"] is JsonObject fth)
            {
                // Takes the larger of the peak and peak2 roof drifts; a missing peak2 counts as 0.
                run["maxRoofDrift"] = Math.Max(fth["peak"]!["roofDrift"]!.GetValue<double>(), fth["peak2"]?["roofDrift"]?.GetValue<double>() ?? 0);
                run["maxStoryDrift"] = fth["peak"]!["storyDrift"]!.DeepClone();
                run["peakShear"] = Math.Abs(fth["peak"]!["shear"]!.GetValue<double>());
                run["residualRoof"] = fth["residualRoof"]!.DeepClone();
                run["collapsed"] = fth["collapsed"]!.DeepClone();
                if (fth["collapse"] is not null) run["collapse"] = fth["collapse"]!.DeepClone();
                // A hinge counts as yielded when its phiMax exceeds phiY. Hinges without phiY
                // never count.
                run["hingesYielded"] = fth["hinges"] is JsonArray hinges
                    ? hinges.Count(h => h?["phiY"] is not null && h["phiMax"]!.GetValue<double>() > h["phiY"]!.GetValue<double>())
                    : 0;
            }
            runs.Add(run);
        }
        // The returned result is the main run's own, with every run's summary added under the key.
        output["frameTimeHistory"]!.AsObject()[key] = new JsonObject { ["runs"] = runs, ["main"] = main };
        JsonArray warnings = output["warnings"] as JsonArray ?? new JsonArray();
        if (results.Any(r => r is null))
            warnings.Add($"{results.Count(r => r is null)} of the {jobs.Count} runs failed: {firstError}");
        output["warnings"] = warnings;
        return output.ToJsonString();
    }
}
