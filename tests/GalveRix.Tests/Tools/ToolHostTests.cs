/*
 * Runs gmsh and a NEMOH program through ToolHost in a temporary working folder and checks the
 * files they produce. NEMOH is located through FEA_NEMOH and addressed as "nemoh:" followed by a
 * program role. A role with no program behind it gives a message instead of a run.
 */
using GalveRix.Analysis;

namespace GalveRix.Tests.Tools;

public class ToolHostTests : TempFolder
{
    [Fact]
    public async Task GmshMeshesAGeoIntoAMsh()
    {
        Assert.Matches(@"^\d+\.\d+\.\d+$", ToolHost.Gmsh().Version);
        File.WriteAllText(Path.Combine(folder, "square.geo"), """
            Point(1) = {0, 0, 0, 0.5}; Point(2) = {1, 0, 0, 0.5}; Point(3) = {1, 1, 0, 0.5}; Point(4) = {0, 1, 0, 0.5};
            Line(1) = {1, 2}; Line(2) = {2, 3}; Line(3) = {3, 4}; Line(4) = {4, 1};
            Curve Loop(1) = {1, 2, 3, 4}; Plane Surface(1) = {1};
            """);
        // The file arguments are relative to folder, which is passed as the working directory. -2
        // asks for a 2D mesh and -o names the output file.
        var run = await ToolHost.RunAsync(Guid.NewGuid().ToString(), "gmsh", ["square.geo", "-2", "-o", "square.msh"], folder, null, _ => { });
        Assert.True(run.Success, run.Message);
        // A .msh file begins with its $MeshFormat section.
        Assert.StartsWith("$MeshFormat", File.ReadAllText(Path.Combine(folder, "square.msh")));
    }

    [Fact]
    public async Task NemohProgramsAreFoundByRoleAndRunInTheirFolders()
    {
        var nemoh = ToolHost.Nemoh();
        Assert.Equal(Environment.GetEnvironmentVariable("FEA_NEMOH"), nemoh.Folder);
        Assert.Equal(2, nemoh.Version);
        Assert.Equal(["mesh", "preProcessor", "solver", "postProcessor"], nemoh.Programs);

        File.WriteAllLines(Path.Combine(folder, "Nemoh.cal"), ["--- Environment ---", "1025.  ! RHO", "9.81  ! G  ! Gravity",
            "0.  ! DEPTH", "6  ! Number of degrees of freedom", "6  ! Number of resulting generalised forces",
            "2  0.5  1.0  ! Number of wave frequencies, Min, and Max (rad/s)", "1  0.  0.  ! Number of wave directions, Min and Max (degrees)"]);
        // The solver reads Nemoh.cal from the working folder and writes into its results
        // subfolder.
        var run = await ToolHost.RunAsync(Guid.NewGuid().ToString(), "nemoh:solver", [], folder, null, _ => { });
        Assert.True(run.Success, run.Message);
        Assert.True(File.Exists(Path.Combine(folder, "results", "Forces.dat")));
        Assert.True(Directory.Exists(Path.Combine(folder, "results", "X-SEA Components")));

        var missing = await ToolHost.RunAsync(Guid.NewGuid().ToString(), "nemoh:hydrosCal", [], folder, null, _ => { });
        // hydrosCal is not among Programs, so the run reports it as missing instead of starting
        // anything.
        Assert.StartsWith("NEMOH's hydrosCal was not found", missing.Message);
    }
}
