using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalveRix.Analysis;

/// <summary>
/// OpenSees-native analysis: output recorders injected into the generated Tcl script, recorded results
/// read back, and model parameters for the material builders.
/// </summary>
public static partial class OpenSeesRunner
{
    /// Link elements of the script (every element that is not a plan member), as id and element type,
    /// de-duplicated by id.
    internal static List<(int id, string type)> LinkElements(string script, Plan plan)
    {
        // Plan members are excluded by id; for a repeated id the first match gives the type.
        var members = plan.Members.Select(m => m.Id).ToHashSet();
        var links = new List<(int id, string type)>();
        var seen = new HashSet<int>();
        foreach (Match m in LinkElement.Matches(script))
        {
            int id = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            string type = m.Groups[1].Value;
            if (!members.Contains(id) && seen.Add(id)) links.Add((id, type));
        }
        return links;
    }

    /// The role of a link element: bearing, joint, dashpot, hinge or spring from the plan, else by its type.
    private static string LinkRole(Plan plan, int id, string type)
    {
        // The checks run in order, so an id listed in several plan sets takes the first role.
        if (plan.Bearings.Contains(id)) return "bearing";
        if (plan.Joints.Any(j => j.Item2 == id)) return "joint";
        if (plan.Dashpots.Contains(id)) return "dashpot";
        if (plan.ImkEnds.Any(e => e.Spring == id)) return "hinge";
        if (plan.Springs.Contains(id)) return "spring";
        return type switch
        {
            "corotTruss" or "truss" or "Truss" => "brace",
            "twoNodeLink" => "damper",
            _ => "link"
        };
    }

    /// What to record (from <c>openSees</c>): the output header is written right after the results file is
    /// opened and the footer right before it is closed. With element removal in a time history, element
    /// recorders and link outputs are dropped.
    public static string InjectOutputs(string script, JsonObject input, Plan plan)
    {
        // The script comes back unchanged when there is no spec, either marker is missing, or the
        // close precedes the open.
        var spec = ReadOutputSpec(input["openSees"]);
        if (spec is null) return script;
        var setFh = Regex.Match(script, @"set fh \[open \{results\.txt\} w\]\r?\n");
        // RightToLeft finds the last close, so the outputs span everything between the open and
        // it.
        var close = Regex.Match(script, @"close \$fh\r?\n", RegexOptions.RightToLeft);
        if (!setFh.Success || !close.Success) return script;
        int setAt = setFh.Index, closeAt = close.Index;
        if (closeAt < setAt) return script;
        if (plan.TimeHistory?.Removal != null
            && (spec.Links || spec.Recorders.Any(r => r.Type is "Element" or "EnvelopeElement" || r.Target == "links")))
        {
            spec = spec with
            {
                Links = false,
                Recorders = spec.Recorders.Where(r => r.Type is not ("Element" or "EnvelopeElement") && r.Target != "links").ToList()
            };
            plan.Warnings.Add("Element removal: the element recorders and link outputs are not written " +
                "(elements are removed during the run); node outputs are.");
        }
        var linkEls = spec.Links || spec.Recorders.Any(r => r.Target == "links")
            ? LinkElements(script, plan) : new List<(int id, string type)>();
        // Takes the first integer of each removal triple: "{12 3 4}" gives 12.
        var removed = Regex.Match(script, @"^set remList \{(.*)\}\s*$", RegexOptions.Multiline) is { Success: true } rl
            ? Regex.Matches(rl.Groups[1].Value, @"\{(\d+) \d+ \d+\}")
                .Select(x => int.Parse(x.Groups[1].Value, CultureInfo.InvariantCulture)).ToList() : new List<int>();
        var output = OutputHeader(spec, plan, linkEls, removed);
        // Splice: the header goes right after the open line and the footer right before the last
        // close.
        return script[..(setAt + setFh.Value.Length)] + output + script[(setAt + setFh.Value.Length)..closeAt] + OutputFooter() + script[closeAt..];
    }

    private static string TclList(IEnumerable<int> ids) => "{" + string.Join(' ', ids) + "}";

    private static string OutputFooter() =>
        // A run without an analyze step (modes only) records once; `remove recorders` removes every
        // recorder the header created and the output file is closed.
        "# ---- outputs: a run without an analyze step (modes only) records once; the recorders closed\n" +
        "if {!$feaRecOn} { fea_out_rec; catch {record} }\n" +
        "remove recorders\nclose $feaOut\n";

