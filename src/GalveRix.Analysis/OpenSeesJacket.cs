/*
 * Runs a jacket study and returns its result as JSON text. Run finds the study, builds the model
 * and gathers a permanent load set, plus environmental load sets for a push-over, then hands
 * everything to the push-over or time-history runner. When the project has a regular sea state,
 * the loads come from ChronoLoads. It runs a stripped copy of the project through the Chrono
 * solver and reads the support reactions at each case's peak-shear frame. Otherwise SimpleLoads
 * gives the permanent loads. Cancellation and the caught exception types come back as a JSON
 * object with ok set to false, not as exceptions.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>
/// The jacket-design studies: a static push-over and an earthquake time history.
/// </summary>
public static partial class OpenSeesJacket
{
    /// <summary>
    /// The wave, current and buoyancy loads from the Chrono solver: the permanent case first,
    /// then, when asked, one environmental case per heading, with a text naming the source.
    /// </summary>
    internal static (NodalLoads, List<NodalLoads>, string) ChronoLoads(FeaProject p, FeaStudy study, JacketOptions o,
        IReadOnlyList<double> headings, bool environmental, Action<double, string> report, CancellationToken ct)
    {
        if (!ChronoNative.TryLoad(out string why))
            throw new InvalidOperationException("The jacket studies take the wave and buoyancy loads from the Chrono solver, which is not available (" + why + ").");

        // Serializing and parsing the project gives a separate object graph, so the edits below do
        // not reach the caller's project p.
        FeaProject copy = FeaProject.Parse(JsonSerializer.Serialize(p, FeaProject.Json));
        // Every node of a Spring element becomes a fixed support, and then the springs and rigid
        // links are dropped, so the solver's reactions appear at those nodes.
        List<int> ground = copy.Mesh.Elements.Where(el => el.Type == "Spring").SelectMany(el => el.Nodes).Distinct().ToList();
        copy.Constraints = [new FeaConstraint { Id = 1, Type = "Fixed", Targets = ground }];
        copy.RigidLinks = [];
        copy.Mesh.Elements.RemoveAll(el => el.Type == "Spring");
        OffshoreSettings off = copy.Offshore;
        off.Bodies = [];
        // In the copy, pile curves are marked as neither pile nor wet, and the bodies and soil
        // lists are emptied.
        foreach (FeaCurve curve in copy.Geometry.Curves.Where(cv => cv.Offshore?.Pile == true))
        {
            curve.Offshore.Pile = false;
            curve.Offshore.Wet = false;
        }
        off.Soil = [];

        // An explicit case id that matches nothing gives null here, with no fallback; with no id,
        // the first case that has a sea state wins, then the first case of any kind.
        DesignCase? designCase = o.Case is { } cid
            ? off.DesignCases.FirstOrDefault(c => c.Id == cid)
            : off.DesignCases.FirstOrDefault(c => c.SeaState != null) ?? off.DesignCases.FirstOrDefault();
        SeaState? sea = designCase != null ? off.SeaStates.FirstOrDefault(s => s.Id == designCase.SeaState) : null;
        // Without a design case, or when its sea state is missing, this tries the study's sea
        // state if it is regular, then the first regular sea state.
        sea ??= off.SeaStates.FirstOrDefault(s => s.Id == study.Options?.SeaState && s.Kind == "regular")
            ?? off.SeaStates.FirstOrDefault(s => s.Kind == "regular");
        // A design case that points at an irregular sea state also ends here, because only a
        // regular wave is accepted.
        if (sea == null || sea.Kind != "regular")
            throw new InvalidOperationException("The jacket studies need a regular design wave (Offshore → Sea states), or a design case with one.");
        double heading = designCase?.Heading ?? sea.Heading;

        // Case id 1 carries only permanent load: its permanent factor is 1 and its current and
        // environmental factors are 0.
        var cases = new List<DesignCase>
        {
            new DesignCase { Id = 1, Name = "Permanent", Category = "extreme", SeaState = sea.Id, Heading = heading, CurrentFactor = 0, PermanentFactor = 1, EnvironmentalFactor = 0 },
        };
        if (environmental)
        {
            // Headings [0, 45] add cases 2 and 3, named "0°" and "45°", each with only
            // environmental load and wind blowing along the wave heading.
            for (int k = 0; k < headings.Count; k++)
            {
                cases.Add(new DesignCase
                {
                    Id = k + 2,
                    Name = $"{headings[k]:0.#}°",
                    Category = "extreme",
                    SeaState = sea.Id,
                    Heading = headings[k],
                    CurrentFactor = designCase?.CurrentFactor ?? 1,
                    WindSpeed = designCase?.WindSpeed ?? off.Wind?.Speed,
                    WindHeading = headings[k],
                    PermanentFactor = 0,
                    EnvironmentalFactor = 1,
                });
            }
        }
        off.DesignCases = cases;
        // The copy gets a single Wave study that lists every case id, so one solver run covers all
        // cases.
        copy.Studies =
        [
            new FeaStudy
            {
                Id = 1, Name = "Jacket loads", Type = "Wave",
                Options = new StudyOptions { Cases = cases.Select(c => c.Id).ToList(), PhaseSteps = o.PhaseSteps, LoadCases = study.Options?.LoadCases },
            },
        ];

        Translation translation = ModelTranslator.Translate(copy, "Wave", 1, null);
        if (translation.Errors.Count > 0)
            throw new InvalidOperationException(string.Join(" ", translation.Errors.Take(4)));

        string json;
        // The registration calls ChronoNative.Cancel if the token fires during the blocking run,
        // and disposing it ends that hook before the result is read.
        using (ct.Register(ChronoNative.Cancel))
            json = ChronoNative.Run(translation.Input.ToJsonString(), report);
        // A cancel that arrives while Run is returning still becomes an
        // OperationCanceledException, which Run turns into a cancelled failure.
        ct.ThrowIfCancellationRequested();

        // When this environment variable holds a path, the raw solver JSON is written there before
        // it is checked.
        string? dump = Environment.GetEnvironmentVariable("FEA_JACKET_DUMP");
        if (!string.IsNullOrEmpty(dump))
            File.WriteAllText(dump, json);

        JsonNode root = JsonNode.Parse(json)!;
        if (root["ok"]?.GetValue<bool>() != true)
            throw new InvalidOperationException("The wave loads could not be worked out: " + root["message"]?.GetValue<string>());

        JsonArray frames = root["frames"]!.AsArray();
        var loads = new List<NodalLoads>();
        // The loop expects one entry per case in the order they were built; a missing cases array
        // gives zero load sets, and the count check below catches that.
        foreach (JsonNode? caseNode in root["offshore"]?["cases"]?.AsArray() ?? new JsonArray())
        {
            int maxShearPhase = caseNode!["maxShearPhase"]!.GetValue<int>();
            List<int> framePhases = caseNode["framePhases"]!.AsArray().Select(n => n!.GetValue<int>()).ToList();
            List<int> frameIndices = caseNode["frames"]!.AsArray().Select(n => n!.GetValue<int>()).ToList();
            // Example: framePhases [0, 3, 6] with maxShearPhase 6 gives at = 2, so
            // frames[frameIndices[2]] is used; a phase that is not found falls back to the case's
            // first frame.
            int at = framePhases.IndexOf(maxShearPhase);
            JsonNode frame = frames[frameIndices[at < 0 ? 0 : at]]!;
            var nodal = new NodalLoads();
            foreach (JsonNode? reaction in frame["reactions"]?.AsArray() ?? new JsonArray())
            {
                // Each stored load has six components, force then moment, and reactions where all
                // six are zero are left out.
                double[] force = reaction!["f"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
                double[] moment = reaction["m"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
                if (force.Concat(moment).Any(v => v != 0))
                    nodal.Add(reaction["node"]!.GetValue<int>(), [.. force, .. moment]);
            }
            loads.Add(nodal);
        }
        // This test is also what makes loads[0] below line up with the permanent case and the rest
        // with the headings in order.
        if (loads.Count != cases.Count)
            throw new InvalidOperationException("The wave loads could not be worked out (Chrono returned fewer design cases).");

        string what = designCase != null ? "design case \"" + designCase.Name + "\"" : "sea state \"" + sea.Name + "\"";
        // The text shows the design case's current factor even though the permanent case ran with
        // a current factor of 0.
        double current = designCase?.CurrentFactor ?? 1;
        double? windSpeed = designCase?.WindSpeed ?? off.Wind?.Speed;
        string windText = windSpeed is { } ws && ws > 0 ? $", wind {ws:0.#} m/s" : "";
        string source = $"{what} ({SeaText(sea)}, current × {current:0.##}{windText})";
        return (loads[0], loads.Skip(1).ToList(), source);
    }

    /// <summary>
    /// Only regular waves show height, period and wave theory; any other kind shows just its name.
    /// </summary>
    private static string SeaText(SeaState s)
    {
        if (s.Kind != "regular")
            return s.Name;
        return $"H {s.H:0.##} m, T {s.T:0.##} s, {s.Theory}";
    }

    internal static string F(double x) => OpenSeesRunner.D(x);

    /// <summary>
    /// Builds the same JSON failure shape that callers receive: ok false, the message, and a
    /// cancelled flag.
    /// </summary>
    private static string Fail(string message, bool cancelled = false) =>
        new JsonObject
        {
            ["ok"] = false,
            ["message"] = message,
            ["cancelled"] = cancelled,
        }.ToJsonString();

    /// <summary>
    /// Run a jacket study: build the model, take the loads from Chrono when there is a regular
    /// design wave (otherwise the self-weight and point loads), then the push-over or the earthquake time history.
    /// </summary>
    public static string Run(FeaProject p, string studyType, int? studyId, Translation translation,
        Action<double, string> report, CancellationToken ct)
    {
        // The stopwatch is started here so the runners can report the time taken, model building
        // and load runs included.
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            FeaStudy study = ModelTranslator.FindStudy(p, studyType, studyId);
            JacketOptions o = JacketOptions.From(study.Options);
            using IDisposable? parameters = OpenSeesRunner.UseParameters(study.Options?.OpenSees);

            string? executable = OpenSeesRunner.FindExecutable();
            if (executable == null)
                return Fail("OpenSees was not found. Install OpenSees (OpenSees.exe from https://opensees.berkeley.edu), then choose its OpenSees.exe with Analysis › OpenSees program… (or set the FEA_OPENSEES environment variable).");

            // Any study type other than JacketPushover runs as an earthquake time history.
            bool pushover = studyType == "JacketPushover";
            report(0.01, "Jacket · building the model");
            JModel model = Build(p, study, o, !pushover);
            var warnings = new List<string>(translation.Warnings);
            warnings.AddRange(model.Warnings);
            var environmental = new List<NodalLoads>();
            var directions = new List<double>();
            bool hasWave = p.Offshore != null && p.Offshore.SeaStates.Any(s => s.Kind == "regular");

            // A point load gives one direction in degrees from its x and y force; force (1, 1, 0)
            // gives 45. Only the three force components are applied.
            if (pushover && o.Point is { } point)
            {
                double[] v = point.Force;
                directions.Add(Math.Atan2(v[1], v[0]) * 180 / Math.PI);
                var pointLoad = new NodalLoads();
                pointLoad.Add(point.Node, [v[0], v[1], v[2]]);
                environmental.Add(pointLoad);
            }
            else if (pushover)
            {
                directions.AddRange(o.Directions);
            }

            NodalLoads permanent;
            string loadSource;
            if (hasWave)
            {
                report(0.02, "Jacket · wave, current and wind loads (Chrono)");
                // With a point load, Chrono supplies only the permanent case, and the point load
                // set built above stays as the environmental load.
                bool perDirection = pushover && o.Point == null;
                (NodalLoads chronoPermanent, List<NodalLoads> chronoEnvironmental, string chronoSource) = ChronoLoads(p, study, o, directions,
                    perDirection, (f, s) => report(0.02 + 0.08 * f, "Jacket loads · " + s), ct);
                permanent = chronoPermanent;
                if (perDirection)
                    environmental = chronoEnvironmental;
                loadSource = chronoSource;
            }
            else
            {
                permanent = SimpleLoads(p, study, model);
                // The warning is added only for offshore projects, since only they could have had
                // buoyancy.
                if (p.Offshore != null)
                    warnings.Add("No regular design wave: the permanent loads are the self-weight and the point loads, without buoyancy.");
                loadSource = "point loads";
            }

            ct.ThrowIfCancellationRequested();
            return pushover
                ? RunPushover(executable, p, study, o, model, permanent, environmental, directions, loadSource, warnings, report, ct, sw)
                : RunTimeHistory(executable, p, study, o, model, permanent, warnings, report, ct, sw);
        }
        catch (OperationCanceledException)
        {
            return Fail("The analysis was cancelled.", true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or IOException or KeyNotFoundException)
        {
            return Fail(ex.Message);
        }
    }
}
