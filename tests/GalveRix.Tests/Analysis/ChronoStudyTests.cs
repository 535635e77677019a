using System.Text.Json.Nodes;
using GalveRix.Analysis;

namespace GalveRix.Tests.Analysis;

/// <summary>The studies on the Chrono library (the stand-in under stubs/chrono), through the service the desktop registers.</summary>
[Collection("Chrono native")]
public class ChronoStudyTests
{
    private static double[] Numbers(JsonNode? a) => a!.AsArray().Select(x => x!.GetValue<double>()).ToArray();

    [Fact]
    public async Task ClassicStudiesRunOnTheModelTheyAreGiven()
    {
        string project = ChronoProject.Json((1, "Static", "{}"), (2, "Modal", """{"modes":3}"""),
            (3, "Dynamic", """{"duration":1,"timeStep":0.1}"""), (4, "Wave", """{"cases":[1,2],"phaseSteps":4}"""));

        AnalysisResult statics = await ChronoProject.Run(project, "Static", 1);
        JsonObject root = ChronoProject.Root(statics);
        // Two free nodes × 6 = 12 DOFs.
        Assert.StartsWith("Static 1: linear static solution (12 DOFs", statics.Message);
        Assert.Equal([1, 2, 3, 4], Numbers(root["nodeIds"]));
        // The input held both cases' loads: 20 kN along x at node 2, 100 kN down in all.
        JsonArray reactions = root["frames"]![0]!["reactions"]!.AsArray();
        // Reactions oppose the loads: −20 kN in x and +100 kN in z, within 6 decimals.
        Assert.Equal(-20000, reactions.Sum(r => r!["f"]![0]!.GetValue<double>()), 6);
        Assert.Equal(100000, reactions.Sum(r => r!["f"]![2]!.GetValue<double>()), 6);
        Assert.Equal("Static 1", root["study"]!["name"]!.GetValue<string>());

        AnalysisResult modal = await ChronoProject.Run(project, "Modal", 2);
        Assert.StartsWith("Modal 2: 3 modes, first at ", modal.Message);

        AnalysisResult dynamic = await ChronoProject.Run(project, "Dynamic", 3);
        // Duration 1 over a 0.1 s step gives 10 steps plus the initial frame = 11.
        Assert.StartsWith("Dynamic 3: 11 time frames", dynamic.Message);
        Assert.Equal(1, ChronoProject.Root(dynamic)["frames"]!.AsArray()[^1]!["time"]!.GetValue<double>(), 9);

        // The wave loads of each design case, in the study's order, four phases each.
        AnalysisResult wave = await ChronoProject.Run(project, "Wave", 4);
        // 2 design cases × 4 phase steps = 8 positions.
        Assert.StartsWith("Wave 4: 8 wave positions solved", wave.Message);
        JsonArray cases = ChronoProject.Root(wave)["offshore"]!["cases"]!.AsArray();
        Assert.Equal(["Storm 0°", "Storm 90°"], cases.Select(c => c!["name"]!.GetValue<string>()));
        // The second case's frames follow the first case's 0 to 3.
        Assert.Equal([4, 5, 6, 7], Numbers(cases[1]!["frames"]));
    }

    [Fact]
    public void WaveStudyFloatsASolidRectangleOnItsOwnArea()
    {
        // A flat bar 0.6 m by 0.2 m: it displaces and wets its 0.12 m², not the circle of its 0.6 m width.
        JsonObject p = JsonNode.Parse(ChronoProject.Json((1, "Wave", """{"cases":[1]}""")))!.AsObject();
        // The replacement keeps the name HEB300 so the elements still refer to it; A = 0.6 × 0.2 =
        // 0.12 m².
        p["profiles"] = JsonNode.Parse("""[ { "name": "HEB300", "shape": "Rectangle", "dims": [0.6, 0.2], "A": 0.12, "Iy": 3.6e-3, "Iz": 4e-4, "J": 1.2e-3 } ]""");
        Translation t = ModelTranslator.Translate(FeaProject.Parse(p.ToJsonString()), "Wave", 1);
        Assert.Empty(t.Errors);
        JsonObject member = t.Input["offshore"]!["members"]![0]!.AsObject();
        // D is the 0.6 m width, and Ab is the real 0.12 m² area rather than π·0.6²/4.
        Assert.Equal(0.6, member["D"]!.GetValue<double>(), 9);
        Assert.Equal(0.12, member["Ab"]!.GetValue<double>(), 9);
    }

