/*
 * Tests of the FrameTimeHistory study, each run through ChronoAnalysisService on the two-storey
 * project built with the options under test, with the result's JSON read back. One record is
 * checked for its sampled ground motion, time axis, storey heights, mass, peaks and frames.
 * Further cases cover a suite of records, an incremental run over scales, a soil column that
 * replaces the input motion, and per-support delays read from the generated OpenSees script. The
 * last two cover the refusal of a record with no accelerations, and element removal lengthening
 * the run.
 */
using System.Text.Json.Nodes;
using GalveRix.Analysis;
using static GalveRix.Tests.Analysis.FrameTimeHistoryProjects;

namespace GalveRix.Tests.Analysis;

public class FrameTimeHistoryTests
{
    /// <summary>
    /// Standard gravity in m/s². It turns record samples given in g into m/s², and a weight in
    /// newtons into a mass in kilograms.
    /// </summary>
    private const double G = 9.80665;

    /// <summary>
    /// Gives both the raw result and its parsed JSON. Json is parsed only when present, so a
    /// refused run still returns its result, with a null tree.
    /// </summary>
    private static async Task<(AnalysisResult Result, JsonNode? Json)> Run(JsonObject options)
    {
        var result = await new ChronoAnalysisService().RunAsync("FrameTimeHistory", TwoStorey(options), 1, null, CancellationToken.None);
        return (result, result.Json is null ? null : JsonNode.Parse(result.Json));
    }

    /// <summary>
    /// The null-forgiving operators make a missing key or null element throw here, which fails the
    /// test rather than producing an empty array.
    /// </summary>
    private static double[] Numbers(JsonNode? a) => a!.AsArray().Select(x => x!.GetValue<double>()).ToArray();

    [Fact]
    public async Task OneRecordGivesItsTimeFramesAndPeaks()
    {
        // The second sample is checked below against 0.3·e^-0.03·sin(0.5) times G, so the record's
        // values are in g and the output is in m/s².
        var (result, json) = await Run(new JsonObject { ["thRecords"] = new JsonArray(Record("El Centro", 0.3)) });
        Assert.True(result.Success, result.Message);
        Assert.Contains("nonlinear time history with fibre sections", result.Message);
        var fth = json!["frameTimeHistory"]!;

        // The record in m/s², stepped over its 59 intervals and the 0.2 s tail: one sample a step.
        Assert.Equal(0.3 * G * Math.Exp(-0.03) * Math.Sin(0.5), fth["groundAccel"]![1]!.GetValue<double>(), 4);
        var time = Numbers(fth["time"]);
        // 70 samples ending at 1.38 s are 69 steps of 0.02 s. The record's 59 intervals take 1.18
        // s and the 0.2 s tail adds 10 steps, counting t = 0 as the first sample.
        Assert.Equal(70, time.Length);
        Assert.Equal(1.38, time[^1], 6);
        // Storey elevations in metres, lowest first. The roof, at 6 m, is the height used for roof
        // drift below.
        Assert.Equal(new[] { 3.0, 6.0 }, fth["stories"]!.AsArray().Select(s => s!["z"]!.GetValue<double>()));
        // A total mass of 400000 / 9.80665 ≈ 40789 kg, the mass of 400 kN of weight.
        Assert.Equal(400000 / G, fth["totalMass"]!.GetValue<double>(), 3);

        // The peaks are the largest of the roof and base shear histories, at their times.
        var roof = Numbers(fth["roof"]);
        var shear = Numbers(fth["baseShear"]);
        // MaxBy(Math.Abs) keeps the sign of the largest-magnitude value. IndexOf then finds the
        // first sample holding it, so a tie resolves to the earlier time.
        int atRoof = Array.IndexOf(roof, roof.MaxBy(Math.Abs)), atShear = Array.IndexOf(shear, shear.MaxBy(Math.Abs));
        var peak = fth["peak"]!;
        Assert.Equal(roof[atRoof], peak["roof"]!.GetValue<double>(), 5);
        Assert.Equal(time[atRoof], peak["roofTime"]!.GetValue<double>(), 6);
        // Roof drift is the absolute peak roof displacement over the 6 m roof height. For example,
        // 0.03 m gives 0.005.
        Assert.Equal(Math.Abs(roof[atRoof]) / 6, peak["roofDrift"]!.GetValue<double>(), 6);
        // Zero decimal places: base shear in newtons is compared to the nearest whole unit.
        Assert.Equal(shear[atShear], peak["shear"]!.GetValue<double>(), 0);
        Assert.True(peak["storyDrift"]!.GetValue<double>() > 0);

        // The frames: the gravity state, then frames at their sample times, and the envelope of the run last.
        var frames = json["frames"]!.AsArray();
        Assert.Equal("Gravity loads", frames[0]!["label"]!.GetValue<string>());
        // Dropping the first frame (gravity) and the last (envelope) leaves only the timed frames.
        var timed = frames.Skip(1).SkipLast(1).ToList();
        Assert.True(timed.Count > 10);
        // Each label is the frame's time to two decimals, for example 0.4 gives "t = 0.40 s".
        Assert.All(timed, f => Assert.Equal($"t = {f!["time"]!.GetValue<double>():0.00} s", f["label"]!.GetValue<string>()));
        // The last timed frame sits on the run's last sample, so the tail is drawn too.
        Assert.Equal(time[^1], timed[^1]!["time"]!.GetValue<double>(), 6);
        Assert.True(frames[^1]!["envelope"]!.GetValue<bool>());
    }

