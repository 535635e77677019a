using System.Text.Json.Nodes;
using GalveRix.Analysis;

namespace GalveRix.Tests.Analysis;

/// <summary>
/// DisableParallelization keeps this collection from running beside any other, since the variables
/// it sets are read by the whole process.
/// </summary>
[CollectionDefinition(nameof(OpenSeesProgram), DisableParallelization = true)]
public sealed class OpenSeesProgram;

/// <summary>Static and Modal studies on OpenSees (the stand-in FEA_OPENSEES names) through ChronoAnalysisService.RunAsync.
/// They set FEA_OPENSEES, FEA_OPENSEES_KEEP and TMPDIR, so they run alone.</summary>
[Collection(nameof(OpenSeesProgram))]
public sealed class OpenSeesStaticModalTests : OpenSeesEnvironment
{
    [Fact]
    public async Task StaticStudyHandsTheModelToOpenSeesAndReturnsItsNodes()
    {
        // The run's folder is kept in a temporary folder of the test's own, to read the script back.
        KeepRuns();

        var result = await FrameProject.RunAsync("Static", FrameProject.Build().ToJsonString(), 1);

        Assert.True(result.Success, result.Message);
        var root = JsonNode.Parse(result.Json!)!;
        Assert.Equal([1, 2, 3], root["nodeIds"]!.AsArray().Select(n => n!.GetValue<int>()));
        var frame = root["frames"]![0]!;
        // Nine entries for the three nodes, three values per node.
        Assert.Equal(9, frame["u"]!.AsArray().Count);
        Assert.Equal(1, frame["reactions"]![0]!["node"]!.GetValue<int>());
        // Single fails if the kept folder holds more than one run's script.
        var script = File.ReadAllLines(Directory.GetFiles(temp, "model.tcl", SearchOption.AllDirectories).Single())
            .Select(l => l.Trim()).ToHashSet();
        Assert.Subset(script, new HashSet<string> { "node 1 0 0 0", "node 2 0 0 3", "node 3 4 0 3", "fix 1 1 1 1 1 1 1",
            "load 2 5000 0 0 0 0 0", "load 3 0 0 -10000 0 0 0" });
    }

    [Fact]
    public async Task RigidLinkAndSemiRigidJointReachTheScript()
    {
        KeepRuns();
        // A beam 4-5 from node 4, which stands on node 3 and is joined to it by a spring about Y; node 5 tied to node 2.
        var project = FrameProject.Build();
        project["geometry"]!["nodes"]!.AsArray().Add(JsonNode.Parse("""{ "id": 4, "x": 4, "y": 0, "z": 3 }"""));
        project["geometry"]!["nodes"]!.AsArray().Add(JsonNode.Parse("""{ "id": 5, "x": 6, "y": 0, "z": 3 }"""));
        project["mesh"]!["elements"]!.AsArray().Add(JsonNode.Parse(
            """{ "id": 3, "type": "Beam", "nodes": [4, 5], "material": "S355", "profile": "HEB200" }"""));
        project["rigidLinks"] = JsonNode.Parse("""
            [{ "id": 1, "master": 3, "slave": 4, "spring": { "axis": [0, 2, 0], "k": 5e6 } },
             { "id": 2, "master": 2, "slave": 5, "dofs": [true, true, true, true, true, true] }]
            """);

        var result = await FrameProject.RunAsync("Static", project.ToJsonString(), 1);

        Assert.True(result.Success, result.Message);
        var script = File.ReadAllText(Directory.GetFiles(temp, "model.tcl", SearchOption.AllDirectories).Single());
        // The backreference makes the zeroLength element use the spring's own material tag. Axis
        // [0, 2, 0] gives direction 5, rotation about Y, so equalDOF ties every degree of freedom
        // but 5 and leaves that one to the spring.
        Assert.Matches(@"uniaxialMaterial Elastic (\d+) 5000000\s+element zeroLength \d+ 3 4 -mat \1 -dir 5\s+equalDOF 3 4 1 2 3 4 6", script);
        // A link with all six degrees of freedom set becomes a rigid beam link.
        Assert.Contains("rigidLink beam 2 5", script);
    }

