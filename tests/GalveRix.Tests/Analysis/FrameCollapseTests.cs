/*
 * Runs the column-removal study end to end for both procedures and checks each scenario's result.
 * It also checks that the translated OpenSees script chooses each member's geometric
 * transformation from the catenary flag. Both tests take their project from FrameCollapseProjects.
 */
using System.Text.Json.Nodes;
using GalveRix.Analysis;

namespace GalveRix.Tests.Analysis;

public class FrameCollapseTests
{
    [Theory]
    [InlineData("static")]
    [InlineData("dynamic")]
    public async Task EachRemovalScenarioGivesItsResult(string procedure)
    {
        var result = await new ChronoAnalysisService().RunAsync("FrameCollapse", FrameCollapseProjects.TwoBayFrame(procedure), 1, null, CancellationToken.None);
        Assert.True(result.Success, result.Message);
        var root = JsonNode.Parse(result.Json!)!;
        var frames = root["frames"]!.AsArray();
        var scenarios = root["frameCollapse"]!["scenarios"]!.AsArray();
        Assert.Equal(new[] { "Middle column", "Corner column" }, scenarios.Select(s => (string)s!["name"]!));
        // Pairs each scenario with the node above its column and the id of the element removed
        // there.
        foreach (var (s, node, column) in new[] { (scenarios[0]!, 4, 2), (scenarios[1]!, 6, 3) })
        {
            Assert.True((bool)s["ok"]!);
            Assert.Equal(procedure, (string)s["procedure"]!);
            // The column's forces at the node above it, the drop there, and the removal step.
            Assert.Equal(node, (int)s["columnForces"]![0]!["node"]!);
            Assert.True((int)s["removedStep"]! > 0);
            // The displacement history runs past the removal step, so the response after removal
            // is recorded.
            Assert.True(s["disp"]!.AsArray().Count > (int)s["removedStep"]!);
            if (procedure == "static")
            {
                Assert.Equal(2.0, (double)s["omega"]!);
                Assert.True((double)s["areaLoad"]! > 0);
                Assert.True((double)s["capacity"]! >= 1);
            }
            else
            {
                double period = (double)s["period"]!;
                Assert.True(period > 0);
                // The ramp time must equal a tenth of the reported period, to nine decimal places.
                Assert.Equal(0.1 * period, (double)s["rampTime"]!, 9);
                Assert.Equal(0.05, (double)s["damping"]!["ratio"]!);
            }
            // The intact frame carries the column; the frames after the removal do not.
            var own = frames.Skip((int)s["frameStart"]!).Take((int)s["frameCount"]!).ToList();
            Assert.StartsWith((string)s["name"]! + " · Gravity loads", (string)own[0]!["label"]!);
            Assert.Contains(column, own[0]!["elements"]!["beams"]!.AsArray().Select(b => (int)b!["id"]!));
            Assert.DoesNotContain(column, own[^1]!["elements"]!["beams"]!.AsArray().Select(b => (int)b!["id"]!));
        }
    }

    [Fact]
    public void CatenaryMakesTheBeamsCorotational()
    {
        string Transformations(bool? catenary)
        {
            var t = OpenSeesCollapse.Translate(FeaProject.Parse(FrameCollapseProjects.TwoBayFrame("static", catenary)), 1);
            var input = t.Input;
            // Only the first scenario is copied into the single scenario slot the script is built
            // from. DeepClone is needed because a node already in the scenarios array cannot take
            // a second parent.
            input["collapse"]!["scenario"] = input["collapse"]!["scenarios"]![0]!.DeepClone();
            var script = OpenSeesRunner.BuildScript(input, "results.txt").Script;
            // Keeps the second word of each geomTransf line, which is the transformation type, in
            // the order the lines appear in the script.
            return string.Join(' ', script.Split('\n').Where(l => l.StartsWith("geomTransf")).Select(l => l.Split(' ')[1]));
        }
        // Columns 1-3 keep P-Delta; beams 4-5 are corotational unless the study turns catenary action off.
        Assert.Equal("PDelta PDelta PDelta Corotational Corotational", Transformations(null));
        Assert.Equal("PDelta PDelta PDelta Corotational Corotational", Transformations(true));
        Assert.Equal("PDelta PDelta PDelta Linear Linear", Transformations(false));
    }
}
