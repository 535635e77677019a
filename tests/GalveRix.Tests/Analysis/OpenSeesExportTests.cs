/*
 * Tests OpenSeesExport, which turns a project's study into model.tcl, model.py and README.md
 * without running the study. Several tests then execute the exported Tcl with the OpenSees program
 * the runner finds, and read the results file it writes. The tests cover the Static export in both
 * languages, separate files per load case, frame pushover and collapse exports, refusal of a Wave
 * study and of unreadable JSON, and ToPython's handling of commands, loops and procedures.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalveRix.Analysis;

namespace GalveRix.Tests.Analysis;

public class OpenSeesExportTests
{
    // A portal frame with a Static study on OpenSees and a Wave study, which OpenSees does not run.
    internal static readonly string Portal = TestProjects.Portal("""
    [ { "id": 1, "name": "Static", "type": "Static", "options": { "solver": "opensees", "openSeesLicence": true } },
      { "id": 2, "name": "Waves", "type": "Wave", "options": { "solver": "opensees", "openSeesLicence": true } } ]
    """);

    [Fact]
    public void StaticExportIsTheSameModelInTclAndPythonAndRuns()
    {
        // Arguments: project JSON, study type, and study id.
        var build = OpenSeesExport.Build(Portal, "Static", 1);
        Assert.True(build.Ok, build.Message);
        // Ordinal ordering keeps the expected file list independent of culture.
        Assert.Equal(new[] { "README.md", "model.py", "model.tcl" }, build.Files.Select(f => f.Name).Order(StringComparer.Ordinal));
        string tcl = build.Files.Single(f => f.Name == "model.tcl").Content;
        string py = build.Files.Single(f => f.Name == "model.py").Content;

        Assert.Contains("node 3 6 0 3.5", tcl);
        // Node 4 has all six degrees of freedom fixed.
        Assert.Contains("fix 4 1 1 1 1 1 1", tcl);
        Assert.Contains("element elasticBeamColumn 2 2 3 ", tcl);
        Assert.Contains("analysis Static", tcl);
        // The export does not contain the FEA_DONE marker that the runner's own scripts contain.
        Assert.DoesNotContain("FEA_DONE", tcl);
        Assert.Contains("ops.node(3, 6, 0, 3.5)", py);
        Assert.Contains("ops.fix(4, 1, 1, 1, 1, 1, 1)", py);
        Assert.Contains("ops.element('elasticBeamColumn', 2, 2, 3, ", py);
        // The 20 kN load on node 2 acts along x only.
        Assert.Contains("ops.load(2, 20000, 0, 0, 0, 0, 0)", py);
        Assert.Contains("ops.analyze(1)", py);

        // The exported script runs to its end on the OpenSees the tests use.
        Assert.StartsWith("U 1 ", RunToItsEnd(tcl));
    }

    /// <summary>Runs an exported model.tcl in a folder of its own; the results file it wrote.</summary>
    private static string RunToItsEnd(string tcl)
    {
        // Each run gets its own temporary folder, deleted in the finally block whether the run
        // passes or fails.
        var folder = Directory.CreateTempSubdirectory("galverix-export-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "model.tcl"), tcl);
            var start = new ProcessStartInfo(OpenSeesRunner.FindExecutable()!, "model.tcl")
            { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            using var run = Process.Start(start)!;
            string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            // The combined output is the failure message, so a failed run shows what OpenSees
            // printed.
            Assert.True(run.ExitCode == 0, output);
            Assert.Contains("Done.", output);
            return File.ReadAllText(Path.Combine(folder, "results.txt"));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void PerCaseExportGivesEachCaseItsOwnFiles()
    {
        // Two load cases whose names reduce to the same file name (no Latin letters in either).
        var project = JsonNode.Parse(TestProjects.Portal("""
            [ { "id": 1, "name": "Static", "type": "Static", "options": { "solver": "opensees", "openSeesLicence": true, "perCase": true } } ]
            """))!.AsObject();
        // Both names are Cyrillic, so neither leaves Latin letters for a file name, and the export
        // must still keep the two cases apart.
        project["loadCases"] = JsonNode.Parse("""[ { "name": "Ветер" }, { "name": "Снег" } ]""");
        project["loads"] = JsonNode.Parse("""
            [ { "id": 1, "type": "Force", "direction": [1, 0, 0], "magnitude": 20000, "targets": [2], "case": "Ветер" },
              { "id": 2, "type": "Force", "direction": [-1, 0, 0], "magnitude": 20000, "targets": [2], "case": "Снег" } ]
            """);
        var build = OpenSeesExport.Build(project.ToJsonString(), "Static", 1);
        Assert.True(build.Ok, build.Message);
        string tcl = build.Files.Single(f => f.Name == "model.tcl").Content;
        // Two distinct results files are opened, one per case.
        Assert.Equal(2, Regex.Matches(tcl, @"open \{(results_[\w-]+\.txt)\} w").Select(m => m.Groups[1].Value).Distinct().Count());
        Assert.Equal(2, Regex.Matches(tcl, @"-file (disp_[\w-]+\.out)").Select(m => m.Groups[1].Value).Distinct().Count());
        // The README lists the numbered fallback names, results_case_1 and results_case_2.
        Assert.Contains("`results_case_1.txt`, `results_case_2.txt`", build.Files.Single(f => f.Name == "README.md").Content);
    }

    [Fact]
    public void FrameStudiesExportWhatTheRunRuns()
    {
        // null is passed for the study id here.
        var pushover = OpenSeesExport.Build(FramePushoverProjects.TwoStorey(), "FramePushover", null);
        Assert.True(pushover.Ok, pushover.Message);
        string tcl = pushover.Files.Single(f => f.Name == "model.tcl").Content;
        Assert.Contains("section Fiber", tcl);
        Assert.Contains("integrator DisplacementControl", tcl);
        Assert.Contains("ops.section('Fiber'", pushover.Files.Single(f => f.Name == "model.py").Content);
        Assert.NotEmpty(RunToItsEnd(tcl));

        // A collapse study removes its columns one job at a time: the export holds the first scenario and says so.
        var collapse = OpenSeesExport.Build(FrameCollapseProjects.TwoBayFrame("static"), "FrameCollapse", null);
        Assert.True(collapse.Ok, collapse.Message);
        Assert.Contains(collapse.Warnings, w => w.StartsWith("The study has 2 removal scenarios: the export holds the first"));
        Assert.NotEmpty(RunToItsEnd(collapse.Files.Single(f => f.Name == "model.tcl").Content));
    }

    [Fact]
    public void ExportRefusesWhatOpenSeesDoesNotRun()
    {
        // A Wave study yields no files, and the message names the study type.
        var wave = OpenSeesExport.Build(Portal, "Wave", 2);
        Assert.False(wave.Ok);
        Assert.Empty(wave.Files);
        Assert.Contains("Wave", wave.Message);

        var unreadable = OpenSeesExport.Build("{ not json", "Static", 1);
        Assert.False(unreadable.Ok);
        Assert.StartsWith("The project could not be read", unreadable.Message);
    }

    [Fact]
    public void ToPythonWritesCommandsAndLoopsAndHandsProcsToTcl()
    {
        // The proc and its call cannot be written as Python line for line; the foreach can.
        string py = OpenSeesExport.ToPython("""
            node 1 0 0 0
            recorder Node -file disp.out -time -node 1 -dof 1 disp
            set fh [open {results.txt} w]
            foreach id {1} { puts $fh "U $id [nodeDisp $id]" }
            proc fea_adv {} { return [analyze 1] }
            fea_adv
            """);
        Assert.Contains("ops.node(1, 0, 0, 0)", py);
        // Words become quoted strings and numbers stay bare arguments.
        Assert.Contains("ops.recorder('Node', '-file', 'disp.out', '-time', '-node', 1, '-dof', 1, 'disp')", py);
        // The Tcl variable $id becomes v_id, and the loop body becomes an indented write to fh.
        Assert.Contains("for v_id in [1]:\n    fh.write('U ' + str(v_id) + ' ' + fmt(ops.nodeDisp(v_id)) + '\\n')", py.ReplaceLineEndings("\n"));
        // What Python cannot say line for line (a proc and its calls) runs in Python's Tcl on the same model,
        // appending to the results file the Python part opened.
        Assert.Contains("run_tcl(r'''\nset fh [open {results.txt} a]\nproc fea_adv {} { return [analyze 1] }\nfea_adv\n''')", py.ReplaceLineEndings("\n"));
    }
}