    [Fact]
    public async Task StaticPerCaseGivesOneLabelledFramePerLoadCase()
    {
        AnalysisResult r = await ChronoProject.Run(ChronoProject.Json((1, "Static", """{"perCase":true}""")), "Static", 1);
        Assert.StartsWith("Static 1: 2 load cases solved (12 DOFs", r.Message);
        JsonArray frames = ChronoProject.Root(r)["frames"]!.AsArray();
        Assert.Equal(["Wind", "Dead"], frames.Select(f => f!["label"]!.GetValue<string>()));
        Assert.Equal(["Wind", "Dead"], frames.Select(f => f!["loadCase"]!.GetValue<string>()));
        // Each case ran with its own loads only: Wind sways node 2, Dead does not.
        Assert.Equal(0.02, frames[0]!["u"]![3]!.GetValue<double>(), 9);
        Assert.Equal(0, frames[1]!["u"]![3]!.GetValue<double>(), 9);
        Assert.Equal(-0.05, frames[1]!["u"]![5]!.GetValue<double>(), 9);
    }

    [Fact]
    public async Task MfemRunsASolidModel()
    {
        JsonObject p = JsonNode.Parse(ChronoProject.Json((1, "Static", """{"solver":"mfem"}""")))!.AsObject();
        // One tetrahedron over the frame's four nodes.
        p["mesh"] = JsonNode.Parse("""{"elements":[{"id":1,"type":"Tetra","nodes":[1,2,3,4],"material":"S355"}]}""");
        // All nodes lie at y = 0, so moving node 3 to y = 2 gives the tetrahedron a volume.
        p["geometry"]!["nodes"]![2]!["y"] = 2;
        p["constraints"]![0]!["targets"] = new JsonArray(1, 4);
        AnalysisResult r = await ChronoProject.Run(p.ToJsonString(), "Static", 1);
        JsonObject root = ChronoProject.Root(r);
        Assert.StartsWith("Static 1: linear static solution", r.Message);
        Assert.Contains(root["log"]!.AsArray(), l => l!.GetValue<string>().StartsWith("MFEM stand-in"));
    }

    [Fact]
    public async Task FramePushoverOnChronoIsFinished()
    {
        string project = ChronoProject.Json((1, "FramePushover", """{"solver":"chrono","targetDrift":0.04,"loadSteps":20}"""),
            (2, "FramePushover", """{"solver":"chrono","pushCyclic":true,"pushAmplitudes":[0.01,0.02],"pushCycles":1}"""));

        AnalysisResult r = await ChronoProject.Run(project, "FramePushover", 1);
        Assert.StartsWith("FramePushover 1: frame pushover with plastic hinges (Chrono)", r.Message);
        JsonObject fp = ChronoProject.Root(r)["framePushover"]!.AsObject();
        Assert.Equal("chrono", fp["solver"]!.GetValue<string>());
        // Target drift 0.04 × 3.5 m height = 0.14 m.
        Assert.Equal(0.14, fp["peak"]!["displacement"]!.GetValue<double>(), 9);
        Assert.True(fp["yield"]!["displacement"]!.GetValue<double>() is > 0 and < 0.14);
        Assert.Equal("end", fp["ultimate"]!["reason"]!.GetValue<string>());
        Assert.False(fp.ContainsKey("cyclic"));
        // Both ends of the three members are hinges; each event gets the displacement of its step.
        Assert.Equal(6, fp["hinges"]!.AsArray().Count(h => h!["model"]!.GetValue<string>() == "chrono" && !h.AsObject().ContainsKey("yielded")));
        // 0.14 m over 20 steps is 0.007 m each, so 0.028 m is step 4.
        Assert.All(fp["events"]!.AsArray(), e => Assert.Equal(0.028, e!["displacement"]!.GetValue<double>(), 9));

        // A cyclic push: marked cyclic, with its dissipated energy and no yield point.
        JsonObject cyclic = ChronoProject.Root(await ChronoProject.Run(project, "FramePushover", 2))["framePushover"]!.AsObject();
        Assert.True(cyclic["cyclic"]!.GetValue<bool>());
        Assert.True(cyclic.ContainsKey("energy"));
        Assert.False(cyclic.ContainsKey("yield"));
    }