    [Fact]
    public async Task ASuiteOfTwoRecordsGivesOneRunPerRecord()
    {
        // Record B has twice A's amplitude, which makes the doubling check below exact for a
        // response proportional to the motion.
        var (result, json) = await Run(new JsonObject
        {
            ["thRecords"] = new JsonArray(Record("A", 0.3), Record("B", 0.6)),
            ["thSuite"] = new JsonObject { ["enabled"] = true },
        });
        Assert.True(result.Success, result.Message);
        var suite = json!["frameTimeHistory"]!["suite"]!;
        var runs = suite["runs"]!.AsArray();
        Assert.Equal(new[] { "A", "B" }, runs.Select(r => r!["name"]!.GetValue<string>()));
        Assert.All(runs, r => Assert.True(r!["ok"]!.GetValue<bool>()));
        // The chosen record's run is the full result; the other one ran on its own (twice the motion, on a linear stand-in).
        Assert.Equal(0, suite["main"]!.GetValue<int>());
        // Nine decimal places: the main run's summary must be the same number as the full result's
        // peak roof drift, not a recomputation of it.
        Assert.Equal(json["frameTimeHistory"]!["peak"]!["roofDrift"]!.GetValue<double>(), runs[0]!["maxRoofDrift"]!.GetValue<double>(), 9);
        Assert.Equal(2 * runs[0]!["maxRoofDrift"]!.GetValue<double>(), runs[1]!["maxRoofDrift"]!.GetValue<double>(), 9);
    }

    [Fact]
    public async Task IdaRunsTheRecordAtEachScale()
    {
        // The scales are given in descending order, to show that the runs come back sorted.
        var (result, json) = await Run(new JsonObject
        {
            ["thRecords"] = new JsonArray(Record("A", 0.3)),
            ["thIda"] = new JsonObject { ["scales"] = new JsonArray(1.0, 0.5) },
        });
        Assert.True(result.Success, result.Message);
        var ida = json!["frameTimeHistory"]!["ida"]!;
        var runs = ida["runs"]!.AsArray();
        // Runs are listed by ascending level whatever order the scales were given in.
        Assert.Equal(new[] { 0.5, 1.0 }, runs.Select(r => r!["level"]!.GetValue<double>()));
        // Index 1 is level 1.0 after sorting, so the unscaled run is the main one.
        Assert.Equal(1, ida["main"]!.GetValue<int>());
        // Halving the scale halves the peak shear: level 1.0 gives twice level 0.5.
        Assert.Equal(2 * runs[0]!["peakShear"]!.GetValue<double>(), runs[1]!["peakShear"]!.GetValue<double>(), 6);
        // The top-level time axis has the same 70 samples as the one-record run, so the main
        // result is the full-length scale-1.0 run.
        Assert.Equal(70, json["frameTimeHistory"]!["time"]!.AsArray().Count);
    }

