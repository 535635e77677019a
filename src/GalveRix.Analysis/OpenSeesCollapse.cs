using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>
/// Translates a Frame Collapse study into the OpenSees solver.
///
/// The model is the static translation with the study's fibre sections as a
/// Frame Pushover block and a collapse block with the removal parameters and
/// the columns to remove. The procedure is dynamic unless the study asks for
/// the static one; GSA 2016 and UFC 4-023-03 ask for the column to be removed
/// over at most a tenth of the vertical period.
/// </summary>
public static class OpenSeesCollapse
{
    /// <summary>The study translation: the Frame Pushover fibre model with a Frame Collapse solution section.</summary>
    public static Translation Translate(FeaProject p, int? studyId)
    {
        var study = ModelTranslator.FindStudy(p, "FrameCollapse", studyId);
        if (study == null)
            return new Translation(new JsonObject(), new[] { "The model has no Frame Collapse study." }, Array.Empty<string>(),
                new StudyInfo(null, "Frame collapse", "FrameCollapse"));
        var info = new StudyInfo(study.Id, study.Name, "FrameCollapse");
        // The static translation is the base; its errors are kept and added to below.
        var t = ModelTranslator.Translate(p, "Static", study.Id);
        var errors = t.Errors.ToList();
        var o = study.Options ?? new StudyOptions();
        var collapse = o.Collapse as JsonObject ?? new JsonObject();
        var scenarios = collapse["scenarios"] as JsonArray ?? new JsonArray();
        // the frame data is built the shared way the pushover gets it; a frame
        // with no fibre sections passes while it has walls.
        if (!(o.Fiber?["sections"] is JsonArray fs && fs.Count > 0) && o.Fiber?["walls"] == null)
            errors.Add("The progressive collapse has no fibre sections: design the RC beams and columns (RC Beams, RC Columns) or give the steel members I, box or pipe profiles.");
        if (scenarios.Count == 0)
            errors.Add("The progressive collapse has no column to remove: pick columns (Assign › Pick columns to remove) or choose automatic locations in the study's properties.");
        // All errors are collected first, so the user sees every missing piece at once.
        if (errors.Count > 0) return t with { Errors = errors, Study = info };

        t.Input["analysis"] = "framecollapse"; t.Input["solver"] = "opensees";
        // The pushover settings are fixed here; only the fibre data and its optional blocks come
        // from the study.
        var frame = new JsonObject
        {
            ["direction"] = "X", ["pattern"] = "uniform", ["targetDrift"] = 0.02,
            ["steps"] = 100, ["stopAtShear"] = false,
            ["sections"] = o.Fiber!["sections"]!.DeepClone()
        };
        // Optional blocks are copied only when they hold something; soil only when it has
        // footings, walls whenever present.
        if (o.Fiber["plasticLength"] is JsonObject plen && plen.Count > 0) frame["plasticLength"] = plen.DeepClone();
        if (o.Fiber["soil"] is JsonObject soilBlock && soilBlock["footings"] is JsonArray fo && fo.Count > 0)
            frame["soil"] = soilBlock.DeepClone();
        if (o.Fiber["walls"] is JsonObject wallBlock) frame["walls"] = wallBlock.DeepClone();
        if (o.Fiber["rigid"] is JsonObject rigidBlock && rigidBlock.Count > 0) frame["rigid"] = rigidBlock.DeepClone();
        if (o.Fiber["hinges"] is JsonObject hingesBlock && hingesBlock.Count > 0) frame["hinges"] = hingesBlock.DeepClone();
        OpenSeesRunner.CopyFiberExtras(o.Fiber, frame);
        t.Input["framePushover"] = frame;
        var request = new JsonObject
        {
            ["procedure"] = collapse["procedure"]?.GetValue<string>() == "static" ? "static" : "dynamic",
            ["rampFraction"] = Positive(collapse["rampFraction"], 0.1), ["damping"] = Positive(collapse["damping"], 0.05),
            ["periods"] = Positive(collapse["periods"], 6), ["limit"] = Positive(collapse["limit"], 0.10),
            ["steps"] = Positive(collapse["steps"], 40), ["maxSteps"] = Positive(collapse["maxSteps"], 3000),
            ["scenarios"] = scenarios.DeepClone()
        };
        // omega is sent only when positive; otherwise the key is left out.
        if (collapse["omega"] is { } om && om.GetValue<double>() > 0) request["omega"] = om.GetValue<double>();
        // catenary is written only when turned off; its absence means on.
        if (collapse["catenary"] is { } ca && !ca.GetValue<bool>()) request["catenary"] = false;
        t.Input["collapse"] = request;

        var warnings = t.Warnings.ToList();
        // Same default as the request, so the default 0.1 never warns; 0.15 does.
        if (Positive(collapse["rampFraction"], 0.1) > 0.1)
            warnings.Add("The column is removed over more than a tenth of the vertical period: GSA 2016 and UFC 4-023-03 ask for at most a tenth.");
        return t with { Warnings = warnings, Study = info };
    }

    /// <summary>The study's input for one removal scenario: each scenario is its own OpenSees job.</summary>
    internal static JsonObject ForScenario(JsonObject studyInput, JsonNode scenario)
    {
        // Deep clone, so parallel scenarios never share or change the study input.
        var input = (JsonObject)studyInput.DeepClone();
        input["collapse"]!["scenario"] = scenario.DeepClone();
        // Each job sees one scenario and no list.
        input["collapse"]!.AsObject().Remove("scenarios");
        return input;
    }

