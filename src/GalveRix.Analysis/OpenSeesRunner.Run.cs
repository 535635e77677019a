using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

// The entry points: the run of a study, its script, the OpenSees program and the run cache.
public static partial class OpenSeesRunner
{
    /// <summary>
    /// Each thread has its own run cache, so a UseRunCache scope on one thread never reaches runs
    /// on another; a new thread starts with none.
    /// </summary>
    [ThreadStatic] private static string? runCache;

    /// <summary>Runs the study on OpenSees: the result JSON, or {"ok":false,"message":…} on failure.</summary>
    public static string Run(JsonObject input, Action<double, string>? report, CancellationToken ct)
    {
        // A fresh folder name per run: concurrent runs never share result files. It is only handed
        // on here, and the finally block cleans it up only if it was made.
        string dir = Path.Combine(Path.GetTempPath(), $"fea-opensees-{Guid.NewGuid():N}");
        try
        {
            string? exe = FindExecutable();
            if (exe == null) return Failed(NotFoundMessage);
            using var parameters = UseParameters(input["openSees"]);
            // This must come before BuildScript: the site response replaces the time history's
            // accelerations in the input with the surface motion, and the script is built from
            // them.
            var site = ApplySiteResponse(input, exe, ct);
            string analysis = input["analysis"]?.GetValue<string>() ?? "";
            report?.Invoke(0.02, $"OpenSees · {analysis} · writing the model");
            string resultFile = Path.Combine(dir, "results.txt");
            var (script, plan) = BuildScript(input, resultFile);
            // The outputs are injected before the cache key is taken, so the key covers the exact
            // script that would run.
            script = InjectOutputs(script, input, plan);

            // A run of the same script is read back from the run cache (a folder) when it holds one.
            string? cached = runCache is { Length: > 0 }
                ? Path.Combine(runCache, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(script))) + ".txt")
                : null;
            string text;
            var log = new List<string>();
            string? version = null;
            // Only the result text is cached. A cached run brings no OpenSees log or version, so
            // it adds no OpenSees warnings and reports the solver as plain "OpenSees".
            if (cached != null && File.Exists(cached)) text = File.ReadAllText(cached);
            else
            {
                report?.Invoke(0.05, $"OpenSees · {analysis}");
                // Steps map onto 0.05 to 0.95 of the progress, e.g. step 50 of 100 gives 0.5.
                // Math.Max keeps a zero step count from dividing by zero.
                var run = OpenSeesJacket.RunScript(exe, script, [], (s, ns) => report?.Invoke(0.05 + 0.9 * s / Math.Max(1, ns), $"OpenSees · {analysis} · step {s} of {ns}"), ct, dir);
                if (!run.Ok) return Failed("OpenSees failed: " + run.Error);
                (text, log, version) = (run.Text, run.Lines, run.Version);
                // The cache is written only after a successful run, so a failure is never replayed
                // from it.
                if (cached != null) { Directory.CreateDirectory(runCache!); File.WriteAllText(cached, text); }
            }