    /// <summary>
    /// A bad cell becomes NaN rather than throwing.
    /// </summary>
    private static double ParseD(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

    /// A JSON number, or null when non-finite (JSON has no NaN/Infinity literal).
    private static JsonNode? JNum(double x) => double.IsFinite(x) ? JsonValue.Create(Sig(x)) : null;

    private static JsonArray JArr(IEnumerable<double> xs) => new(xs.Select(JNum).ToArray());

    /// Read recorded rows as doubles, stride-subsampled to at most <paramref name="maxRows"/> — plus the
    /// number of kept rows and the number of sampled rows before the gravity seam. With a timestep
    /// <paramref name="dT"/>, a row whose time does not advance at least dT past the last kept time (a
    /// restart's replayed sample) is dropped; the gravity→analysis seam resets that check.
    internal static (List<double[]> rows, int count, int gravityRows) ReadRows(string file, int maxRows = MaxOutputRows, double dT = 0)
    {
        if (!File.Exists(file)) return (new(), 0, 0);
        // Every recording advances by whole timesteps, so a sample at or behind a kept time is a restart replay.
        var lines = File.ReadLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var keep = new bool[lines.Count];
        double last = double.NegativeInfinity, prevT = double.NaN;
        int seamAt = -1;                                // first row after the gravity seam
        for (int i = 0; i < lines.Count; i++)
        {
            int sp = lines[i].IndexOfAny(new[] { ' ', '\t' });
            double t = ParseD(sp < 0 ? lines[i] : lines[i][..sp]);
            // After the seam the analysis time restarts, so the replay check is reset; otherwise
            // every early analysis row would be dropped. seamAt keeps the first seam only.
            if (AfterGravity(prevT, t)) { last = double.NegativeInfinity; if (seamAt < 0) seamAt = i; }
            // Non-finite times are always kept and never move `last`. The 1e-9 relative slack
            // absorbs rounding: with dT = 0.01, a gap of 0.00999999999 is kept.
            bool ok = dT <= 0 || !double.IsFinite(t) || t - last >= dT * (1 - 1e-9);
            if (ok && double.IsFinite(t)) last = t;
            keep[i] = ok; prevT = t;
        }
        int rows = keep.Count(x => x);
        // 2500 kept rows with maxRows 1000 give stride 3: rows 0, 3, 6, … plus the last kept row.
        int stride = Math.Max(1, (int)Math.Ceiling(rows / (double)maxRows));
        var list = new List<double[]>();
        int j = 0, gRows = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            if (!keep[i]) continue;
            if (j % stride == 0 || j == rows - 1)
            {
                // gRows is the number of output rows before the seam; a seam at row 0 (seamAt ≤ 0)
                // leaves it 0.
                if (seamAt > 0 && gRows == 0 && i >= seamAt) gRows = list.Count;
                list.Add(lines[i].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(ParseD).ToArray());
            }
            j++;
        }
        return (list, rows, gRows);
    }

    /// Per-column names for a recorded response; unnamed columns are numbered ("value" for a single column).
    /// Frame forces are named per end ("globalForce" is [Fx Fy Fz Mx My Mz] per end).
    internal static string[] ResponseColumns(string words, int n, bool frame = true)
    {
        // Names apply only when the column count matches; otherwise the columns are numbered.
        string[]? named = words switch
        {
            "globalForce" or "force" or "forces" when n == 12 && frame =>
                new[] { "Fx i", "Fy i", "Fz i", "Mx i", "My i", "Mz i", "Fx j", "Fy j", "Fz j", "Mx j", "My j", "Mz j" },
            "localForce" when n == 12 && frame =>
                new[] { "N i", "Vy i", "Vz i", "T i", "My i", "Mz i", "N j", "Vy j", "Vz j", "T j", "My j", "Mz j" },
            "basicForce" when n == 6 && frame => new[] { "N", "Mz i", "Mz j", "My i", "My j", "T" },
            "basicDeformation" or "plasticDeformation" or "chordRotation" or "plasticRotation" when n == 6 && frame =>
                new[] { "ε axial", "θz i", "θz j", "θy i", "θy j", "twist" },
            _ when Regex.IsMatch(words, @"^section \d+ force$") && n == 4 => new[] { "P", "Mz", "My", "T" },
            _ when Regex.IsMatch(words, @"^section \d+ force$") && n == 3 => new[] { "P", "Mz", "My" },
            _ when Regex.IsMatch(words, @"^section \d+ deformation$") && n == 4 => new[] { "ε", "κz", "κy", "θ" },
            _ when Regex.IsMatch(words, @"^section \d+ deformation$") && n == 3 => new[] { "ε", "κz", "κy" },
            _ when words.EndsWith("stressStrain", StringComparison.Ordinal) && n == 2 => new[] { "stress", "strain" },
            _ => null
        };
        // n = 3 gives "1", "2", "3"; n = 1 gives "value".
        return named ?? Enumerable.Range(1, n).Select(i => n == 1 ? "value" : $"{i}").ToArray();
    }

