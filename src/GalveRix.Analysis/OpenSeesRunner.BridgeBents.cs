using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GalveRix.Analysis;

/// Runs the solver per bent per direction. Each job runs in its own process in its own
/// scratch directory.
public static partial class OpenSeesRunner
{
    // Returns the contents of results.txt, or null on failure. On a failed run the second
    // item carries the message: the FEA_ERROR line when the script reported one, otherwise
    // the last line of the log. Both streams are drained while the process runs, so a full
    // pipe cannot block it.
    private static (string Results, string Error) RunSmall(string exe, string script, CancellationToken ct)
    {
        // The observer sees each script before it is written to disk or run.
        BentScriptObserver?.Invoke(script);
        // A fresh directory per job keeps parallel bent runs from overwriting each other's
        // model.tcl and results.txt.
        string dir = Path.Combine(Path.GetTempPath(), "fea-opensees-bent-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // UTF8Encoding(false) writes no byte-order mark, so the file starts with the Tcl text
            // itself.
            File.WriteAllText(Path.Combine(dir, "model.tcl"), script, new UTF8Encoding(false));
            using var p = Process.Start(StartInfo(exe, dir)) ?? throw new InvalidOperationException("OpenSees could not be started.");
            // With input closed, a read from the solver meets end of input rather than waiting.
            p.StandardInput.Close();
            var output = new StringBuilder();
            // The two handlers can fire on different threads, hence the lock; a null Data marks
            // the end of a stream and is skipped.
            DataReceivedEventHandler capture = (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.OutputDataReceived += capture;
            p.ErrorDataReceived += capture;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Polling every 100 ms lets a cancellation be noticed within about that time.
            while (!p.WaitForExit(100))
            {
                if (ct.IsCancellationRequested)
                {
                    // Kill(true) takes down the whole process tree; it throws if the process has
                    // already exited, which is ignored.
                    try { p.Kill(true); } catch { }
                    p.WaitForExit(5000);
                    return (null, "cancelled");
                }
            }
            p.WaitForExit(); // Definitely flush: the exit event can race the reader.
            string log;
            lock (output) log = output.ToString();
            // CR is trimmed so CRLF output splits the same as LF, and blank lines are dropped so
            // the last line is the last non-empty one.
            var lines = log.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
            string fail = lines.FirstOrDefault(l => l.StartsWith("FEA_ERROR ", StringComparison.Ordinal));
            string resultsPath = Path.Combine(dir, "results.txt");
            // Success needs all three: no FEA_ERROR, the FEA_DONE marker, and the results file.
            if (fail != null || !lines.Contains("FEA_DONE") || !File.Exists(resultsPath))
            {
                return (null, fail != null ? fail.Substring("FEA_ERROR ".Length) : (lines.LastOrDefault() ?? "no output"));
            }
            return (File.ReadAllText(resultsPath), "");
        }
        finally
        {
            string keep = Environment.GetEnvironmentVariable("FEA_OPENSEES_KEEP"); // Set to keep the scratch directory.
            if (string.IsNullOrEmpty(keep))
            {
                // A failed delete, such as a file still held open, leaves the directory behind but
                // does not fail the run.
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }

    /// <summary>
    /// Any Tcl error is caught and printed as FEA_ERROR with exit code 1; FEA_DONE is printed only
    /// after results.txt is closed.
    /// </summary>
    private static string Wrap(string body) => @"if {[catch {
wipe
model BasicBuilder -ndm 3 -ndf 6
set fh [open {results.txt} w]
" + body + @"
close $fh
} err]} { puts ""FEA_ERROR $err""; exit 1 }
puts ""FEA_DONE""
exit
";

