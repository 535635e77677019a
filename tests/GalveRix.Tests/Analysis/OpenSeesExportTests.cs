using System.Diagnostics;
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
        var build = OpenSeesExport.Build(Portal, "Static", 1);
        Assert.True(build.Ok, build.Message);
        Assert.Equal(new[] { "README.md", "model.py", "model.tcl" }, build.Files.Select(f => f.Name).Order(StringComparer.Ordinal));
        string tcl = build.Files.Single(f => f.Name == "model.tcl").Content;
        string py = build.Files.Single(f => f.Name == "model.py").Content;

        Assert.Contains("node 3 6 0 3.5", tcl);
        Assert.Contains("fix 4 1 1 1 1 1 1", tcl);
        Assert.Contains("element elasticBeamColumn 2 2 3 ", tcl);
        Assert.Contains("analysis Static", tcl);
        Assert.DoesNotContain("FEA_DONE", tcl);
        Assert.Contains("ops.node(3, 6, 0, 3.5)", py);
        Assert.Contains("ops.fix(4, 1, 1, 1, 1, 1, 1)", py);
        Assert.Contains("ops.element('elasticBeamColumn', 2, 2, 3, ", py);
        Assert.Contains("ops.load(2, 20000, 0, 0, 0, 0, 0)", py);
        Assert.Contains("ops.analyze(1)", py);

        // The exported script runs to its end on the OpenSees the tests use.
        var folder = Directory.CreateTempSubdirectory("galverix-export-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "model.tcl"), tcl);
            var start = new ProcessStartInfo(OpenSeesRunner.FindExecutable()!, "model.tcl")
            { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            using var run = Process.Start(start)!;
            string output = run.StandardOutput.ReadToEnd() + run.StandardError.ReadToEnd();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Done.", output);
            Assert.StartsWith("U 1 ", File.ReadAllText(Path.Combine(folder, "results.txt")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ExportRefusesWhatOpenSeesDoesNotRun()
    {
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
        string py = OpenSeesExport.ToPython("""
            node 1 0 0 0
            recorder Node -file disp.out -time -node 1 -dof 1 disp
            set fh [open {results.txt} w]
            foreach id {1} { puts $fh "U $id [nodeDisp $id]" }
            proc fea_adv {} { return [analyze 1] }
            fea_adv
            """);
        Assert.Contains("ops.node(1, 0, 0, 0)", py);
        Assert.Contains("ops.recorder('Node', '-file', 'disp.out', '-time', '-node', 1, '-dof', 1, 'disp')", py);
        Assert.Contains("for v_id in [1]:\n    fh.write('U ' + str(v_id) + ' ' + fmt(ops.nodeDisp(v_id)) + '\\n')", py.ReplaceLineEndings("\n"));
        // What Python cannot say line for line (a proc and its calls) runs in Python's Tcl on the same model,
        // appending to the results file the Python part opened.
        Assert.Contains("run_tcl(r'''\nset fh [open {results.txt} a]\nproc fea_adv {} { return [analyze 1] }\nfea_adv\n''')", py.ReplaceLineEndings("\n"));
    }
}
