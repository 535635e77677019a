using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

// The entry points: the run of a study, its script, the OpenSees program and the run cache.
public static partial class OpenSeesRunner
{
    [ThreadStatic] private static string? runCache;

    /// <summary>Runs the study on OpenSees: the result JSON, or {"ok":false,"message":…} on failure.</summary>
    public static string Run(JsonObject input, Action<double, string>? report, CancellationToken ct) =>
        throw new NotImplementedException("OpenSees static/modal run: Run is filled by the issue on OpenSees static/modal run");

    /// <summary>The OpenSees script of the study and what its builder decided.</summary>
    public static (string Script, Plan Plan) BuildScript(JsonObject input, string resultFile) =>
        BuildScriptFor(input, resultFile, input["analysis"]?.GetValue<string>() ?? "");

    /// <summary>The OpenSees program: FEA_OPENSEES when it names a file, else none.</summary>
    public static string? FindExecutable()
    {
        var exe = Environment.GetEnvironmentVariable("FEA_OPENSEES");
        return !string.IsNullOrEmpty(exe) && File.Exists(exe) ? exe : null;
    }

    /// <summary>Makes <paramref name="cache"/> (the study's RunCache option) the run cache of the runs on this thread
    /// until the returned scope is disposed.</summary>
    public static IDisposable UseRunCache(string? cache)
    {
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
        foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0))
        {
            if (!counts.TryGetValue(line, out var n)) order.Add(line);
            counts[line] = n + 1;
        }
        foreach (var line in order.Take(max))
            yield return counts[line] > 1 ? $"{line} (×{counts[line]})" : line;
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
                if (work.ContainsKey(tag)) continue;
                string type = m.Groups[1].Value;
                work[tag] = Fibre.Contains(type) ? "esec" : Truss.Contains(type) || Materials.Contains(type) ? "emat" : "step";
                if (!Truss.Contains(type)) continue;
                int end = script.IndexOf('\n', m.Index + m.Length);
                var words = script[(m.Index + m.Length)..(end < 0 ? script.Length : end)].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 2 && double.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var a)) area[tag] = a;
            }
            return new Info(work, area);
        }
    }
}