    [Fact]
    public async Task ASiteSoilColumnChangesTheGroundMotion()
    {
        // Kept as a variable so the column's input peak can be compared with the record's own
        // samples.
        var record = Record("A", 0.3);
        var (result, json) = await Run(new JsonObject
        {
            ["thRecords"] = new JsonArray(record),
            ["openSees"] = new JsonObject
            {
                ["site"] = new JsonObject
                {
                    ["layers"] = new JsonArray(
                        new JsonObject { ["thickness"] = 6, ["vs"] = 150, ["model"] = "liquefiable" },
                        new JsonObject { ["thickness"] = 10, ["vs"] = 300, ["model"] = "clay" }),
                },
            },
        });
        Assert.True(result.Success, result.Message);
        var h1 = json!["site"]!["components"]![0]!;
        Assert.Equal("H1", h1["component"]!.GetValue<string>());
        // pgaIn is the largest absolute sample of the record as given, in the record's units.
        Assert.Equal(Numbers(record["accel"]).Max(Math.Abs), h1["pgaIn"]!.GetValue<double>(), 5);
        // Pore pressure ratios are reported for both layers, numbered from 1 in the order the
        // layers are listed.
        Assert.Equal(new[] { 1, 2 }, h1["ru"]!.AsArray().Select(r => r!["layer"]!.GetValue<int>()));
        // The frame was shaken by the column's surface motion, not by the record.
        var ground = Numbers(json["frameTimeHistory"]!["groundAccel"]);
        var surface = Numbers(h1["surface"]);
        // The frame's ground series has the column surface motion's 60 samples.
        Assert.Equal(60, ground.Length);
        // The surface motion is in g and the frame's input is in m/s². The tolerance is relative,
        // 1e-5 of the value, with a floor of 1e-5 for values below 1.
        Assert.All(ground.Zip(surface), x => Assert.Equal(x.Second * G, x.First, 1e-5 * Math.Max(1, Math.Abs(x.First))));
        // Sample 1 differs from the unmodified record's value checked in the first test, so the
        // soil column did alter the motion.
        Assert.NotEqual(0.3 * G * Math.Exp(-0.03) * Math.Sin(0.5), ground[1], 3);
    }

    [Fact]
    public void MultiSupportShiftsEachSupportByItsDelay()
    {
        // Node 1 takes the record at once, node 2 0.1 s (five samples) later.
        var project = JsonNode.Parse(TwoStorey(new JsonObject { ["thRecords"] = new JsonArray(Record("A", 0.3)) }))!;
        // Puts the delays into the study's fibre options: node 1 has no delay and node 2 is
        // delayed by 0.1 s.
        project["studies"]![0]!["options"]!["fiber"]!["bridge"] = JsonNode.Parse("""{ "multiSupport": { "delays": { "1": 0, "2": 0.1 } } }""");
        // The script is only built, not run, so no OpenSees program is needed. "results.txt" is
        // the file name the script writes to.
        var script = OpenSeesRunner.BuildScript(OpenSeesTimeHistory.Translate(FeaProject.Parse(project.ToJsonString()), 1).Input, "results.txt").Script;
        // Pulls the value list of the Path time series with the given tag out of the Tcl. The
        // doubled braces in the interpolated verbatim string are literal braces.
        double[] Series(int tag) => System.Text.RegularExpressions.Regex.Match(script, $@"timeSeries Path {tag} -dt \S+ -values \{{([^}}]*)\}}")
            .Groups[1].Value.Split(' ').Select(double.Parse).ToArray();
        double[] first = Series(7001), second = Series(7004);
        // The series must not start flat, otherwise a shifted copy would match itself and the
        // shift check below would pass trivially.
        Assert.NotEqual(first[0], first[1]);
        // 0.1 s over the 0.02 s step is 5 samples, so the delayed series from index 5 repeats the
        // first series from index 0.
        Assert.Equal(first.Take(40), second.Skip(5).Take(40));
        // The five samples padded ahead of the delayed series hold the first series' opening
        // value, checked at index 4 just before the shifted copy begins.
        Assert.Equal(first[0], second[4]);
    }

    [Fact]
    public async Task AStudyWithoutGroundMotionIsRefused()
    {
        // The record has a name and a step but no accel array.
        var (result, _) = await Run(new JsonObject { ["thRecords"] = new JsonArray(new JsonObject { ["name"] = "Empty", ["dt"] = 0.02 }) });
        Assert.False(result.Success);
        Assert.Equal("The time history has no ground motion record: import or generate one (Ground Motion).", result.Message);
    }

    [Fact]
    public async Task ElementRemovalRemovesTheFailedMembers()
    {
        // Every strain passes the fracture strain: the removal swaps into the loop and takes the members out.
        var (result, json) = await Run(new JsonObject
        {
            ["thRecords"] = new JsonArray(Record("A", 0.3)),
            ["thRemoval"] = new JsonObject { ["enabled"] = true, ["fracture"] = 1e-12, ["extraTime"] = 0.4 },
        });
        Assert.True(result.Success, result.Message);
        var removals = json!["frameTimeHistory"]!["removals"]!.AsArray();
        Assert.NotEmpty(removals);
        Assert.All(removals, r => Assert.Equal("fracture", r!["reason"]!.GetValue<string>()));
        // The run goes on for the extra time after the record once the collapse has started.
        Assert.Equal(1.38 + 0.4, json["frameTimeHistory"]!["time"]!.AsArray()[^1]!.GetValue<double>(), 6);
        // The removals are also summarised as a warning prefixed "Element removal:".
        Assert.Contains(json["warnings"]!.AsArray(), w => w!.GetValue<string>().StartsWith("Element removal:"));
    }
}
