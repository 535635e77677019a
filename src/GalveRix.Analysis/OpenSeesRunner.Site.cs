using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace GalveRix.Analysis;

/// <summary>A nonlinear site response (1-D soil column) by OpenSees: a column of layers over a compliant base
/// is driven at its input accelerations and reports each layer's peak pore-pressure ratio.</summary>
public static partial class OpenSeesRunner
{
    /// <summary>The layers of the column as in the data, with the modelling defaults needed to analyse them.</summary>
    internal static List<SiteLayer> SiteLayers(JsonNode site) =>
        (site["layers"] as JsonArray ?? new JsonArray()).Where(l => l != null).Select(l => new SiteLayer(
            Math.Max(0.1, Num(l!["thickness"], 5)), Math.Max(30, Num(l["vs"], 200)), Num(l["rho"], 1900),
            Math.Clamp(Num(l["nu"], 0.3), 0, 0.49),
            l["model"]?.GetValue<string>() is "clay" or "sand" or "liquefiable" ? l["model"]!.GetValue<string>() : "elastic",
            Num(l["phi"], 32), Num(l["cu"], 50000), Math.Clamp(Num(l["dr"], 0.5), 0.1, 1),
            Num(l["hpo"], 0.4), Num(l["k"], 0.0001))).ToList();

    /// <summary>The OpenSees site response to the time history's accelerations, which are replaced by the
    /// surface motion. Returns a summary per component with each layer's peak pore-pressure ratio, or null
    /// when there is no site or no time history.</summary>
    internal static JsonObject? ApplySiteResponse(JsonObject input, string exe, CancellationToken ct)
    {
        // Without a site or a time history nothing runs, and the accelerations are left as they
        // are.
        if (input["openSees"]?["site"] is not JsonObject site ||
            input["timeHistory"] is not JsonObject timeHistory) return null;
        double dtIn = Num(timeHistory["dt"], 0);
        var siteResult = new JsonObject { ["status"] = SiteStatus };
        var comps = new JsonArray();
        // Each horizontal component gets its own column run and its own folder.
        foreach (var which in new[] { "accel", "accel2" })
        {
            // A component with fewer than two samples is skipped.
            if (timeHistory[which] is not JsonArray a || a.Count < 2) continue;
            var inp = a.Select(x => Num(x, 0)).ToArray();
            var dir = Path.Combine(Path.GetTempPath(), $"fea-opensees-site-{Guid.NewGuid():N}");
            Directory.CreateDirectory(dir);
            try
            {
                var outPath = Path.Combine(dir, "site.txt");
                File.WriteAllText(Path.Combine(dir, "model.tcl"), SiteScript(site, inp, dtIn, outPath), new UTF8Encoding(false));
                using var p = Process.Start(StartInfo(exe, dir)!)!;
                // Nothing is sent on standard input.
                p.StandardInput.Close();
                // Both streams are read asynchronously before waiting, so a full pipe cannot stall
                // the process.
                var ro = p.StandardOutput.ReadToEndAsync(); var re = p.StandardError.ReadToEndAsync();
                // Polls every 200 ms for cancellation and then kills the whole process tree.
                while (!p.WaitForExit(200))
                    if (ct.IsCancellationRequested) { try { p.Kill(true); } catch { } throw new OperationCanceledException(); }
                var combined = ro.Result + re.Result;
                // Success needs both the FEA_DONE marker and the output file.
                if (!combined.Contains("FEA_DONE", StringComparison.Ordinal) || !File.Exists(outPath))
                {
                    var err = combined.Split('\n').FirstOrDefault(l => l.StartsWith("FEA_ERROR", StringComparison.Ordinal)) ?? "no result";
                    throw new NotSupportedException("The site response failed: " + err.Replace("FEA_ERROR ", "").Trim());
                }
                var t = new List<double>(); var surf = new List<double>();
                var ru = new JsonArray(); bool stopped = false;
                foreach (var ln in File.ReadLines(outPath))
                {
                    var f = ln.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length >= 3 && f[0] == "A") { t.Add(double.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture)); surf.Add(double.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture)); }
                    else if (f.Length >= 3 && f[0] == "RU") ru.Add(new JsonObject { ["layer"] = int.Parse(f[1], System.Globalization.CultureInfo.InvariantCulture), ["ruMax"] = Sig(Math.Clamp(double.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture), 0, 1)), ["liquefied"] = double.Parse(f[2], System.Globalization.CultureInfo.InvariantCulture) >= P("ruLiquefied", .95) });
                    else if (f.Length >= 1 && f[0] == "STOP") stopped = true;
                }
                // At least two surface samples are needed.
                if (surf.Count < 2) throw new NotSupportedException("The site response produced no surface motion.");
                // Report the motion on the input's own time step.
                var outSig = new double[inp.Length];
                // The surface samples line up one for one with the input steps. Steps after a STOP
                // are filled with zeros, and extra samples are dropped.
                for (int i = 0; i < inp.Length; i++) outSig[i] = i < surf.Count ? surf[i] : 0;
                // This overwrites the input's accelerations, so the frame run that follows is
                // driven by the surface motion.
                timeHistory[which] = new JsonArray(outSig.Select(x => (JsonNode)x).ToArray());
                comps.Add(new JsonObject
                {
                    ["component"] = which == "accel" ? "H1" : "H2",
                    ["pgaIn"] = Sig(inp.Max(Math.Abs) / StandardGravity),
                    ["pgaOut"] = Sig(outSig.Max(Math.Abs) / StandardGravity),
                    ["ru"] = ru, ["stopped"] = stopped,
                    ["surface"] = which == "accel" ? new JsonArray(outSig.Select(x => (JsonNode)Sig(x / StandardGravity)).ToArray()) : null
                });
            }
            finally { if (Environment.GetEnvironmentVariable("FEA_OPENSEES_KEEP") is not { Length: > 0 }) try { Directory.Delete(dir, true); } catch { } }
        }
        siteResult["components"] = comps;
        return siteResult;
    }

    /// <summary>The nodes that take a soil spring: every node a footing's spring row lands on.</summary>
    private static HashSet<int> SpringNodes(JsonNode? soil) =>
        soil?["mode"]?.GetValue<string>() == "shallow"
            ? new HashSet<int>()
            : soil?["footings"] is JsonArray a
                ? a.SelectMany(f => f!["nodes"]!.AsArray().Select(n => n!.GetValue<int>())).ToHashSet()
                : new HashSet<int>();
}