    /// Row count the gravity (dead-load) phase recorded — the index of the first row after the gravity
    /// seam, 0 when there is none.
    internal static int GravityRows(IReadOnlyList<double> time)
    {
        for (int k = 1; k < time.Count; k++) if (AfterGravity(time[k - 1], time[k])) return k;
        return 0;
    }

    /// True when consecutive recorded times straddle the gravity→analysis seam: the previous time is 1 (the
    /// end of the dead-load ramp) and the next one steps back or jumps ahead by more than 1.
    internal static bool AfterGravity(double prev, double t) =>
        Math.Abs(prev - 1) < 1e-6 && (t < prev - 1e-9 || t > prev + 1);

    /// The modal properties listing — Tcl dict text (`{key {v ...} ...}`), or JSON-like text with quoted
    /// keys (nan/inf read as null). Returns the listing as a JsonObject; non-numeric values become null.
    internal static JsonObject ModalDict(string text)
    {
        string t = text.Trim();
        // JSON-like when the first character after the opening braces is a quote; single quotes
        // become double and nan/inf become null.
        bool looksJson = t.StartsWith('{') && t.Length > 1 && ((t.TrimStart('{').TrimStart().FirstOrDefault() is '"' or '\''));
        if (looksJson) return JsonNode.Parse(Regex.Replace(t.Replace('\'', '"'), @"\b(-?nan|-?inf)\b", "null", RegexOptions.IgnoreCase))!.AsObject();
        var toks = new List<string>();
        for (int i = 0; i < t.Length;)
        {
            if (char.IsWhiteSpace(t[i])) { i++; continue; }
            // A braced token runs to its matching close; an unbalanced brace takes the rest of the
            // text.
            if (t[i] == '{') { int d = 0, j = i; for (; j < t.Length; j++) { if (t[j] == '{') d++; else if (t[j] == '}') { if (--d == 0) break; } } toks.Add(t[(i + 1)..Math.Min(j, t.Length)]); i = j + 1; }
            else { int j = i; while (j < t.Length && !char.IsWhiteSpace(t[j])) j++; toks.Add(t[i..j]); i = j; }
        }
        var dict = new JsonObject();
        // Tokens pair as key and value: an odd trailing token is ignored, and a duplicate key
        // keeps the last value.
        for (int k = 0; k + 1 < toks.Count; k += 2)
            dict[toks[k]] = new JsonArray(toks[k + 1].Replace("{", " ").Replace("}", " ")
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.IsFinite(x) ? JsonValue.Create(x) : null).ToArray());
        return dict;
    }

    /// Per-column energy of a link: the trapezoidal integral of the recorded force over the recorded
    /// deformation, row by row (column 0 is time); what the gravity phase accumulated is discarded at the
    /// first gravity seam.
    internal static double[] LinkEnergies(IEnumerable<string> dLines, IEnumerable<string> fLines)
    {
        static double[] Row(string l) => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(ParseD).ToArray();
        var e = Array.Empty<double>();
        double[]? prevF = null, prevD = null; double prevT = double.NaN; bool gravityCleared = false;
        using var f = fLines.GetEnumerator();
        foreach (var dl in dLines)
        {
            if (dl.Trim().Length == 0) continue;
            // Rows pair by position, skipping blank lines in both files; the loop stops when the
            // force file runs out.
            string? fl = null; while (f.MoveNext()) { if (f.Current.Trim().Length > 0) { fl = f.Current; break; } }
            if (fl is null) break;
            var d = Row(dl); var fr = Row(fl);
            double t = d.Length > 0 ? d[0] : double.NaN;
            // Only the first seam clears the totals.
            if (!gravityCleared && AfterGravity(prevT, t)) { Array.Clear(e); gravityCleared = true; }
            // e widens to the widest row; column 0 (time) is never integrated and stays 0.
            if (e.Length < d.Length) Array.Resize(ref e, d.Length);
            if (prevD is not null && prevF is not null)
                for (int k = 1; k < Math.Min(d.Length, fr.Length); k++)
                    if (k < prevD.Length && k < prevF.Length && double.IsFinite(d[k]) && double.IsFinite(prevD[k])
                        && double.IsFinite(fr[k]) && double.IsFinite(prevF[k]))
                        e[k] += 0.5 * (fr[k] + prevF[k]) * (d[k] - prevD[k]);
            prevD = d; prevF = fr; prevT = t;
        }
        return e;
    }

    /// Makes the model's `openSees.params` map the one the parameter lookups read, until the returned scope
    /// is disposed.
    internal static IDisposable UseParameters(JsonNode? openSees)
    {
        // A stack, so nested scopes restore the outer map. A model without params pushes null, and
        // P then returns its fallbacks.
        paramStack ??= new Stack<JsonObject>();
        paramStack.Push(openSees?["params"] as JsonObject);
        return new ParamScope();
    }
    /// A section's `params` map (from its recipe) shadows the model params until the returned scope is disposed.
    internal static IDisposable UseSectionParameters(JsonNode? section)
    {
        paramStack ??= new Stack<JsonObject>();
        var model = paramStack.Count > 0 ? paramStack.Peek() : null;
        // Without section params the model map is pushed again, so the scope's pop stays balanced.
        if (section?["params"] is not JsonObject sec || sec.Count == 0) { paramStack.Push(model); return new ParamScope(); }
        // A deep clone, so section values never change the model map below it.
        JsonObject merged = model is null ? new() : (JsonObject)model.DeepClone();
        foreach (var (k, v) in sec) merged[k] = v?.DeepClone();
        paramStack.Push(merged);
        return new ParamScope();
    }
    /// A model parameter by name — a number or a numeric string; <paramref name="fallback"/> when absent or unset.
    internal static double P(string key, double fallback)
    {
        if ((paramStack is { Count: > 0 } s ? s.Peek() : null)?[key] is JsonValue v)
        {
            // Tried in order: finite double, int, numeric string; a NaN double ends at the
            // fallback.
            if (v.TryGetValue<double>(out var x) && double.IsFinite(x)) return x;
            if (v.TryGetValue<int>(out var i)) return i;
            if (v.TryGetValue<string>(out var text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        }
        return fallback;
    }
    /// <summary>
    /// Rounded and floored at min: 0.4 with min 1 gives 1.
    /// </summary>
    internal static int PI(string key, int fallback, int min = 1) => Math.Max(min, (int)Math.Round(P(key, fallback)));
    /// <summary>
    /// An empty string counts as unset.
    /// </summary>
    internal static string S(string key, string fallback) => paramStack is { Count: > 0 } s
        && s.Peek() is { } p && p[key] is JsonValue v && v.TryGetValue<string>(out var x) && x.Length > 0 ? x : fallback;
    /// A steel uniaxialMaterial line for the recipe the <paramref name="key"/> parameter names — Steel02 by
    /// default, Steel01 / Steel4 on request; Steel02's transition shape comes from the parameters
    /// steel02R0 / steel02cR1 / steel02cR2.
    internal static string SteelMaterial(string key, int tag, double fy, double es, double b) =>
        S(key, "Steel02") switch
        {
            "Steel01" => $"uniaxialMaterial Steel01 {tag} {D(fy)} {D(es)} {D(b)}",
            "Steel4" => $"uniaxialMaterial Steel4 {tag} {D(fy)} {D(es)} -kin {D(b)} {Steel02Shape()} -ult {D(P("rsFuFy", 1.25) * fy)} {D(P("steel4Ru", 3.0))}",
            _ => $"uniaxialMaterial Steel02 {tag} {D(fy)} {D(es)} {D(b)} {Steel02Shape()}"
        };
    /// Steel02's R0 / cR1 / cR2, from the parameters or 18 / 0.925 / 0.15.
    internal static string Steel02Shape() => $"{D(P("steel02R0", 18))} {D(P("steel02cR1", 0.925))} {D(P("steel02cR2", 0.15))}";

    /// ACI 318M: Ec = 4700·√f'c[MPa], here in Pa — every caller passes the concrete fc in Pa.
    /// `concEcCoef` overrides the coefficient.
    internal static double ConcreteE(double fc) => P("concEcCoef", 4700) * Math.Sqrt(fc / 1e6) * 1e6;
}
