using System.Text.Json.Nodes;

namespace GalveRix.Analysis;

public static partial class OpenSeesRunner
{
    /// <summary>The 1-D soil column of the site under the accelerations: writes `A t a`, `RU layer ru` and `STOP` lines
    /// to <paramref name="outPath"/> and FEA_DONE or FEA_ERROR on stdout.</summary>
    private static string SiteScript(JsonObject site, double[] accel, double dt, string outPath) =>
        throw new NotImplementedException("frame time history: SiteScript is filled by the issue on frame time history");
}
