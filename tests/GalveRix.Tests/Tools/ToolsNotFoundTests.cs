/*
 * Points the tool variables at a path that does not exist, or limits PATH and PYTHONPATH to an
 * empty folder. It then checks the messages OpenFastHost, ToolHost and BemRunner give when a tool
 * or a Python package cannot be found. These variables are process-wide, so the collection runs
 * apart from the other tests and Dispose puts every saved value back.
 */
using GalveRix.Analysis;

namespace GalveRix.Tests.Tools;

/// <summary>
/// DisableParallelization keeps this collection from running alongside other collections while the
/// variables are changed.
/// </summary>
[CollectionDefinition(nameof(ToolEnvironment), DisableParallelization = true)]
public class ToolEnvironment;

// Points the tools' variables nowhere; the saved values come back afterwards.
[Collection(nameof(ToolEnvironment))]
public class ToolsNotFoundTests : TempFolder
{
    private static readonly string[] Names = ["FEA_OPENFAST", "FEA_GMSH", "FEA_NEMOH", "FEA_PYTHON", "PATH", "PYTHONPATH"];
    /// <summary>
    /// Captured when each test's instance is built, before any change is made. Setting a saved null
    /// back removes the variable again.
    /// </summary>
    private readonly Dictionary<string, string?> saved = Names.ToDictionary(n => n, Environment.GetEnvironmentVariable);
    private string Nowhere => Path.Combine(folder, "nowhere");

    public override void Dispose()
    {
        foreach (var (name, value) in saved)
            Environment.SetEnvironmentVariable(name, value);
        // Called only after every variable is restored, so it works from the real FEA_OPENFAST
        // again.
        OpenFastHost.Info(true);
        base.Dispose();
    }

    [Fact]
    public async Task OpenFastAndTurbSimMissing()
    {
        Environment.SetEnvironmentVariable("FEA_OPENFAST", Nowhere);
        Assert.False(OpenFastHost.Info(true).Available);
        // Neither a.fst nor a.inp is ever created, so each message has to come from the search for
        // the program.
        foreach (var program in new[] { "openfast", "turbsim" })
            Assert.StartsWith("openfast.exe was not found. Build it",
                (await OpenFastHost.RunAsync("missing", Path.Combine(folder, "a.fst"), _ => { }, program: program)).Message);

        // An empty file named openfast in folder is enough for openfast to count as found, so
        // turbsim is then looked for beside it.
        File.WriteAllText(Path.Combine(folder, "openfast"), "");
        Environment.SetEnvironmentVariable("FEA_OPENFAST", folder);
        Assert.StartsWith("turbsim.exe was not found beside openfast.exe",
            (await OpenFastHost.RunAsync("missing", Path.Combine(folder, "a.inp"), _ => { }, program: "turbsim")).Message);
    }

    [Fact]
    public async Task GmshAndNemohMissing()
    {
        Environment.SetEnvironmentVariable("FEA_GMSH", Nowhere);
        Environment.SetEnvironmentVariable("FEA_NEMOH", Nowhere);
        Assert.False(ToolHost.Gmsh().Available);
        Assert.False(ToolHost.Nemoh().Available);
        Assert.StartsWith("gmsh was not found: install it",
            (await ToolHost.RunAsync("missing", "gmsh", [], folder, null, _ => { })).Message);
        Assert.StartsWith("NEMOH's solver was not found: build NEMOH",
            (await ToolHost.RunAsync("missing", "nemoh:solver", [], folder, null, _ => { })).Message);
    }

    [Fact]
    public async Task PythonOrItsPackagesMissing()
    {
        var request = BemRunnerTests.BoxRequest(Path.Combine(folder, "box.h5")).ToJsonString();
        // PYTHONPATH is pointed at the empty temp folder, and the test expects the capytaine
        // import to fail with advice to install it with pip.
        Environment.SetEnvironmentVariable("PYTHONPATH", folder);
        var noPackage = await BemRunner.RunAsync(request, null, CancellationToken.None);
        Assert.False(noPackage.Success);
        Assert.Contains("Install the packages: pip install capytaine h5py. ModuleNotFoundError: No module named 'capytaine'", noPackage.Message);

        // With FEA_PYTHON pointing nowhere and PATH holding only the empty folder, no Python can
        // be started.
        Environment.SetEnvironmentVariable("FEA_PYTHON", Nowhere);
        Environment.SetEnvironmentVariable("PATH", folder);
        Assert.StartsWith("Python was not found.", (await BemRunner.RunAsync(request, null, CancellationToken.None)).Message);
    }
}
