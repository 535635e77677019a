/*
 * Packages a project's OpenSees model for use outside the app as a Tcl script, an OpenSeesPy
 * script, a README and, for time histories, a ground motion file. Build parses the project, finds
 * the study and translates it, once or per load case, then passes the solver inputs to FromInputs.
 * FromInputs gets the in-app script for each input from OpenSeesRunner, strips its catch wrapper,
 * annotates it and joins the load cases into one script. ToPython then rewrites that Tcl as
 * OpenSeesPy calls until it meets a command with no Python form, and hands the remainder to
 * Python's Tcl interpreter. A State object is shared across every Annotate call and collects the
 * headings already written, extra files and recorder descriptions, so the README is written last,
 * from what State gathered.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

// A study's OpenSees model, ready to leave the app: model.tcl (the solver script the in-app run uses, annotated,
// with recorders added), model.py (the same model for OpenSeesPy) and a README describing the files.
public static class OpenSeesExport {
    // The labels of the mesh elements, by element id, used as comments above the element commands.
    public static Dictionary<int, string> Labels(FeaProject p)
    {
        // Lookup tables by id for the element sources; ToDictionary throws if two curves or two
        // surfaces share an id.
        Dictionary<int, FeaCurve> curves = p.Geometry.Curves.ToDictionary(c => c.Id);
        Dictionary<int, FeaSurface> surfaces = p.Geometry.Surfaces.ToDictionary(s => s.Id);

        Dictionary<int, string> labels = new();
        foreach (FeaElement e in p.Mesh.Elements)
        {
            // The element type is lowercased for the label, e.g. "Beam" becomes "beam".
            string type = e.Type.ToLowerInvariant();
            // A curve element's profile is taken from the element first, then from the curve's
            // section, else "no profile". Its material is the element's when non-empty, else the
            // section's. E.g. with no element profile and a section profile of IPE200 the label
            // reads "curve 7: beam, IPE200, <material>".
            if (e.Source is { Kind: "curve" } s0 && curves.TryGetValue(s0.Id, out FeaCurve? c))
                labels[e.Id] = $"curve {c.Id}: {type}, {e.Profile ?? c.Section?.Profile ?? "no profile"}, " +
                               $"{(e.Material.Length > 0 ? e.Material : c.Section?.Material)}";
            else if (e.Source is { Kind: "surface" } s1 && surfaces.TryGetValue(s1.Id, out FeaSurface? s))
                labels[e.Id] = $"surface {s.Id}: shell, t = " +
                               $"{D(e.Thickness ?? s.Section?.Thickness ?? 0)} m, {(e.Material.Length > 0 ? e.Material : s.Section?.Material)}";
            else if (e.Source is { } s2)
                labels[e.Id] = $"{s2.Kind} {s2.Id}: {type}, {e.Material}";
            else
                labels[e.Id] = $"{type} element, {e.Material}";
        }
        return labels;
    }

    /// <summary>
    /// The names written into the script header and README, and the per-element labels Annotate
    /// puts above element commands.
    /// </summary>
    public sealed class Info
    {
        public string Product { get; init; } = "GalveRix";
        public string Project { get; init; } = "";
        public string Study { get; init; } = "";
        public string StudyType { get; init; } = "Static";
        public Dictionary<int, string> Elements { get; init; } = new();
    }

    /// <summary>
    /// A failed export carries only the message: no files and no warnings.
    /// </summary>
    private static OpenSeesExportResult Fail(string message) =>
        new(false, message, Array.Empty<OpenSeesExportFile>(), Array.Empty<string>());

    /// <summary>
    /// Parses the project JSON, translates the chosen study and returns the export, or a failed
    /// result carrying a readable message.
    /// </summary>
    public static OpenSeesExportResult Build(string modelJson, string studyType, int? studyId,
        bool external = true, string product = "GalveRix")
    {
        FeaProject project;
        // A project that cannot be parsed becomes a failed result instead of an exception.
        try { project = FeaProject.Parse(modelJson); }
        catch (Exception ex) { return Fail("The project could not be read: " + ex.Message); }
        // When no study matches, the study name and type in the header fall back to studyType.
        FeaStudy? study = ModelTranslator.FindStudy(project, studyType, studyId);

        Info info = new()
        {
            Product = product,
            Project = project.Project.Name,
            Study = study?.Name ?? studyType,
            StudyType = study?.Type ?? studyType,
            Elements = Labels(project)
        };
        // Inside this try, NotSupportedException messages go out as they are, since they are
        // already worded for the user; any other exception is prefixed with a general sentence.
        try
        {
            // The model, loads and analysis are the solver's own script (the commands the in-app run uses);
            // FromInputs arranges them into model.tcl and the Python twin and adds the recorders and the README.
            if (ModelTranslator.IsPerCase(project, studyType, studyId))
            {
                // Per-case studies get one translation per load case, each keeping its case name.
                List<(string Name, Translation Translation)> all = ModelTranslator.TranslateCases(project, studyId);
                if (all.Count == 0)
                    return Fail("No load case has loads (or the self-weight): add loads to the load cases first.");
                // Errors repeated across cases are reported once, and at most eight are joined
                // into the message; unlike the single-study path, no "and N more" count is added.
                List<string> errs = all.SelectMany(c => c.Translation.Errors).Distinct().ToList();
                if (errs.Count > 0)
                    return Fail(string.Join(" ", errs.Take(8)));
                // Each case's name travels with its solver input, so FromInputs can name the
                // case's results file and heading; warnings from all cases are merged without
                // duplicates.
                return FromInputs(all.Select(c => (c.Name, c.Translation.Input)).ToList(), info, external,
                    all.SelectMany(c => c.Translation.Warnings).Distinct().ToList());
            }
            Translation tr = ModelTranslator.Translate(project, studyType, studyId);
            // At most eight errors are shown, plus a count of the rest: with 11 errors the message
            // ends with " (and 3 more)".
            if (tr.Errors.Count > 0)
                return Fail(string.Join(" ", tr.Errors.Take(8)) + (tr.Errors.Count > 8 ? $" (and {tr.Errors.Count - 8} more)" : ""));
            List<string> warnings = tr.Warnings.ToList();
            // An incremental dynamic analysis is exported at a single intensity only, so the user
            // is told how to run the others.
            if (studyType == "FrameTimeHistory" && OpenSeesTimeHistory.IsIda(project, studyId))
                warnings.Add("The study is an incremental dynamic analysis: the export holds the record at a scale of 1 " +
                             "(scale the ground motion file to run the other intensities).");
            JsonObject input = tr.Input;
            // A collapse study with removal scenarios is narrowed to its first scenario's input
            // before the script is built.
            if (studyType == "FrameCollapse" && input["collapse"]?["scenarios"] is JsonArray { Count: > 0 } scenarios)
            {
                // Each removal scenario is its own OpenSees job; the export holds the first.
                input = OpenSeesCollapse.ForScenario(input, scenarios[0]!);
                if (scenarios.Count > 1)
                    warnings.Add($"The study has {scenarios.Count} removal scenarios: the export holds the first " +
                                 "(put another scenario first to export it).");
            }
            // A single input with no name gets results.txt and no file suffix in FromInputs.
            return FromInputs([(null, input)], info, external, warnings);
        }
        catch (NotSupportedException ex) { return Fail(ex.Message); }
        catch (Exception ex) { return Fail("The OpenSees model could not be written: " + ex.Message); }
    }

    /// <summary>
    /// Builds the export files from one or more named solver inputs; the list must not be empty,
    /// since the first run supplies the plan for the header and the summary.
    /// </summary>
    public static OpenSeesExportResult FromInputs(IReadOnlyList<(string? Name, JsonObject Input)> inputs, Info info,
        bool external = true, IReadOnlyList<string>? warnings = null)
    {
        List<OpenSeesExportFile> files = new();
        // File-name forms of the case names, used to keep the result and recorder files of
        // different cases apart.
        List<string> slugs = Slugs(inputs.Select(c => c.Name).ToList());
        List<(string? Name, string Body, OpenSeesRunner.Plan Plan, JsonObject Input, string Suffix)> runs = inputs.Select((c, k) =>
        {
            // E.g. cases "Dead" and "Live" write results_Dead.txt and results_Live.txt and give
            // their recorder files the suffixes "_Dead" and "_Live"; a single input writes
            // results.txt with no suffix.
            string resultsFile = inputs.Count == 1 ? "results.txt" : "results_" + slugs[k] + ".txt";
            (string script, OpenSeesRunner.Plan plan) = OpenSeesRunner.BuildScript(c.Input, resultsFile);
            // The runner's script is built for the in-app run; Unwrap strips the wrapper so only
            // the model and analysis commands remain.
            return (c.Name, Unwrap(script), plan, c.Input, inputs.Count == 1 ? "" : "_" + slugs[k]);
        }).ToList();

        // One State serves every Annotate call below, so each heading is written once and the
        // recorders and extra files of all cases build up for the README.
        State st = new() { Info = info, External = external };
        StringBuilder sb = new();
        var first = runs[0];
        st.Ndf = first.Plan.Ndf;
        // Case names go into the header only when there is more than one run.
        Header(sb, info, first.Plan, external, runs.Count > 1 ? runs.Select(r => r.Name ?? "").ToList() : null);
        if (runs.Count == 1)
        {
            sb.Append(Annotate(first.Body, st, first.Plan, first.Input, first.Suffix));
        }
        else
        {
            // The cases share the model; each one's part starts at its load pattern's time series.
            const string Series = "timeSeries Linear 1\n";
            // The part before each body's first "timeSeries Linear 1" is the model; the rest is
            // that case's loads and analysis.
            var splits = runs.Select(r => (r.Name, At: r.Body.IndexOf(Series, StringComparison.Ordinal), r.Body, r.Plan, r.Input, r.Suffix)).ToList();
            // The load cases can share one model only if every body has that marker and the text
            // before it is identical to the first case's; otherwise the whole export is refused
            // with a message Build passes on unchanged.
            if (splits.Any(s => s.At < 0) || splits.Any(s => s.Body[..s.At] != splits[0].Body[..splits[0].At]))
                throw new NotSupportedException("The load cases of this study build different models; export them as separate Static studies.");
            // The shared model is written once, annotated with the first case's plan and input and
            // with no file suffix.
            sb.Append(Annotate(splits[0].Body[..splits[0].At], st, splits[0].Plan, splits[0].Input, ""));
            for (int j = 0; j < splits.Count; j++)
            {
                var s = splits[j];
                int n = j + 1;
                // Case j gets time series and pattern tag j+1, so the cases' loads stay apart.
                // E.g. the third case's part reads "timeSeries Linear 3" and "pattern Plain 3 3
                // {".
                string body = s.Body[s.At..].Replace(Series, $"timeSeries Linear {n}\n").Replace("pattern Plain 1 1 {", $"pattern Plain {n} {n} {{");
                sb.AppendLine();
                sb.AppendLine($"# ================================================================ load case \"{s.Name}\" ({n} of {splits.Count})");
                // Passing true keeps the Loads and Analysis headings out of the case parts; the
                // case banner above stands in for them.
                sb.Append(Annotate(body, st, s.Plan, s.Input, s.Suffix, true));
                // Recorders exist only in the external form, so only there are they removed before
                // the next case opens its own.
                if (external)
                    sb.AppendLine("remove recorders");
                // The model is brought back to its start between cases: the case's pattern
                // removed, the state reset, the time set to zero and the analysis objects dropped,
                // so the next case starts unloaded and builds its analysis afresh.
                sb.AppendLine($"remove loadPattern {n}");
                sb.AppendLine("reset");
                sb.AppendLine("setTime 0.0");
                sb.AppendLine("wipeAnalysis");
            }
        }
        if (external)
        {
            sb.AppendLine();
            sb.AppendLine("# Done: wipe closes the recorder files.");
        }
        // The closing wipe is written in both forms; the comment above it only in the external
        // one.
        sb.AppendLine("wipe");
        sb.AppendLine("puts \"Done.\"");

        // Non-ASCII signs in the headings and labels become plain ASCII. A spaced middle dot is
        // replaced first, so "Project · Study" becomes "Project - Study" while "N·m" becomes
        // "N.m", "m²" becomes "m^2" and "→" becomes "->".
        string tcl = sb.ToString().Replace(" · ", " - ").Replace("·", ".").Replace("²", "^2").Replace("³", "^3")
            .Replace("×", "x").Replace("→", "->");
        // The Python is derived from the final Tcl text, so both scripts hold the same commands in
        // the same order.
        string py = ToPython(tcl);
        files.Add(new OpenSeesExportFile("model.tcl", tcl));
        files.Add(new OpenSeesExportFile("model.py", py));
        // Extra files, such as the ground motion records Annotate wrote.
        files.AddRange(st.Extra);
        // The README is built last but placed first in the list. It needs the recorders and ground
        // motion file gathered in State, and it learns whether model.py falls back to Tcl from the
        // run_tcl marker that ToPython writes.
        files.Insert(0, new OpenSeesExportFile("README.md", Readme(info, runs.Select(r => r.Plan).ToList(),
            runs.Select(r => r.Name).ToList(), st, external, warnings ?? Array.Empty<string>(),
            py.Contains("run_tcl(r'''", StringComparison.Ordinal))));
        // The node and element counts in the summary come from the first run's plan.
        return new OpenSeesExportResult(true,
            $"{info.Study}: OpenSees model with {first.Plan.NodeIds.Count:N0} nodes and {first.Plan.Members.Count:N0} elements" +
            (runs.Count > 1 ? $", {runs.Count} load cases" : "") + ".",
            files, warnings ?? Array.Empty<string>());
    }

    // A load case's name as used in the names of its files.
    private static string Slug(string s)
    {
        // Runs of characters other than ASCII letters, digits, '_' and '-' become one '_', and
        // outer underscores are dropped. E.g. " Dead + Live " gives "Dead_Live", and "+++" gives
        // "case".
        string t = Regex.Replace(s.Trim(), @"[^A-Za-z0-9_-]+", "_").Trim('_');
        return t.Length > 0 ? t : "case";
    }

    // The load cases' names in their files; names that come out the same also take their case's number.
    private static List<string> Slugs(List<string?> names)
    {
        // A case with no name is named by its position, e.g. the second becomes "case2".
        List<string> slugs = names.Select((c, k) => Slug(c ?? $"case{k + 1}")).ToList();
        // Slugs that occur more than once all get their 1-based position appended: names "A", "A",
        // "B" give "A_1", "A_2", "B".
        return slugs.Select((s, k) => slugs.Count(x => x == s) > 1 ? $"{s}_{k + 1}" : s).ToList();
    }

    /// <summary>
    /// Mutable state for one export, written by Annotate and Recorders and read by FromInputs and
    /// Readme.
    /// </summary>
    private sealed class State
    {
        public required Info Info { get; init; }
        public bool External { get; init; }
        public int Ndf { get; set; }
        /// <summary>
        /// The label of the last element comment written, so a run of elements with the same label
        /// gets one comment.
        /// </summary>
        public string? LastLabel { get; set; }
        public string? GroundMotion { get; set; }
        /// <summary>
        /// Heading texts already written; several command words share a text, so each group heading
        /// appears only once in the whole script.
        /// </summary>
        public HashSet<string> Headings { get; } = new();
        public List<OpenSeesExportFile> Extra { get; } = new();
        /// <summary>
        /// Each recorder file and a description of its content, for the README's table.
        /// </summary>
        public List<(string File, string What)> Recorders { get; } = new();
    }

    /// <summary>
    /// Numbers are formatted the way the runner writes them, so the labels match the script.
    /// </summary>
    private static string D(double x) => OpenSeesRunner.D(x);

    // The body of the solver script without the in-app run's catch wrapper and its version line.
    internal static string Unwrap(string script)
    {
        string body = script.Replace("\r\n", "\n");
        // The body starts after the first "if {[catch {" line and ends at the last "} err]} {", so
        // nested catch blocks inside the body stay intact; if either marker is missing the layout
        // is rejected.
        int start = body.IndexOf("if {[catch {\n", StringComparison.Ordinal);
        int end = body.LastIndexOf("\n} err]} {", StringComparison.Ordinal);
        if (start < 0 || end < start) throw new InvalidOperationException("Unexpected OpenSees script layout.");
        // The slice keeps the newline before the closing brace, so the body's last command still
        // ends with a line break.
        body = body[(start + "if {[catch {\n".Length)..(end + 1)];
        return string.Join("\n",
            body.Split('\n').Where(l => !l.StartsWith("puts \"FEA_VERSION", StringComparison.Ordinal)));
    }

    // What each group of OpenSees commands in the script holds, as a heading above it.
    private static readonly Dictionary<string, string> Headings = new()
    {
        ["model"] = "Model: 3D",
        ["node"] = "Nodes: tag x y z (m)",
        ["fix"] = "Supports: 1 = held (ux uy uz rx ry rz); nodes no element reaches, and the rotations of nodes only " +
                  "trusses or solids reach, are held too",
        ["uniaxialMaterial"] = "Materials and sections",
        ["nDMaterial"] = "Materials and sections",
        ["section"] = "Materials and sections",
        ["geomTransf"] = "Elements (each beam has its own geomTransf: vecxz = its local z; " +
                         "-jntOffset = a section set off the nodes)",
        ["element"] = "Elements (each beam has its own geomTransf: vecxz = its local z; " +
                      "-jntOffset = a section set off the nodes)",
        ["rigidLink"] = "Rigid links and tied degrees of freedom",
        ["equalDOF"] = "Rigid links and tied degrees of freedom",
        ["mass"] = "Nodal masses: m m m Ixx Iyy Izz (kg, kg·m²); the elements add their own mass (density)",
        ["timeSeries"] = "Loads: nodal forces and moments (N, N·m); member self-weight and distributed loads as " +
                         "consistent nodal loads",
        ["constraints"] = "Analysis"
    };

    // The script's own lines, unchanged, with the units, conventions and labels noted.
    private static string Annotate(string body, State st, OpenSeesRunner.Plan plan, JsonObject input,
        string suffix, bool caseHeading = false)
    {
        // The body is parsed into commands so each can be matched by its first word while its text
        // is written out unchanged.
        List<Tcl.Command> cmds = Tcl.Parse(body);
        StringBuilder sb = new();
        // The material names in order: material k is the k-th of the input.
        JsonArray mats = input["materials"] as JsonArray ?? new();
        List<string> materialNames = mats.Select(m => m?["name"]?.GetValue<string>() ?? "").ToList();
        foreach (Tcl.Command c in cmds)
        {
            // In the internal form the commands are copied verbatim, with no headings, labels,
            // recorders or ground motion file.
            if (!st.External)
            {
                sb.AppendLine(c.Text);
                continue;
            }
            string head = c.Words.Count > 0 ? c.Words[0] : "";
            // A heading is written before the first command of its group, and only if the same
            // text was not written earlier in this export. Note that State.Headings.Add runs
            // before the case check, so a heading suppressed in a case part is still marked as
            // written.
            if (!c.IsComment && Headings.TryGetValue(head, out string? heading) && st.Headings.Add(heading) &&
                !(caseHeading && (head == "timeSeries" || head == "constraints")))
            {
                sb.AppendLine();
                sb.AppendLine($"# ---------------------------------------------------------------- {heading}");
            }
            switch (head)
            {
                // An elastic material whose tag is in range gets its input material's name as a
                // trailing comment, e.g. tag 2 takes the second material's name. Any other
                // material line falls through and is copied unchanged.
                case "uniaxialMaterial" or "nDMaterial" when c.Words.Count > 3 &&
                    (c.Words[1] == "Elastic" || c.Words[1] == "ElasticIsotropic") &&
                    int.TryParse(c.Words[2], out int m) && m >= 1 && m <= materialNames.Count:
                    sb.AppendLine($"{c.Text} ;# {materialNames[m - 1]}");
                    continue;
                // The element tag is the third word ("element type tag ..."). A label comment is
                // written only when it differs from the previous one, with its first letter
                // capitalised ("curve 3: ..." becomes "Curve 3: ..."). The break lets the command
                // itself be written below.
                case "element" when c.Words.Count > 2 && int.TryParse(c.Words[2], out int el):
                    string? label = st.Info.Elements.TryGetValue(el, out string? lbl) ? lbl : null;
                    if (label is not null && label != st.LastLabel)
                        sb.AppendLine($"# {char.ToUpperInvariant(label[0])}{label[1..]}");
                    // An element without a label keeps the previous label as the last one, so a
                    // later element with that same label gets no repeated comment.
                    st.LastLabel = label ?? st.LastLabel;
                    break;
                // In "section ElasticMembranePlateSection tag E nu h rho" the sixth word is the
                // thickness, which the trailing comment repeats.
                case "section"
                    when c.Words.Count > 6 && c.Words[1] == "ElasticMembranePlateSection":
                    sb.AppendLine($"{c.Text} ;# shell section: E nu t = {c.Words[5]} m, density");
                    continue;
                // The inline acceleration values are moved to a file with one value per line. The
                // script reads them back into thValues as one whitespace-separated string, the
                // same list Tcl would see. Each load case gets its own file through its suffix.
                case "set" when c.Words.Count == 3 && c.Words[1] == "thValues" &&
                    c.Words[2].StartsWith('{'):
                {
                    string text = c.Words[2];
                    string[] series = text[1..^1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    string file = "ground_motion" + suffix + ".txt";
                    st.Extra.Add(new OpenSeesExportFile(file, string.Join("\n", series) + "\n"));
                    st.GroundMotion = file;
                    sb.AppendLine($"# Ground acceleration record (m/s², the study's scale applied), " +
                                  $"{series.Length} values at the time step thDt: {file}");
                    sb.AppendLine($"set gm [open {{{file}}} r]");
                    sb.AppendLine("set thValues [string trim [read $gm]]");
                    sb.AppendLine("close $gm");
                    continue;
                }
                // Only in the modal analysis does the results file's close get the eigen recorders
                // written before it and OpenSees' modal report after it. The catch lets the script
                // go on where modalProperties is not available.
                case "close" when c.Words.Count == 2 && c.Words[1] == "$fh" && plan.Analysis == "modal":
                    sb.AppendLine("record ;# writes the mode shapes to the eigen recorders");
                    sb.AppendLine(c.Text);
                    sb.AppendLine("# OpenSees' own report of the modes (periods, participating masses); needs OpenSees 3.3 or later.");
                    sb.AppendLine($"catch {{modalProperties -file modal_properties{suffix}.txt}}");
                    st.Recorders.Add(("modal_properties" + suffix + ".txt",
                        "periods, frequencies and participating masses (OpenSees modalProperties)"));
                    continue;
            }
            sb.AppendLine(c.Text);
            // The recorders follow the opening of the results file.
            if (head == "set" && c.Words.Count == 3 && c.Words[1] == "fh" && c.Words[2].StartsWith("[open", StringComparison.Ordinal))
                Recorders(sb, st, plan, suffix);
        }
        return sb.ToString();
    }

    private static string Ids(IEnumerable<int> ids) => string.Join(' ', ids);

    /// <summary>
    /// Writes the standard recorders for one run and registers each of them for the README. The dof
    /// list runs from 1 to Ndf, e.g. "1 2 3 4 5 6" for six degrees of freedom.
    /// </summary>
    private static void Recorders(StringBuilder sb, State st, OpenSeesRunner.Plan plan, string suffix)
    {
        string dofs = string.Join(' ', Enumerable.Range(1, plan.Ndf));
        sb.AppendLine("# Recorders: standard OpenSees output files beside the script (one row per analysis step, the time or load factor first).");
        List<int> beams = plan.Members.Where(m => m.Kind == "Beam").Select(m => m.Id).ToList();
        List<int> bars = plan.Members.Where(m => m.Kind == "Bar").Select(m => m.Id).ToList();
        List<int> shells = plan.Members.Where(m => m.Kind == "Shell").Select(m => m.Id).ToList();
        // A modal run records only mode shapes; displacements, reactions and forces are recorded
        // for every other analysis kind.
        if (plan.Analysis == "modal")
        {
            // One eigenvector recorder per mode, at every node.
            for (int i = 1; i <= plan.Modes; i++)
                AddRecorder($"mode{i}{suffix}.out", $"mode shape {i} (eigenvector at every node, {dofs.Replace(" ", ", ")})",
                    $"recorder Node -file mode{i}{suffix}.out -node {Ids(plan.NodeIds)} -dof {dofs} \"eigen {i}\"", sb, st);
        }
        else
        {
            AddRecorder("disp" + suffix + ".out", $"displacements of every node (m, rad), in the order of the nodes",
                $"recorder Node -file disp{suffix}.out -time -node {Ids(plan.NodeIds)} -dof {dofs} disp", sb, st);
            // A pushover records the reactions of its base nodes.
            List<int> supports = plan.Pushover?.BaseNodes ?? plan.SupportNodes;
            if (supports.Count > 0)
                AddRecorder("reactions" + suffix + ".out", "support reactions (N, N·m)",
                    $"recorder Node -file reactions{suffix}.out -time -node {Ids(supports)} -dof {dofs} reaction", sb, st);
            if (beams.Count > 0)
                AddRecorder("beam_forces" + suffix + ".out", "beam end forces in local axes, 12 per beam: N Vy Vz T My Mz at end i, then end j " +
                    "(OpenSees' sign: forces on the element)",
                    $"recorder Element -file beam_forces{suffix}.out -time -ele {Ids(beams)} localForce", sb, st);
            if (bars.Count > 0)
                AddRecorder("truss_forces" + suffix + ".out", "truss axial forces (N, tension positive)",
                    $"recorder Element -file truss_forces{suffix}.out -time -ele {Ids(bars)} axialForce", sb, st);
            // Shell forces are recorded only in static runs.
            if (shells.Count > 0 && plan.Analysis == "static")
                AddRecorder("shell_forces" + suffix + ".out", $"shell nodal forces in global axes (6 per node)",
                    $"recorder Element -file shell_forces{suffix}.out -time -ele {Ids(shells)} forces", sb, st);
        }
    }

    /// <summary>
    /// The command goes into the script and the file is listed for the README together, so the two
    /// never disagree.
    /// </summary>
    private static void AddRecorder(string file, string what, string command, StringBuilder sb, State st)
    {
        sb.AppendLine(command);
        st.Recorders.Add((file, what));
    }

    /// <summary>
    /// Writes the script's opening comment block: title, export date, how to run it, units, tag
    /// rules and the output files. The " · " in the title later becomes " - " in FromInputs.
    /// </summary>
    private static void Header(StringBuilder sb, Info info, OpenSeesRunner.Plan plan, bool external, List<string>? cases)
    {
        string title = string.IsNullOrEmpty(info.Project) ? info.Study : info.Project + " · " + info.Study;
        sb.AppendLine($"# {title} ({info.StudyType}): OpenSees model exported by {info.Product} on {DateTime.Now:yyyy-MM-dd}.");
        sb.AppendLine("# Run it with:  OpenSees model.tcl      (model.py is the same model for OpenSeesPy: python model.py)");
        sb.AppendLine("#");
        sb.AppendLine($"# Units: N, m, s, kg; stresses and moduli in Pa (N/m²), densities in kg/m³, moments in N·m, " +
                      $"rotations in rad.");
        sb.AppendLine($"# {plan.NodeIds.Count} nodes with {plan.Ndf} degrees of freedom (ux uy uz" +
                      $"{(plan.Ndf == 6 ? " rx ry rz" : "")}), {plan.Members.Count} elements; Z is up.");
        // Material and geomTransf tags are positions, so the comment tells how to map them back to
        // the model's materials and beams.
        sb.AppendLine($"# Tags: node and element tags are the {info.Product} node and element ids; uniaxial/nD " +
                      "material k is the k-th material");
        sb.AppendLine("# of the model; geomTransf k is the local axes of the k-th beam (vecxz = the member's local z).");
        if (cases is not null)
            sb.AppendLine($"# Load cases, solved one after the other on the same model: " +
                          $"{string.Join(", ", cases.Select(c => "\"" + c + "\""))}.");
        sb.AppendLine($"# Output: {(cases is null ? "results.txt" : "results_<case>.txt")} ({info.Product}'s results format, " +
                      $"see README.md){(external ? " and the recorder files listed in README.md" : "")}.");
        sb.AppendLine();
    }

    /// <summary>
    /// Writes README.md. Counts and the analysis kind come from the first plan. cases has one entry
    /// per run, with null for a single unnamed input, so its count tells whether load cases are
    /// listed.
    /// </summary>
    private static string Readme(Info info, List<OpenSeesRunner.Plan> plans, List<string?> cases, State st, bool external,
        IReadOnlyList<string> warnings, bool pythonUsesTcl)
    {
        OpenSeesRunner.Plan plan = plans[0];
        StringBuilder sb = new();
        string title = string.IsNullOrEmpty(info.Project) ? info.Study : info.Project + ": " + info.Study;
        sb.AppendLine($"# {title} (OpenSees model)");
        sb.AppendLine();
        sb.AppendLine($"Exported by {info.Product} on {DateTime.Now:yyyy-MM-dd} from the {info.StudyType} study \"{info.Study}\": " +
                      $"{plan.NodeIds.Count:N0} nodes, {plan.Members.Count:N0} elements, {plan.Ndf} degrees of freedom per node.");
        sb.AppendLine("The scripts are the model and analysis the app runs when the study's solver is OpenSees.");
        sb.AppendLine();
        sb.AppendLine("## Files");
        sb.AppendLine();
        sb.AppendLine("| File | What it is |");
        sb.AppendLine("|---|---|");
        sb.AppendLine("| `model.tcl` | The model and analysis for OpenSees (Tcl). |");
        sb.AppendLine("| `model.py` | The same for OpenSeesPy (Python). |");
        // The ground motion row appears only when Annotate wrote a record file; with several cases
        // it names the last case's file.
        if (st.GroundMotion is not null)
            sb.AppendLine($"| `{st.GroundMotion}` | The ground acceleration record (m/s², scaled as in the study), one value per time step; both scripts read it. |");
        sb.AppendLine("| `README.md` | This file. |");
        sb.AppendLine();
        sb.AppendLine("## Running it");
        sb.AppendLine();
        sb.AppendLine("Run either script from this folder (they read and write files beside them):");
        sb.AppendLine();
        sb.AppendLine("    OpenSees model.tcl");
        sb.AppendLine("    python model.py");
        sb.AppendLine();
        sb.AppendLine("OpenSees is separate software (opensees.berkeley.edu, UC Regents licence) that you install yourself. The Tcl was checked with");
        sb.AppendLine("OpenSees 3.8.0; the Python needs OpenSeesPy (`pip install openseespy`; Python 3.8 to 3.12 have wheels).");
        // The tkinter note is added only when ToPython had to embed Tcl.
        if (pythonUsesTcl)
            sb.AppendLine("The Python builds the model with OpenSeesPy calls and runs the analysis loop (written in Tcl) in Python's own Tcl " +
                          "interpreter (`tkinter`), with every OpenSees command passed to OpenSeesPy, so it needs a Python with tkinter " +
                          "(python.org's Windows and macOS installers have it; on Linux install `python3-tk`).");
        sb.AppendLine();
        sb.AppendLine("## Units and conventions");
        sb.AppendLine();
        sb.AppendLine("- Units: N, m, s, kg; Pa for stresses and moduli, kg/m³ for densities, N·m for moments, rad for rotations. Z is up.");
        sb.AppendLine($"- Node and element tags are the ids of the nodes and elements in {info.Product}; nodes the runner adds " +
                      "(shell offsets, bar-slip springs, isolator bases) and their elements have tags above the model's.");
        sb.AppendLine("- Beams: `elasticBeamColumn` (fibre `forceBeamColumn` for designed RC members in the frame studies; `mixedBeamColumn`, " +
                      "the same force-based interpolation without inner element iterations, in the time history), one `geomTransf` per beam " +
                      "with vecxz = the member's local z (global Z, or X for vertical members, turned by the section's roll); local y = z × x. " +
                      "A section set off the nodes is a rigid `-jntOffset`.");
        sb.AppendLine("- Shells: `ShellMITC4` (quads) and `ShellDKGT` (triangles) with `ElasticMembranePlateSection`; an offset shell gets " +
                      "its own nodes on its mid-surface, `rigidLink beam` to the model's.");
        sb.AppendLine("- Self-weight and distributed loads are nodal loads: w·L/2 and the fixed-end moments ±w·L²/12 at the beam ends, " +
                      "shared equally among the nodes of shells and solids.");
        // The extra note on masses and repeated frequencies applies only to modal runs.
        if (plan.Analysis == "modal")
            sb.AppendLine("- Modal: element masses from the densities (`-cMass` beams), plus ρ(Iy+Iz)L/2 of rotary inertia at the beam ends " +
                          "(OpenSees' beams have none about their axis). The script asks for more modes until it has the requested number " +
                          "of distinct frequencies.");
        if (cases.Count > 1)
            sb.AppendLine($"- Load cases: the model is built once and each case is solved on its own (its pattern added, solved, removed, " +
                          $"the model reset): {string.Join(", ", cases.Select(c => "\"" + c + "\""))}.");
        sb.AppendLine();
        sb.AppendLine("## Output");
        sb.AppendLine();
        // The file names are recomputed with the same Slugs call FromInputs used, so the names
        // listed match the files the script writes.
        string results = cases.Count > 1
            ? string.Join(", ", Slugs(cases).Select(s => "`results_" + s + ".txt`"))
            : "`results.txt`";
        sb.AppendLine($"{results}: the app's own results format, one line per item (what the app reads back after a run):");
        sb.AppendLine();
        sb.AppendLine("| Line | Meaning |");
        sb.AppendLine("|---|---|");
        // Static and modal runs have their own line formats; any other analysis kind shares the
        // pushover and time-history table.
        switch (plan.Analysis)
        {
            case "static":
                sb.AppendLine("| `U id ux uy uz rx ry rz` | node displacements (m, rad) |");
                sb.AppendLine("| `R id Fx Fy Fz Mx My Mz` | support reactions (N, N·m) |");
                sb.AppendLine("| `B id` + 12 numbers | beam end forces in local axes (`localForce`: what the nodes exert on the element) |");
                sb.AppendLine("| `T id N` | truss axial force (N, tension positive) |");
                break;
            case "modal":
                sb.AppendLine("| `M k λ` | eigenvalue of mode k (ω² in rad²/s²; f = √λ / 2π) |");
                sb.AppendLine("| `V k id` + values | mode shape k at node id |");
                break;
            default:
                sb.AppendLine("| `P step u V` (time history: `P step t u V`) | control-node displacement (m) and base shear (N) |");
                sb.AppendLine("| `F step`, then `U`, `R`, `B` lines | a snapshot of the displaced shape, base reactions and beam forces |");
                sb.AppendLine("| `Y`, `C`, `V`, `H`, `S`, `W` … | yielding, crushing, shear, hinge rotations, peak strains, floor weights |");
                break;
        }
        // The recorder table is written only in the external form and only when recorders were
        // added.
        if (external && st.Recorders.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Standard OpenSees recorder files (plain text, one row per analysis step, the time or load factor first where noted):");
            sb.AppendLine();
            sb.AppendLine("| File | Content |");
            sb.AppendLine("|---|---|");
            foreach ((string file, string what) in st.Recorders)
                sb.AppendLine($"| `{file}` | {what} |");
        }
        if (warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Notes from the export");
            sb.AppendLine();
            foreach (string w in warnings)
                sb.AppendLine($"- {w}");
        }
        return sb.ToString();
    }

    // model.tcl as OpenSeesPy calls; from the first command with no Python form on, the rest runs as Tcl
    // in Python's Tcl interpreter with the OpenSees commands passed to OpenSeesPy.
    public static string ToPython(string tcl)
    {
        // Walks the Tcl commands in order, converting each one. The first command with no Python
        // form ends the conversion, and everything from it on is embedded as Tcl.
        List<Tcl.Command> cmds = Tcl.Parse(tcl.Replace("\r\n", "\n"));
        PythonWriter w = new();
        StringBuilder body = new();
        // rest stays -1 when every command converted, and then neither the run_tcl helper nor the
        // embedded Tcl is written.
        int rest = -1;
        // Holds the name of the results file while the Python has it open, so the Tcl part can
        // reopen it.
        string? openFile = null;
        for (int i = 0; i < cmds.Count; i++)
        {
            Tcl.Command c = cmds[i];
            if (c.IsComment)
            {
                if (c.BlankBefore) body.AppendLine();
                body.AppendLine(Py.Comment(c.Text));
                continue;
            }
            // The modal solve is recognised by its first command, "set want N", with at least four
            // commands after it; Modal checks the full pattern.
            if (c.Words is { Count: 3 } ws && ws[0] == "set" && ws[1] == "want" && i + 4 < cmds.Count &&
                Py.Modal(cmds, i, out string modal))
            {
                body.Append(modal);
                // Skipping four here plus the loop's own increment passes over all five modal
                // commands.
                i += 4;
                continue;
            }
            string? code = Py.Command(c, "", ref openFile);
            if (code is null)
            {
                rest = i;
                break;
            }
            if (c.BlankBefore) body.AppendLine();
            body.Append(code);
        }

        w.Line("# OpenSeesPy version of model.tcl (same model and analysis). Run: python model.py");
        w.Line("import openseespy.opensees as ops");
        w.Line("");
        w.Line("");
        // fmt prints values the way the Tcl script does, so the results file reads the same from
        // either script; floats go through repr, and lists are joined with spaces.
        w.Line("def fmt(v):");
        w.Line("    \"\"\"Numbers and lists as Tcl prints them (the results file reads the same from either script).\"\"\"");
        w.Line("    if isinstance(v, (list, tuple)):");
        w.Line("        return ' '.join(fmt(x) for x in v)");
        w.Line("    return repr(float(v)) if isinstance(v, float) else str(v)");
        w.Line("");
        // The run_tcl helper is written only when part of the script stays in Tcl.
        if (rest >= 0)
        {
            w.Line("");
            foreach (string line in RunTclHelper)
                w.Line(line);
            w.Line("");
        }
        w.Line("");
        // The converted commands follow the helpers, so fmt and run_tcl are defined before they
        // are used.
        w.Raw(body.ToString());
        if (rest >= 0)
        {
            string script = string.Join("\n", cmds.Skip(rest).Select(x => x.Text));
            w.Line("");
            w.Line("# The rest of the analysis is written in Tcl (procs and loops over the solver's state): it runs as it is, in Python's Tcl");
            w.Line("# interpreter, on the model built above (run_tcl passes every OpenSees command to OpenSeesPy).");
            // The Python closes its handle and the Tcl reopens the same file in append mode, so
            // what the Tcl part writes follows what the Python already wrote.
            if (openFile is not null)
            {
                w.Line("fh.close()");
                script = "set fh [open {" + openFile + "} a]\n" + script;
            }
            // The Tcl is embedded in a raw triple-quoted string, so a ''' inside it would end the
            // string early. The exception becomes a failed export in Build.
            if (script.Contains("'''", StringComparison.Ordinal))
                throw new InvalidOperationException("The script holds ''' and cannot be embedded.");
            w.Line("run_tcl(r'''");
            w.Raw(script.TrimEnd() + "\n");
            w.Line("''')");
        }
        return w.ToString();
    }

    /// <summary>
    /// Python source of run_tcl. It makes a Tcl interpreter and registers each public callable of
    /// openseespy as a Tcl command, unless Tcl already has a command of that name; 'load' is left
    /// out of that set so OpenSees' load takes over. Arguments are tried as int, then float, else
    /// kept as text, and an argument made of several numbers is spread into separate arguments.
    /// Results are formatted by fmt, and errors become TclError so Tcl's catch sees them. pattern
    /// with a block body creates the pattern through OpenSeesPy, then evaluates the body in Tcl.
    /// </summary>
    private static readonly string[] RunTclHelper =
    {
        "def run_tcl(script):",
        "    \"\"\"Runs Tcl in Python's Tcl interpreter with every OpenSees command passed to OpenSeesPy (the model built above).\"\"\"",
        "    import tkinter",
        "    tcl = tkinter.Tcl()",
        "    builtin = set(tcl.splitlist(tcl.eval('info commands'))) - {'load'}",
        "",
        "    def arg(a):",
        "        for kind in (int, float):",
        "            try:",
        "                return kind(a)",
        "            except ValueError:",
        "                pass",
        "        return a",
        "",
        "    def args_of(args):",
        "        # A Tcl list of numbers (timeSeries Path -values $list) is several arguments in OpenSeesPy.",
        "        out = []",
        "        for a in args:",
        "            parts = str(a).split()",
        "            if len(parts) > 1 and all(not isinstance(arg(p), str) for p in parts):",
        "                out.extend(arg(p) for p in parts)",
        "            else:",
        "                out.append(arg(a))",
        "        return out",
        "",
        "    def bridge(name, fn):",
        "        def command(*args):",
        "            try:",
        "                r = fn(*args_of(args))",
        "            except Exception as e:",
        "                raise tkinter.TclError(f'{name}: {e}')",
        "            return '' if r is None else fmt(r)",
        "        tcl.createcommand(name, command)",
        "",
        "    for name in dir(ops):",
        "        if not name.startswith('_') and name not in builtin and callable(getattr(ops, name)):",
        "            bridge(name, getattr(ops, name))",
        "",
        "    def pattern(*args):",
        "        *head, body = args",
        "        if len(args) > 3 and head[0] != 'UniformExcitation' and ' ' in body.strip():",
        "            ops.pattern(*[arg(a) for a in head])",
        "            tcl.eval(body)",
        "        else:",
        "            ops.pattern(*[arg(a) for a in args])",
        "        return ''",
        "    tcl.createcommand('pattern', pattern)",
        "    tcl.eval(script)"
    };

    /// <summary>
    /// Collects the Python text with '\n' line ends on every platform.
    /// </summary>
    private sealed class PythonWriter
    {
        private readonly StringBuilder sb = new();

        public void Line(string s = "") => sb.Append(s).Append('\n');

        public void Raw(string s) => sb.Append(s);

        public override string ToString() => sb.ToString();
    }

    /// <summary>
    /// Converts parsed Tcl commands into OpenSeesPy source. Each method returns null for anything
    /// it cannot express, so the caller can fall back to Tcl.
    /// </summary>
    private static class Py
    {
        /// <summary>
        /// A signed integer, e.g. "-12".
        /// </summary>
        private static readonly Regex IntRx = new(@"^[+-]?\d+$", RegexOptions.Compiled);
        /// <summary>
        /// A decimal number with an optional exponent; "1.", ".5" and "2e-3" all match.
        /// </summary>
        private static readonly Regex FloatRx = new(@"^[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?$", RegexOptions.Compiled);
        /// <summary>
        /// A plain identifier, as used for command names and loop variables.
        /// </summary>
        private static readonly Regex NameRx = new(@"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

        // Tcl's own commands: a line calling one of these has no OpenSeesPy form.
        private static readonly HashSet<string> TclCommands = new()
        {
            "set", "puts", "open", "close", "foreach", "for", "while", "if", "expr", "proc", "global", "return", "incr",
            "lindex", "llength", "lassign", "lappend", "list", "info", "catch", "error", "break", "continue", "flush",
            "string", "array", "dict", "exit", "source", "unset", "upvar", "after", "switch", "eval", "format", "read", "file"
        };

        public static string Comment(string text) => text.StartsWith('#') ? text : "# " + text;

        // A Tcl word as a Python literal, or null when it needs Tcl to evaluate it.
        public static string? Literal(string w)
        {
            // Braced words with no nested braces or whitespace become values ({1.5} gives 1.5; {a
            // b} gives null). Quoted words without substitutions become Python strings. Bare words
            // containing $, brackets, braces, quotes or backslashes need Tcl and give null.
            if (w.Length == 0) return null;
            if (w[0] == '{')
            {
                string inner = w[1..^1];
                return inner.IndexOfAny(new[] { '{', '}', ' ', '\n', '\t' }) < 0 ? Value(inner) : null;
            }
            if (w[0] == '"')
            {
                string inner = w[1..^1];
                return inner.IndexOfAny(new[] { '$', '[', '\\' }) < 0 ? Str(inner) : null;
            }
            if (w.IndexOfAny(new[] { '$', '[', ']', '\\', '{', '}', '"' }) >= 0) return null;
            return Value(w);
        }

        /// <summary>
        /// Numbers stay bare, with any leading '+' dropped ("+3" gives 3). Anything else becomes a
        /// quoted string, e.g. Transformation gives 'Transformation'.
        /// </summary>
        private static string Value(string w) =>
            IntRx.IsMatch(w) || FloatRx.IsMatch(w) ? w.TrimStart('+') : Str(w);

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added for quotes and newlines are not
        /// doubled again.
        /// </summary>
        public static string Str(string s) =>
            "'" + s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n") + "'";

        /// <summary>
        /// A call that fits in 120 columns is written on one line. A longer one breaks before any
        /// argument that would pass column 118, never before the first argument, and continues four
        /// spaces deeper than the call.
        /// </summary>
        public static string Call(string name, IReadOnlyList<string> args, string indent)
        {
            string head = indent + "ops." + name + "(";
            string one = head + string.Join(", ", args) + ")";
            if (one.Length <= 120) return one + "\n";
            StringBuilder sb = new(head);
            int col = head.Length;
            for (int i = 0; i < args.Count; i++)
            {
                string part = args[i] + (i < args.Count - 1 ? ", " : "");
                if (col + part.Length > 118 && col > head.Length)
                {
                    sb.Append('\n').Append(indent).Append("    ");
                    col = indent.Length + 4;
                    part = part.TrimStart();
                }
                sb.Append(part);
                col += part.Length;
            }
            return sb.Append(")\n").ToString();
        }

        // One Tcl command as Python, or null when it has no Python form.
        public static string? Command(Tcl.Command c, string indent, ref string? openFile)
        {
            // Each case below handles one Tcl form; anything it cannot handle breaks out or
            // returns null, and the generic call path at the end handles the rest.
            List<string> w = c.Words;
            // A command with no words converts to nothing, so it does not stop the conversion.
            if (w.Count == 0) return "";
            // Only the generic call path reattaches a trailing Tcl comment; the special forms drop
            // it.
            string trailing = c.TrailingComment is { } tc ? "  # " + tc.TrimStart('#').Trim() : "";
            switch (w[0])
            {
                // The second word is replaced by 'basic', and the other words must be literals:
                // "model basic -ndm 3 -ndf 6" becomes ops.model('basic', '-ndm', 3, '-ndf', 6).
                case "model" when w.Count > 1:
                {
                    List<string> args = new() { "'basic'" };
                    for (int k = 2; k < w.Count; k++)
                    {
                        string? a = Literal(w[k]);
                        if (a is null) return null;
                        args.Add(a);
                    }
                    return Call("model", args, indent);
                }
                // Only the exact form "set fh [open {file} w]" converts. Any other form breaks to
                // the generic path, which rejects set as a Tcl command.
                case "set" when w.Count == 3 && w[1] == "fh":
                {
                    Match m = Regex.Match(w[2], @"^\[open \{([^{}]+)\} w\]$");
                    if (!m.Success) break;
                    openFile = m.Groups[1].Value;
                    return indent + "fh = open(" + Str(openFile) + ", 'w')\n";
                }
                case "close" when w.Count == 2 && w[1] == "$fh":
                    openFile = null;
                    return indent + "fh.close()\n";
                // Writing to the results file adds the newline that puts would write.
                case "puts" when w.Count == 3 && w[1] == "$fh":
                {
                    string? e = PutsExpr(w[2], null, true);
                    return e is null ? null : indent + "fh.write(" + e + ")\n";
                }
                // print adds its own newline, so none is appended to the text.
                case "puts" when w.Count == 2:
                {
                    string? e = PutsExpr(w[1], null, false);
                    return e is null ? null : indent + "print(" + e + ")\n";
                }
                // A foreach over a braced list of numbers whose body is one puts to the results
                // file becomes a Python loop over v_<name>. E.g. foreach id {1 2} {puts $fh "U $id
                // [nodeDisp $id]"} gives for v_id in [1, 2]: fh.write('U ' + str(v_id) + ' ' +
                // fmt(ops.nodeDisp(v_id)) + '\n').
                case "foreach" when w.Count == 4 && NameRx.IsMatch(w[1]) && w[2].StartsWith('{') && w[3].StartsWith('{'):
                {
                    string[] items = w[2][1..^1].Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (items.Any(x => !IntRx.IsMatch(x) && !FloatRx.IsMatch(x))) return null;
                    List<Tcl.Command> inner = Tcl.Parse(w[3][1..^1]);
                    if (inner.Count != 1 || inner[0].Words is not { Count: 3 } iw || iw[0] != "puts" || iw[1] != "$fh")
                        return null;
                    string? e = PutsExpr(iw[2], w[1], true);
                    if (e is null) return null;
                    string v = "v_" + w[1];
                    return $"{indent}for {v} in {List(items, indent)}:\n{indent}    fh.write({e})\n";
                }
                // Two if forms convert. "if {[catch {...}]} {...}" becomes try/except, and "if
                // {[cmd args] != 0} {error "msg"}" becomes a check that raises, e.g. if
                // ops.analyze(1) != 0: raise RuntimeError('msg').
                case "if" when w.Count == 3:
                {
                    Match m = Regex.Match(w[1], @"^\{\[catch \{(.+)\}\]\}$");
                    if (m.Success)
                    {
                        string? tryBody = Body(m.Groups[1].Value, indent + "    ", ref openFile);
                        string? handler = Body(w[2][1..^1], indent + "    ", ref openFile);
                        // Both bodies are converted before the handler's braces are checked; if
                        // either body fails, the whole if stays in Tcl.
                        if (tryBody is null || handler is null || !w[2].StartsWith('{')) return null;
                        return $"{indent}try:\n{tryBody}{indent}except Exception:\n{handler}";
                    }
                    Match cond = Regex.Match(w[1], @"^\{\[([A-Za-z]+)((?: [^\[\]${}""\\]+)*)\] != 0\}$");
                    if (!cond.Success) break;
                    Match err = Regex.Match(w[2], @"^\{error ""([^""$\[\\]*)""\}$");
                    if (!err.Success) break;
                    IEnumerable<string> args = cond.Groups[2].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Value);
                    return $"{indent}if ops.{cond.Groups[1].Value}({string.Join(", ", args)}) != 0:\n" +
                           $"{indent}    raise RuntimeError({Str(err.Groups[1].Value)})\n";
                }
                // A bare catch block becomes try with an except that ignores the error.
                case "catch" when w.Count == 2 && w[1].StartsWith('{'):
                {
                    string? tryBody = Body(w[1][1..^1], indent + "    ", ref openFile);
                    return tryBody is null ? null : $"{indent}try:\n{tryBody}{indent}except Exception:\n{indent}    pass\n";
                }
                // A pattern or section command with a multi-line block becomes the call followed
                // by the block's commands at the same indent, e.g. pattern Plain 1 1 {load ...}
                // gives ops.pattern('Plain', 1, 1) and then ops.load(...).
                case "pattern" or "section" when w.Count > 2 && w[^1].StartsWith('{') && w[^1].Contains('\n'):
                {
                    List<string> args = new();
                    for (int k = 1; k < w.Count - 1; k++)
                    {
                        string? a = Literal(w[k]);
                        if (a is null) return null;
                        args.Add(a);
                    }
                    string? block = Body(w[^1][1..^1], indent, ref openFile, false);
                    return block is null ? null : Call(w[0], args, indent) + block;
                }
            }
            // Any other command becomes ops.<name>(...) when its name is an identifier that is not
            // a Tcl built-in and every argument is a literal.
            if (!NameRx.IsMatch(w[0]) || TclCommands.Contains(w[0])) return null;
            return CallFrom(1, w[0]);

            string? CallFrom(int from, string name)
            {
                List<string> callArgs = new();
                for (int k = from; k < w.Count; k++)
                {
                    string? a = Literal(w[k]);
                    if (a is null) return null;
                    callArgs.Add(a);
                }
                string call = Call(name, callArgs, indent);
                return trailing.Length > 0 ? call.TrimEnd('\n') + trailing + "\n" : call;
            }
        }

        /// <summary>
        /// Writes a Python list literal. Wrapping starts from a column a fixed 12 past the indent
        /// and uses 118 as the limit, with continuation lines eight spaces past the indent.
        /// </summary>
        private static string List(string[] items, string indent)
        {
            StringBuilder sb = new("[");
            int col = indent.Length + 12;
            for (int i = 0; i < items.Length; i++)
            {
                string part = items[i] + (i < items.Length - 1 ? ", " : "");
                if (col + part.Length > 118)
                {
                    sb.Append('\n').Append(indent).Append("        ");
                    col = indent.Length + 8;
                    part = part.TrimStart();
                }
                sb.Append(part);
                col += part.Length;
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Converts a nested Tcl body at the given indent, keeping its comments. One unconvertible
        /// command makes the whole body null, and an empty body gives pass so the Python block
        /// stays valid.
        /// </summary>
        private static string? Body(string tclBody, string indent, ref string? openFile, bool keepBlank = true)
        {
            StringBuilder sb = new();
            foreach (Tcl.Command c in Tcl.Parse(tclBody))
            {
                if (c.IsComment)
                {
                    sb.Append(indent).AppendLine(Comment(c.Text));
                    continue;
                }
                string? code = Command(c, indent, ref openFile);
                if (code is null) return null;
                sb.Append(code);
            }
            return sb.Length > 0 ? sb.ToString() : indent + "pass\n";
        }

        // The text a puts writes, as a Python expression; null when it needs Tcl to evaluate it.
        private static string? PutsExpr(string word, string? loopVar, bool newline)
        {
            // Braced text is rejected; a quoted word loses its quotes. The text is then read
            // character by character into Python string pieces joined with +.
            string body;
            if (word.StartsWith('"'))
                body = word[1..^1];
            else if (word.StartsWith('{')) return null;
            else body = word;

            List<string> parts = new();
            StringBuilder lit = new();
            void Flush()
            {
                if (lit.Length > 0) { parts.Add(Str(lit.ToString())); lit.Clear(); }
            }
            for (int i = 0; i < body.Length;)
            {
                char c = body[i];
                // Backslash escapes are not translated, so the whole puts stays in Tcl.
                if (c == '\\') return null;
                if (c == '$')
                {
                    Match m = Regex.Match(body[(i + 1)..], @"^[A-Za-z_][A-Za-z0-9_]*");
                    // Only the enclosing foreach's variable is known on the Python side; any other
                    // variable needs Tcl.
                    if (!m.Success || m.Value != loopVar) return null;
                    Flush();
                    parts.Add("str(v_" + m.Value + ")");
                    i += 1 + m.Length;
                    continue;
                }
                if (c == '[')
                {
                    // The bracket ends at the first ']', so nested commands are not supported and
                    // fall to the checks below.
                    int close = body.IndexOf(']', i);
                    if (close < 0) return null;
                    string inner = body[(i + 1)..close];
                    string[] cmd = inner.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (cmd.Length == 0 || !NameRx.IsMatch(cmd[0]) || TclCommands.Contains(cmd[0])) return null;
                    List<string> words = new();
                    foreach (string w in cmd.Skip(1))
                    {
                        // Command arguments may be the loop variable or plain words; anything with
                        // brackets, braces or quotes gives null.
                        if (w.StartsWith('$')) { if (w[1..] != loopVar) return null; words.Add("v_" + loopVar); }
                        else if (w.IndexOfAny(new[] { '[', ']', '{', '}', '"' }) >= 0) return null;
                        else words.Add(Value(w));
                    }
                    Flush();
                    parts.Add($"fmt(ops.{cmd[0]}({string.Join(", ", words)}))");
                    i = close + 1;
                    continue;
                }
                lit.Append(c);
                i++;
            }
            // The newline is added to the last literal piece before it is flushed, so a trailing
            // '\n' joins the final text piece.
            if (newline) lit.Append('\n');
            Flush();
            return string.Join(" + ", parts).Replace("' + '", "");
        }

        // The modal solve's five commands (ask for more modes until enough distinct frequencies, then write
        // them and the mode shapes) as one Python block.
        public static bool Modal(List<Tcl.Command> cs, int i, out string code)
        {
            // Recognises set want N, set n $want, set lam [eigen $n], while {1} {...} and a
            // five-word for loop, and takes N, the cap from "$n >= cap" and the node list from the
            // loop's foreach id. The emitted Python triples n up to the cap until the distinct
            // eigenvalues (relative gap above 1e-6) reach want, eigen returns fewer than asked, or
            // it fails. E.g. want 3 and cap 30 try n = 3, 9, 27, 30. It then writes the M and V
            // lines as the Tcl does.
            code = "";
            if (cs[i].Words is not { Count: 3 } w0 || w0[0] != "set" || w0[1] != "want" || !IntRx.IsMatch(w0[2]))
                return false;
            string want = w0[2];
            if (cs[i + 1].Words is not { Count: 3 } w1 || w1[0] != "set" || w1[1] != "n" || w1[2] != "$want")
                return false;
            if (cs[i + 2].Words is not { Count: 3 } w2 || w2[0] != "set" || w2[1] != "lam" || w2[2] != "[eigen $n]")
                return false;
            if (cs[i + 3].Words is not { Count: 3 } w3 || w3[0] != "while" || w3[1] != "{1}")
                return false;
            string loop = w3[2];
            if (cs[i + 4].Words is not { Count: 5 } w4 || w4[0] != "for")
                return false;
            string write = w4[4];
            Match max = Regex.Match(loop, @"\$n >= (\d+)");
            Match ids = Regex.Match(write, @"foreach id \{([^{}]*)\}");
            if (!max.Success || !ids.Success) return false;
            string[] nodes = ids.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string limit = max.Groups[1].Value;
            string nodeList = List(nodes, "    ");
            code = $"# Symmetric structures repeat frequencies (OpenSees returns every copy): ask for more modes until {want} distinct ones are found.\n" +
                   $"want = {want}\n" +
                   "n = want\n" +
                   "lam = ops.eigen(n)\n" +
                   "lam = list(lam) if isinstance(lam, (list, tuple)) else [lam]\n" +
                   "while True:\n" +
                   "    distinct, prev = 0, -1.0\n" +
                   "    for lv in lam:\n" +
                   "        if prev < 0 or abs(lv - prev) > 1.0e-6 * abs(lv):\n" +
                   "            distinct += 1\n" +
                   "        prev = lv\n" +
                   $"    if distinct >= want or n >= {limit} or len(lam) < n:\n" +
                   "        break\n" +
                   $"    n = min({limit}, n * 3)\n" +
                   "    ops.wipeAnalysis(); ops.constraints('Transformation'); ops.numberer('RCM'); ops.system('FullGeneral')\n" +
                   "    try:\n" +
                   "        more = ops.eigen(n)\n" +
                   "    except Exception:\n" +
                   "        break\n" +
                   "    lam = list(more) if isinstance(more, (list, tuple)) else [more]\n" +
                   "for k in range(1, len(lam) + 1):\n" +
                   "    fh.write('M ' + str(k) + ' ' + fmt(lam[k - 1]) + '\\n')\n" +
                   $"    for v_id in {nodeList}:\n" +
                   "        fh.write('V ' + str(k) + ' ' + str(v_id) + ' ' + fmt(ops.nodeEigenvector(v_id, k)) + '\\n')\n";
            return true;
        }
    }

    // A minimal Tcl reader: the script's commands, their words and comments.
    public static class Tcl
    {
        /// <summary>
        /// Splits a script into commands. A command ends at a newline or ';' outside braces,
        /// brackets and quotes, so a braced block keeps its newlines in one word. Words keep their
        /// braces and quotes, and Text is the command's source slice with trailing space trimmed.
        /// </summary>
        public static List<Command> Parse(string s)
        {
            List<Command> cmds = new();
            int i = 0, n = s.Length;
            while (i < n)
            {
                int newlines = 0;
                for (; i < n && (char.IsWhiteSpace(s[i]) || s[i] == ';'); i++)
                    if (s[i] == '\n') newlines++;
                if (i >= n) break;
                // A blank line means at least two newlines before the command, and it is never
                // recorded for the first command.
                bool blank = newlines > 1 && cmds.Count > 0;
                if (s[i] == '#')
                {
                    int end = s.IndexOf('\n', i);
                    if (end < 0) end = n;
                    string text = s[i..end].TrimEnd();
                    // The loop steps back over spaces and tabs to see whether a ';' on the same
                    // line comes just before the '#'.
                    int back = i - 1;
                    while (back >= 0 && (s[back] == '\t' || s[back] == ' ')) back--;
                    // A comment after ';' on a command's line belongs to that command.
                    if (cmds.Count > 0 && newlines == 0 && !cmds[^1].IsComment && back >= 0 && s[back] == ';')
                        cmds[^1].TrailingComment = text;
                    else
                        cmds.Add(new Command { Text = text, Words = new List<string>(), IsComment = true, BlankBefore = blank });
                    i = end;
                    continue;
                }
                int start = i;
                List<string> words = new();
                while (i < n && s[i] != '\n' && s[i] != ';')
                {
                    if (s[i] is ' ' or '\t' or '\r')
                    {
                        i++;
                        continue;
                    }
                    int wordStart = i;
                    if (s[i] == '{')
                    {
                        // After a braced word, any text running up to the next space is part of
                        // the same word, with bracketed commands skipped as units.
                        i = Match(s, i, '{', '}');
                        while (i < n && !char.IsWhiteSpace(s[i]) && s[i] != ';')
                            i = s[i] == '[' ? Match(s, i, '[', ']') : i + 1;
                    }
                    else if (s[i] == '"')
                    {
                        i = Quote(s, i);
                    }
                    else
                    {
                        while (i < n && !char.IsWhiteSpace(s[i]) && s[i] != ';')
                        {
                            if (s[i] == '[') i = Match(s, i, '[', ']');
                            else if (s[i] == '\\') i += 2;
                            else i++;
                        }
                    }
                    // A backslash at the end of the text moves i past the end, so the slice is
                    // clamped to the string's length.
                    words.Add(s[wordStart..Math.Min(i, n)]);
                }
                cmds.Add(new Command { Text = s[start..Math.Min(i, n)].TrimEnd(), Words = words, BlankBefore = blank });
            }
            return cmds;
        }

        /// <summary>
        /// Returns the index just after the matching close character, counting nesting and skipping
        /// escaped characters. Inside brackets, quoted and braced parts are skipped whole, so their
        /// brackets do not count. E.g. Match("[a [b]]", 0, '[', ']') gives 7. Unbalanced text
        /// throws, and Build reports it as a failed export.
        /// </summary>
        private static int Match(string s, int i, char open, char close)
        {
            int depth = 0;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\')
                    i++;
                else if (open == '[' && c == '"')
                    i = Quote(s, i) - 1;
                else if (open == '[' && c == '{')
                    i = Match(s, i, '{', '}') - 1;
                else if (c == open)
                    depth++;
                else if (c == close && --depth == 0)
                    return i + 1;
            }
            throw new FormatException($"Unbalanced {open} in the script.");
        }

        /// <summary>
        /// Returns the index just after the closing quote; escapes are skipped and bracketed
        /// commands inside the quotes are matched whole.
        /// </summary>
        private static int Quote(string s, int i)
        {
            for (i++; i < s.Length; i++)
            {
                if (s[i] == '\\')
                    i++;
                else if (s[i] == '[')
                    i = Match(s, i, '[', ']') - 1;
                else if (s[i] == '"')
                    return i + 1;
            }
            throw new FormatException("Unbalanced quote in the script.");
        }

        /// <summary>
        /// One parsed command or comment line. Words is empty for comments, and TrailingComment is
        /// set by Parse after the command is created.
        /// </summary>
        public sealed class Command
        {
            public required string Text { get; init; }
            public required List<string> Words { get; init; }
            public bool IsComment { get; init; }
            public string? TrailingComment { get; set; }
            public bool BlankBefore { get; init; }
        }
    }
}
