using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>
/// The OpenSees path of the frame time history: the fibre model of the frame pushover with the
/// ground motion of the time history. Runs a single record, a record suite or an incremental
/// dynamic analysis over scaled levels.
/// </summary>
public static class OpenSeesTimeHistory
{
    /// <summary>The fibre Frame Pushover model of the study with its time-history block (record, damping, steps).</summary>
    public static Translation Translate(FeaProject p, int? studyId)
    {
        // The Chrono translation resolves the study and builds the time-history block; its errors
        // stop this path before a pushover model is built.
        Translation th = ChronoFrameTimeHistory.Translate(p, studyId);
        if (th.Errors.Count > 0) return th;
        // The resolved id, not studyId, keeps both translations on the same study.
        Translation t = OpenSeesPushover.Translate(p, th.Study.Id);
        // Study is set to the time-history study on error too.
        if (t.Errors.Count > 0) return t with { Study = th.Study };

        t.Input["analysis"] = "frametimehistory";
        // A JsonNode can have only one parent, so the block is cloned before it joins the second
        // tree.
        t.Input["timeHistory"] = th.Input["timeHistory"]!.DeepClone();
        // The element removal of the study (a collapse simulation) runs on OpenSees only.
        if (th.Study.Id is { } id && ModelTranslator.FindStudy(p, "FrameTimeHistory", id)?.Options?.ThRemoval is JsonObject removal
            && removal["enabled"]?.GetValue<bool>() == true)
            t.Input["timeHistory"]!["removal"] = removal.DeepClone();
        if (th.Input["framePushover"]?["controlNode"] is JsonNode controlNode)
            t.Input["framePushover"]!["controlNode"] = controlNode.DeepClone();
        return t with { Study = th.Study };
    }

    public static bool IsSuite(FeaProject p, int? studyId) =>
        ModelTranslator.FindStudy(p, "FrameTimeHistory", studyId)?.Options is { } o && ChronoFrameTimeHistory.IsSuite(o);

    public static bool IsIda(FeaProject p, int? studyId) =>
        ModelTranslator.FindStudy(p, "FrameTimeHistory", studyId)?.Options is { } o && ChronoFrameTimeHistory.IsIda(o);

    /// <summary>The record suite: every record × scale of the study, solved with this case's settings
    /// (by OpenSees, or by <paramref name="solve"/> when given).</summary>
    /// <remarks>The suite's records are its "records" (indices of the study's records; all usable ones when absent), each
    /// at its "scales" (the study's own scale when absent); the runs are listed under frameTimeHistory.suite.</remarks>
    public static string RunSuite(FeaProject p, int? studyId, Translation t, Action<double, string>? report,
        CancellationToken ct, Func<JsonObject, CancellationToken, string>? solve = null)
    {
        StudyOptions o = ModelTranslator.FindStudy(p, "FrameTimeHistory", studyId)!.Options;
        var records = ChronoFrameTimeHistory.Records(o);
        JsonNode? suite = o.ThSuite;
        // Ids that are not numbers, out of range or repeated are dropped; an empty "records" array
        // picks nothing, unlike an absent one.
        var picked = suite?["records"] is JsonArray ids
            ? ids.Select(x => (int)OpenSeesRunner.Num(x, -1)).Where(i => i >= 0 && i < records.Count).Distinct()
            : Enumerable.Range(0, records.Count);
        // Non-positive scales are dropped; with none left, the study's scale (or 1) is the only
        // scale.
        var scales = (suite?["scales"] as JsonArray)?.Select(x => OpenSeesRunner.Num(x)).Where(x => x > 0).ToList() is { Count: > 0 } given
            ? given : [o.ThScale > 0 ? o.ThScale.Value : 1];
        // The level is the scale itself here. Three usable records at scales 0.5 and 1 give six
        // jobs.
        var jobs = picked.Where(i => ChronoFrameTimeHistory.Usable(records[i]))
            .SelectMany(i => scales.Select(s => (Record: i, Scale: s, Level: s))).ToList();
        if (jobs.Count == 0)
            return new JsonObject { ["ok"] = false, ["message"] = "The record suite has no usable record to run." }.ToJsonString();
        // A given solver ignores the runner's middle argument.
        return solve is null
            ? ChronoFrameTimeHistory.Sweep(o, records, t, jobs, suite, "suite", "record suite", report, ct, OpenSeesRunner.Run, "OpenSees")
            : ChronoFrameTimeHistory.Sweep(o, records, t, jobs, suite, "suite", "record suite", report, ct, (input, _, c) => solve(input, c), "Chrono");
    }

    /// <summary>Incremental dynamic analysis on OpenSees: one run per record and level.</summary>
    public static string RunIda(FeaProject p, int? studyId, Translation t, Action<double, string>? report,
        CancellationToken ct) =>
        ChronoFrameTimeHistory.RunIda(p, studyId, t, report, ct, OpenSeesRunner.Run, "OpenSees");
}