    [Fact]
    public void CablesAndAHeldRigidLinkKeepTheirTagsAndReactions()
    {
        // A column 1-2 and a beam 2-3; node 3 carries a slack cable to node 4 (id 3, above the beams' ids).
        JsonObject Input(string extra) => JsonNode.Parse($$"""
            { "analysis": "static", "solver": "opensees",
              "materials": [ { "E": 2.1e11, "nu": 0.3, "density": 7850 } ],
              "nodes": [ { "id": 1, "p": [0, 0, 0] }, { "id": 2, "p": [0, 0, 3] }, { "id": 3, "p": [4, 0, 3] }, { "id": 4, "p": [8, 0, 3] } ],
              "beams": [ { "id": 1, "n": [1, 2], "mat": 0, "A": 0.01, "Iy": 1e-4, "Iz": 1e-4, "J": 1e-6 },
                         { "id": 2, "n": [2, 3], "mat": 0, "A": 0.01, "Iy": 1e-4, "Iz": 1e-4, "J": 1e-6 } ],
              "forces": [ { "node": 3, "f": [0, 0, -1000], "m": [0, 0, 0] } ], {{extra}} }
            """)!.AsObject();

        // The cable's free nodes get stabiliser springs of their own tags.
        var cables = Input("""
            "supports": [ { "node": 1, "fix": [1, 1, 1, 1, 1, 1] }, { "node": 4, "fix": [1, 1, 1, 0, 0, 0] } ],
            "cables": [ { "id": 3, "n": [3, 4], "mat": 0, "A": 0.001 } ]
            """);
        // The element tag is the third field of each "element" line.
        var tags = OpenSeesRunner.BuildScript(cables, "results.txt").Script.Split('\n')
            .Where(l => l.StartsWith("element ")).Select(l => l.Split(' ')[2]).ToList();
        // Tags are unique when the cable (id 3) and the stabiliser springs take none already used
        // by the beams.
        Assert.Equal(tags.Count, tags.Distinct().Count());

        // Node 2, pinned, is the master of a fully rigid link to node 3: a spring to a fixed ground node holds it.
        var held = Input("""
            "supports": [ { "node": 1, "fix": [1, 1, 1, 1, 1, 1] }, { "node": 2, "fix": [1, 1, 1, 0, 0, 0] } ],
            "rigidLinks": [ { "master": 2, "slave": 3, "fix": [1, 1, 1, 1, 1, 1] } ]
            """);
        var result = JsonNode.Parse(OpenSeesRunner.Run(held, null, CancellationToken.None))!;
        Assert.True(result["ok"]!.GetValue<bool>(), result["message"]?.GetValue<string>());
        var reactions = result["frames"]![0]!["reactions"]!.AsArray().Select(r => r!["node"]!.GetValue<int>()).ToList();
        // The ground node that holds the link is the plan's last node, so its reaction must be
        // among those reported.
        Assert.Contains(OpenSeesRunner.BuildScript(held, "results.txt").Plan.LastNode, reactions);
    }

    [Fact]
    public async Task ModalStudyReturnsItsModesWithFrequencies()
    {
        var result = await FrameProject.RunAsync("Modal", FrameProject.Build().ToJsonString(), 2);

        Assert.True(result.Success, result.Message);
        var frames = JsonNode.Parse(result.Json!)!["frames"]!.AsArray();
        // The last argument asks for two modes, so two frames come back.
        Assert.Equal(2, frames.Count);
        var frequencies = frames.Select(f => f!["frequency"]!.GetValue<double>()).ToList();
        Assert.All(frequencies, f => Assert.True(f > 0));
        // Modes come back in ascending order of frequency.
        Assert.True(frequencies[1] > frequencies[0]);
        Assert.All(frames, f => Assert.Equal(9, f!["u"]!.AsArray().Count));
    }

    [Fact]
    public async Task RunAsyncRefusesWhatItCannotRun()
    {
        var unreadable = await FrameProject.RunAsync("Static", "{not json", 1);
        Assert.False(unreadable.Success);
        Assert.StartsWith("The project could not be read", unreadable.Message);

        var unlicensed = await FrameProject.RunAsync("Static", FrameProject.Build(licence: false).ToJsonString(), 1);
        Assert.False(unlicensed.Success);
        Assert.Contains("OpenSees licence", unlicensed.Message);

        var unknown = await FrameProject.RunAsync("Sideways", FrameProject.Build().ToJsonString(), 1);
        Assert.False(unknown.Success);
        Assert.Contains("Unknown analysis type \"Sideways\"", unknown.Message);

        // This goes last: every run after it in this test would fail the same way.
        Environment.SetEnvironmentVariable("FEA_OPENSEES", Path.Combine(temp, "missing", "OpenSees"));
        var missing = await FrameProject.RunAsync("Static", FrameProject.Build().ToJsonString(), 1);
        Assert.False(missing.Success);
        Assert.Equal(OpenSeesRunner.NotFoundMessage, missing.Message);
    }
}
