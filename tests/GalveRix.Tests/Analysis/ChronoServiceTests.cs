using System.Diagnostics;
using System.Text.Json.Nodes;
using GalveRix.Analysis;

namespace GalveRix.Tests.Analysis;

/// <summary>The service's other runs on the native libraries (connection, Netgen, BEM files) and its refusals.</summary>
[Collection("Chrono native")]
public class ChronoServiceTests
{
    /// <summary>
    /// Studies 1 and 2 differ only in perCase; study 3 has two collapse scenarios.
    /// </summary>
    private static readonly string Project = ChronoProject.Json((1, "Static", "{}"), (2, "Static", """{"perCase":true}"""),
        (3, "FrameCollapse", """{"solver":"chrono","collapse":{"scenarios":[{"name":"A","node":2},{"name":"B","node":3}]}}"""));

    [Fact]
    public async Task ConnectionRunsItsLoadCases()
    {
        var service = new ChronoAnalysisService();
        AnalysisResult r = await service.RunConnectionAsync("""
            {"nodes":[{"id":1,"p":[0,0,0]},{"id":2,"p":[0,0,0.4]}],"supports":[{"node":1,"fix":[1,1,1,1,1,1]}],
             "loadCases":[{"id":1,"name":"ULS 1"},{"id":2,"name":"ULS 2"}]}
            """, null, default, threads: 2);
        // Node 2 alone is free: 2 × 6 − 6 fixed = 6 DOFs.
        Assert.StartsWith("Connection: 2 load cases (6 DOFs", r.Message);
        Assert.Equal("The connection model is empty.", (await service.RunConnectionAsync(" ", null, default)).Message);
    }

    [Fact]
    public async Task NetgenMeshesTheBodiesAndPassesItsAnswerOn()
    {
        var service = new ChronoAnalysisService();
        var stages = new List<string>();
        AnalysisResult r = await service.RunNetgenAsync("""{"bodies":[{"id":7,"name":"Hull","min":[0,0,-2],"max":[10,4,0]}]}""",
            new Reports(p => stages.Add(p.Stage)), default);
        JsonObject root = ChronoProject.Root(r);
        Assert.StartsWith(root["version"]!.GetValue<string>() + ": ", r.Message);
        Assert.Equal(7, root["meshes"]![0]!["id"]!.GetValue<int>());
        Assert.NotEmpty(stages);
        // Netgen's own refusal comes back as the message.
        AnalysisResult bad = await service.RunNetgenAsync("[]", null, default);
        Assert.False(bad.Success);
        Assert.Equal("The Netgen input is not a JSON object.", bad.Message);
    }

    [Fact]
    public void BemioReadsBackTheFileItWrote()
    {
        // The unique name keeps parallel or leftover runs apart, and the finally deletes the file
        // even when an assert fails.
        string path = Path.Combine(Path.GetTempPath(), $"galverix-bemio-{Guid.NewGuid():N}.h5");
        try
        {
            var request = new JsonObject { ["name"] = "Barge", ["output"] = path,
                ["data"] = JsonNode.Parse("""{"mass":[1200.5],"periods":[4,8]}""") };
            JsonNode written = JsonNode.Parse(Bemio.Write(request.ToJsonString()))!;
            Assert.True(written["ok"]!.GetValue<bool>());
            JsonNode read = JsonNode.Parse(Bemio.Read(path))!;
            Assert.True(read["ok"]!.GetValue<bool>());
            Assert.Equal(1200.5, read["data"]!["mass"]![0]!.GetValue<double>());
            Assert.Equal(8, read["data"]!["periods"]![1]!.GetValue<double>());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task AnotherRunIsRefusedWhileOneIsRunning()
    {
        var service = new ChronoAnalysisService();
        using var started = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The progress callback blocks the solver's thread, holding the first run open while the
        // others are tried.
        Task<AnalysisResult> first = service.RunAsync("Static", Project, 1,
            new Reports(_ => { started.Set(); release.Wait(); }), default);
        // Bounded so a run that never reports fails instead of hanging.
        Assert.True(started.Wait(TimeSpan.FromSeconds(30)));
        AnalysisResult single = await service.RunAsync("Static", Project, 1, null, default);
        AnalysisResult perCase = await service.RunAsync("Static", Project, 2, null, default);
        // Released only after both refusals have come back.
        release.Set();
        Assert.Equal("Another analysis is already running.", single.Message);
        Assert.Equal("Another analysis is already running.", perCase.Message);
        Assert.True((await first).Success);
        // Once the first run ends, the same service takes a run again.
        Assert.True((await service.RunAsync("Static", Project, 1, null, default)).Success);
    }

    [Theory]
    [InlineData("Static", 1)]
    [InlineData("Static", 2)]
    [InlineData("FrameCollapse", 3)]
    public async Task ARunCancelledOnItsWayStops(string type, int id)
    {
        using var cts = new CancellationTokenSource();
        // Cancels at the first progress report, so the token trips mid-run.
        AnalysisResult r = await ChronoProject.Run(Project, type, id, new Reports(_ => cts.Cancel()), cts.Token);
        Assert.False(r.Success);
        Assert.Equal("The analysis was cancelled.", r.Message);
        Assert.True((await ChronoProject.Run(Project, type, id)).Success);   // the library's cancel flag is spent
    }

    /// <summary>The README's example (examples/RunStudy, built beside the tests) on its project file.</summary>
    private static (int Code, string Output) Example(bool withLibrary, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RunStudy.dll"));
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "portal-frame.feaproj"));
        foreach (string a in args) start.ArgumentList.Add(a);
        // Without this variable the loader cannot find the native library, which is the failure
        // the last run checks.
        if (!withLibrary) start.Environment.Remove("LD_LIBRARY_PATH");
        using var process = Process.Start(start)!;
        // Stderr is drained alongside, so a full stderr pipe cannot block the child while stdout
        // is read to its end.
        _ = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, output);
    }

    [Fact]
    public void TheExampleRunsOnChronoAndSaysWhyWhereTheLibraryIsMissing()
    {
        (int code, string output) = Example(true, "Static", "3");
        Assert.Equal(0, code);
        Assert.StartsWith("Static on Chrono: linear static solution (12 DOFs", output);
        (code, output) = Example(true, "Modal", "4");
        Assert.StartsWith("Modes on Chrono: 3 modes, first at ", output);

        // Where the loader cannot find the library, the run says so and why.
        (code, output) = Example(false, "Modal", "4");
        Assert.Equal(1, code);
        Assert.StartsWith("The Chrono solver is not available (", output);
        Assert.Contains("ChronoAdapter", output);
    }
}
