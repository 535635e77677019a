/*
 * Turns a Frame Collapse study into a Chrono input and runs it once per column-removal scenario.
 * Translate starts from the Static translation of the same study, so the frame and its loads come
 * from there. It then adds a "collapse" request with defaulted options, plastic hinges and
 * warnings, and removes the solver keys so that Handles recognises the result. Run copies that
 * input once per scenario and passes each copy to the supplied solve delegate, mapping its
 * progress into one overall range. It then merges the per-scenario replies into one JSON reply:
 * shared frames, one summary per scenario, warnings, log and summed time.
 */
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// Progressive collapse of a moment frame: columns are removed one scenario at a
/// time, each removal running either a dynamic analysis with a ramped removal or a
/// static pushdown. Plastic hinges are placed at members with a plastic capacity;
/// Chrono's frame elements are small-displacement beams, so the tie (catenary)
/// action of the beams over the removed column is not modelled.
public static class ChronoFrameCollapse
{
    /// <summary>
    /// Returns the node only when it is a JSON number greater than zero; zero, negatives, strings
    /// and missing values all give the fallback.
    /// </summary>
    private static double Positive(JsonNode? node, double fallback) =>
        node is JsonValue v && v.TryGetValue(out double d) && d > 0 ? d : fallback;

    public static Translation Translate(FeaProject project, int? studyId)
    {
        var study = ModelTranslator.FindStudy(project, "FrameCollapse", studyId);
        // A missing study gives an empty input with one error, so no solve is attempted.
        if (study == null)
            return new Translation(new JsonObject(), ["The model has no Frame Collapse study."], [],
                new StudyInfo(null, "Frame collapse", "FrameCollapse"));

        var info = new StudyInfo(study.Id, study.Name, "FrameCollapse");
        // The frame and its loads come from the Static translation of the same study.
        var baseTranslation = ModelTranslator.Translate(project, "Static", study.Id);
        var errors = baseTranslation.Errors.ToList();
        var warnings = baseTranslation.Warnings.ToList();
        var options = study.Options ?? new StudyOptions();
        var collapse = options.Collapse as JsonObject ?? new JsonObject();
        var scenarios = collapse["scenarios"] as JsonArray ?? new JsonArray();
        if (scenarios.Count == 0)
            errors.Add("The progressive collapse has no column to remove: pick columns (Assign › Pick columns to remove) or choose automatic locations in the study's properties.");
        // The base translation's own errors are returned together with the missing-scenario error,
        // with the study info replaced by the collapse study.
        if (errors.Count > 0)
            return baseTranslation with { Errors = errors, Study = info };

        var input = baseTranslation.Input;
        input["analysis"] = "framecollapse";
        // Removing "solver" is what makes Handles true for this input, since Handles requires
        // "solver" to be absent.
        input.Remove("solver");
        input.Remove("openSees");
        // Any procedure other than "static", including a missing one, runs the dynamic analysis;
        // other options fall back to the defaults shown when not positive.
        var request = new JsonObject
        {
            ["procedure"] = (string?)collapse["procedure"] == "static" ? "static" : "dynamic",
            ["rampFraction"] = Positive(collapse["rampFraction"], 0.1),
            ["damping"] = Positive(collapse["damping"], 0.05),
            ["periods"] = Positive(collapse["periods"], 6),
            ["limit"] = Positive(collapse["limit"], 0.1),
            ["steps"] = Positive(collapse["steps"], 40),
            ["maxSteps"] = Positive(collapse["maxSteps"], 3000),
            ["scenarios"] = scenarios.DeepClone(),
        };
        // Omega is written only when positive; otherwise the key is left out of the request.
        if (Positive(collapse["omega"], 0) > 0) request["omega"] = Positive(collapse["omega"], 0); // override
        input["collapse"] = request;

        // Plastic hinges at the members that have a plastic capacity.
        var frame = ChronoFrameHinges.Build(project, options, input, warnings);
        // A null result from Build and an empty hinge list both give this warning.
        if (frame?["hinges"] is not JsonArray h || h.Count == 0)
            warnings.Add("The progressive collapse found no member with a plastic capacity (steel profiles, or RC members with their fibre sections): the frame stays elastic.");
        if (frame != null) input["frameHinges"] = frame;

        // The warning is left out only when "catenary" is the boolean false; a missing value, true
        // or a non-boolean value all add it.
        if (collapse["catenary"] is not JsonValue cat || !cat.TryGetValue(out bool useCatenary) || useCatenary)
            warnings.Add("Chrono's frame collapse uses small-displacement beams with P-Δ: catenary (tie) action of the beams over the removed column is not modelled, so the capacity is the flexural one (conservative). The OpenSees solver models it.");
        if (options.Fiber?["walls"] != null)
            warnings.Add("Chrono models the walls as elastic shells: their fibre (MVLEM) panels need the OpenSees solver.");
        // Uses the same Positive rule as the request, so a zero or negative ramp falls back to 0.1
        // and gives no warning.
        if (Positive(collapse["rampFraction"], 0.1) > 0.1)
            warnings.Add("The column is removed over more than a tenth of the vertical period: GSA 2016 and UFC 4-023-03 ask for at most a tenth.");

        return baseTranslation with { Warnings = warnings, Study = info };
    }