    /// <summary>
    /// Bar positions and core points of a section: 36 points round a circular core, or the
    /// four corners of a rectangular one, each inset by the cover.
    /// </summary>
    private static (List<(double X, double Y)> Bars, List<(double X, double Y)> Core) SectionPoints(JsonNode s)
    {
        var bars = (s["bars"] as JsonArray ?? new JsonArray()).Select(x => (X: Num(x[0], 0D), Y: Num(x[1], 0D))).ToList();
        double b = Num(s["b"], 0D);
        double h = Num(s["h"], 0D);      // Circle: b carries the diameter, h unused.
        double c = Num(s["cover"], 0D);
        var core = new List<(double X, double Y)>();
        if (s["kind"]?.GetValue<string>() == "circle")
        {
            for (int k = 0; k < 36; k++)
            {
                // Example: with b = 1.2 and c = 0.05, k = 9 gives a = π/2 and the point (0, 0.55).
                double a = 2 * Math.PI * k / 36;
                core.Add(((b / 2 - c) * Math.Cos(a), (b / 2 - c) * Math.Sin(a)));
            }
        }
        else
        {
            foreach (int sx in new[] { -1, 1 })
            {
                foreach (int sy in new[] { -1, 1 })
                {
                    // Example: with b = 0.8, h = 1.2 and c = 0.05, the corners are (±0.35, ±0.55).
                    core.Add((sx * (b / 2 - c), sy * (h / 2 - c)));
                }
            }
        }
        return (bars, core);
    }

    /// <summary>
    /// For the strain plane e0, kz, ky: the largest bar strain over esuR and the largest
    /// core compression over ecu. The third item is the largest bar strain itself.
    /// </summary>
    private static (double Steel, double Concrete, double BarStrain) StrainRatios(double e0, double kz, double ky,
        List<(double X, double Y)> bars, List<(double X, double Y)> core, double esuR, double ecu)
    {
        // Strain at (X, Y) is e0 − X·kz + Y·ky, tension positive. Example: e0 = 0.001, kz = 0.01,
        // X = −0.3, Y = 0 gives 0.004.
        double steel = bars.Count > 0 ? bars.Max(q => e0 - q.X * kz + q.Y * ky) : 0;
        // The most compressive core point is the minimum; with no core points, both this value and
        // its ratio are 0.
        double concrete = core.Count > 0 ? core.Min(q => e0 - q.X * kz + q.Y * ky) : 0;
        return (steel / esuR, -concrete / ecu, steel);
    }

