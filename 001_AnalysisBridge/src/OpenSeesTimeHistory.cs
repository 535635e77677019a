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
        Translation th = ChronoFrameTimeHistory.Translate(p, studyId);
        if (th.Errors.Count > 0) return th;
        Translation t = OpenSeesPushover.Translate(p, th.Study.Id);
        if (t.Errors.Count > 0) return t with { Study = th.Study };

        t.Input["analysis"] = "frametimehistory";
        t.Input["timeHistory"] = th.Input["timeHistory"]!.DeepClone();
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
    public static string RunSuite(FeaProject p, int? studyId, Translation t, Action<double, string>? report,
        CancellationToken ct, Func<JsonObject, CancellationToken, string>? solve = null) =>
        throw new NotImplementedException("Frame time history (suite): OpenSeesTimeHistory.RunSuite is filled by the issue on the frame time history suite");

    /// <summary>Incremental dynamic analysis on OpenSees: one run per record and level.</summary>
    public static string RunIda(FeaProject p, int? studyId, Translation t, Action<double, string>? report,
        CancellationToken ct) =>
        throw new NotImplementedException("Frame time history (IDA) on OpenSees: OpenSeesTimeHistory.RunIda is filled by the issue on the frame time history IDA");
}
