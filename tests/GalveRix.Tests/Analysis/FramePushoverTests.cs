/*
 * Tests the Frame Pushover study on the two-storey frame from FramePushoverProjects, both by
 * running it through ChronoAnalysisService and by building its OpenSees script alone. Run checks
 * that the service reports success and parses its JSON. Script translates the project for study 1
 * and returns the script text without running anything. One theory gives each of ten features an
 * edit, a pattern the script must match and a check on the run's output. Other tests cover elastic
 * members on shear springs, a solid block, and the inputs the script builder refuses.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalveRix.Analysis;
using static GalveRix.Tests.Analysis.FramePushoverProjects;

namespace GalveRix.Tests.Analysis;

public class FramePushoverTests
{
    private static async Task<JsonNode> Run(string project)
    {
        // A new service is made for each run; study id 1 is the only study in these projects.
        var result = await new ChronoAnalysisService().RunAsync("FramePushover", project, 1, null, CancellationToken.None);
        Assert.True(result.Success, result.Message);
        return JsonNode.Parse(result.Json!)!;
    }

    /// <summary>
    /// The script is matched as text, so it is built without OpenSees ever running.
    /// </summary>
    private static string Script(string project) =>
        OpenSeesRunner.BuildScript(ModelTranslator.Translate(FeaProject.Parse(project), "FramePushover", 1).Input, "results.txt").Script;

    [Fact]
    public async Task TwoStoreyFrameGivesItsCurveAndHingeStates()
    {
        // The study's control node (the run would pick node 3, the first of the roof's).
        var root = await Run(TwoStorey(p => Fiber(p)["controlNode"] = 6));
        var push = root["framePushover"]!;
        Assert.Equal(6, push["controlNode"]!.GetValue<int>());
        var d = push["displacement"]!.AsArray().Select(x => x!.GetValue<double>()).ToList();
        var v = push["baseShear"]!.AsArray().Select(x => x!.GetValue<double>()).ToList();
        // Gravity, then the ten steps to 2 % of the 6 m height.
        Assert.Equal(11, d.Count);
        Assert.Equal(d.Count, v.Count);
        // A target drift of 0.02 times the 6 m roof height gives 0.12 m at the last step, checked
        // to six decimals.
        Assert.Equal(0.12, d[^1], 6);
        Assert.True(v[^1] > v[1] && v[1] > 0);
        Assert.Equal("X", push["direction"]!.GetValue<string>());

        // Both ends of the six fibre members, each with its curvature at every step, and their yield and crushing events.
        var hinges = push["hinges"]!.AsArray();
        // Six fibre members with two ends each give twelve hinges, and each hinge holds one
        // curvature per curve point.
        Assert.Equal(12, hinges.Count);
        Assert.All(hinges, h => Assert.Equal(11, h!["phi"]!.AsArray().Count));
        var events = push["events"]!.AsArray().Select(e => (e!["element"]!.GetValue<int>(), e["kind"]!.GetValue<string>())).ToList();
        Assert.Contains((1, "yield"), events);
        Assert.Contains((1, "crush"), events);
        Assert.NotEmpty(root["frames"]!.AsArray());
    }

    /// <summary>
    /// The switch below has a named arm for every entry except bridge, which falls to its default
    /// arm.
    /// </summary>
    public static TheoryData<string> Features =>
        new() { "imk", "imkSteel", "joint", "panelZones", "wall", "springs", "uplift", "bnwf", "shallow", "bridge" };

    // Steel I columns and girders.
    private const string SteelSections = """
        [{ "member": "steel", "kind": "I", "b": 0.3, "h": 0.3, "fy": 355e6, "Es": 2.1e11, "elements": [1, 2, 3, 4],
           "steel": { "tf": 0.019, "tw": 0.011, "A": 0.0149, "Iy": 2.517e-4, "Iz": 8.563e-5, "J": 1.85e-6 } },
         { "member": "steel", "kind": "I", "b": 0.18, "h": 0.4, "fy": 355e6, "Es": 2.1e11, "elements": [5, 6],
           "steel": { "tf": 0.0135, "tw": 0.0086, "A": 0.00845, "Iy": 2.313e-4, "Iz": 1.318e-5, "J": 5.1e-7 } }]
        """;

    // Each feature on the same frame: what it writes into the script, and what the run reads back of it.
    [Theory]
    [MemberData(nameof(Features))]
    public async Task FeatureIsWrittenAndReadBack(string feature)
    {
        // A footing under one node, named F plus the node id, with its spring values and a 2 m by
        // 2 m plan.
        JsonObject Footing(int node, double x) => new()
        {
            ["name"] = $"F{node}", ["nodes"] = new JsonArray(node), ["along"] = new JsonArray(1, 0, 0), ["centre"] = new JsonArray(x, 0, 0),
            ["K"] = new JsonArray(1e8, 1e8, 2e8), ["R"] = new JsonArray(1e8, 2e8, 1e8), ["L"] = 2.0, ["B"] = 2.0, ["h"] = 0.5,
        };
        // Both footings sit under the fixed nodes 1 and 4; the mode is the only thing that changes
        // between the four soil features.
        JsonObject Soil(string mode) => new() { ["mode"] = mode, ["footings"] = new JsonArray(Footing(1, 0), Footing(4, 6)), ["G"] = 5e7, ["grid"] = 3,
            ["shallow"] = new JsonObject { ["c"] = 0, ["phi"] = 30, ["gamma"] = 18000 } };
        // Each arm yields the edit applied to the project, a regex the script must match, and a
        // predicate that the run's output must satisfy.
        var (edit, written, readBack) = feature switch
        {
            "imk" => ((Action<JsonObject>)(p => Options(p)["openSees"]!["members"]!["imk"] = true),
                @"uniaxialMaterial IMKPeakOriented 800001 .*\r?\n.*\r?\nelement zeroLength 7 1 7 -mat 999998 999998 999998 999998 800001 800002 -dir 1 2 3 4 5 6",
                (Func<JsonNode, bool>)(r => r["warnings"]!.AsArray().Any(w => w!.GetValue<string>().StartsWith("Degrading (IMK) hinges"))
                    && r["framePushover"]!["hinges"]!.AsArray().Count == 12)),
            "joint" => (p =>
            {
                Options(p)["openSees"]!["members"]!["joints"] = true;
                // A joint spring at node 2 serving beam 5, with the same M and K about both axes.
                Fiber(p)["joints"] = JsonNode.Parse("""[{ "node": 2, "beams": [5], "x": { "M": 2e5, "K": 5e7 }, "y": { "M": 2e5, "K": 5e7 } }]""");
            }, @"element zeroLength 7 2 7 -mat 999997 999997 999997 800001 800002 999997 -dir 1 2 3 4 5 6(.|\n)*element forceBeamColumn 5 7 5 ",
                r => r["jointRotations"]![0]!["node"]!.GetValue<int>() == 2),
            // Lignos et al.'s columns (Mmax/My at its 1.3 bound) and Lignos & Krawinkler's girders (My = 1.1 Mp).
            "imkSteel" => (p =>
            {
                Options(p)["openSees"]!["members"]!["imk"] = true;
                Fiber(p)["sections"] = JsonNode.Parse(SteelSections);
            }, @"uniaxialMaterial IMKBilin 800001 1162854000 [\d.]+ 0.3 0.2 730959.78\d* 1.3 0.5 (.|\n)*uniaxialMaterial IMKBilin 800017 \d+ [\d.]+ [\d.]+ 0.2 [\d.]+ 1.1 0.4 ",
                r => r["framePushover"]!["hinges"]!.AsArray().Count == 12),
            // A Krawinkler panel zone at each of the four connections, the girders on its copy.
            "panelZones" => (p =>
            {
                Options(p)["openSees"]!["members"]!["panelZones"] = true;
                Fiber(p)["sections"] = JsonNode.Parse(SteelSections);
            }, @"uniaxialMaterial Hysteretic 800001 281160 0.00263714\d* 350363.7 (.|\n)*element zeroLength 7 2 7 -mat 999997 999997 999997 999997 800001 999997 (.|\n)*element forceBeamColumn 5 7 9 ",
                r => r["jointRotations"]!.AsArray().Select(j => j!["node"]!.GetValue<int>()).SequenceEqual([2, 3, 5, 6])),
            "wall" => (p =>
            {
                // A quad wall, element 7, spans the lower storey between nodes 1, 4, 5 and 2.
                p["mesh"]!["elements"]!.AsArray().Add(JsonNode.Parse("""{ "id": 7, "type": "Quad", "nodes": [1, 4, 5, 2], "material": "C30", "thickness": 0.2 }"""));
                // A wall with no fibre member: the frame's beams stay elastic.
                Fiber(p).Remove("sections");
                Fiber(p)["walls"] = JsonNode.Parse("""
                    { "fc": 3e7, "fy": 5e8, "Es": 2e11, "ecu": 0.004,
                      "panels": [{ "element": 7, "nodes": [1, 4, 5, 2], "width": 6, "height": 3, "t": 0.2, "rho": [0.01, 0.005, 0.01], "base": true }] }
                    """);
            }, @"element MVLEM_3D 7 1 4 5 2 3 ", r => r["framePushover"]!["walls"]!.AsArray().Count == 1),
            "springs" => (p => Fiber(p)["soil"] = Soil("linear"),
                @"uniaxialMaterial Elastic 800006 100000000\r?\nelement zeroLength 7 7 1 -mat 800001 800002 800003 800004 800005 800006 -dir 1 2 3 4 5 6",
                r => Reactions(r).SequenceEqual([7, 8])),
            "uplift" => (p => Fiber(p)["soil"] = Soil("uplift"),
                @"uniaxialMaterial Elastic 800003 100000000\r?\nelement zeroLength 7 7 1 -mat 800001 800002 800003 -dir 1 2 6 ",
                r => Reactions(r).Count == 2 + 2 * 9),
            "bnwf" => (p => Fiber(p)["soil"] = Soil("nonlinear"), @"element flatSliderBearing \d+ \d+ \d+ 800002 ",
                r => Reactions(r).Count > 2),
            "shallow" => (p => Fiber(p)["soil"] = Soil("shallow"), @"fix 1 1 1 1 1 1 1\r?\nfix 4 1 1 1 1 1 1",
                r => r["shallowFoundations"]!["footings"]!.AsArray().Count > 0),
            _ => (p => Fiber(p)["bridge"] = JsonNode.Parse("""
                    { "directions": ["longitudinal"],
                      "bearings": [{ "top": 6, "bottom": 3, "along": [1, 0, 0], "friction": 50000 }],
                      "bents": [{ "name": "Bent 1", "seat": [0, 0, 6], "along": [1, 0, 0], "across": [0, 1, 0], "weight": 800000,
                        "columns": [{ "section": 0, "base": [0, 0, 0], "top": [0, 0, 6], "elements": [1, 2], "z": [0, 1, 0], "lp": 0.4 }] }] }
                    """),
                @"uniaxialMaterial ElasticPP 800002 25000000 0.002\r?\n.*\r?\nelement twoNodeLink 7 3 6 -mat 800001 800002 800003 ",
                r => r["framePushover"]!["bridge"]!["bents"]![0]!["name"]!.GetValue<string>() == "Bent 1"),
        };
        string project = TwoStorey(edit);
        // The script is checked before the run, so a mismatch fails without waiting for OpenSees.
        Assert.Matches(new Regex(written), Script(project));
        Assert.True(readBack(await Run(project)));
    }

    /// <summary>
    /// Returns the node ids of the first frame's reactions in their reported order. The springs
    /// feature expects exactly [7, 8], and uplift expects 20 reactions: two, plus nine for each of
    /// the two footings.
    /// </summary>
    private static List<int> Reactions(JsonNode r) =>
        r["frames"]![0]!["reactions"]!.AsArray().Select(x => x!["node"]!.GetValue<int>()).ToList();

    // Member 1 alone hinged: the other, elastic members stand on their shear springs too. A solid block beside
    // the frame: its three-DOF nodes still give their frames.
    [Fact]
    public async Task ElasticMembersKeepTheirSpringsAndSolidsGiveTheirFrames()
    {
        var script = Script(TwoStorey(p =>
        {
            // Shear springs are switched on for every member, while only member 1 is given hinge
            // lengths.
            Options(p)["openSees"]!["members"]!["shearSprings"] = true;
            Fiber(p)["hinges"] = JsonNode.Parse("""{ "1": [0.4, 0.4] }""");
        }));
        // Captures the other node of the zero-length element that starts at node 2; elastic column
        // 2 must start from that node instead of from node 2 itself.
        var spring = Regex.Match(script, @"element zeroLength \d+ 2 (\d+) ").Groups[1].Value;
        Assert.Contains($"element elasticBeamColumn 2 {spring} 3 ", script);

        var root = await Run(TwoStorey(p =>
        {
            // Four nodes off the frame, at x = 10 and 11, with node 9 raised in y and node 10
            // raised in z, form the corners of a tetrahedron.
            foreach (var (id, x) in new[] { (7, 10.0), (8, 11.0), (9, 10.0), (10, 10.0) })
                p["geometry"]!["nodes"]!.AsArray().Add(new JsonObject { ["id"] = id, ["x"] = x, ["y"] = id == 9 ? 1 : 0, ["z"] = id == 10 ? 1 : 0 });
            p["mesh"]!["elements"]!.AsArray().Add(JsonNode.Parse("""{ "id": 7, "type": "Tetra", "nodes": [7, 8, 9, 10], "material": "C30" }"""));
            // Nodes 7-9 are fixed, which leaves node 10 of the solid free.
            p["constraints"]!.AsArray().Add(JsonNode.Parse("""{ "id": 2, "type": "Fixed", "targets": [7, 8, 9] }"""));
        }));
        // Thirty is ten nodes times three, so every frame carries the solid's four nodes as well
        // as the frame's six.
        Assert.All(root["frames"]!.AsArray(), f => Assert.Equal(30, f!["u"]!.AsArray().Count));
    }

    // What the OpenSees script builder refuses.
    [Fact]
    public void RefusesOffshoreChronoPushoverAndCablesOutsideStaticAndNonlinear()
    {
        JsonObject Input(Action<JsonObject> edit)
        {
            // Each case starts from the unedited frame's translated input and adds one key that
            // the script builder must refuse.
            var input = ModelTranslator.Translate(FeaProject.Parse(TwoStorey()), "FramePushover", 1).Input;
            edit(input);
            return input;
        }
        // Fails unless BuildScript throws NotSupportedException, and returns the exception's
        // message for the checks below.
        string Message(JsonObject input) =>
            Assert.Throws<NotSupportedException>(() => OpenSeesRunner.BuildScript(input, "results.txt")).Message;
        var cable = JsonNode.Parse("""[{ "id": 9, "n": [3, 6], "mat": 0, "A": 0.001 }]""");
        Assert.Contains("offshore models", Message(Input(i => i["offshore"] = new JsonObject())));
        Assert.Contains("does not run Chrono's pushover", Message(Input(i => i["pushover"] = new JsonObject())));
        // A pushover block alone is refused with one message; paired with a dynamic analysis, it
        // draws a different message.
        Assert.Contains("Dynamic study's plastic hinges", Message(Input(i => { i["pushover"] = new JsonObject(); i["analysis"] = "dynamic"; })));
        // Adding a cable to a pushover input is refused.
        Assert.Contains("cables in Static and Nonlinear studies only", Message(Input(i => i["cables"] = cable!.DeepClone())));
    }
}
