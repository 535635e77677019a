/*
 * Runs the jacket pushover and time history through ChronoAnalysisService on the JacketProjects
 * model, and reads results back from the JSON and, for one test, from the kept model.tcl. The
 * tests check that pushover load factors scale the environmental shear, and that the weakest
 * heading governs. They also check the time history's time axis and scaled ground motion, the pile
 * springs by soil layer, steel yield strengths, element kinds and orientation vectors, yield
 * parsing of grade names, and condensed OpenSees warnings alongside a failed run.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using GalveRix.Analysis;

namespace GalveRix.Tests.Analysis;

/// <summary>
/// Parallelization is disabled for this collection because its tests change process-wide
/// environment variables that other tests read.
/// </summary>
[CollectionDefinition(nameof(JacketRuns), DisableParallelization = true)]
public sealed class JacketRuns;

/// <summary>The jacket pushover and time history through ChronoAnalysisService.RunAsync: the loads
/// from the Chrono stand-in's wave run, the OpenSees stand-in that FEA_OPENSEES names. Some set
/// FEA_OPENSEES, FEA_OPENSEES_KEEP and TMPDIR, so they run alone.</summary>
[Collection(nameof(JacketRuns))]
public sealed class JacketTests : OpenSeesEnvironment
{
    /// <summary>
    /// Study id 1 is the single study JacketProjects writes.
    /// </summary>
    private static async Task<(AnalysisResult Result, JsonNode? Root)> Run(string studyType, JsonObject options)
    {
        var result = await new ChronoAnalysisService().RunAsync(studyType, JacketProjects.Jacket(studyType, options), 1, null, CancellationToken.None);
        return (result, result.Json is null ? null : JsonNode.Parse(result.Json));
    }

    /// <summary>
    /// Builds the pushover options: one direction per heading in degrees, with 20 load steps each.
    /// </summary>
    private static JsonObject Push(params double[] headings) => new()
    {
        ["jacket"] = new JsonObject { ["directions"] = new JsonArray(headings.Select(h => (JsonNode)h).ToArray()), ["steps"] = 20 },
    };

    private static double[] Numbers(JsonNode? array) => array!.AsArray().Select(x => x!.GetValue<double>()).ToArray();

    [Fact]
    public async Task PushoverGivesACurvePerHeadingAndTheReserveStrengthRatio()
    {
        var (result, root) = await Run("JacketPushover", Push(0, 45));

        Assert.True(result.Success, result.Message);
        var push = root!["jacketPushover"]!;
        var directions = push["directions"]!.AsArray();
        Assert.Equal([0.0, 45.0], directions.Select(d => d!["heading"]!.GetValue<double>()));
        foreach (var d in directions)
        {
            Assert.Null(d!["error"]);
            var lambda = Numbers(d["lambda"]);
            // 20 steps plus the starting point at λ = 0 gives 21 points.
            Assert.Equal(21, lambda.Length);
            Assert.Equal(0, lambda[0]);
            Assert.Equal(lambda.Length, Numbers(d["displacement"]).Length);
            // The reserve strength ratio of a heading is the highest load factor its curve
            // reaches.
            Assert.Equal(lambda.Max(), d["rsr"]!.GetValue<double>());
            double shear = d["environmentalShear"]!.GetValue<double>();
            Assert.True(shear > 0);
            // The tolerance is relative 1e-4 plus an absolute 1e-6, so the zero at λ = 0 still
            // compares.
            Assert.Equal(lambda.Select(l => l * shear), Numbers(d["baseShear"]), (a, b) => Math.Abs(a - b) <= 1e-4 * Math.Abs(a) + 1e-6);
        }
        // The reserve strength ratio is the weakest heading's.
        var rsr = directions.Select(d => d!["rsr"]!.GetValue<double>()).ToList();
        Assert.NotEqual(rsr[0], rsr[1]);
        double governing = push["rsr"]!.GetValue<double>();
        // The governing ratio is the smallest across headings, compared to within 1e-5 of its own
        // value.
        Assert.Equal(rsr.Min(), governing, 1e-5 * governing);
        Assert.Equal(rsr.IndexOf(rsr.Min()), push["governing"]!.GetValue<int>());
        // The message quotes the governing ratio to two decimals.
        Assert.Contains($"reserve strength ratio {governing:0.00}", result.Message);
        Assert.StartsWith("design case \"100-year storm\"", push["loads"]!.GetValue<string>());
        Assert.Equal(4, push["piles"]!.AsArray().Count);
        Assert.Equal(2, root["log"]!.AsArray().Count);
    }

    [Fact]
    public async Task TimeHistoryGivesItsRecordsResponse()
    {
        double[] accel = [0, 0.1, -0.2, 0.15, -0.05, 0];
        var (result, root) = await Run("JacketTimeHistory", new JsonObject
        {
            ["thTail"] = 0.5, ["thScale"] = 2,
            ["thRecords"] = new JsonArray(new JsonObject
            {
                ["name"] = "Ground motion A", ["dt"] = 0.25, ["accel"] = new JsonArray(accel.Select(a => (JsonNode)a).ToArray()),
            }),
        });

        Assert.True(result.Success, result.Message);
        var th = root!["jacketTimeHistory"]!;
        Assert.Equal("Ground motion A", th["record"]!.GetValue<string>());
        // Each sample is scaled by g and by thScale 2, for example 0.1 gives 1.96133 m/s². The
        // comparer also requires the series to keep the record's six samples.
        Assert.Equal(accel.Select(a => a * 9.80665 * 2), Numbers(th["groundAccel"]), (a, b) => Math.Abs(a - b) < 1e-4);
        // The record and its tail, one step each.
        Assert.Equal(8, th["steps"]!.GetValue<int>());
        var time = Numbers(th["time"]);
        Assert.Equal(8, time.Length);
        Assert.Equal(2.0, time[^1], 6);
        var deck = Numbers(th["deck"]);
        Assert.Equal(time.Length, deck.Length);
        Assert.Equal(time.Length, Numbers(th["baseShear"]).Length);
        Assert.Contains(deck, x => x != 0);
        // The reported deck peak is the largest absolute deck response, checked to four places.
        Assert.Equal(deck.Max(Math.Abs), th["peak"]!["deck"]!.GetValue<double>(), 4);
        Assert.NotEmpty(th["modes"]!.AsArray());
        Assert.True(th["totalMass"]!.GetValue<double>() > 0);
        Assert.Equal(4, th["piles"]!.AsArray().Count);
    }

    [Fact]
    public async Task ScriptHasThePileSpringsTheSteelAndOrientedMembers()
    {
        // The run's folder is kept in a temporary folder of the test's own, to read the script back.
        KeepRuns();

        var (result, root) = await Run("JacketPushover", Push(0));

        Assert.True(result.Success, result.Message);
        // Single requires exactly one model.tcl under the test's folder, so this run must use only
        // one heading.
        var lines = File.ReadAllLines(Directory.GetFiles(temp, "model.tcl", SearchOption.AllDirectories).Single());
        var pos = new Dictionary<string, double[]>();
        var transforms = new Dictionary<string, double[]>();
        var kinds = new Dictionary<int, string>();
        var steel = new HashSet<double>();
        var springs = new List<(int Type, double Depth, string Pile)>();
        var shaft = new Dictionary<string, double>();
        var tip = new Dictionary<string, double>();
        string pile = "";
        double Z(string node) => pos[node][2];
        // Lines are split on single spaces, so the positions read by At assume the script writes
        // one space between words.
        foreach (var w in lines.Select(l => l.Trim().Split(' ')))
        {
            double At(int i) => double.Parse(w[i], CultureInfo.InvariantCulture);
            // Lines are dispatched on their first two words, with an empty second word for
            // one-word lines.
            switch (w[0], w.Length > 1 ? w[1] : "")
            {
                case ("node", _): pos[w[1]] = [At(2), At(3), At(4)]; break;
                // Each transform tag maps to its vecxz vector, read from the fourth to sixth
                // words.
                case ("geomTransf", _): transforms[w[2]] = [At(3), At(4), At(5)]; break;
                case ("element", _): kinds[int.Parse(w[2])] = w[1]; break;
                // The yield strength is the fourth word of a Steel02 line.
                case ("uniaxialMaterial", "Steel02"): steel.Add(At(3)); break;
                // A "# pile" comment line sets the curve that the following spring materials
                // belong to, with trailing ')' or ':' stripped.
                case ("#", "pile"): pile = w[3].TrimEnd(')', ':'); break;
                // The ground node of each spring sits on its pile node: the last node written.
                case ("uniaxialMaterial", "PySimple1"): springs.Add((int.Parse(w[3]), JacketProjects.Mudline - Z(pos.Keys.Last()), pile)); break;
                // Shaft capacity is summed over a pile's t-z springs, while the tip keeps the last
                // q-z spring's capacity.
                case ("uniaxialMaterial", "TzSimple1"): shaft[pile] = shaft.GetValueOrDefault(pile) + At(4); break;
                case ("uniaxialMaterial", "QzSimple1"): tip[pile] = At(4); break;
            }
        }

        // API springs along each pile: clay (p-y type 1) in the top 10 m, sand (type 2) below.
        Assert.Equal(["31", "32", "33", "34"], springs.Select(s => s.Pile).Distinct());
        // Depth below the mudline decides the soil. For example, the node at -40 is 10 m down and
        // falls in sand, since clay ends at 10.
        Assert.All(springs, s => Assert.Equal(s.Depth < 10 ? 1 : 2, s.Type));
        Assert.Contains(springs, s => s.Type == 1);
        Assert.Contains(springs, s => s.Type == 2);
        foreach (var p in root!["jacketPushover"]!["piles"]!.AsArray())
        {
            string c = p!["curve"]!.ToString();
            // Tension capacity is the shaft alone, and compression adds the tip, each within 0.1 %
            // of the shaft.
            Assert.Equal(p["capacityTension"]!.GetValue<double>(), shaft[c], 1e-3 * shaft[c]);
            Assert.Equal(p["capacityCompression"]!.GetValue<double>(), shaft[c] + tip[c], 1e-3 * shaft[c]);
        }

        // Each member's steel at its grade's yield strength; the pipes as fibre sections, the
        // deck beam elastic, the truss a truss.
        Assert.Equal([275e6, 355e6], steel.Order());
        // Elements 1–36 are the 12 leg and 24 brace elements, all fibre beams. 37 is the deck beam
        // and 38 is the truss.
        Assert.All(Enumerable.Range(1, 36), e => Assert.Equal("forceBeamColumn", kinds[e]));
        Assert.Equal("elasticBeamColumn", kinds[37]);
        Assert.Equal("corotTruss", kinds[38]);

        // Every beam's local x-z plane is a plane: vecxz never along the member, vertical legs included.
        int vertical = 0;
        foreach (var w in lines.Select(l => l.Trim().Split(' ')).Where(w => w[0] == "element" && w[1] is "forceBeamColumn" or "elasticBeamColumn"))
        {
            var (a, b) = (pos[w[3]], pos[w[4]]);
            double[] x = [b[0] - a[0], b[1] - a[1], b[2] - a[2]];
            double len = Math.Sqrt(x.Sum(v => v * v));
            // The transform tag is the sixth word of a forceBeamColumn line and the last word of
            // an elasticBeamColumn line.
            var v = transforms[w[1] == "forceBeamColumn" ? w[5] : w[^1]];
            // The cross product of the member axis with vecxz. Its length is zero when vecxz lies
            // along the member.
            double[] c = [x[1] * v[2] - x[2] * v[1], x[2] * v[0] - x[0] * v[2], x[0] * v[1] - x[1] * v[0]];
            // The check is relative to the member length. For a unit vecxz it requires an angle of
            // more than 30° to the member.
            Assert.True(Math.Sqrt(c.Sum(t => t * t)) > 0.5 * len, $"element {w[2]}: vecxz along the member");
            if (Math.Abs(x[2]) > 0.999 * len) vertical++;
        }
        // The four legs alone give 12 vertical elements, where a fixed vecxz would most easily run
        // along the member.
        Assert.True(vertical >= 12);
    }

    [Fact]
    public void SteelYieldsFromTheGradesStrengthNotItsDesignation()
    {
        Assert.Equal(355e6, PushoverTranslator.YieldStrength("S355", 1));
        // 50 ksi at 6.894757 MPa per ksi is about 344.7 MPa, read from the grade number.
        Assert.Equal(50 * 6.894757e6, PushoverTranslator.YieldStrength("A572 Gr.50", 1), 1);
        Assert.Equal(50 * 6.894757e6, PushoverTranslator.YieldStrength("ASTM A572 Grade 50", 1), 1);
        // A designation alone gives no strength: the fallback.
        Assert.Equal(1, PushoverTranslator.YieldStrength("ASTM A992", 1));
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task OpenSeesWarningsAreCondensedAndAFailedRunIsReported()
    {
        // OpenSees that warns twice the same before the stand-in runs the script.
        string wrapper = Path.Combine(temp, "OpenSees");
        // The script prints the same warning twice, then replaces itself with the program saved
        // from FEA_OPENSEES, passing all arguments through.
        File.WriteAllText(wrapper, $"#!/bin/sh\necho 'WARNING tangent singular'\necho 'WARNING tangent singular'\nexec '{saved["FEA_OPENSEES"]}' \"$@\"\n");
        File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("FEA_OPENSEES", wrapper);

        var (warned, root) = await Run("JacketPushover", Push(0));

        Assert.True(warned.Success, warned.Message);
        // Repeated lines are merged with a count and prefixed with the heading they came from.
        Assert.Contains("Heading 0°, OpenSees: WARNING tangent singular (×2)", root!["warnings"]!.AsArray().Select(x => x!.GetValue<string>()));

        // A program that ends without finishing the script fails every heading.
        Environment.SetEnvironmentVariable("FEA_OPENSEES", "/bin/false");
        var (failed, _) = await Run("JacketPushover", Push(0, 90));

        Assert.False(failed.Success);
        Assert.Equal("OpenSees failed: exit code 1", failed.Message);
    }
}
