/*
 * Translates the project's Frame Pushover study into an OpenSees input payload: the project is
 * first translated as a Static model for that study, then a "framePushover" object with push
 * settings and fibre data is added to the input. Translation errors, or a study with neither fibre
 * sections nor walls, are returned with the study info attached and no pushover object.
 */
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>
/// Builds the OpenSees input payload for a frame pushover study from a project. No solver is called here.
/// </summary>
public static class OpenSeesPushover
{
    public static Translation Translate(FeaProject project, int? studyId)
    {
        var study = ModelTranslator.FindStudy(project, "FramePushover", studyId);
        if (study is null) return new Translation(new JsonObject(), new[] { "The model has no Frame Pushover study." }, Array.Empty<string>(), new StudyInfo(null, "Frame pushover", "FramePushover"));

        var info = new StudyInfo(study.Id, study.Name, "FramePushover");
        var tr = ModelTranslator.Translate(project, "Static", study.Id);
        var errors = tr.Errors.ToList();
        var o = study.Options ?? new StudyOptions();
        var sections = o.Fiber?["sections"] as JsonArray;
        if (sections is null || sections.Count == 0)
            if (o.Fiber?["walls"] is null) errors.Add("The frame pushover has no fibre sections: design the RC beams and columns (RC Beams, RC Columns) or give the steel members I, box or pipe profiles.");
        // Reaching past this return means o.Fiber is non-null, since a null Fiber makes both
        // checks above fail and adds an error, so the later o.Fiber indexers cannot throw.
        if (errors.Count > 0) return tr with { Errors = errors, Study = info };

        var input = tr.Input;
        input["analysis"] = "framepushover";
        input["solver"] = "opensees";
        // Unset or non-positive options fall back to defaults; stopAtShear is true unless
        // explicitly false, and any direction other than "Y" becomes "X".
        input["framePushover"] = new JsonObject
        {
            ["direction"] = o.PushDirection == "Y" ? "Y" : "X",
            ["pattern"] = o.PushPattern == "uniform" ? "uniform" : "triangular",
            ["targetDrift"] = o.TargetDrift > 0 ? o.TargetDrift : 0.02,
            ["steps"] = o.LoadSteps > 0 ? o.LoadSteps : 100,
            ["stopAtShear"] = o.PushStopAtShear != false,
            ["sections"] = o.Fiber["sections"]?.DeepClone() ?? new JsonArray()
        };
        if (o.PushCyclic == true)
        {
            // Default cyclic amplitudes are drift ratios, e.g. a 0.02 maximum matching the default
            // target drift.
            var amplitudes = o.PushAmplitudes is { Count: > 0 } ? o.PushAmplitudes : [0.0025, 0.005, 0.01, 0.015, 0.02];
            input["framePushover"]!["cyclic"] = new JsonObject
            {
                ["amplitudes"] = new JsonArray(amplitudes.Select(x => (JsonNode)x).ToArray()),
                ["cycles"] = o.PushCycles > 0 ? o.PushCycles : 2
            };
        }
        // Nodes are deep-cloned because a JsonNode can have only one parent, and cloning also
        // leaves the study options unchanged.
        if (o.Fiber["plasticLength"] is JsonObject pl && pl.Count > 0) input["framePushover"]!["plasticLength"] = pl.DeepClone();
        // Soil is copied only when it holds a non-empty footings array.
        if (o.Fiber["soil"] is JsonObject soil && soil["footings"] is JsonArray fg && fg.Count > 0) input["framePushover"]!["soil"] = soil.DeepClone();
        if (o.Fiber["devices"] is JsonArray devices && devices.Count > 0) input["framePushover"]!["devices"] = devices.DeepClone();
        if (o.Fiber["walls"] is JsonObject wl) input["framePushover"]!["walls"] = wl.DeepClone();
        if (o.Fiber["rigid"] is JsonObject rg && rg.Count > 0) input["framePushover"]!["rigid"] = rg.DeepClone();
        if (o.Fiber["hinges"] is JsonObject hg && hg.Count > 0) input["framePushover"]!["hinges"] = hg.DeepClone();
        if (o.Fiber["bridge"] is JsonObject br) input["framePushover"]!["bridge"] = br.DeepClone();
        // The control node is copied only when it reads as an integer.
        if (o.Fiber["controlNode"] is JsonValue cn && cn.TryGetValue(out int controlNode)) input["framePushover"]!["controlNode"] = controlNode;
        OpenSeesRunner.CopyFiberExtras(o.Fiber, input["framePushover"]!.AsObject());
        return tr with { Study = info };
    }
}