    /// True if this translation is for Chrono's frame collapse.
    public static bool Handles(Translation t) =>
        t.Input["analysis"]?.GetValue<string>() == "framecollapse" && t.Input["solver"] == null;

    /// Runs the framecollapse request once per scenario (progress and cancellation
    /// pass through) and merges the results into one reply.
    public static string Run(Translation translation, Action<double, string> report, CancellationToken ct,
        Func<JsonObject, Action<double, string>, CancellationToken, string> solve)
    {
        // Relies on the "collapse" object that Translate wrote, with its "scenarios" array.
        var scenarios = translation.Input["collapse"]!["scenarios"]!.AsArray();
        var results = new JsonObject?[scenarios.Count];
        var errors = new string?[scenarios.Count];
        for (var i = 0; i < scenarios.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Each scenario works on a deep copy, so the shared input keeps its full array for the
            // merge below; the copy holds a single "scenario" in place of the array.
            var request = (JsonObject)translation.Input.DeepClone();
            request["collapse"]!["scenario"] = scenarios[i]!.DeepClone();
            request["collapse"]!.AsObject().Remove("scenarios");
            int index = i, count = scenarios.Count;
            // Overall progress runs from 0.02 to 0.98, e.g. with 4 scenarios, scenario index 1 at
            // f = 0.5 reports 0.02 + 0.96 × 1.5 / 4 = 0.38; stage labels get the scenario prefix
            // only when there is more than one scenario.
            var reply = JsonNode.Parse(solve(request, (f, stage) =>
                report(0.02 + 0.96 * (index + Math.Clamp(f, 0, 1)) / count,
                    count == 1 ? stage : $"Chrono · progressive collapse · scenario {index + 1} of {count} · {stage}"), ct))!.AsObject();
            // A cancelled reply stops the remaining scenarios; a failed one only records its
            // message, and the loop goes on.
            if (reply["cancelled"]?.GetValue<bool>() ?? false) throw new OperationCanceledException();
            if (reply["ok"]?.GetValue<bool>() ?? false) results[i] = reply;
            else errors[i] = reply["message"]?.GetValue<string>();
        }
        // When every scenario failed, the reply carries the first recorded message.
        if (results.All(r => r == null))
            return new JsonObject { ["ok"] = false, ["message"] = errors.FirstOrDefault(e => e != null) ?? "Chrono failed." }.ToJsonString();

        // The first successful reply supplies nodeIds, solver and the base stats for the merged
        // reply.
        var first = results.First(r => r != null)!;
        var frames = new JsonArray();
        var scenarioOut = new JsonArray();
        var warnings = new JsonArray();
        var log = new JsonArray();
        double ms = 0;
        for (var i = 0; i < scenarios.Count; i++)
        {
            var name = scenarios[i]!["name"]?.GetValue<string>() ?? $"Scenario {i + 1}";
            var r = results[i];
            if (r == null)
            {
                // A failed scenario still lists its node and elements from the request, so it can
                // be shown next to the successful ones.
                scenarioOut.Add(new JsonObject { ["name"] = name, ["ok"] = false, ["message"] = errors[i], ["node"] = scenarios[i]!["node"]?.DeepClone(), ["elements"] = scenarios[i]!["elements"]?.DeepClone() });
                warnings.Add(name + ": " + errors[i]);
                continue;
            }
            // Each reply describes a single scenario, so its summary is the first entry of its own
            // scenarios array.
            var scenario = r["frameCollapse"]!["scenarios"]![0]!.DeepClone().AsObject();
            var shapes = r["frames"]!.AsArray();
            scenario["ok"] = true;
            // frameStart indexes into the merged frames array, e.g. if scenario 0 produced 10
            // frames, scenario 1 starts at 10.
            scenario["frameStart"] = frames.Count;
            scenario["frameCount"] = shapes.Count;
            foreach (var node in shapes)
            {
                var frame = node!.DeepClone().AsObject();
                frame["scenario"] = i;
                frame["label"] = name + " · " + frame["label"]?.GetValue<string>();
                frames.Add(frame);
            }
            // The gravity-yield count is moved out of the summary and into a warning, and only
            // when it is above zero.
            if (scenario.ContainsKey("gravityYield"))
            {
                var gy = scenario["gravityYield"]?.GetValue<int>() ?? 0;
                scenario.Remove("gravityYield");
                if (gy > 0)
                    warnings.Add($"{name}: {gy} plastic hinge{(gy == 1 ? "" : "s")} already yield under the gravity loads of the intact frame: those members are too weak for them.");
            }
            // With the default limit of 0.1, the displacement warning reads 100 mm.
            var limit = scenario["limit"]?.GetValue<double>() ?? 0;
            if (scenario["collapse"]?["reason"]?.GetValue<string>() == "displacement")
                warnings.Add($"{name}: collapse — the node above the removed column dropped more than {limit * 1000:0} mm.");
            else if (scenario["collapse"] != null)
                warnings.Add(name + ": the analysis stopped, it did not converge after the column removal (the frame has probably collapsed).");
            // A static pushdown that did not collapse but has a negative omegaStep gets a warning
            // with its omega and capacity.
            if (scenario["procedure"]?.GetValue<string>() == "static" && scenario["collapse"] == null
                && (scenario["omegaStep"]?.GetValue<int>() ?? 0) < 0)
                warnings.Add($"{name}: the pushdown did not reach the dynamic increase factor Ω_N = {scenario["omega"]?.GetValue<double>():0.00} (capacity {scenario["capacity"]?.GetValue<double>():0.00}).");
            scenarioOut.Add(scenario);
            foreach (var w in r["warnings"] as JsonArray ?? []) warnings.Add(name + ": " + w?.GetValue<string>());
            foreach (var line in r["log"] as JsonArray ?? [])
                if (log.Count < 12) log.Add(line?.GetValue<string>());
            // The time is the sum over successful scenarios; the other stats come from the first
            // successful one only.
            ms += r["stats"]?["ms"]?.GetValue<double>() ?? 0;
        }
        var json = new JsonObject
        {
            ["ok"] = true,
            ["analysis"] = "framecollapse",
            ["nodeIds"] = first["nodeIds"]!.DeepClone(),
            ["frames"] = frames,
        };
        // Procedure, damping and ramp fraction are copied from the translated request, not from
        // the solver replies.
        json["frameCollapse"] = new JsonObject
        {
            ["solver"] = "chrono",
            ["procedure"] = translation.Input["collapse"]!["procedure"]!.DeepClone(),
            ["damping"] = translation.Input["collapse"]!["damping"]!.DeepClone(),
            ["rampFraction"] = translation.Input["collapse"]!["rampFraction"]!.DeepClone(),
            ["scenarios"] = scenarioOut,
        };
        json["warnings"] = warnings;
        json["log"] = log;
        json["solver"] = first["solver"]?.DeepClone();
        var stats = first["stats"]?.DeepClone() as JsonObject ?? new JsonObject();
        stats["ms"] = ms;
        json["stats"] = stats;
        return json.ToJsonString();
    }
}
