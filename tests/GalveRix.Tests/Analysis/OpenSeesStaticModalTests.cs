using System.Text.Json.Nodes;
using GalveRix.Analysis;

namespace GalveRix.Tests.Analysis;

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
        Assert.Equal(9, frame["u"]!.AsArray().Count);
        Assert.Equal(1, frame["reactions"]![0]!["node"]!.GetValue<int>());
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
        Assert.Matches(@"uniaxialMaterial Elastic (\d+) 5000000\s+element zeroLength \d+ 3 4 -mat \1 -dir 5\s+equalDOF 3 4 1 2 3 4 6", script);
        Assert.Contains("rigidLink beam 2 5", script);
    }

    [Fact]
    public async Task ModalStudyReturnsItsModesWithFrequencies()
    {
        var result = await FrameProject.RunAsync("Modal", FrameProject.Build().ToJsonString(), 2);

        Assert.True(result.Success, result.Message);
        var frames = JsonNode.Parse(result.Json!)!["frames"]!.AsArray();
        Assert.Equal(2, frames.Count);
        var frequencies = frames.Select(f => f!["frequency"]!.GetValue<double>()).ToList();
        Assert.All(frequencies, f => Assert.True(f > 0));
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

        Environment.SetEnvironmentVariable("FEA_OPENSEES", Path.Combine(temp, "missing", "OpenSees"));
        var missing = await FrameProject.RunAsync("Static", FrameProject.Build().ToJsonString(), 1);
        Assert.False(missing.Success);
        Assert.Equal(OpenSeesRunner.NotFoundMessage, missing.Message);
    }
}