    private static double Positive(JsonNode? n, double fallback) => n is not null && n.GetValue<double>() > 0 ? n.GetValue<double>() : fallback;

    /// <summary>
    /// Runs the progressive-collapse study: each removal scenario is its own
    /// OpenSees job, run in parallel, and the results are merged. A scenario
    /// that fails stays in the list with its message, and its reason goes under
    /// the warnings, so one failed scenario does not lose the others.
    /// </summary>
    public static string Run(Translation translation, Action<double, string>? report, CancellationToken ct)
    {
        // Expects a successful Translate, whose input always carries collapse.scenarios.
        var scenarios = translation.Input["collapse"]!["scenarios"]!.AsArray();
        var results = new JsonObject?[scenarios.Count];
        var failures = new string?[scenarios.Count];
        var done = 0;
        var par = OpenSeesRunner.ParallelRuns(scenarios.Count, translation.Input);
        System.Threading.Tasks.Parallel.For(0, scenarios.Count,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = par, CancellationToken = ct },
            i =>
            {
                // Each iteration writes only its own results and failures slot, so neither array
                // needs a lock.
                var input = ForScenario(translation.Input, scenarios[i]!);
                // a single scenario keeps the solver's running counter; over several
                // it would run from one to another and drop back again
                var one = scenarios.Count == 1 ? report : null;
                var raw = OpenSeesRunner.Run(input, one, ct);
                var r = JsonNode.Parse(raw)!.AsObject();
                if (r["ok"]?.GetValue<bool>() == true) results[i] = r;
                else failures[i] = r["message"]?.GetValue<string>();
                // Iterations finish on different threads; with 4 scenarios the second to finish
                // reports 0.05 + 0.9 × 2 / 4 = 0.5.
                var n = Interlocked.Increment(ref done);
                if (scenarios.Count > 1) report?.Invoke(0.05 + 0.9 * n / scenarios.Count, $"OpenSees · progressive collapse · scenario {n} of {scenarios.Count}");
            });
        // Cancellation surfaces as an exception, not as a partly merged result.
        ct.ThrowIfCancellationRequested();
        if (results.All(r => r == null))
            return new JsonObject { ["ok"] = false, ["message"] = failures.FirstOrDefault(f => f != null) ?? "OpenSees failed." }.ToJsonString();

        // Every scenario is the same model with a different removal, so the first success supplies
        // node ids, solver and stats.
        var first = results.First(r => r != null)!;
        var frames = new JsonArray();
        var scenarioOut = new JsonArray();
        var warnings = new JsonArray();
        var log = new JsonArray();
        double total = 0;
        for (var i = 0; i < scenarios.Count; i++)
        {
            var name = scenarios[i]!["name"]?.GetValue<string>() ?? $"Scenario {i + 1}";
            var r = results[i];
            if (r == null)
            {
                scenarioOut.Add(new JsonObject { ["name"] = name, ["ok"] = false, ["message"] = failures[i],
                    ["node"] = scenarios[i]!["node"]?.DeepClone(), ["elements"] = scenarios[i]!["elements"]?.DeepClone() });
                warnings.Add($"{name}: {failures[i]}");
                continue;
            }
            // Each job held one scenario, so its result is at index 0.
            var fc = r["frameCollapse"]!["scenarios"]![0]!.DeepClone().AsObject();
            var fr = r["frames"]!.AsArray();
            // frameStart and frameCount index the merged frames: 30 frames for A then 25 for B
            // gives B start 30, count 25.
            fc["ok"] = true; fc["frameStart"] = frames.Count; fc["frameCount"] = fr.Count;
            foreach (var f in fr)
            {
                var fo = f!.DeepClone().AsObject();
                // The scenario index follows the study's order, failed scenarios included.
                fo["scenario"] = i;
                fo["label"] = name + " · " + fo["label"]?.GetValue<string>();
                frames.Add(fo);
            }
            scenarioOut.Add(fc);
            foreach (var x in (r["warnings"] as JsonArray) ?? new JsonArray()) warnings.Add($"{name}: {x?.GetValue<string>()}");
            // The log keeps only its first 12 lines across all scenarios.
            foreach (var l in (r["log"] as JsonArray) ?? new JsonArray()) { if (log.Count < 12) log.Add(l?.GetValue<string>()); }
            // The sum of every job's time, not the wall time of the parallel run.
            total += r["stats"]?["ms"]?.GetValue<double>() ?? 0;
        }
        var obj = new JsonObject
        {
            ["ok"] = true,
            ["analysis"] = "framecollapse",
            ["nodeIds"] = first["nodeIds"]!.DeepClone(),
            ["frames"] = frames
        };
        obj["frameCollapse"] = new JsonObject
        {
            ["procedure"] = translation.Input["collapse"]!["procedure"]!.DeepClone(),
            ["damping"] = translation.Input["collapse"]!["damping"]!.DeepClone(),
            ["rampFraction"] = translation.Input["collapse"]!["rampFraction"]!.DeepClone(),
            ["scenarios"] = scenarioOut
        };
        obj["warnings"] = warnings;
        obj["log"] = log;
        obj["solver"] = first["solver"]?.DeepClone();
        obj["stats"] = (first["stats"]?.DeepClone() as JsonObject) ?? new JsonObject();
        obj["stats"]!["ms"] = total;
        return obj.ToJsonString();
    }
}