    private static JsonObject BridgeBents(JsonObject input, JsonObject bridge, IEnumerable<string> wholeLines,
        Plan plan, string exe, Action<double, string> progress, CancellationToken ct)
    {
        // Axial loads from the elastic run, indexed by element tag.
        var sections = input["framePushover"]?["sections"] as JsonArray ?? new JsonArray();
        var axial = new Dictionary<int, double>();
        foreach (string ln in wholeLines)
        {
            var f = ln.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only step-0 element lines count. Force is taken as an absolute value, and a later
            // line for the same tag overwrites an earlier one.
            if (f.Length >= 4 && f[0] == "B" && f[1] == "0")
            {
                if (int.TryParse(f[2], out int tag) && double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double p))
                {
                    axial[tag] = Math.Abs(p);
                }
            }
        }
        var bents = (bridge["bents"] as JsonArray ?? new JsonArray()).Select(b => b!.AsObject()).ToList();
        // When no directions are given, every bent runs both.
        var dirs = (bridge["directions"] as JsonArray ?? new JsonArray { "longitudinal", "transverse" })
            .Select(d => d!.GetValue<string>()).ToList();
        var jobs = new List<(int Bent, string Dir)>();
        for (int b = 0; b < bents.Count; b++)
        {
            foreach (string d in dirs) jobs.Add((b, d));
        }
        // Each job writes only its own slot, so finishing order does not matter.
        var outcome = new JsonObject[jobs.Count];            // Null when that direction gave no curve.
        var notes = new List<string>();
        int done = 0;
        Parallel.For(0, jobs.Count, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Min(4, ParallelRuns(jobs.Count, null)),
            CancellationToken = ct
        }, j =>
        {
            var (bi, dir) = jobs[j];
            try
            {
                // A job can fail without stopping the others: a reported failure and an exception
                // both become a note.
                outcome[j] = BentDirection(bents[bi], dir, sections, axial, exe, ct, out string failure, input["openSees"]);
                if (failure != null)
                {
                    // Notes follow finishing order, not job order.
                    lock (notes)
                    {
                        notes.Add($"{bents[bi]["name"]} {dir}: {failure}");
                    }
                }
            }
            catch (Exception ex)
            {
                lock (notes)
                {
                    notes.Add($"{bents[bi]["name"]} {dir}: {ex.Message}");
                }
            }
            int c = Interlocked.Increment(ref done);
            // Progress runs from 0.90 to 0.99. Example: 3 of 6 jobs gives 0.945.
            progress?.Invoke(0.90 + 0.09 * c / Math.Max(1, jobs.Count), $"OpenSees · bent pushovers · {c} of {jobs.Count}");
        });
        // Reassembled in bent order.
        var outBents = new JsonArray();
        // A bent with no columns is left out of the output, along with its direction curves.
        for (int b = 0; b < bents.Count; b++)
        {
            var bent = bents[b];
            var cols = bent["columns"] as JsonArray ?? new JsonArray();
            JsonNode first = cols.Count > 0 ? cols[0] : null;
            if (first == null)
            {
                continue;
            }
            // The first column's section stands for the whole bent.
            var sec = sections[(int)Num(first["section"], 0)];
            double zBase = Vec(first["base"])[2];
            double zTop = Vec(first["top"])[2];
            double zSeat = Vec(bent["seat"])[2];
            var bars = sec["bars"] as JsonArray ?? new JsonArray();
            // Each bar entry's third value is an area, and d = √(4A/π). Example: A = 804e-6 gives
            // about 0.032. When there are no bars, 0.032 is used.
            double db = bars.Count > 0
                ? bars.Max(q => Math.Sqrt(4 * Num(q![2], 0) / Math.PI))
                : 0.032;
            var dirsObj = new JsonObject();
            for (int j = 0; j < jobs.Count; j++)
            {
                if (jobs[j].Bent == b && outcome[j] is JsonObject o)
                {
                    dirsObj[jobs[j].Dir] = o;
                }
            }
            outBents.Add(new JsonObject
            {
                ["name"] = bent["name"]?.GetValue<string>() ?? $"Bent {b + 1}",
                ["height"] = Math.Max(zSeat, zTop) - zBase,  // Up to the seat when it sits above the column tops.
                ["columnLength"] = zTop - zBase,
                ["columns"] = cols.Count,
                ["axial"] = new JsonArray(cols.Select(c => (JsonNode)ColumnAxial(c, axial, bent, cols.Count)).ToArray()),
                ["weight"] = Num(bent["weight"], 0),
                ["section"] = sec["label"]?.GetValue<string>() ?? "",
                ["depth"] = new JsonObject
                {
                    ["longitudinal"] = SectionDepth(sec, first, bent, "longitudinal"),
                    ["transverse"] = SectionDepth(sec, first, bent, "transverse")
                },
                ["db"] = db,
                ["fye"] = Num(sec["fy"], 0),
                ["lp"] = Num(first["lp"], 0),
                ["extension"] = Math.Max(0, zSeat - zTop),
                ["dirs"] = dirsObj
            });
        }
        var result = new JsonObject
        {
            ["bents"] = outBents,
            ["design"] = bridge["design"]?.DeepClone()
        };
        // Notes from the bridge input come first, followed by those from the jobs.
        result["notes"] = new JsonArray((bridge["notes"] as JsonArray ?? new JsonArray())
            .Select(n => (JsonNode)n.GetValue<string>()).Concat(notes.Select(n => (JsonNode)n)).ToArray());
        return result;
    }

    // The column's axial load from its first element, or the bent's weight shared
    // equally among its columns when none is known.
    private static double ColumnAxial(JsonNode col, Dictionary<int, double> axial, JsonObject bent, int columns)
    {
        var elements = col["elements"] as JsonArray;
        if (elements != null && elements.Count > 0
            && axial.TryGetValue(elements[0]!.GetValue<int>(), out double p) && p > 0)
        {
            return p;
        }
        // Max(1, …) guards against a zero column count.
        return Num(bent["weight"], 0) / Math.Max(1, columns);
    }

    private static bool BendsAboutY(JsonNode col, JsonObject bent, string dir)
    {
        double[] z = Vec(col["z"]);
        double[] axis = Vec(dir == "longitudinal" ? bent["along"] : bent["across"]);
        // For unit vectors, 0.7071 is cos 45°: the column z axis lies within 45° of the load axis.
        return Math.Abs(Dot(z, axis)) >= 0.7071;
    }

    // Depth of the section in the direction of loading; a circle's is its diameter.
    private static double SectionDepth(JsonNode sec, JsonNode col, JsonObject bent, string dir)
    {
        if (sec["kind"]?.GetValue<string>() == "circle")
        {
            return Num(sec["b"], 0);
        }
        return BendsAboutY(col, bent, dir) ? Num(sec["h"], 0) : Num(sec["b"], 0);
    }
}
