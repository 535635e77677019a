/*
 * Runs BemRunner on a five-panel box hull, collects the progress stages it reports, and reads the
 * HDF5 file it writes back through Bemio. BoxRequest is also used by ToolsNotFoundTests.
 */
using System.Text.Json.Nodes;
using GalveRix.Analysis;

namespace GalveRix.Tests.Tools;

public class BemRunnerTests : TempFolder
{
    /// <summary>
    /// Records the name of each reported stage, in the order the stages are reported.
    /// </summary>
    private sealed class Stages(List<string> into) : IProgress<AnalysisProgress>
    {
        public void Report(AnalysisProgress value) => into.Add(value.Stage);
    }

    // A 2 m box hull, 1 m deep: its bottom and four sides.
    internal static JsonObject BoxRequest(string output) => new()
    {
        ["name"] = "box", ["output"] = output, ["omega"] = new JsonArray(0.5, 1.0),
        ["panels"] = JsonNode.Parse("""
            [[[-1,-1,-1],[-1,1,-1],[1,1,-1],[1,-1,-1]], [[-1,-1,0],[-1,-1,-1],[1,-1,-1],[1,-1,0]],
             [[1,-1,0],[1,-1,-1],[1,1,-1],[1,1,0]], [[1,1,0],[1,1,-1],[-1,1,-1],[-1,1,0]],
             [[-1,1,0],[-1,1,-1],[-1,-1,-1],[-1,-1,0]]]
            """),
    };

    [Fact]
    public async Task SolvesAHullIntoAnH5ThatBemioNames()
    {
        var output = Path.Combine(folder, "box.h5");
        var stages = new List<string>();
        var result = await BemRunner.RunAsync(BoxRequest(output).ToJsonString(), new Stages(stages), CancellationToken.None);

        Assert.True(result.Success, result.Message);
        var answer = JsonNode.Parse(result.Json!)!;
        // The five panels in the answer are the five faces listed in BoxRequest.
        Assert.Equal(5, answer["panels"]!.GetValue<int>());
        Assert.Contains("Boundary element solution · Hydrostatics", stages);

        // Bemio.Read returns JSON, and its ok flag together with the request's name "box" show
        // that the written file can be read back.
        var read = JsonNode.Parse(Bemio.Read(output))!;
        Assert.True(read["ok"]!.GetValue<bool>(), read.ToJsonString());
        Assert.Equal("box", read["name"]!.GetValue<string>());
    }
}
