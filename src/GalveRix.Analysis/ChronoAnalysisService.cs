/*
 * Runs finite-element studies and meshing jobs through native and external solvers, and turns each
 * raw JSON reply into an AnalysisResult with a one-line summary. RunAsync parses the project,
 * checks that the solver is available and that the OpenSees licence option is set, translates the
 * model, then solves on a worker thread. Per-case static studies branch to RunCasesAsync, which
 * solves the cases one after another and merges the last frame of each. Both paths share the gate
 * semaphore, so only one study runs at a time. Netgen meshing uses its own meshGate, and
 * connection runs take neither gate.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

/// <summary>The Chrono analysis service: marshals the project to the native library and reports progress.</summary>
public sealed class ChronoAnalysisService : IAnalysisService
{
    /// <summary>
    /// Set by the load attempt in the constructor and shown in the "not available" messages
    /// whenever SolverVersion is null.
    /// </summary>
    private readonly string? loadError;
    /// <summary>
    /// Holds one slot, and callers wait on it with a zero timeout, so a second study is refused at
    /// once instead of being queued.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Kept apart from gate so that a mesh can be built while an analysis is running.
    /// </summary>
    private readonly SemaphoreSlim meshGate = new(1, 1);

    /// <summary>
    /// If the native library fails to load, SolverVersion stays null; later calls check it before
    /// they use Chrono.
    /// </summary>
    public ChronoAnalysisService()
    {
        if (ChronoNative.TryLoad(out loadError))
            SolverVersion = ChronoNative.Version;
    }

    public string? SolverVersion { get; }

    /// <summary>True when the study is set to external OpenSees and not Chrono.</summary>
    private static bool UsesOpenSees(FeaProject project, string studyType, int? studyId)
    {
        // An explicit study id takes priority; otherwise the first study of the given type is
        // used. When nothing matches, solver is null.
        FeaStudy? study = studyId is { } id
            ? project.Studies.FirstOrDefault(s => s.Id == id)
            : project.Studies.FirstOrDefault(s => s.Type == studyType);
        string? solver = study?.Options?.Solver;
        // Frame hinge runs honour their own choice (fibre or chrono); jacket runs always go to
        // OpenSees, since a nonlinear pile cannot run on the elastic solver.
        if (studyType is "FramePushover" or "FrameTimeHistory" or "FrameCollapse") return solver != "chrono";
        if (studyType is "JacketPushover" or "JacketTimeHistory") return true;
        // Every other study type stays on Chrono unless its solver is set to exactly "opensees".
        return solver == "opensees";
    }

    /// <summary>Run the selected solver asynchronously off the UI thread.</summary>
    public async Task<AnalysisResult> RunAsync(string studyType, string modelJson, int? studyId,
        IProgress<AnalysisProgress>? progress, CancellationToken cancellation)
    {
        FeaProject project;
        // A parse failure becomes an unsuccessful result, so the caller never sees the exception.
        try { project = FeaProject.Parse(modelJson); }
        catch (Exception exc) { return new AnalysisResult(false, $"The project could not be read: {exc.Message}"); }

        // A missing Chrono library stops the run only for studies that do not route to OpenSees.
        if (SolverVersion is null && !UsesOpenSees(project, studyType, studyId))
            return new AnalysisResult(false, $"The Chrono solver is not available ({loadError}). Build it with native/build.ps1.");

        if (UsesOpenSees(project, studyType, studyId))
        {
            // The licence is accepted in GalveRix, which sits on the other side of the
            // language barrier and cannot send a silent flag: it arrives as a study option.
            FeaStudy? picked = studyId is { } id
                ? project.Studies.FirstOrDefault(s => s.Id == id)
                : project.Studies.FirstOrDefault(s => s.Type == studyType);
            // The `!= true` test rejects a missing study, missing options, a missing flag or a
            // false flag alike.
            if (picked?.Options?.OpenSeesLicence != true)
                return new AnalysisResult(false, "This study runs on OpenSees, separate software under its own licence. Run it from GalveRix, which shows the OpenSees licence notice first.");
        }

        // A static study set per load case solves each case on its own; any other study is one solve.
        if (ModelTranslator.IsPerCase(project, studyType, studyId))
            return await RunCasesAsync(project, studyId, progress, cancellation);

        // This is reached only for single-solve studies, because per-case studies returned above.
        Translation translation = ModelTranslator.Translate(project, studyType, studyId);

        // Example: with 11 errors, the first 8 are joined with spaces and " (and 3 more)" is
        // appended.
        if (translation.Errors.Count > 0)
        {
            // Cap long lists: a wall of errors is unreadable in the UI.
            const int limit = 8;
            var shown = translation.Errors.Take(limit).ToList();
            string more = translation.Errors.Count > limit ? $" (and {translation.Errors.Count - limit} more)" : "";
            return new AnalysisResult(false, string.Join(" ", shown) + more);
        }

        // The gate is taken only after parsing and translation, so invalid models are reported
        // even while another analysis holds it.
        if (!await gate.WaitAsync(0, cancellation))
            return new AnalysisResult(false, "Another analysis is already running.");
        try
        {
            // The timing covers the solve and the frame pushover finishing step, but not the
            // translation.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Task.Run keeps the blocking solve off the caller's thread. The progress lambda
            // forwards each fraction and stage, and does nothing when no progress sink was given.
            string json = await Task.Run(() => SolveStudy(project, studyType, studyId, translation,
                (f, stage) => progress?.Report(new AnalysisProgress(f, stage)), cancellation));

            // A frame pushover run on the Chrono kernel (no external solver) is finished here.
            if (translation.Input["analysis"]?.GetValue<string>() == "framepushover" &&
                translation.Input["solver"] == null)
                json = ChronoFramePushover.Finish(json);
            // The finishing step applies only when the input names the "framepushover" analysis
            // and carries no solver key at all.
            watch.Stop();

            // A reply that is not a JSON object falls through to the general catch below.
            var root = JsonNode.Parse(json)!.AsObject();
            // Only an explicit true counts as success. When the reply marks itself cancelled, that
            // wording replaces the solver's message.
            if (root["ok"]?.GetValue<bool>() != true)
            {
                string message = root["message"]?.GetValue<string>() ?? "The solver failed.";
                var wasCancelled = root["cancelled"]?.GetValue<bool>() == true;
                return new AnalysisResult(false, wasCancelled ? "The analysis was cancelled." : message);
            }

            // Model-building notes travel with the result so the UI can show them.
            var notes = new JsonArray(translation.Warnings.Select(w => (JsonNode?)w).ToArray());
            // Translation warnings come first and the solver's own warnings are appended, and the
            // merged list replaces the solver's array.
            var solverNotes = root["warnings"]?.AsArray() ?? [];
            foreach (JsonNode? note in solverNotes) notes.Add(note?.GetValue<string>());
            root["warnings"] = notes;

            // Which study produced this, and when: the result board compares runs by id, and the
            // summary reports what each one reached, so a second run beside the first is complete.
            root["study"] = new JsonObject { ["id"] = translation.Study.Id, ["name"] = translation.Study.Name, ["type"] = translation.Study.Type };
            // The "O" format writes a round-trip ISO 8601 timestamp with the local offset.
            root["createdAt"] = DateTimeOffset.Now.ToString("O");

            // Both counts fall back to 0 when the solver omits frames or stats, so the summary can
            // still be built.
            int frameCount = root["frames"]?.AsArray().Count ?? 0;
            double dofs = root["stats"]?["dofs"]?.GetValue<double>() ?? 0;
            // Example: a modal run with 3 frames whose first frequency is 1.2345 gives "3 modes,
            // first at 1.235 Hz". Types not listed here read "linear static solution".
            string extra = studyType switch
            {
                "Modal" => $"{frameCount} mode{(frameCount == 1 ? "" : "s")}, first at {root["frames"]?[0]?["frequency"]?.GetValue<double>():0.###} Hz",
                "Dynamic" => $"{frameCount} time frames",
                "Nonlinear" => $"{frameCount} load increments",
                "Wave" => $"{frameCount} wave position{(frameCount == 1 ? "" : "s")} solved",
                "Transfer" => "transfer functions of the member forces",
                "RAO" => "response amplitude operators of the floating bodies",
                "Offset" => "offset curves of the moored system",
                "Spectrum" => "response spectrum (modal combination)",
                "Pushover" => "pushover to collapse",
                "FramePushover" => root["framePushover"]?["solver"]?.GetValue<string>() == "chrono"
                    ? "frame pushover with plastic hinges (Chrono)"
                    : "frame pushover with fibre sections",
                "FrameTimeHistory" => root["frameTimeHistory"]?["solver"]?.GetValue<string>() == "chrono"
                    ? "nonlinear time history with plastic hinges (Chrono)"
                    : "nonlinear time history with fibre sections",
                "FrameCollapse" => root["frameCollapse"]?["solver"]?.GetValue<string>() == "chrono"
                    ? "progressive collapse with plastic hinges (Chrono)"
                    : "progressive collapse (column removal)",
                "JacketPushover" => $"jacket pushover, reserve strength ratio {root["jacketPushover"]?["rsr"]?.GetValue<double>():0.00}",
                "JacketTimeHistory" => "jacket earthquake on nonlinear piles",
                _ => "linear static solution",
            };
            // Example message: "Deck: 4 time frames (12,345 DOFs, 2.4 s)." N0 adds
            // culture-dependent digit grouping.
            return new AnalysisResult(true,
                $"{translation.Study.Name}: {extra} ({dofs:N0} DOFs, {watch.Elapsed.TotalSeconds:0.0} s).",
                root.ToJsonString());
        }
        catch (OperationCanceledException)
        {
            // This is raised when the token fires during Task.Run or inside a solver that observes
            // it.
            return new AnalysisResult(false, "The analysis was cancelled.");
        }
        catch (Exception exc)
        {
            return new AnalysisResult(false, $"The solver failed: {exc.Message}");
        }
        finally
        {
            // Release sits in the finally of a try that begins after the successful wait, so it
            // never frees a slot this call did not take.
            gate.Release();
        }
    }

    /// <summary>Run the selected solver.</summary>
    private static string Solve(JsonObject input, Action<double, string>? report, CancellationToken cancellation)
    {
        // The input's solver key picks the path. "opensees" goes to the external runner, which
        // takes the token directly; every other value goes to the native library.
        string? solver = input["solver"]?.GetValue<string>();
        if (solver == "opensees")
            return OpenSeesRunner.Run(input, report, cancellation);

        // While the native call runs, cancelling the token calls ChronoNative.Cancel. Disposing
        // the registration at the end of the method keeps a later cancel from reaching a later
        // run.
        using var registration = cancellation.Register(ChronoNative.Cancel);
        string inputJson = input.ToJsonString();
        // "mfem" selects MfemRun. Any other value, or no solver key, runs the Chrono kernel.
        return solver == "mfem" ? ChronoNative.MfemRun(inputJson, report) : ChronoNative.Run(inputJson, report);
    }

    /// <summary>Run the Chrono kernel (the Chrono side of the frame hinge solvers).</summary>
    private static string SolveChrono(JsonObject input, Action<double, string>? report, CancellationToken cancellation)
    {
        // Unlike Solve, this ignores the solver key. It is handed as a delegate to the frame
        // handlers, which call it for their Chrono solves.
        using var registration = cancellation.Register(ChronoNative.Cancel);
        return ChronoNative.Run(input.ToJsonString(), report);
    }

    /// <summary>A frame run with its own solver choice: fibre or Chrono. Null = not one of them.</summary>
    private static string? SolveChronoFrames(FeaProject project, string studyType, int? studyId,
        Translation translation, Action<double, string>? report, CancellationToken cancellation)
    {
        // Time history is checked before collapse, and the first handler that accepts the
        // translation wins.
        if (ChronoFrameTimeHistory.Handles(translation))
            return ChronoFrameTimeHistory.Run(project, studyId, translation, report, cancellation, SolveChrono);
        if (ChronoFrameCollapse.Handles(translation))
            return ChronoFrameCollapse.Run(translation, report, cancellation, SolveChrono);
        return null;
    }

    /// <summary>Run one solve, using the frame or jacket loop where one is needed.</summary>
    private static string SolveStudy(FeaProject project, string studyType, int? studyId,
        Translation translation, Action<double, string>? report, CancellationToken cancellation)
    {
        // A Chrono frame run returns before the cache scope is opened, so the study's RunCache
        // option does not apply to it.
        string? chrono = SolveChronoFrames(project, studyType, studyId, translation, report, cancellation);
        if (chrono != null) return chrono;

        // The scope applies the study's RunCache setting to OpenSeesRunner for as long as
        // SolveRuns runs, and is disposed afterwards. A missing study or missing options passes
        // null.
        using var cacheScope = OpenSeesRunner.UseRunCache(ModelTranslator.FindStudy(
            project, studyType, studyId)?.Options?.RunCache);
        return SolveRuns(project, studyType, studyId, translation, report, cancellation);
    }

    /// <summary>The solve itself, fibre or model loop included, behind the cache scope above.</summary>
    private static string SolveRuns(FeaProject project, string studyType, int? studyId,
        Translation translation, Action<double, string>? report, CancellationToken cancellation)
    {
        // A frame time history with a record suite or an incremental dynamic analysis runs each
        // record at each scale; the run of the chosen record stays the main result.
        if (studyType == "FrameTimeHistory" && OpenSeesTimeHistory.IsSuite(project, studyId))
            return OpenSeesTimeHistory.RunSuite(project, studyId, translation, report, cancellation);
        // A suite is checked first, so a study that is both a suite and an IDA runs as a suite.
        if (studyType == "FrameTimeHistory" && OpenSeesTimeHistory.IsIda(project, studyId))
            return OpenSeesTimeHistory.RunIda(project, studyId, translation, report, cancellation);
        // A collapse study that reaches this point was not taken by the Chrono handler, so it runs
        // on OpenSees.
        if (studyType == "FrameCollapse")
            return OpenSeesCollapse.Run(translation, report, cancellation);

        // Jacket study types use their own loop. Anything else is a single solve of the translated
        // input.
        return OpenSeesJacket.Handles(studyType)
            ? OpenSeesJacket.Run(project, studyType, studyId, translation, report, cancellation)
            : Solve(translation.Input, report, cancellation);
    }

    /// <summary>
    /// Run each load case of a per-case static study and return the cases as one result, each
    /// marked with the case's name. Cases share the solve sequentially: several model loops
    /// at once would each want the cores and the run cache.
    /// </summary>
    private async Task<AnalysisResult> RunCasesAsync(FeaProject project, int? studyId,
        IProgress<AnalysisProgress>? progress, CancellationToken cancellation)
    {
        // Each entry pairs a load case name with that case's own translation.
        List<(string Name, Translation Model)> cases = ModelTranslator.TranslateCases(project, studyId);
        if (cases.Count == 0)
            return new AnalysisResult(false, "No load case has loads (or the self-weight): add loads to the load cases first.");

        var models = cases.Select(c => c.Model);
        // Errors from all cases are pooled, and a message repeated across cases is shown once
        // before the same cap of 8 is applied.
        var modelErrors = models.SelectMany(x => x.Errors).Distinct().ToList();
        if (modelErrors.Count > 0)
        {
            const int limit = 8;
            string more = modelErrors.Count > limit ? $" (and {modelErrors.Count - limit} more)" : "";
            return new AnalysisResult(false, string.Join(" ", modelErrors.Take(limit)) + more);
        }

        // This is the same gate RunAsync uses, so a per-case study also blocks any other analysis
        // until every case has been solved.
        if (!await gate.WaitAsync(0, cancellation))
            return new AnalysisResult(false, "Another analysis is already running.");
        try
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            JsonObject? merged = null;
            var frames = new JsonArray();
            var notes = new List<string>();
            var log = new JsonArray();
            // The solver-reported times of the cases are summed here and written into the merged
            // stats at the end.
            double milliseconds = 0;
            for (int index = 0; index < cases.Count; index++)
            {
                // The token is checked only between cases. A case already running stops through
                // the native cancel registered in Solve.
                if (cancellation.IsCancellationRequested)
                    return new AnalysisResult(false, "The analysis was cancelled.");
                var (name, model) = cases[index];
                string caption = $"{name} ({index + 1} of {cases.Count})";
                // Each case fills an equal share of the overall progress. Example: case 2 of 4 at
                // f = 0.5 reports (1 + 0.5) / 4 = 0.375. The clamp keeps a case inside its share,
                // and the stage text is cut at its first " · ".
                string json = await Task.Run(() => Solve(model.Input,
                    (f, stage) => progress?.Report(new AnalysisProgress(
                        (index + Math.Clamp(f, 0, 1)) / cases.Count, $"{caption} · {stage.Split(" · ")[0]}")),
                    cancellation));
                // One failing case ends the whole run, and the message names that case unless the
                // reply marks itself cancelled.
                var root = JsonNode.Parse(json)!.AsObject();
                if (root["ok"]?.GetValue<bool>() != true)
                {
                    string message = root["message"]?.GetValue<string>() ?? "The solver failed.";
                    return new AnalysisResult(false, root["cancelled"]?.GetValue<bool>() == true
                        ? "The analysis was cancelled."
                        : $"Load case \"{name}\": {message}");
                }
                // The latest increment of each case sets its table row.
                if (root["frames"]?.AsArray().LastOrDefault()?.DeepClone().AsObject() is not { } cut)
                    return new AnalysisResult(false, $"Load case \"{name}\": the solver returned no results.");
                // The case name is written both as the frame's label and as its loadCase field.
                cut["label"] = name;
                cut["loadCase"] = name;
                frames.Add(cut);
                // Warnings keep the order in which they first appear, with translation notes
                // before solver notes. Empty strings and repeats are dropped.
                foreach (string note in model.Warnings.Concat(root["warnings"]?.AsArray()
                             .Select(x => x?.GetValue<string>() ?? "") ?? []))
                    if (note.Length > 0 && !notes.Contains(note)) notes.Add(note);
                // Each log line is prefixed with its case name so that lines from different cases
                // stay distinguishable.
                foreach (JsonNode? line in root["log"]?.AsArray() ?? [])
                    log.Add($"{name}: {line?.GetValue<string>()}");
                milliseconds += root["stats"]?["ms"]?.GetValue<double>() ?? 0;
                // The first case's reply becomes the base of the merged result, so its other
                // fields, such as the DOF count, are kept.
                merged ??= root;
            }
            watch.Stop();

            // merged cannot be null here: there is at least one case, and each loop pass either
            // returns or sets it.
            merged!["frames"] = frames;
            merged["warnings"] = new JsonArray(notes.Select(w => (JsonNode?)w).ToArray());
            merged["log"] = log;
            // The summed time replaces ms only when the first reply carried a stats object.
            if (merged["stats"] is JsonObject stats) stats["ms"] = milliseconds;
            // The study identity is taken from the first case's translation.
            var study = cases[0].Model.Study;
            merged["study"] = new JsonObject { ["id"] = study.Id, ["name"] = study.Name, ["type"] = study.Type };
            merged["createdAt"] = DateTimeOffset.Now.ToString("O");
            double dofs = merged["stats"]?["dofs"]?.GetValue<double>() ?? 0;
            return new AnalysisResult(true,
                $"{study.Name}: {cases.Count} load case{(cases.Count == 1 ? "" : "s")} solved ({dofs:N0} DOFs, {watch.Elapsed.TotalSeconds:0.0} s).",
                merged.ToJsonString());
        }
        catch (Exception exc)
        {
            return new AnalysisResult(false, $"The solver failed: {exc.Message}");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Solve a connection model with the native CBFEM solver and return the result of its
    /// load cases, noting those that do not reach full load.
    /// </summary>
    public async Task<AnalysisResult> RunConnectionAsync(string inputJson,
        IProgress<AnalysisProgress>? progress, CancellationToken cancellation, int threads = 0)
    {
        // Connection runs need the native library but take neither gate, so they can overlap other
        // work.
        if (SolverVersion is null)
            return new AnalysisResult(false, $"The Chrono solver is not available ({loadError}). Build it with native/build.ps1.");
        // An empty or whitespace-only model is refused before any native call is made.
        if (string.IsNullOrWhiteSpace(inputJson))
            return new AnalysisResult(false, "The connection model is empty.");

        try
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The thread count and the token are passed straight through to the native CBFEM call.
            string json = await Task.Run(() => ChronoNative.CbfemRun(inputJson,
                (f, stage) => progress?.Report(new AnalysisProgress(f, stage)), cancellation, threads));
            watch.Stop();

            var root = JsonNode.Parse(json)!.AsObject();
            if (root["ok"]?.GetValue<bool>() != true)
            {
                string message = root["message"]?.GetValue<string>() ?? "The connection solver failed.";
                return new AnalysisResult(false, root["cancelled"]?.GetValue<bool>() == true ? "The analysis was cancelled." : message);
            }
            root["createdAt"] = DateTimeOffset.Now.ToString("O");

            var cases = root["cbfem"]?["cases"]?.AsArray() ?? [];
            // A case counts as limited when it has not converged and carries no limitFactor.
            // Example: 3 cases with one such gives "3 load cases, 1 not reaching full load".
            int limited = cases.Count(x => x?["converged"]?.GetValue<bool>() != true && x?["limitFactor"] == null);
            double dofs = root["stats"]?["dofs"]?.GetValue<double>() ?? 0;
            string extra = $"{cases.Count} load case{(cases.Count == 1 ? "" : "s")}" + (limited > 0 ? $", {limited} not reaching full load" : "");
            return new AnalysisResult(true,
                $"Connection: {extra} ({dofs:N0} DOFs, {watch.Elapsed.TotalSeconds:0.0} s).",
                root.ToJsonString());
        }
        catch (Exception exc)
        {
            return new AnalysisResult(false, $"The connection solver failed: {exc.Message}");
        }
    }

    /// <summary>Create the meshes of the body study by Netgen.</summary>
    public async Task<AnalysisResult> RunNetgenAsync(string inputJson, IProgress<AnalysisProgress>? progress,
        CancellationToken cancellation)
    {
        // Netgen is loaded on each call rather than in the constructor. This local loadError
        // shadows the field of the same name.
        if (!NetgenNative.TryLoad(out string? loadError))
            return new AnalysisResult(false, $"Netgen is not available ({loadError}). Build it with native/build.ps1.");
        // The token is used here for the wait only; the Netgen run below receives none.
        if (!await meshGate.WaitAsync(0, cancellation))
            return new AnalysisResult(false, "Netgen is already meshing.");
        try
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            string json = await Task.Run(() => NetgenNative.Run(inputJson,
                (f, stage) => progress?.Report(new AnalysisProgress(f, stage))));
            var root = JsonNode.Parse(json)!.AsObject();
            if (root["ok"]?.GetValue<bool>() != true)
                return new AnalysisResult(false, root["message"]?.GetValue<string>() ?? "Netgen failed.");
            // The summary is named by the version the reply reports. The reply text is returned as
            // received, without being re-serialized.
            return new AnalysisResult(true,
                $"{root["version"]?.GetValue<string>() ?? "Netgen"}: {watch.Elapsed.TotalSeconds:0.0} s.",
                json);
        }
        catch (Exception exc) { return new AnalysisResult(false, $"Netgen failed: {exc.Message}"); }
        finally { meshGate.Release(); }
    }
}