    // A 0.1 s record peaking at 0.5 g, in a time history study on Chrono with these further options.
    private static string History(string options) =>
        """{"solver":"chrono","thRecords":[{"name":"Pulse","dt":0.02,"accel":[0,0.1,0.5,-0.3,0.2,0]}],"thTail":1,""" + options + "}";

    [Fact]
    public async Task FrameTimeHistoryOnChronoRunsARecordAndItsLevels()
    {
        string project = ChronoProject.Json(
            (1, "FrameTimeHistory", History("\"thDriftLimit\":0.005")),
            (2, "FrameTimeHistory", History("\"thScale\":2,\"thIda\":{\"scales\":[1,2,4]}")));

        AnalysisResult single = await ChronoProject.Run(project, "FrameTimeHistory", 1);
        Assert.StartsWith("FrameTimeHistory 1: nonlinear time history with plastic hinges (Chrono)", single.Message);
        JsonObject root = ChronoProject.Root(single);
        // Drift limit 0.005 is the 0.5 % collapse limit.
        Assert.False(root["frameTimeHistory"]!.AsObject().ContainsKey("gravityYield"));
        // 0.5 g gives the stand-in's 0.6 % storey drift, past the 0.5 % collapse limit.
        Assert.Contains(root["warnings"]!.AsArray(), w => w!.GetValue<string>().StartsWith("The frame collapsed at t = 0.06 s"));

        // The incremental dynamic analysis: one run per level, the full result at the study's own scale.
        JsonObject ida = ChronoProject.Root(await ChronoProject.Run(project, "FrameTimeHistory", 2))["frameTimeHistory"]!["ida"]!.AsObject();
        // The study's own scale is 2, index 1 of the levels [1, 2, 4].
        Assert.Equal(1, ida["main"]!.GetValue<int>());
        // Drift scales linearly with the levels 1, 2 and 4.
        Assert.Equal([0.005, 0.01, 0.02], ida["runs"]!.AsArray().Select(x => Math.Round(x!["maxRoofDrift"]!.GetValue<double>(), 9)));
    }

    [Fact]
    public async Task FrameCollapseOnChronoRunsEachScenario()
    {
        string project = ChronoProject.Json((1, "FrameCollapse", """
            {"solver":"chrono","collapse":{"procedure":"static","steps":4,
             "scenarios":[{"name":"Column A","node":2},{"name":"Column B","node":3}]}}
            """));
        AnalysisResult r = await ChronoProject.Run(project, "FrameCollapse", 1);
        Assert.StartsWith("FrameCollapse 1: progressive collapse with plastic hinges (Chrono)", r.Message);
        JsonObject root = ChronoProject.Root(r);
        JsonArray scenarios = root["frameCollapse"]!["scenarios"]!.AsArray();
        // Four steps per scenario, so the second scenario starts at frame 4.
        Assert.Equal([0, 4], scenarios.Select(s => s!["frameStart"]!.GetValue<int>()));
        // Frame 7 is the last of Column B's four steps.
        Assert.Equal("Column B · Load factor 2.5", root["frames"]![7]!["label"]!.GetValue<string>());
    }
}
