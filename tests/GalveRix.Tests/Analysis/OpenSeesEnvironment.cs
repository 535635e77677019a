namespace GalveRix.Tests.Analysis;

/// <summary>Tests that set FEA_OPENSEES, FEA_OPENSEES_KEEP or TMPDIR (their collection runs alone), each with a
/// temporary folder of its own; the variables are restored after each test.</summary>
public abstract class OpenSeesEnvironment : IDisposable
{
    protected readonly string temp = Directory.CreateTempSubdirectory("galverix-opensees-").FullName;
    protected readonly Dictionary<string, string?> saved = new[] { "FEA_OPENSEES", "FEA_OPENSEES_KEEP", "TMPDIR" }
        .ToDictionary(k => k, Environment.GetEnvironmentVariable);

    public void Dispose()
    {
        foreach (var (key, value) in saved) Environment.SetEnvironmentVariable(key, value);
        Directory.Delete(temp, true);
    }

    /// <summary>Keeps the folders of the next OpenSees runs (model.tcl, results.txt) under the test's folder.</summary>
    protected void KeepRuns()
    {
        Environment.SetEnvironmentVariable("FEA_OPENSEES_KEEP", "1");
        Environment.SetEnvironmentVariable("TMPDIR", temp);
    }
}
