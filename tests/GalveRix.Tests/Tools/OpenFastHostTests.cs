/*
 * Runs OpenFAST and TurbSim through OpenFastHost on small input files in a temporary folder. It
 * then checks the host's helpers for what those runs wrote: reading text files and VTK point
 * arrays, listing and browsing folders, and clearing VTK frames. A path that is missing, cut short
 * or held open by another handle comes back as null rather than throwing.
 */
using GalveRix.Analysis;

namespace GalveRix.Tests.Tools;

public class OpenFastHostTests : TempFolder
{
    [Fact]
    public async Task RunsAnFstAndReadsTheFilesItWrote()
    {
        var info = OpenFastHost.Info(true);
        Assert.True(info.Available);
        Assert.StartsWith("OpenFAST-v", info.Version);

        var fst = Path.Combine(folder, "turbine.fst");
        // Each line holds a value, then its keyword and a description. Together they ask for a 1 s
        // run with a 0.5 s step, text output, a summary file, and VTK frames at 2 per second.
        File.WriteAllLines(fst, ["------- OpenFAST INPUT FILE -------", "Small test turbine",
            "1.0  TMax  - total run time (s)", "0.5  DT  - time step (s)", "1  CompElast  - ElastoDyn",
            "True  SumPrint  - summary", "1  OutFileFmt  - text", "2  WrVTK  - animation", "2  VTK_fps  - frame rate"]);
        var lines = new List<string>();
        // The callback receives the solver's console output, and the success text is searched for
        // in all of it joined together.
        var run = await OpenFastHost.RunAsync(Guid.NewGuid().ToString(), fst, lines.Add);
        Assert.True(run.Success, run.Message);
        Assert.Contains("terminated normally", string.Concat(lines));

        // Results keep the order of the paths given, with null for the file that does not exist.
        var texts = OpenFastHost.ReadTexts([Path.ChangeExtension(fst, ".out"), Path.ChangeExtension(fst, ".sum"), Path.Combine(folder, "none.out")]);
        Assert.Contains("RotSpeed", texts[0]);
        Assert.Contains("Small test turbine", texts[1]);
        Assert.Null(texts[2]);

        Assert.Single(OpenFastHost.List(folder, "*.out"));
        Assert.Equal(3, OpenFastHost.List(folder, "**/*.vtp").Length);
        var listing = OpenFastHost.Browse(folder);
        Assert.Equal(Path.GetDirectoryName(folder), listing.Parent);
        // Folders are listed first, then files by name.
        Assert.True(listing.Entries[0] is { Name: "vtk", IsFolder: true });
        Assert.Equal(["turbine.fst", "turbine.out", "turbine.sum"], listing.Entries.Skip(1).Select(e => e.Name));

        // ClearVtk returns how many frames it deleted.
        Assert.Equal(3, OpenFastHost.ClearVtk(fst));
        Assert.Empty(OpenFastHost.List(folder, "**/*.vtp"));
    }

    [Fact]
    public void ReadsVtkPointsAndGivesNullForACutOrHeldFile()
    {
        string Vtp(string name, string text) { var p = Path.Combine(folder, name); File.WriteAllText(p, text); return p; }
        var whole = Vtp("a.vtp", "<VTKFile><PolyData><Piece><Points><DataArray type=\"Float32\" NumberOfComponents=\"3\" format=\"ascii\">1 2 3</DataArray></Points></Piece></PolyData></VTKFile>");
        var cut = Vtp("b.vtp", "<VTKFile><PolyData><Piece><Points>");
        var held = Vtp("c.vtp", File.ReadAllText(whole));
        // Opening c.vtp with FileShare.None and holding it until the test ends keeps every other
        // reader out of it.
        using var solver = new FileStream(held, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var points = OpenFastHost.ReadVtkPoints([whole, cut, held]);
        // The expected value is the three Float32 values 1, 2 and 3 as raw bytes, encoded in
        // Base64.
        Assert.Equal(Convert.ToBase64String(new[] { 1f, 2f, 3f }.SelectMany(BitConverter.GetBytes).ToArray()), points[0]);
        Assert.Null(points[1]);
        Assert.Null(points[2]);
    }

    [Fact]
    public async Task RunsTurbSimBesideOpenFast()
    {
        var inp = Path.Combine(folder, "wind.inp");
        File.WriteAllLines(inp, ["------- TurbSim INPUT FILE -------", "Steady wind",
            "3  NumGrid_Z  - points", "3  NumGrid_Y  - points", "0.5  TimeStep  - (s)", "2  AnalysisTime  - (s)",
            "90  HubHt  - (m)", "100  GridHeight  - (m)", "100  GridWidth  - (m)", "11.4  URef  - (m/s)", "True  WrADFF  - full field"]);
        // program: "turbsim" selects TurbSim, and WrADFF True makes it write wind.bts beside the
        // input.
        var run = await OpenFastHost.RunAsync(Guid.NewGuid().ToString(), inp, _ => { }, program: "turbsim");
        Assert.True(run.Success, run.Message);
        Assert.True(File.Exists(Path.Combine(folder, "wind.bts")));
    }
}