            var result = ParseResults(text, input, plan);
            MarkMembers(result, input, plan, resultFile);
            ReadOutputs(result, dir);
            AddShallowResults(result, input, plan, report, ct);
            if (BridgeOf(input) is { } bridge && result["framePushover"] is JsonObject pushover)
                pushover["bridge"] = BridgeBents(input, bridge, text.Split('\n'), plan, exe, report ?? ((_, _) => { }), ct);
            if (site != null) result["site"] = site;
            // The warnings array is made on the result if the parser gave none, so the notes below
            // always have somewhere to go.
            var warnings = result["warnings"] as JsonArray ?? (JsonArray)(result["warnings"] = new JsonArray());
            // At most three different OpenSees warnings are kept, with repeats counted; the rest
            // are summed in one line.
            foreach (var note in plan.Notes.Concat(Condense(log.Where(l => l.StartsWith("WARNING", StringComparison.Ordinal)), 3).Select(l => "OpenSees: " + l)))
                warnings.Add(note);
            result["solver"] = version == null ? "OpenSees" : "OpenSees " + version;
            // Keeps any stats the parser already set.
            result["stats"] ??= new JsonObject { ["nodes"] = plan.NodeIds.Count, ["elements"] = plan.Members.Count, ["dofs"] = plan.NodeIds.Count * plan.Ndf };
            return result.ToJsonString();
        }
        catch (OperationCanceledException)
        {
            // Flagged as cancelled so the caller can tell a cancellation from a failure.
            return Failed("The analysis was cancelled.", true);
        }
        catch (Exception e)
        {
            return Failed(e.Message);
        }
        finally
        {
            if (Directory.Exists(dir)) OpenSeesJacket.KeepOrDelete(dir);
        }
    }

    private static string Failed(string message, bool cancelled = false) =>
        new JsonObject { ["ok"] = false, ["message"] = message, ["cancelled"] = cancelled }.ToJsonString();

    /// <summary>The OpenSees script of the study and what its builder decided.</summary>
    public static (string Script, Plan Plan) BuildScript(JsonObject input, string resultFile) =>
        BuildScriptFor(input, resultFile, input["analysis"]?.GetValue<string>() ?? "");

    /// <summary>The OpenSees program: FEA_OPENSEES, else where the desktop looks for it (the one chosen with Browse,
    /// beside the app, on PATH, folders named OpenSees* at the drive roots and in Program Files); else none.</summary>
    public static string? FindExecutable()
    {
        string name = OperatingSystem.IsWindows() ? "OpenSees.exe" : "OpenSees";
        string? In(string? p)
        {
            // Quotes are trimmed because a stored or environment path may be quoted.
            p = p?.Trim().Trim('"');
            if (string.IsNullOrEmpty(p)) return null;
            if (File.Exists(p)) return p;
            // A folder is tried directly and in its bin subfolder.
            return new[] { "", "bin" }.Select(sub => Path.Combine(p, sub, name)).FirstOrDefault(File.Exists);
        }
        string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalveRix", "opensees.txt");
        // The search order: the environment variable, then the Browse choice, then beside the app,
        // then PATH; the first hit wins.
        var places = new List<string?> { Environment.GetEnvironmentVariable("FEA_OPENSEES"),
            File.Exists(store) ? File.ReadLines(store).FirstOrDefault() : null, Path.Combine(AppContext.BaseDirectory, "opensees") };
        places.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        var found = places.Select(In).FirstOrDefault(e => e != null);
        if (found != null) return found;
        var roots = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName)
            .Append(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)).Where(Directory.Exists).Distinct();
        foreach (var root in roots)
        {
            try
            {
                // Names sort as text, in descending order, and the first folder holding the
                // program wins.
                foreach (var folder in Directory.EnumerateDirectories(root, "OpenSees*").OrderByDescending(x => x, StringComparer.OrdinalIgnoreCase))
                    if (In(folder) is { } exe) return exe;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* unreadable folder; keep looking */ }
        }
        return null;
    }

    /// <summary>Makes <paramref name="cache"/> (the study's RunCache option) the run cache of the runs on this thread
    /// until the returned scope is disposed.</summary>
    public static IDisposable UseRunCache(string? cache)
    {
        // The scope keeps the previous cache, so nested scopes restore in reverse order.
        var scope = new RunCacheScope(runCache);
        runCache = cache;
        return scope;
    }

    private sealed class RunCacheScope(string? previous) : IDisposable
    {
        public void Dispose() => runCache = previous;
    }

    /// <summary>The lines with each repeated line given once, with its count, and at most <paramref name="max"/>
    /// different lines; the rest are counted in a last line.</summary>
    public static IEnumerable<string> Condense(IEnumerable<string> lines, int max)
    {
        var counts = new Dictionary<string, int>();
        var order = new List<string>();
        // Lines are trimmed and blank ones dropped, so lines differing only in spacing count as
        // one.
        foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            // The order of first appearance is kept for the output.
            if (!counts.TryGetValue(line, out var n)) order.Add(line);
            counts[line] = n + 1;
        }
        foreach (var line in order.Take(max))
            yield return counts[line] > 1 ? $"{line} (×{counts[line]})" : line;
        // E.g. five different lines with max 3 give three lines and "… and 2 other warnings."
        if (order.Count > max)
            yield return $"… and {order.Count - max} other warning{(order.Count - max == 1 ? "" : "s")}.";
    }

    /// <summary>What the energy setup reads off the script: how each element's work is taken and the truss areas.</summary>
    internal static class EnergyScript
    {
        /// The fibre (force-, displacement- and mixed-based) beam-column elements: their work from their sections' energy.
        internal static readonly HashSet<string> Fibre = ["forceBeamColumn", "dispBeamColumn", "mixedBeamColumn"];

        // The elements whose materials keep an energy: trusses (per unit volume) and the zero-length links.
        private static readonly HashSet<string> Truss = ["truss", "corotTruss", "Truss"];
        private static readonly HashSet<string> Materials = ["zeroLength", "twoNodeLink"];

        internal sealed record Info(Dictionary<int, string> WorkMethod, Dictionary<int, double> TrussArea);

        /// The work method of each element ("esec" from its sections, "emat" from its materials, "step" integrated
        /// step by step) and the area of each truss (the number after its two nodes).
        internal static Info Read(string script)
        {
            var work = new Dictionary<int, string>();
            var area = new Dictionary<int, double>();
            foreach (Match m in AnyElement.Matches(script))
            {
                int tag = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                // Only the first definition of a tag counts.
                if (work.ContainsKey(tag)) continue;
                string type = m.Groups[1].Value;
                work[tag] = Fibre.Contains(type) ? "esec" : Truss.Contains(type) || Materials.Contains(type) ? "emat" : "step";
                if (!Truss.Contains(type)) continue;
                int end = script.IndexOf('\n', m.Index + m.Length);
                // The words after the element's tag: its two nodes, then the area. E.g. "element
                // truss 5 1 2 0.01 3" gives area 0.01 for tag 5.
                var words = script[(m.Index + m.Length)..(end < 0 ? script.Length : end)].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A non-numeric third word, such as a Tcl variable, leaves the truss with no area.
                if (words.Length > 2 && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)) area[tag] = a;
            }
            return new Info(work, area);
        }
    }
}
